using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    public interface ICPLLCDevice
    {
    }
    public interface ICPLLCDeviceExtension
    {
    }
    public interface ICPLLCTypeDefinition
    {
    }
}
