using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The driver entity that owns a device bridge: it keeps the configuration, the published
    /// properties, commands and events, the panel settings and the licence and setup state, and
    /// polls the model device it stands for.
    /// </summary>
    public class CPLLCSDKDevice : ReflectedAttributeDriverEntity, ICPLLCOwner
    {
        private readonly Dictionary<string, ICPLLCAttribute> attributes = new Dictionary<string, ICPLLCAttribute>();
        private SOLNOTECTimer polling;

        public CPLLCSDKDevice(string model, string id, IComponentLogger logger = null)
        {
            Configuration = new CPLLCIO(attributes, model, id, logger);
            Settings = new CPLLCSDKDeviceSettings();
            Base = this;
            Entity = this;
        }

        public bool isTesting { get; set; }
        /// <summary>
        /// False until the licence is granted; only the owner itself changes it.
        /// </summary>
        public bool isLicensed { get; protected set; }
        public bool isEnabled { get; set; } = true;
        public bool isInitialized { get; set; }
        public bool initializing { get; protected set; }
        public bool _hasError { get; protected set; }

        public CPLLCIO Configuration { get; protected set; }
        public CPLLCSDKDevice Base { get; protected set; }
        public ReflectedAttributeDriverEntity Entity { get; protected set; }
        public CPLLCSDKDeviceSettings Settings { get; protected set; }
        /// <summary>
        /// The model device this entity stands for.
        /// </summary>
        public SOLNOTECBaseDevice Device { get; protected set; }

        public IDictionary<string, ICPLLCTypeDefinition> TypeDefinitions { get; } = new Dictionary<string, ICPLLCTypeDefinition>();
        public IDictionary<string, ICPLLCProperty> Properties { get; } = new Dictionary<string, ICPLLCProperty>();
        public IDictionary<string, SOLNOTECEvent> Events { get; } = new Dictionary<string, SOLNOTECEvent>();
        public IDictionary<string, SOLNOTECAction> Actions { get; } = new Dictionary<string, SOLNOTECAction>();

        /// <summary>
        /// Opens the device's own configuration step; the items added until endExtension belong
        /// to it.
        /// </summary>
        public virtual void beginExtension(bool developedBy, bool licence = false)
        {
            Configuration.addStep("device");
            if (developedBy) Configuration.addDevelopedBy();
            if (licence) Configuration.establishLMRequired();
        }

        /// <summary>
        /// Hands the finished configuration to a controller that applies it through func.
        /// </summary>
        public virtual void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            Configuration.ConfigurationController = new DelegateDataDrivenConfigurationController(Configuration.Args, func);
        }

        /// <summary>
        /// Drops the commands of an earlier setup before they are established again.
        /// </summary>
        public virtual void beginActions()
        {
            foreach (var key in Actions.Keys.ToList()) SOLNOTECAction.Remove(this, key);
        }

        /// <summary>
        /// Drops the events of an earlier setup before they are established again.
        /// </summary>
        public virtual void beginEvents()
        {
            Events.Clear();
        }

        /// <summary>
        /// The panel properties every device page uses: its icon, titles, page markup and tile.
        /// </summary>
        public virtual void establishPropertiesUI()
        {
            foreach (var key in propertiesUI)
                Properties[key] = new SOLNOTECProperty<string>(this, key) { Value = string.Empty };
            Properties[CPLLCSDKExtensionBase.propUIEnabled] = new SOLNOTECProperty<bool>(this, CPLLCSDKExtensionBase.propUIEnabled);
        }

        /// <summary>
        /// Drops the panel properties, for a device the host shows with its own controls.
        /// </summary>
        public virtual void removePropertiesUI()
        {
            foreach (var key in propertiesUI) Properties.Remove(key);
            Properties.Remove(CPLLCSDKExtensionBase.propUIEnabled);
        }

        private static readonly string[] propertiesUI = { "actionUIConfigurationUiProgram", "propUITitleBefore", "propUITitleAfter", "propUIResetTitle",
            CPLLCSDKUIElement.diTitle, CPLLCSDKExtensionBase.propUI, CPLLCSDKExtensionBase.propUIMessage,
            CPLLCSDKExtensionBase.propTileIcon, CPLLCSDKExtensionBase.propTileTitle, CPLLCSDKExtensionBase.propTileText };

        /// <summary>
        /// The device properties: its kind, state and feedback texts and whether it is online.
        /// </summary>
        public virtual void establishPropertiesMain()
        {
            foreach (var key in new[] { "coverType", "state", "feedback", "lastFeedback" })
                Properties[key] = new SOLNOTECProperty<string>(this, key) { Value = string.Empty };
            Properties[CPLLCSDKExtensionBase.propOnline] = new SOLNOTECProperty<bool>(this, CPLLCSDKExtensionBase.propOnline);
        }

        /// <summary>
        /// Reads the model device once, when it supports polling.
        /// </summary>
        public virtual void updateState()
        {
            if (Device != null && Device.hasPolling) Device.pollingUpdate();
        }

        /// <summary>
        /// Reads the model device every pollingSeconds, when it supports polling.
        /// </summary>
        public virtual void startPolling()
        {
            stopPolling();
            var device = Device;
            if (device == null || !device.hasPolling || device.pollingSeconds <= 0) return;
            polling = new SOLNOTECTimer(device.pollingUpdate, device.pollingSeconds, true, false);
        }

        public virtual void stopPolling()
        {
            polling?.Dispose();
            polling = null;
        }
    }
}
