using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// What a device, helper or type definition needs from the driver entity that owns it.
    /// </summary>
    public interface ICPLLCOwner
    {
        bool isTesting { get; }
        CPLLCIO nd { get; }
        ReflectedAttributeDriverEntity Entity { get; }
        IDictionary<string, ICPLLCTypeDefinition> TypeDefinitions { get; }
    }
}
