using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// The base of a device a platform pairs: its own entity with its own configuration page,
    /// console and errors going to the platform, and the run of an apply that rebuilds the page
    /// of the paired entity it wraps.
    /// </summary>
    public abstract class CPLLCSDKPlatformExtension : CPLLCSDKDevice, IPlatformExtension
    {
        protected readonly CPLLCSDKPlatform _owner;
        protected string _module = string.Empty;
        protected string _name = string.Empty;
        /// <summary>
        /// Releases what the subclass built; Dispose runs it.
        /// </summary>
        protected Action disposeWrapper;
        /// <summary>
        /// The errors of the apply in progress, by item id.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(owner.Configuration.Args.DeviceModel, id, owner.Configuration.Args.Logger)
        {
            _owner = owner;
        }

        public DeviceUxCategory UxCategory { get; protected set; }

        public Action<string> onConsole { get { return _owner.onConsole; } }
        public Action<string> toConsole { get { return _owner.toConsole; } }

        public void onException(string source, Exception ex) { _owner.onException(_module + " " + _name + ": " + source, ex); }

        public abstract void Link();
        public abstract void Update();
        public abstract void onInitialize();
        public abstract void onUpdate();
        public abstract void updateDevice(SOLNOTECBaseDevice device);
        protected abstract ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        /// <summary>
        /// Whether an apply ends by showing the device's page.
        /// </summary>
        protected virtual bool showsDisplay { get { return true; } }

        public virtual void onLicenseExpired()
        {
            isLicensed = false;
            Update();
        }

        public virtual void onIsLicensed()
        {
            isLicensed = true;
            Update();
        }

        /// <summary>
        /// The device shows as the host's own kind of device, without a page of its own.
        /// </summary>
        protected void nativeSettings(string kind)
        {
            Settings.hasUi = false;
            Settings.promptFields = false;
            Settings.isDevice = true;
            Settings.ui = kind;
            Settings.coverType = kind;
            Settings.uiTitle = kind;
        }

        /// <summary>
        /// The device has a page of its own, with the screen, fields and icons to set up.
        /// </summary>
        protected void pageSettings()
        {
            Settings.hasUi = true;
            Settings.promptScreen = true;
            Settings.promptFields = true;
            Settings.promptIcons = true;
        }

        /// <summary>
        /// Takes the applied values; an apply, not a validation, then runs finish.
        /// </summary>
        protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values, Action finish)
        {
            onConsole?.Invoke($"Apply {Global.moduleName} '{device?.Name}' {action} '{stepId}'");
            eDict.Clear();
            try
            {
                Configuration.Update(values);
                if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply) finish();
            }
            catch (Exception ex) { onException("apply " + stepId, ex); }
            return new ConfigurationItemErrors(eDict);
        }

        /// <summary>
        /// Reads the applied page into the paired entity, builds its commands and events anew,
        /// polls the device when asked, and shows its state.
        /// </summary>
        protected void applyPage<T>(T paired, SOLNOTECBaseDevice device = null, bool polling = false) where T : ICPLLCDevice, ICPLLCDeviceExtension
        {
            if (device != null) Device = device;
            paired.RetrieveAttributes();
            beginActions();
            paired.establishActions();
            beginEvents();
            paired.establishEvents();
            RaiseDefinitionChangedEvent();
            if (polling) startPolling();
            else stopPolling();
            paired.updateUIInitialize();
            paired.updateUI();
        }

        protected void showDisplay()
        {
            if (showsDisplay) onUpdate();
        }

        /// <summary>
        /// Sends every property again, as after the host has lost them.
        /// </summary>
        protected void resendProperties()
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
                foreach (var property in Properties.Values) PropertyChangeTracker.Report(property.Id, property.RawValue);
        }

        public virtual void Dispose()
        {
            stopPolling();
            disposeWrapper?.Invoke();
        }
    }
}
