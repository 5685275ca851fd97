using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One reading of a solar gateway as a sensor: production, house use, grid import or export
    /// with power and energy on its power meter, or a battery with its charge level, power and
    /// temperature. Each update keeps only the values it is given and tells whether any changed.
    /// </summary>
    public class EnphaseSensor : SOLNOTECSensorDevice
    {
        public EnphaseSensor(SOLNOTECEnphase gateway, string id, string name)
        {
            ID = id;
            Address = gateway.Address;
            Name = name;
            Manufacturer = SOLNOTECEnphase.cManufacturer;
            powerMeter = new SOLNOTECPowerMeter();
        }

        public bool hasBatteryLevel { get; set; }
        /// <summary>
        /// Charge in percent, null until reported.
        /// </summary>
        public double? batteryLevel { get; private set; }
        /// <summary>
        /// Number of inverters producing, null until reported.
        /// </summary>
        public int? inverters { get; private set; }

        /// <summary>
        /// Power and energy; a null leaves that value as it was.
        /// </summary>
        public bool update(double? power, double? energy)
        {
            return update(null, power, null, energy);
        }

        /// <summary>
        /// Battery level, power and temperature; a null leaves that value as it was.
        /// </summary>
        public bool update(double? level, double? power, double? temperature)
        {
            return update(level, power, temperature, null);
        }

        public bool updateEnergy(double energy)
        {
            return update(null, null, null, energy);
        }

        public bool updateInverters(int? count)
        {
            if (count == null || count == inverters) return false;
            inverters = count;
            return true;
        }

        private bool update(double? level, double? power, double? temperature, double? energy)
        {
            var changed = false;
            lastSeen = DateTime.Now;
            if (level.HasValue && level != batteryLevel)
            {
                batteryLevel = level;
                changed = true;
            }
            if (power.HasValue && (!powerMeter.powerReported || powerMeter.power != power.Value))
            {
                powerMeter.power = power.Value;
                powerMeter.powerReported = true;
                changed = true;
            }
            if (energy.HasValue && (!powerMeter.energyReported || powerMeter.energy != energy.Value))
            {
                powerMeter.energy = energy.Value;
                powerMeter.energyReported = true;
                changed = true;
            }
            if (temperature.HasValue && (!temperatureReported || temperature.Value != this.temperature))
            {
                this.temperature = temperature.Value;
                temperatureReported = true;
                changed = true;
            }
            onConsole?.Invoke("EnphaseSensor " + ID + " level " + batteryLevel + ", power " + powerMeter.power + ", energy " + powerMeter.energy + ", changed " + changed);
            return changed;
        }
    }
}
