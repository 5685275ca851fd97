/*
 * Builds a paired sensor, either as the host's native sensor or as an entity with its own readings
 * page. For a page, settings come from the arguments or the kind's defaults, and a
 * CPLLCSDKDeviceSensorReadings owned by this entity then builds the page's items and properties.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform {

    public partial class CPLLCSDKPairedSensor {

        /// <summary>
        /// Builds the native entity, or the readings page with the given or the kind's default
        /// texts, icons and type. display names the label of each detail line; addAttributes may
        /// add items to the page before it is handed to the host.
        /// </summary>
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing, bool native, SOLNOTECSensorKind kind, string textOn, string textOff, string type, string iconOn, string iconOff, IEnumerable<KeyValuePair<string, string>> display, Action<CPLLCSDKPairedSensor> addAttributes) : base(owner, device.ID) {
            this.Device = device;
            this._device = device;
            this._kind = kind;

            // The sensor is its own base and entity, so helpers reporting through the owner reach
            // this object.
            this.Base = this;
            this.Entity = this;
            // Dispose runs this, releasing the readings helper and the native part, either of
            // which may be null.
            this.disposeWrapper = this._Dispose;

            this._module = "SDKPairedSensor";

            this.isTesting = testing;
            Settings.isTesting = testing;

            this.UxCategory = DeviceUxCategory.Sensor;

            if (native) {
                this.UpdateNative();
                return;
            }

            _DefaultValues(kind, out var defaultOn, out var defaultOff);
            // The first call gives the kind's on and off texts; the second, also using the device,
            // gives the default type and the option used for the title and both icons.
            _DefaultValues(kind, device, out var defaultType, out var defaultOption);

            Settings.ui = type ?? defaultType;
            // coverType keeps the default type even when a type is passed for ui.
            Settings.coverType = defaultType;
            Settings.uiTitle = defaultOption;
            Settings.textOpen = textOn ?? defaultOn;
            Settings.textClose = textOff ?? defaultOff;
            Settings.iconOpen = iconOn ?? defaultOption;
            Settings.iconClose = iconOff ?? defaultOption;
            // A null display adds no lines; a repeated key keeps its last label.
            foreach (var line in display ?? new KeyValuePair<string, string>[0]) Settings.details[line.Key] = line.Value;

            this.pageSettings();

            this._paired = new CPLLCSDKDeviceSensorReadings(this.Base, this._device, kind);
            // Set before establishAttributes so the callback, which receives this sensor, is in
            // place when the page's items are built.
            if (addAttributes != null) this._paired.addAttributes = () => addAttributes(this);
            this._paired.establishAttributes(ApplyConfigurationItems);
            this._paired.establishProperties();
        }

        private void _Dispose() {
            this._paired?.Dispose();
            this._native?.Dispose();
        }
    }
}
