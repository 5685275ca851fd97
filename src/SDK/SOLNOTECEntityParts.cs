using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A property the owner publishes to the host.
    /// </summary>
    public interface ICPLLCProperty
    {
        string Id { get; }
        object RawValue { get; }
    }

    /// <summary>
    /// Property ids shared by the devices.
    /// </summary>
    public static class SOLNOTECProperty
    {
        public const string available = "available";
    }

    /// <summary>
    /// A typed property of the owner's entity; every assigned value is reported to the host.
    /// </summary>
    public class SOLNOTECProperty<T> : ICPLLCProperty
    {
        private readonly ICPLLCOwner owner;
        private T value;

        public SOLNOTECProperty(ICPLLCOwner owner, string id, string label = null, string typeRef = null, string itemTypeRef = null, string units = null,
            bool nullable = false, bool readOnly = true, bool persistent = false, string rangeProperty = null, string relativeRange = null,
            string availableValuesProperty = null, DriverEntityValueRange range = null, string title = null)
        {
            this.owner = owner;
            Id = id;
            Title = title ?? label;
            Range = range;
        }

        public string Id { get; }
        public string Title { get; }
        public DriverEntityValueRange Range { get; set; }
        public object RawValue { get { return value; } }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                owner?.Base?.PropertyChangeTracker.Report(Id, value);
            }
        }

        public override string ToString() { return Id + "=" + value; }
    }

    /// <summary>
    /// An event of the owner's entity that programs on the host can react to.
    /// </summary>
    public class SOLNOTECEvent
    {
        private readonly ICPLLCOwner owner;

        public SOLNOTECEvent(ICPLLCOwner owner, string key, string name, bool enabled)
        {
            this.owner = owner;
            Key = key;
            Name = name;
            Enabled = enabled;
        }

        public string Key { get; }
        public string Name { get; }
        public bool Enabled { get; }

        /// <summary>
        /// Fires the event on the owner's entity; a disabled event does nothing.
        /// </summary>
        public void Trigger()
        {
            if (Enabled) owner?.Entity?.RaiseEvent(Key);
        }

        public static void Remove(ICPLLCOwner owner, string key)
        {
            if (key != null) owner.Events.Remove(key);
        }

        /// <summary>
        /// Builds an event key from a prefix and a free text, keeping letters and digits only,
        /// for example "ceError" and "Low battery!" give "ceErrorLowbattery".
        /// </summary>
        public static string id(string prefix, string value)
        {
            var text = new System.Text.StringBuilder(prefix);
            foreach (var c in value ?? string.Empty)
                if (char.IsLetterOrDigit(c)) text.Append(c);
            return text.ToString();
        }
    }

    /// <summary>
    /// A command of the owner's entity; the host runs it and onExecuted handles it.
    /// </summary>
    public class SOLNOTECAction
    {
        public SOLNOTECAction(ICPLLCOwner owner, string key, string icon)
        {
            Key = key;
            Icon = icon;
            owner.Actions[key] = this;
            owner.Entity?.AddCommand(key, new DelegateCommandInstance(args => onExecuted?.Invoke(key, args)));
        }

        public string Key { get; }
        public string Icon { get; }
        public Action<string, IDictionary<string, DriverEntityValue>> onExecuted;

        /// <summary>
        /// A command the panel UI sends.
        /// </summary>
        public static SOLNOTECAction UI(ICPLLCOwner owner, string key) { return new SOLNOTECAction(owner, key, null); }

        /// <summary>
        /// A quick command that also shows as a button with the given icon.
        /// </summary>
        public static SOLNOTECAction SQ(ICPLLCOwner owner, string key, string icon) { return new SOLNOTECAction(owner, key, icon); }

        public static void Remove(ICPLLCOwner owner, string key)
        {
            owner.Actions.Remove(key);
            owner.Entity?.RemoveCommand(key);
        }
    }
}
