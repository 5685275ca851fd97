using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
    }
}
