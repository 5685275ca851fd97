// Stand-in for the host SDK (Crestron.DeviceDrivers.EntityModel.Data): entity values, type and
// property definitions, and the data-driven configuration controller that stores configuration
// values and errors and calls the driver's apply handler. Only the members this project calls.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType { None, Boolean, Number, String, Object, Array, Dictionary }

    /// <summary>A boxed entity value; TryGetValue succeeds only when the stored value is of the asked type.</summary>
    public struct DriverEntityValue
    {
        private readonly object value;
        public DriverEntityValue(object value) { this.value = value; }
        public object RawValue => value;
        public bool TryGetValue<T>(ref T result)
        {
            if (value is T t) { result = t; return true; }
            return false;
        }
        public override string ToString() => Convert.ToString(value);
    }

    public struct DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string key) { Text = text; Key = key; }
        public string Text { get; }
        public string Key { get; }
        public override string ToString() => Text;
    }

    public class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string value, DriverEntityLocalizedString display, bool isDefault)
        { Value = value; Display = display; IsDefault = isDefault; }
        public string Value { get; }
        public DriverEntityLocalizedString Display { get; }
        public bool IsDefault { get; }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType, string itemTypeRef, string keyTypeRef, string units, List<DriverEntityAvailableValue> availableValues, List<KeyValuePair<string, DriverEntityPropertyDefinition>> properties)
        { Type = type; ItemType = itemType; ItemTypeRef = itemTypeRef; Units = units; AvailableValues = availableValues; Properties = properties; }
        public DriverEntityValueType Type { get; }
        public DriverEntityValueType ItemType { get; }
        public string ItemTypeRef { get; }
        public string Units { get; }
        public List<DriverEntityAvailableValue> AvailableValues { get; }
        public List<KeyValuePair<string, DriverEntityPropertyDefinition>> Properties { get; }
    }

    public class DriverEntityPropertyDefinition
    {
        public DriverEntityPropertyDefinition(DriverEntityLocalizedString title, string typeRef, DriverEntityTypeDefinition type, string rangeProperty, string relativeRange, string units, List<DriverEntityAvailableValue> availableValues)
        { Title = title; TypeRef = typeRef; Type = type; RangeProperty = rangeProperty; AvailableValues = availableValues; }
        public DriverEntityLocalizedString Title { get; }
        public string TypeRef { get; }
        public DriverEntityTypeDefinition Type { get; }
        public string RangeProperty { get; }
        public List<DriverEntityAvailableValue> AvailableValues { get; }
    }
}
