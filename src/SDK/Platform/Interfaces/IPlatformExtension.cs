using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    /// <summary>
    /// A device that a platform has paired: the platform links it, hands it each new reading of
    /// its model device and tells it when the licence changes.
    /// </summary>
    public interface IPlatformExtension : IDisposable
    {
        SOLNOTECBaseDevice Device { get; }

        void Link();
        void Update();
        void onInitialize();
        void onUpdate();
        void updateDevice(SOLNOTECBaseDevice device);
        void onIsLicensed();
        void onLicenseExpired();
    }
}
