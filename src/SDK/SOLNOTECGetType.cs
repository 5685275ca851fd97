using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Maps a CLR type to the attribute value type and to the entity value type the host uses.
    /// </summary>
    public static class SOLNOTECGetType
    {
        public static PropertyTypes getPropertyType<T>()
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string) || type.IsEnum) return PropertyTypes.String;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return PropertyTypes.Double;
            if (type == typeof(short)) return PropertyTypes.Int16;
            if (type == typeof(int)) return PropertyTypes.Int32;
            if (type == typeof(long)) return PropertyTypes.Int64;
            if (type == typeof(bool)) return PropertyTypes.Boolean;
            return PropertyTypes.Object;
        }

        public static DriverEntityValueType getDriverEntityValueType<T>(ICPLLCOwner owner, PropertyTypes type)
        {
            switch (type)
            {
                case PropertyTypes.String: return DriverEntityValueType.String;
                case PropertyTypes.Boolean: return DriverEntityValueType.Boolean;
                case PropertyTypes.Object: return DriverEntityValueType.Object;
                default: return DriverEntityValueType.Number;
            }
        }
    }

    /// <summary>
    /// An entity type definition that also remembers the CLR type it was built from.
    /// </summary>
    public class CPLLCSDKEntityTypeInstance : DriverEntityTypeDefinition
    {
        public CPLLCSDKEntityTypeInstance(DriverEntityTypeDefinition definition, Type type)
            : base(definition.Type, definition.ItemType, definition.ItemTypeRef, definition.KeyTypeRef, definition.Units, definition.AvailableValues, definition.Properties)
        {
            DefinedType = type;
        }

        public Type DefinedType { get; }
    }
}
