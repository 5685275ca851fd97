/*
 * Publishes each reading the sensor reports as a double property on the owner and keeps those
 * values current. The readings iterator yields the same five key/value pairs on every pass, with
 * null where the device, or its missing power meter, has no value. establishProperties creates a
 * property for each non-null pair and, for any kind other than none, a bool state property.
 * refresh then writes only into properties that already exist, so a reading that was absent at
 * establish time is never added later.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A sensor as the host's own sensor: each reading the device has is a property
    /// (temperature in the device's unit, humidity, power, energy, light level), and a sensor of
    /// a kind other than none also has its on/off state.
    /// </summary>
    public class CPLLCSDKDeviceSensor : CPLLCSDKDevicePaired<SOLNOTECSensorDevice>
    {
        /// <summary>
        /// These keys are also the property names, and refresh finds the properties created by
        /// establishProperties through them.
        /// </summary>
        public const string propTemperature = "temperature";
        public const string propHumidity = "humidity";
        public const string propPower = "power";
        public const string propEnergy = "energy";
        public const string propLightLevel = "lightLevel";
        public const string propState = "sensorState";

        /// <summary>
        /// Only decides whether the on/off state property is created; the readings do not depend on
        /// it.
        /// </summary>
        private readonly SOLNOTECSensorKind kind;

        public CPLLCSDKDeviceSensor(ICPLLCOwner owner, SOLNOTECSensorDevice device, SOLNOTECSensorKind kind) : base(owner, device)
        {
            this.kind = kind;
        }

        /// <summary>
        /// An iterator, so each enumeration reads the device again and refresh always sees current
        /// values.
        /// </summary>
        private IEnumerable<KeyValuePair<string, double?>> readings
        {
            get
            {
                // Read once per pass; when there is no meter, both power and energy come out null.
                var meter = device.powerMeter;
                yield return new KeyValuePair<string, double?>(propTemperature, device.hasTemperature ? device.temperature : (double?)null);
                yield return new KeyValuePair<string, double?>(propHumidity, device.hasHumidity ? device.humidity : (double?)null);
                yield return new KeyValuePair<string, double?>(propPower, meter != null && meter.hasPower ? meter.power : (double?)null);
                yield return new KeyValuePair<string, double?>(propEnergy, meter != null && meter.hasEnergy ? meter.energy : (double?)null);
                yield return new KeyValuePair<string, double?>(propLightLevel, device.hasLightLevel ? device.lightLevel : (double?)null);
            }
        }

        public override void establishProperties()
        {
            base.establishProperties();
            // A null value means the device lacks that reading, so no property is made and the key
            // stays absent.
            foreach (var reading in readings)
                if (reading.Value.HasValue) owner.Properties[reading.Key] = new SOLNOTECProperty<double>(owner, reading.Key) { Value = reading.Value.Value };
            // With kind none the state key never exists, which is what makes the TryGetValue in
            // refresh skip it.
            if (kind != SOLNOTECSensorKind.none) owner.Properties[propState] = new SOLNOTECProperty<bool>(owner, propState) { Value = device.isOn };
        }

        protected override void refresh()
        {
            // Properties under these keys were created as SOLNOTECProperty<double> in
            // establishProperties, which the cast depends on; a reading that has since gone null
            // keeps its last value.
            foreach (var reading in readings)
                if (reading.Value.HasValue && owner.Properties.TryGetValue(reading.Key, out var property)) ((SOLNOTECProperty<double>)property).Value = reading.Value.Value;
            // Updates the state only when establishProperties created it, that is, when kind is
            // not none.
            if (owner.Properties.TryGetValue(propState, out var state)) ((SOLNOTECProperty<bool>)state).Value = device.isOn;
        }
    }
}
