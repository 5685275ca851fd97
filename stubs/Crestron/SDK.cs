// Stand-in for the host SDK (Crestron.DeviceDrivers.SDK, .EntityModel, .Attributes and
// .DataDrivenConfigurationController): creation arguments, configuration definitions, the
// delegate-based configuration controller and the reflected entity that holds type references.
// Only the members this project calls.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>Log sink the host gives each component.</summary>
    public interface IComponentLogger
    {
        void Log(string message);
    }

    /// <summary>What the host passes when it creates a driver.</summary>
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string deviceModel, string controllerId, IComponentLogger logger)
        { DeviceModel = deviceModel; ControllerId = controllerId; Logger = logger; }
        public string DeviceModel { get; }
        public string ControllerId { get; }
        public IComponentLogger Logger { get; }
    }

    /// <summary>The driver's packaged resources as the host loads them: text by key.</summary>
    public class DriverImplementationResources
    {
        public DriverImplementationResources(IDictionary<string, string> texts = null)
        { Texts = texts ?? new Dictionary<string, string>(); }
        public IDictionary<string, string> Texts { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController
{
    /// <summary>The apply action as the host reports it to the driver's apply handler.</summary>
    public enum ApplyConfigurationAction { Validate, Apply }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Persistent { get; set; }
        public bool Required { get; set; }
        public bool Masked { get; set; }
        public bool ReadOnly { get; set; }
        public string DefaultValue { get; set; }
        public string CurrentValue { get; set; }
        public string CurrentValueDisplayOverride { get; set; }
        public string UsageContext { get; set; }
        public string ValueType { get; set; }
        public string[] AvailableValues { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
    }

    public class ConfigurationStepDefinition
    {
        public string StepId { get; set; }
        public string NextStep { get; set; }
        public List<string> Items { get; set; }
    }

    public class ConfigurationStepsDefinition
    {
        public string FirstStep { get; set; }
        public List<ConfigurationStepDefinition> Steps { get; set; }
        public List<ConfigurationItemDefinition> Items { get; set; }
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public DataDrivenConfigurationControllerArgs(string deviceModel, string controllerId, ConfigurationStepsDefinition steps, List<ConfigurationItemDefinition> transportConfigurationItems, IDictionary<string, string> conditionLookup, IDictionary<string, string> transformationLookup, IComponentLogger logger)
        {
            DeviceModel = deviceModel; ControllerId = controllerId; Steps = steps;
            TransportConfigurationItems = transportConfigurationItems; ConditionLookup = conditionLookup;
            TransformationLookup = transformationLookup; Logger = logger;
        }
        public string DeviceModel { get; }
        public string ControllerId { get; }
        public ConfigurationStepsDefinition Steps { get; }
        public List<ConfigurationItemDefinition> TransportConfigurationItems { get; }
        public IDictionary<string, string> ConditionLookup { get; }
        public IDictionary<string, string> TransformationLookup { get; }
        public IComponentLogger Logger { get; }
    }

    /// <summary>How the host groups a device in its user interface.</summary>
    public enum DeviceUxCategory { Other, Shade, Sensor }

    /// <summary>Errors an apply handler returns, as a message per item id; empty means accepted.</summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors() : this(null) { }
        public ConfigurationItemErrors(IDictionary<string, string> errors)
        { Errors = new Dictionary<string, string>(errors ?? new Dictionary<string, string>()); }
        public IDictionary<string, string> Errors { get; }
        public bool HasErrors => Errors.Count > 0;
    }

    /// <summary>A configuration controller that hands each apply to a delegate.</summary>
    public class DelegateDataDrivenConfigurationController : Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemValuesFunc apply) : base(args)
        { this.apply = apply; }

        protected override ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.EntityModel.Data.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply?.Invoke(action, stepId, values);
        }
    }

    /// <summary>A command the host can run on an entity, handed to a delegate.</summary>
    public class DelegateCommandInstance
    {
        private readonly Action<IDictionary<string, DriverEntityValue>> execute;

        public DelegateCommandInstance(Action<IDictionary<string, DriverEntityValue>> execute) { this.execute = execute; }

        /// <summary>What the host does when a user or program runs the command.</summary>
        public void Execute(IDictionary<string, DriverEntityValue> parameters = null)
        {
            execute?.Invoke(parameters ?? new Dictionary<string, DriverEntityValue>());
        }
    }

    /// <summary>
    /// Collects the property values an entity reports; inside a batch they are published together
    /// when the batch ends.
    /// </summary>
    public class PropertyChangeTracker
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private int batches;

        /// <summary>Raised for each published property value.</summary>
        public event Action<string, object> PropertyChanged;

        /// <summary>The last published value of each property, as the host sees them.</summary>
        public IDictionary<string, object> Values { get { lock (values) return new Dictionary<string, object>(values); } }

        public void Report(string id, object value)
        {
            lock (values) values[id] = value;
            if (batches == 0) PropertyChanged?.Invoke(id, value);
        }

        public IDisposable StartBatchedUpdate(bool notifyOnlyChanged = true)
        {
            lock (values) batches++;
            return new Batch(this);
        }

        private sealed class Batch : IDisposable
        {
            private PropertyChangeTracker tracker;
            public Batch(PropertyChangeTracker tracker) { this.tracker = tracker; }
            public void Dispose()
            {
                var owner = tracker;
                tracker = null;
                if (owner == null) return;
                KeyValuePair<string, object>[] all;
                lock (owner.values) { owner.batches--; all = owner.batches == 0 ? new List<KeyValuePair<string, object>>(owner.values).ToArray() : null; }
                if (all != null) foreach (var pair in all) owner.PropertyChanged?.Invoke(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>The host's view of a driver entity: its properties, commands and events.</summary>
    public class BaseDriverEntity
    {
        private readonly Dictionary<string, DelegateCommandInstance> commands = new Dictionary<string, DelegateCommandInstance>();

        public PropertyChangeTracker PropertyChangeTracker { get; } = new PropertyChangeTracker();

        /// <summary>Raised with the id of each event the entity fires.</summary>
        public event Action<string> EventRaised;

        public IDictionary<string, DelegateCommandInstance> Commands { get { lock (commands) return new Dictionary<string, DelegateCommandInstance>(commands); } }

        public void AddCommand(string id, DelegateCommandInstance command) { lock (commands) commands[id] = command; }

        public void RemoveCommand(string id) { lock (commands) commands.Remove(id); }

        public void RaiseEvent(string id) { EventRaised?.Invoke(id); }

        /// <summary>Raised when the entity's commands, events or properties were built anew.</summary>
        public event Action DefinitionChanged;

        public void RaiseDefinitionChangedEvent() { DefinitionChanged?.Invoke(); }
    }

    /// <summary>The entity a driver exposes; here it keeps the type references the driver registers.</summary>
    public class ReflectedAttributeDriverEntity : BaseDriverEntity
    {
        private readonly Dictionary<string, DriverEntityTypeDefinition> types = new Dictionary<string, DriverEntityTypeDefinition>();

        public IDictionary<string, DriverEntityTypeDefinition> TypeReferences { get { lock (types) return new Dictionary<string, DriverEntityTypeDefinition>(types); } }

        public void AddTypeReference(string id, DriverEntityTypeDefinition definition) { lock (types) types[id] = definition; }

        public void RemoveTypeReference(string id) { lock (types) types.Remove(id); }
    }
}
