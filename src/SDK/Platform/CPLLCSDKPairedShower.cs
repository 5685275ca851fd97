/*
 * Links a shower device to the platform through a single paired shower entity, with no native
 * mode. The constructor fills the shower screen settings, including the owner's temperature scale,
 * calls pageSettings, then creates the paired entity and establishes its attributes and
 * properties. Every lifecycle call is forwarded straight to that entity, and an apply finishes by
 * applying its page.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedShower : CPLLCSDKPlatformExtension {

        private SOLNOTECShowerDevice       _device;
        private CPLLCSDKDeviceShower    _paired;

        /// <summary>
        /// Every other member assumes _paired exists, and it is assigned only here, at the end of
        /// construction.
        /// </summary>
        public CPLLCSDKPairedShower(CPLLCSDKPlatform owner, SOLNOTECShowerDevice device, bool testing = false) : base(owner, device.ID) {
            this.Device = device;
            this._device = device;

            this.Base = this;
            this.Entity = this;
            this.disposeWrapper = this._Dispose;

            this._module = "SDKPairedShower";

            this.isTesting = testing;
            Settings.isTesting = testing;

            this.UxCategory = DeviceUxCategory.Other;


            // The temperature scale is copied from the owner once, when the extension is built.
            Settings.tempScale = owner.tempScale;
            Settings.ui = "shower";
            Settings.coverType = "shower";
            Settings.uiTitle = "shower";
            Settings.isDevice = true;
            Settings.iconClose = "welcome";
            Settings.iconOpen = "welcome";


            this.pageSettings();


            this._paired = new CPLLCSDKDeviceShower(this.Base, this._device);
            this._paired.establishAttributes(ApplyConfigurationItems);
            this._paired.establishProperties();
        }

        public override string ToString() { return $"SDKPairedShower {this._device.Name}"; }

        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' device");

            // The cast throws InvalidCastException for a device that is not a
            // SOLNOTECShowerDevice.
            this._device = (SOLNOTECShowerDevice)device;
        }

        /// <summary>
        /// Start-Up (Open)
        /// </summary>
        public override void Link() {
            onConsole?.Invoke($"Start-up {Global.moduleName} '{this._device.Name}';testing={isTesting}");

            this._name = this._device.Name;

            // Linking is not wrapped in a try block, so an exception from the paired entity
            // reaches the caller.
            this._paired.onConsole = this.toConsole;
            this._paired.onException = this.onException;
            this._paired.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return applyPaired(this._device, action, stepId, values, this._Paired_configuration);
        }

        public override void Update() { this._paired.update(); }

        public override void onInitialize() { this._paired.updateUIInitialize(); }

        public override void onUpdate() { this._paired.updateUI(); }

        private void _Dispose() { this._paired?.Dispose(); }

        private void _Paired_configuration() {
            // Applies the page with the entity alone, with no device or flag arguments.
            this.applyPage(this._paired);
        }
    }
}
