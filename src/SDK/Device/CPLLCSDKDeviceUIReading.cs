using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceUIReading
    {
    }
}
