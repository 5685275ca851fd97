using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A cover as the host's own shade: open, close, stop and, when hasPosition is set, its
    /// position.
    /// </summary>
    public class CPLLCSDKDeviceShade : CPLLCSDKDeviceTriState
    {
        public CPLLCSDKDeviceShade(ICPLLCOwner owner, SOLNOTECCoverDevice device) : base(owner, device)
        {
            hasPosition = false;
        }
    }
}
