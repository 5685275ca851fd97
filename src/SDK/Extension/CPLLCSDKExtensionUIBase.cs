using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// One control on a device page. It publishes its state as owner properties named after the
    /// control, takes commands from the host as owner actions, may keep its last value in the
    /// owner's configuration, and writes its own markup.
    /// </summary>
    public class CPLLCSDKExtensionUIBase : IDisposable
    {
        protected readonly ICPLLCOwner owner;
        protected readonly string name;
        protected readonly int order;
        protected bool testing;
        private Action<string> console;
        private readonly List<string> actions = new List<string>();

        public Action<string, Exception> onException;
        public bool hasSave = true;
        public bool hasSequence;
        public bool useGroup = true;
        public bool showsTile = true;
        public string SequenceName;
        public string Label;

        public CPLLCSDKExtensionUIBase(ICPLLCOwner owner, string name, int order)
        {
            this.owner = owner;
            this.name = name;
            this.order = order;
            SequenceName = name;
            Label = name;
        }

        /// <summary>
        /// Console output is given out only while the owner is testing, or without an owner.
        /// </summary>
        public Action<string> onConsole
        {
            get { return (owner == null || owner.isTesting) ? console : null; }
            set { console = value; }
        }

        public string Name { get { return name; } }
        public int Order { get { return order; } }

        public virtual void Link(bool testing)
        {
            this.testing = testing;
            onConsole?.Invoke(GetType().Name + " " + name + " linked, test = " + testing);
        }

        public virtual void establishAttributes() { }
        public virtual void retrieveAttributes() { }
        public virtual void establishProperties() { }
        public virtual void establishActions() { }
        public virtual void establishEvents() { }
        public virtual void initializeUI() { }
        public virtual void updateUI() { }

        public void initializeUI(string label)
        {
            Label = label;
            initializeUI();
        }

        public virtual string createUI(int indent)
        {
            return CPLLCSDKUIX.uiControl(kind, name, indent, " label=\"" + CPLLCSDKUIX.escape(Label) + "\" order=\"" + order + "\"");
        }

        protected virtual string kind { get { return "control"; } }

        public virtual void Dispose()
        {
            foreach (var key in actions) SOLNOTECAction.Remove(owner, key);
            actions.Clear();
        }

        /// <summary>
        /// Registers the host command name+suffix; failures in its handler go to onException.
        /// </summary>
        protected void command(string suffix, Action<IDictionary<string, DriverEntityValue>> handler)
        {
            var key = name + suffix;
            actions.Add(key);
            SOLNOTECAction.UI(owner, key).onExecuted = (source, args) =>
            {
                onConsole?.Invoke(GetType().Name + " " + key + " executed");
                try { handler(args); }
                catch (Exception ex) { onException?.Invoke(GetType().Name + " " + key, ex); }
            };
        }

        protected void property<T>(string suffix, T value)
        {
            owner.Properties[name + suffix] = new SOLNOTECProperty<T>(owner, name + suffix) { Value = value };
        }

        /// <summary>
        /// Sets a property registered by establishProperties; before that nothing is published.
        /// </summary>
        protected void publish<T>(string suffix, T value)
        {
            if (owner.Properties.TryGetValue(name + suffix, out var property) && property is SOLNOTECProperty<T> typed) typed.Value = value;
        }

        /// <summary>
        /// The command argument named key converted to T, for example 3.0 or "3" as 3L.
        /// </summary>
        protected static bool argument<T>(IDictionary<string, DriverEntityValue> args, string key, out T value)
        {
            value = default(T);
            if (args == null || !args.TryGetValue(key, out var raw) || raw.RawValue == null) return false;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            value = raw.RawValue is T typed ? typed : (T)Convert.ChangeType(raw.RawValue, type, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// A text prefixed with the device kind, for example "Door: Open".
        /// </summary>
        public static string friendlyName(string type, string text)
        {
            if (string.IsNullOrWhiteSpace(type)) return text ?? string.Empty;
            return type.Trim() + ": " + (text ?? string.Empty);
        }
    }

    /// <summary>
    /// A control that holds one value: the device sets it through setValue, the host through the
    /// "Set" command, which also reports it through onValueChanged and keeps it when hasSave is
    /// on.
    /// </summary>
    public class CPLLCSDKExtensionUIValue<T> : CPLLCSDKExtensionUIBase
    {
        protected T value;
        public Action<T> onValueChanged;

        public CPLLCSDKExtensionUIValue(ICPLLCOwner owner, string name, int order) : base(owner, name, order) { }

        protected string savedKey { get { return name + "Saved"; } }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                publish(string.Empty, value);
            }
        }

        public virtual void setValue(T value)
        {
            onConsole?.Invoke(GetType().Name + " " + name + " setValue " + value);
            Value = value;
        }

        /// <summary>
        /// A value asked for by the host.
        /// </summary>
        protected virtual void changed(T value)
        {
            Value = value;
            if (hasSave) owner.Configuration.storeSaved(savedKey, value);
            onValueChanged?.Invoke(value);
        }

        public override void establishAttributes()
        {
            if (hasSave) owner.Configuration.addSaved(savedKey, value);
        }

        public override void retrieveAttributes()
        {
            if (hasSave && owner.Configuration.wasReceived(savedKey)) value = owner.Configuration.getSaved(savedKey, value);
        }

        public override void establishProperties() { property(string.Empty, value); }

        public override void establishActions()
        {
            command("Set", args => { if (argument(args, "value", out T asked)) changed(asked); });
        }

        public override void initializeUI() { publish(string.Empty, value); }

        public override void updateUI() { publish(string.Empty, value); }
    }
}
