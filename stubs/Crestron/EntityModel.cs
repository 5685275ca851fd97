// Stand-in for the host SDK (Crestron.DeviceDrivers.EntityModel and .Data): entity values, type and
// property definitions, and the data-driven configuration controller, which keeps the values and
// errors it is given and calls the driver's apply handler. Only the members this project calls.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>Marks the namespace the driver imports; the stand-in keeps nothing here.</summary>
    internal static class EntityModelNamespace { }
}

namespace Crestron.DeviceDrivers.EntityModel.Device
{
    internal static class DeviceNamespace { }
}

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
        public override string ToString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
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

    public class DriverEntityValueRange
    {
        public DriverEntityValueRange(double min, double max, double step) { Min = min; Max = max; Step = step; }
        public double Min { get; }
        public double Max { get; }
        public double Step { get; }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType itemType, string itemTypeRef, string keyTypeRef, string units, List<DriverEntityAvailableValue> availableValues, Dictionary<string, DriverEntityPropertyDefinition> properties)
        { Type = type; ItemType = itemType; ItemTypeRef = itemTypeRef; KeyTypeRef = keyTypeRef; Units = units; AvailableValues = availableValues; Properties = properties; }
        public DriverEntityValueType Type { get; }
        public DriverEntityValueType ItemType { get; }
        public string ItemTypeRef { get; }
        public string KeyTypeRef { get; }
        public string Units { get; }
        public List<DriverEntityAvailableValue> AvailableValues { get; }
        public Dictionary<string, DriverEntityPropertyDefinition> Properties { get; }
    }

    public class DriverEntityPropertyDefinition
    {
        public DriverEntityPropertyDefinition(DriverEntityLocalizedString title, string typeRef, DriverEntityTypeDefinition type, string rangeProperty, string relativeRange, string units, string availableValuesProperty)
        { Title = title; TypeRef = typeRef; Type = type; RangeProperty = rangeProperty; RelativeRange = relativeRange; Units = units; AvailableValuesProperty = availableValuesProperty; }
        public DriverEntityLocalizedString Title { get; }
        public string TypeRef { get; }
        public DriverEntityTypeDefinition Type { get; }
        public string RangeProperty { get; }
        public string RelativeRange { get; }
        public string Units { get; }
        public string AvailableValuesProperty { get; }
    }

    /// <summary>
    /// The host's side of a configuration screen: it keeps every value the driver reports or the
    /// user applies, hands applied values to the driver and keeps the errors the driver returns.
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Validate, Apply }

        private readonly Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
        private Dictionary<string, string> errors = new Dictionary<string, string>();

        protected DataDrivenConfigurationController(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs args) { Args = args; }

        public Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationControllerArgs Args { get; }

        /// <summary>Raised with each batch the driver reports through NotifyValuesChanged.</summary>
        public event Action<IList<KeyValuePair<string, DriverEntityValue?>>> ValuesChanged;

        /// <summary>Current values by item id, as last applied or reported.</summary>
        public IDictionary<string, DriverEntityValue?> Values { get { lock (values) return new Dictionary<string, DriverEntityValue?>(values); } }

        /// <summary>Errors returned by the last apply, by item id.</summary>
        public IDictionary<string, string> Errors { get { lock (values) return new Dictionary<string, string>(errors); } }

        public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> changed)
        {
            var list = new List<KeyValuePair<string, DriverEntityValue?>>(changed);
            lock (values)
                foreach (var pair in list)
                    values[pair.Key] = pair.Value;
            ValuesChanged?.Invoke(list);
        }

        /// <summary>What the host does when the user applies a step: stores the values, runs the driver's handler and keeps its errors.</summary>
        public Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> applied)
        {
            lock (values)
                foreach (var pair in applied)
                    values[pair.Key] = pair.Value;
            var result = ApplyConfigurationItems(action, stepId, applied) ?? new Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors();
            lock (values)
                errors = new Dictionary<string, string>(result.Errors);
            return result;
        }

        protected abstract Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }
}
