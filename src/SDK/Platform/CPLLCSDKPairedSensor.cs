/*
 * Wraps a sensor device as a platform extension that drives either a native sensor entity or a
 * paired readings entity, chosen by whether _native is set. Calls from the platform (Link, Update,
 * onInitialize, onUpdate and licence changes) go to whichever of the two exists. Applying
 * configuration goes through applyPaired, with _Paired_configuration as the step that finishes the
 * apply. Static helpers supply default on/off texts and display types for each sensor kind. Link
 * dereferences the entity for the chosen mode, so that entity must be assigned before Link runs.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {

    public partial class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension {

        /// <summary>
        /// Replaced by updateDevice; every log line and the Sensor property read the current value.
        /// </summary>
        private SOLNOTECSensorDevice _device;
        private SOLNOTECSensorKind   _kind;

        /// <summary>
        /// When _native is non-null every lifecycle method goes to it; otherwise _paired is used
        /// and must then be non-null.
        /// </summary>
        private CPLLCSDKDeviceSensorReadings _paired;
        private CPLLCSDKDeviceSensor         _native;

        /// <summary>
        /// Raised only at the end of a paired-mode apply, after the display is shown; native mode
        /// never invokes it.
        /// </summary>
        public Action<CPLLCSDKPairedSensor> onApplied;

        /// <summary>
        /// Convenience constructor that takes the native/paired choice from owner.useNativeSensors
        /// instead of a caller flag; every other argument passes straight through.
        /// </summary>
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing = false, SOLNOTECSensorKind kind = SOLNOTECSensorKind.none, string textOn = null, string textOff = null, string type = null, string iconOn = null, string iconOff = null, IEnumerable<KeyValuePair<string, string>> display = null, Action<CPLLCSDKPairedSensor> addAttributes = null) : this(owner, device, testing, owner.useNativeSensors, kind, textOn, textOff, type, iconOn, iconOff, display, addAttributes) { }

        /// <summary>
        /// assigned SOLNOTEC device.
        /// </summary>
        public SOLNOTECSensorDevice Sensor { get { return this._device; } }
        /// <summary>
        /// <code>true</code> if the native sensor is used.
        /// </summary>
        public           bool   isNative { get { return this._native != null; } }

        /// <summary>
        /// Returns the <code>Name</code> of the device.
        /// </summary>
        public override string ToString() {
            return $"SDKPairedSensor {this._device.Name}";
        }
        /// <summary>
        /// Returns the <code>SOLNOTECSensorKind</code>.
        /// </summary>
        public SOLNOTECSensorKind Kind { get { return this._kind; } }

        /// <summary>
        /// Default on/off texts by kind, for example occupancy gives Occupied and Vacant; any other
        /// kind, including none, falls back to a pair of symbol characters.
        /// </summary>
        private static void _DefaultValues(SOLNOTECSensorKind kind, out string textOn, out string textOff) {
            switch (kind) {
                case SOLNOTECSensorKind.contactClosure: textOn = "Closed"; textOff = "Open"; break;
                case SOLNOTECSensorKind.occupancy: textOn = "Occupied"; textOff = "Vacant"; break;
                case SOLNOTECSensorKind.water: textOn = "Wet"; textOff = "Dry"; break;
                default: textOn = "\x25CF"; textOff = "\x25CB"; break;
            }
        }

        /// <summary>
        /// Picks the type and option strings for a kind. For none, the option comes from the
        /// device's capabilities; any other unlisted kind gets display and button.
        /// </summary>
        private static void _DefaultValues(SOLNOTECSensorKind kind, SOLNOTECSensorDevice device, out string type, out string option) {
            switch (kind) {
                case SOLNOTECSensorKind.occupancy: type = "occupancy"; option = "occupancy"; break;
                case SOLNOTECSensorKind.contactClosure: type = "contact"; option = "sourceState"; break;
                case SOLNOTECSensorKind.water: type = "water"; option = "wetDry"; break;
                case SOLNOTECSensorKind.none:
                    type = "display";
                    option = SDKPairedSensorDisplayAttribute(device);
                    break;
                default: type = "display"; option = "button"; break;
            }
        }

        /// <summary>
        /// Checks capabilities in a fixed order and returns at the first match, so a device with
        /// both temperature and a power meter gives tempHumidity. A device with none of these
        /// capabilities also gets tempHumidity. A null water or gas meter counts as absent.
        /// </summary>
        private static string SDKPairedSensorDisplayAttribute(SOLNOTECSensorDevice device) {
            var meter = device.powerMeter;

            if (device.hasTemperature || device.hasHumidity) return "tempHumidity";
            if (device.waterMeter?.isPresent ?? false) return "water";
            if (device.gasMeter?.isPresent ?? false) return "gas";
            if (meter != null && (meter.hasPower || meter.hasEnergy)) return "reading";
            if (device.hasLightLevel) return "brightness";

            return "tempHumidity";
        }

        /// <summary>
        /// Switches to native mode: applies the native sensor settings, copies polling support into
        /// the polling prompt, removes the paired property UI, then creates the native entity and
        /// has its attributes report back through ApplyConfigurationItems.
        /// </summary>
        private void UpdateNative() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' native {this.Kind}");

            nativeSettings("sensor");
            Settings.promptPolling = this._device.hasPolling;

            removePropertiesUI();

            this._native = new CPLLCSDKDeviceSensor(this, this._device, this.Kind);
            this._native.establishAttributes(ApplyConfigurationItems);
        }
        /// <summary>
        /// Updates the sensor device.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' device");

            // The cast throws InvalidCastException if a device of another type is passed.
            this._device = (SOLNOTECSensorDevice)device;
        }
        /// <summary>
        /// Start-Up (Open)
        /// </summary>
        public override void Link() {
            onConsole?.Invoke($"Start-up {Global.moduleName} '{this._device.Name}';testing={isTesting},native={isNative}");

            _name = this._device.Name;

            // A failure while linking goes to onException rather than up to the platform.
            try {
                if (this._native != null) {
                    this._native.onConsole = this.toConsole;
                    this._native.onException = this.onException;
                    this._native.Link();
                }
                else {
                    this._paired.onConsole = this.toConsole;
                    this._paired.onException = this.onException;
                    this._paired.Link();
                }
            }
            catch (Exception ex) { onException("startup native device", ex); }
        }

        /// <summary>
        /// In native mode the licence state goes to the native entity as false; paired mode keeps
        /// the base handling. onIsLicensed follows the same split with true.
        /// </summary>
        public override void onLicenseExpired() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' lost license");

            if (this._native != null) this._native.licenseStateChanged(false);
            else base.onLicenseExpired();
        }

        public override void onIsLicensed() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' is licensed");

            if (this._native != null) this._native.licenseStateChanged(true);
            else base.onIsLicensed();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return applyPaired(this._device, action, stepId, values, this._Paired_configuration);
        }

        public override void Update() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' native={isNative},licensed={isLicensed},available={this._device.isAvailable}");

            // Native updates are skipped while unlicensed; paired updates run whatever the licence
            // state.
            if (this._native != null) { if (isLicensed) _NativeUpdate(); }
            else this._paired.update();
        }

        public override void onInitialize() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' Setup Device - Initialize");

            if (this._native != null) _NativeUpdate();
            else this._paired.updateUIInitialize();
        }

        public override void onUpdate() {
            onConsole?.Invoke($"Update {Global.moduleName} '{this._device.Name}' Setup Device - Update");

            if (this._native != null) _NativeUpdate();
            else this._paired.updateUI();
        }

        /// <summary>
        /// resendProperties runs after the native update, so the properties are sent again once the
        /// entity has new values.
        /// </summary>
        private void _NativeUpdate() { this._native.Update(); resendProperties(); }

        /// <summary>
        /// The display is shown only in paired mode.
        /// </summary>
        protected override bool showsDisplay { get { return this._native == null; } }

        /// <summary>
        /// Finishes an apply. Native mode re-initialises the entity, raises the definition-changed
        /// event, pushes an update and polls if the device supports polling. Paired mode applies
        /// the page with the flag set to false, shows the display and raises onApplied.
        /// </summary>
        private void _Paired_configuration() {
            if (this._native != null) {
                this._native.handleInitialization();

                RaiseDefinitionChangedEvent();
                this._native.Update();

                if (this._device.hasPolling) this._device.pollingUpdate();
            }
            else {
                this.applyPage(this._paired, this._device, false);

                showDisplay();
                onApplied?.Invoke(this);
            }
        }
    }
}
