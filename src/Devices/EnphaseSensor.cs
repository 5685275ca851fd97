using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public class EnphaseSensor : SOLNOTECSensorDevice
    {
    }
}
