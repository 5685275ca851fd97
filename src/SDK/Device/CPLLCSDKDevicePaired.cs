/*
 * Holds the screen, pin code and optional enable/disable controls that every paired device page
 * has, plus the device-specific controls a subclass adds, and drives each of them through the same
 * steps. Setup runs attributes, properties, actions and events across all of them; Link wires each
 * control's console and exception handlers and then publishes the first state. Each update marks
 * the device online by licence, calls the subclass's refresh to copy device state into the
 * controls, and publishes the result in one batched change. Publishing is skipped while the owner
 * is in error, initializing or unlicensed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// What the relay, shower, snow-melt, tri-state, shade and sensor bridges share: the screen,
    /// pin code and enable/disable controls, the device's own controls, and the run of setup,
    /// linking and updates. Host commands reach the model device through the controls' value
    /// handlers; the device's state reaches the host through refresh on every update.
    /// </summary>
    public abstract class CPLLCSDKDevicePaired<T> : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable where T : SOLNOTECBaseDevice
    {
        protected const string symbol = CPLLCSDKExtensionBase.consoleSymbol;
        protected readonly ICPLLCOwner owner;
        protected readonly T device;
        protected readonly CPLLCSDKDeviceSettings settings;
        protected readonly CPLLCSDKExtensionUIEnableDisable enableDisable;
        protected readonly CPLLCSDKExtensionUIScreen screen;
        protected readonly CPLLCSDKExtensionUIPinCode pinCode;
        protected readonly List<CPLLCSDKExtensionUIBase> controls = new List<CPLLCSDKExtensionUIBase>();
        private Action<string> console;

        public Action<string, Exception> onException;

        protected CPLLCSDKDevicePaired(ICPLLCOwner owner, T device)
        {
            this.owner = owner;
            this.device = device;
            settings = owner.Settings;
            // Without hasEnableDisable this stays null, which the all sequence filters out.
            if (settings.hasEnableDisable) enableDisable = new CPLLCSDKExtensionUIEnableDisable(owner, CPLLCSDKExtensionUIEnableDisable.eIconGear, 0);
            screen = new CPLLCSDKExtensionUIScreen(owner, device, settings, 10);
            pinCode = new CPLLCSDKExtensionUIPinCode(owner, device, settings, 20);
        }

        public Action<string> onConsole
        {
            get { return (owner == null || owner.isTesting) ? console : null; }
            set { console = value; }
        }

        private IEnumerable<CPLLCSDKExtensionUIBase> all
        {
            // A new sequence is built on each read, always in the order enable/disable, screen,
            // pin code, then the subclass controls.
            get { return new CPLLCSDKExtensionUIBase[] { enableDisable, screen, pinCode }.Concat(controls).Where(control => control != null); }
        }

        /// <summary>
        /// Copies the device's state into the controls and properties.
        /// </summary>
        protected abstract void refresh();

        public virtual void Link()
        {
            onConsole?.Invoke(symbol + GetType().Name + " " + device.Name + " linked, test = " + settings.isTesting);
            foreach (var control in controls)
            {
                // Subclass controls get the console field as stored, not the testing-filtered
                // onConsole.
                control.onConsole = console;
                control.onException = onException;
                control.Link(settings.isTesting);
            }
            screen.onConsole = console;
            screen.onException = onException;
            CPLLCSDKExtensionBase.linkEnableDisable(owner, enableDisable, device, enableDisableUI, console, onException, symbol);
            CPLLCSDKExtensionBase.linkPinCode(owner, pinCode, settings, device, console, onException, symbol);
            // refresh runs first so the controls hold the device's state before the first publish.
            refresh();
            updateUIInitialize();
            updateUI();
        }

        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(symbol + device.Name + " licensed = " + state);
            CPLLCSDKExtensionBase.setOnline(owner, device, state, onConsole, symbol);
        }

        public virtual void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                // The device step is opened before the controls add their items, so those items
                // fall inside it.
                owner.beginExtension(true);
                foreach (var control in all) control.establishAttributes();
                owner.endExtension(func);
            }
            catch (Exception ex) { onException?.Invoke(device.Name + " attributes", ex); }
        }

        public void RetrieveAttributes()
        {
            foreach (var control in all) control.retrieveAttributes();
            // hasPin comes from the pin code control only after every control has read its
            // attributes.
            settings.hasPin = pinCode.hasPinCode;
            // With no enable/disable control the page is shown as enabled.
            enableDisableUI(enableDisable?.State ?? true);
        }

        public virtual void establishProperties()
        {
            owner.Base.establishPropertiesUI();
            owner.Base.establishPropertiesMain();
            // Seeded from the device so the property has a value before the first update.
            owner.Properties[SOLNOTECProperty.available] = new SOLNOTECProperty<bool>(owner, SOLNOTECProperty.available) { Value = device.isAvailable };
            foreach (var control in all) control.establishProperties();
        }

        public void establishActions()
        {
            foreach (var control in all) control.establishActions();
        }

        public void establishEvents()
        {
            foreach (var control in all) control.establishEvents();
        }

        public void handleInitialization() { updateUIInitialize(); }

        public void enableDisableUI(bool state)
        {
            CPLLCSDKExtensionBase.showUI(owner, state ? page() : CPLLCSDKExtensionBase.disabledUI(settings, device, onConsole, symbol), state, onConsole);
        }

        private string page()
        {
            // The pin code markup comes before the control group; the screen and enable/disable
            // controls add none here.
            var ui = CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, settings.hasClick, settings.hasTileOnly, settings.hasPin)
                + CPLLCSDKUIX.uiPageBegin(settings.ui, true) + pinCode.createUI(15) + CPLLCSDKUIX.uiControlGroupBegin(settings.coverType, 12);
            foreach (var control in controls) ui += control.createUI(15);
            return ui + CPLLCSDKUIX.uiControlGroupEnd(12) + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter();
        }

        public void update()
        {
            // The online state is set outside the try, so an error from refresh or updateUI still
            // leaves it current.
            CPLLCSDKExtensionBase.setOnline(owner, device, owner.isLicensed, onConsole, symbol);
            try
            {
                refresh();
                updateUI();
            }
            catch (Exception ex) { onException?.Invoke(device.Name + " update", ex); }
        }

        /// <summary>
        /// The name the platform uses for update.
        /// </summary>
        public void Update() { update(); }

        /// <summary>
        /// Publishes the controls while the owner is licensed, set up and without error.
        /// </summary>
        public void updateUI()
        {
            if (owner.Base._hasError || owner.initializing || !owner.isLicensed) return;
            // A first publish after setup runs the one-time initialization before the regular
            // values.
            if (!owner.isInitialized) updateUIInitialize();
            // The batch makes the host see all property changes of one update together.
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                if (owner.Properties.TryGetValue(SOLNOTECProperty.available, out var available)) ((SOLNOTECProperty<bool>)available).Value = device.isAvailable;
                foreach (var control in all) control.updateUI();
            }
        }

        public void updateUIInitialize()
        {
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                if (owner.Properties.TryGetValue("coverType", out var coverType)) ((SOLNOTECProperty<string>)coverType).Value = settings.coverType;
                foreach (var control in all) control.initializeUI();
            }
            // The tile uses the open icon while the device is on and the close icon otherwise.
            CPLLCSDKExtensionBase.showTile(owner, device.isOn ? settings.iconOpen : settings.iconClose, settings.uiTitle, device.Name, onConsole);
            // This is set even when the owner is unlicensed, since this method has no licence
            // check.
            owner.isInitialized = true;
        }

        public virtual void Dispose()
        {
            foreach (var control in all) control.Dispose();
        }
    }
}
