using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A snow-melt system on a device page, switched on and off like a relay.
    /// </summary>
    public class CPLLCSDKDeviceSnowMelt : CPLLCSDKDeviceRelay
    {
        public CPLLCSDKDeviceSnowMelt(ICPLLCOwner owner, SOLNOTECSnowMeltDevice device) : base(owner, device) { }
    }
}
