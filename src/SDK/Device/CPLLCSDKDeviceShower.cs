using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A shower on a device page, switched on and off like a relay.
    /// </summary>
    public class CPLLCSDKDeviceShower : CPLLCSDKDeviceRelay
    {
        public CPLLCSDKDeviceShower(ICPLLCOwner owner, SOLNOTECShowerDevice device) : base(owner, device) { }
    }
}
