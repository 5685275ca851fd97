/*
 * Links a snow-melt device to the platform through one paired snow-melt entity, with no native
 * mode. The constructor sets the snowmelt screen keys and the power icons, calls pageSettings,
 * then creates the entity and establishes its attributes and properties. Link, Update and the
 * setup-page hooks forward directly to that entity, and an apply finishes by applying its page.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedSnowMelt : CPLLCSDKPlatformExtension {

        private SOLNOTECSnowMeltDevice       _device;
        private CPLLCSDKDeviceSnowMelt    _paired;

        /// <summary>
        /// _paired is assigned only at the end of this constructor, and every other member
        /// dereferences it.
        /// </summary>
        public CPLLCSDKPairedSnowMelt(CPLLCSDKPlatform owner, SOLNOTECSnowMeltDevice device, bool testing = false) : base(owner, device.ID) {
            this.Device = device;
            this._device = device;

            this.Base = this;
            this.Entity = this;
            this.disposeWrapper = this._Dispose;

            this._module = "SDKPairedSnowMelt";

            this.isTesting = testing;
            Settings.isTesting = testing;

            this.UxCategory = DeviceUxCategory.Other;


            // These settings are filled before pageSettings runs and before the paired entity is
            // created.
            Settings.ui = "snowmelt";
            Settings.coverType = "snowmelt";
            Settings.uiTitle = "snowmelt";
            Settings.isDevice = true;
            Settings.iconClose = "power";
            Settings.iconOpen = "power_on";


            this.pageSettings();


            this._paired = new CPLLCSDKDeviceSnowMelt(this.Base, this._device);
            this._paired.establishAttributes(ApplyConfigurationItems);
            this._paired.establishProperties();
        }

        public override string ToString() { return $"SDKPairedSnowMelt {this._device.Name}"; }

        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' device");

            // The cast throws InvalidCastException for a device that is not a
            // SOLNOTECSnowMeltDevice.
            this._device = (SOLNOTECSnowMeltDevice)device;
        }

        /// <summary>
        /// Start-Up (Open)
        /// </summary>
        public override void Link() {
            onConsole?.Invoke($"Start-up {Global.moduleName} '{this._device.Name}';testing={isTesting}");

            this._name = this._device.Name;

            // The console and exception handlers are passed on before the entity links; the call
            // is not wrapped, so errors reach the caller.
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
