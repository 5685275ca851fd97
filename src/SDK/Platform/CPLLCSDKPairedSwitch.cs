/*
 * Links a relay device to the platform through a paired relay entity, optionally with a SwitchInfo
 * companion that is linked and updated along with it and is given the info value. Applying
 * configuration goes through applyPaired; its last step applies the page with the device, passes
 * on info when it was received, shows the display and raises onApplied. The zone class reuses the
 * presence extension for a relay with fixed string arguments.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension {
        private SOLNOTECRelayDevice      _device;
        private CPLLCSDKDeviceRelay   _paired;
        private SwitchInfo            _switchInfo;
        private bool                  _plain;

        /// <summary>
        /// A switch: plain shows it as the host's own switch, without a page of its own.
        /// </summary>
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false, bool plain = false, SwitchInfo switchInfo = null) : this(owner, device, testing, "switch", "power_on", "power", "switch", "switch", "switchOn", "switchOn", plain, switchInfo) { }

        /// <summary>
        /// Fills the page keys and icons of this kind of relay, then creates the paired entity.
        /// </summary>
        protected CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string ui, string iconOpen, string iconClose, string coverType, string uiTitle, string uiOpen, string uiOpenFeedback, bool plain = false, SwitchInfo switchInfo = null) : base(owner, device.ID) {
            this.Device = device;
            this._device = device;
            this._plain = plain;
            this._switchInfo = switchInfo;

            this.Base = this;
            this.Entity = this;
            this.disposeWrapper = () => this._paired?.Dispose();

            this._module = "SDKPairedSwitch";

            this.isTesting = testing;
            Settings.isTesting = testing;

            if (plain) nativeSettings(coverType);
            else {
                Settings.ui = ui;
                Settings.coverType = coverType;
                Settings.uiTitle = uiTitle;
                Settings.isDevice = true;
                Settings.iconOpen = iconOpen;
                Settings.iconClose = iconClose;
                Settings.uiOpen = uiOpen;
                Settings.uiOpenFeedback = uiOpenFeedback;
                this.pageSettings();
            }

            this._paired = new CPLLCSDKDeviceRelay(this.Base, this._device);
            this._paired.establishAttributes(ApplyConfigurationItems);
            this._paired.establishProperties();
            if (plain) removePropertiesUI();
        }

        /// <summary>
        /// Raised after each apply has applied the page and shown the display.
        /// </summary>
        public Action<CPLLCSDKPairedSwitch> onApplied;
        /// <summary>
        /// assigned device as <code>SOLNOTECRelayDevice</code>
        /// </summary>
        public SOLNOTECRelayDevice Relay { get { return this._device; } }
        /// <summary>
        /// <code>true</code> if native switch is used.
        /// </summary>
        public bool isPlain { get { return this._plain; } }

        /// <summary>
        /// Returns the <code>Name</code> of the device.
        /// </summary>
        public override string ToString() {
            return $"SDKPairedSwitch {this._device.Name}";
        }
        /// <summary>
        /// Sets the Device
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' device");

            // The cast throws InvalidCastException for a device that is not a SOLNOTECRelayDevice.
            this._device = (SOLNOTECRelayDevice)device;
        }
        /// <summary>
        /// Start-Up (Open)
        /// </summary>
        public override void Link() {
            onConsole?.Invoke($"Start-up {Global.moduleName} '{this._device.Name}';testing={isTesting}");

            this._name = this._device.Name;

            this._paired.onConsole = this.toConsole;
            this._paired.onException = this.onException;
            this._paired.Link();

            // The companion is optional; when present it is linked after the paired entity, with
            // the same console and exception handlers.
            if (this._switchInfo != null) this._switchInfo.Link(this.toConsole, this.onException);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return applyPaired(this._device, action, stepId, values, this._Paired_configuration);
        }

        /// <summary>
        /// The companion, when present, is updated after the paired entity.
        /// </summary>
        public override void Update() { this._paired.update(); this._switchInfo?.Update(); }

        public override void onInitialize() { this._paired.updateUIInitialize(); }

        public override void onUpdate() { this._paired.updateUI(); }

        /// <summary>
        /// Event Handler.
        /// </summary>
        public bool deviceEvent(string name) {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' event {name}");

            return this._paired?.deviceEvent(name) ?? false;
        }

        private void _Paired_configuration() {
            this.applyPage(this._paired, this._device, true);

            // handleInfo runs only when a companion exists and Configuration.wasReceived("info") is true.
            if (this._switchInfo != null && Configuration.wasReceived("info")) this._switchInfo.handleInfo(Configuration.getBool("info"));

            showDisplay();
            onApplied?.Invoke(this);
        }
    }

    /// <summary>
    /// Passes fixed dimming, icon, occupancy and level keys to the presence base; all behaviour
    /// comes from that base.
    /// </summary>
    public class CPLLCSDKPairedZone : CPLLCSDKPairedPresence {

        public CPLLCSDKPairedZone(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device, testing, "dimming", "light_dimmer", "light_dimmer", "occupancy", "occupancy", "currentLevel", "currentLevel") { }
    }
}
