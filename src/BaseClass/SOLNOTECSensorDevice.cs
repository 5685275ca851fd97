/*
 * Defines a sensor device: climate, light and pressure readings, each with a has… flag for the
 * capability and a …Reported flag for a value that has been received, plus optional power, air
 * quality, water and gas meters. A meter left null counts as absent. Like the other device classes
 * it is a plain data holder, and setResetEnergy is an empty hook for a subclass to override.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECSensorDevice()
            : base()
        {
        }

        /// <summary>
        /// True when temperature and setpoints are in Celsius, false for Fahrenheit.
        /// </summary>
        public bool isCelsius { get; set; }

        /// <summary>
        /// DateTime.MinValue until the device is first seen.
        /// </summary>
        public DateTime lastSeen { get; set; } = DateTime.MinValue;

        public bool hasTemperature { get; set; }
        public double temperature { get; set; }
        public bool temperatureReported { get; set; }

        public bool hasHumidity { get; set; }
        public double humidity { get; set; }
        public bool humidityReported { get; set; }

        public bool hasAbsoluteHumidity { get; set; }
        public double absoluteHumidity { get; set; }
        public bool absoluteHumidityReported { get; set; }

        public bool hasPressure { get; set; }
        public double pressure { get; set; }
        /// <summary>
        /// The unit of pressure as the device gives it, for example hPa, kPa or inHg.
        /// </summary>
        public string pressureUnits { get; set; } = string.Empty;
        public bool pressureReported { get; set; }

        public bool hasLightLevel { get; set; }
        public double lightLevel { get; set; }
        public bool lightLevelReported { get; set; }

        public bool hasRelativeLight { get; set; }
        public double relativeLight { get; set; }
        public bool relativeLightReported { get; set; }

        public bool hasLightColorTemperature { get; set; }
        public double lightColorTemperature { get; set; }
        public bool lightColorTemperatureReported { get; set; }

        public bool hasInternalPhotosensor { get; set; }
        public bool internalPhotosensor { get; set; }
        public bool internalPhotosensorReported { get; set; }

        public bool hasExternalPhotosensor { get; set; }
        public bool externalPhotosensor { get; set; }
        public bool externalPhotosensorReported { get; set; }

        public SOLNOTECPowerMeter powerMeter { get; set; }
        public SOLNOTECAirQuality airQuality { get; set; }
        public SOLNOTECWaterMeter waterMeter { get; set; }
        public SOLNOTECGasMeter gasMeter { get; set; }

        /// <summary>
        /// Empty hook, called when the power meter has no onResetEnergy of its own.
        /// </summary>
        public virtual void setResetEnergy()
        {
        }
    }

    /// <summary>
    /// Power in watts, energy in watt-hours, voltage, current and frequency.
    /// </summary>
    public class SOLNOTECPowerMeter
    {
        public bool hasPower { get; set; }
        public double power { get; set; }
        public bool powerReported { get; set; }

        public bool hasEnergy { get; set; }
        public double energy { get; set; }
        public bool energyReported { get; set; }

        public bool hasVoltage { get; set; }
        public double voltage { get; set; }
        public bool voltageReported { get; set; }

        public bool hasAmperage { get; set; }
        public double amperage { get; set; }
        public bool amperageReported { get; set; }

        public bool hasFrequency { get; set; }
        public double frequency { get; set; }
        public bool frequencyReported { get; set; }

        public bool canResetEnergy { get; set; }
        /// <summary>
        /// When set, resetting the energy calls this instead of the device's setResetEnergy.
        /// </summary>
        public Action onResetEnergy;
    }

    public class SOLNOTECAirQuality
    {
        public bool hasIndex { get; set; }
        public double index { get; set; }
        public bool indexReported { get; set; }

        public bool hasVoc { get; set; }
        public double voc { get; set; }
        public bool vocReported { get; set; }

        public bool hasCarbonDioxide { get; set; }
        public double carbonDioxide { get; set; }
        public bool carbonDioxideReported { get; set; }

        public bool hasCarbonMonoxide { get; set; }
        public double carbonMonoxide { get; set; }
        public bool carbonMonoxideReported { get; set; }

        public bool hasRadon { get; set; }
        public double radon { get; set; }
        public bool radonReported { get; set; }

        public bool hasPm10 { get; set; }
        public double pm10 { get; set; }
        public bool pm10Reported { get; set; }

        public bool hasPm2p5 { get; set; }
        public double pm2p5 { get; set; }
        public bool pm2p5Reported { get; set; }

        public List<string> activeWarnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Flow and usage in gallons; usageSince is when the counted usage began.
    /// </summary>
    public class SOLNOTECWaterMeter
    {
        public bool isPresent { get; set; }

        public bool hasFlowRate { get; set; }
        public double flowRate { get; set; }
        public bool flowRateReported { get; set; }

        public bool hasUsageToday { get; set; }
        public double usageToday { get; set; }
        public bool usageTodayReported { get; set; }

        public bool hasUsageMonth { get; set; }
        public double usageMonth { get; set; }
        public bool usageMonthReported { get; set; }

        public DateTime usageSince { get; set; }
    }

    /// <summary>
    /// Usage in cubic metres; usageSince is when the counted total began.
    /// </summary>
    public class SOLNOTECGasMeter
    {
        public bool isPresent { get; set; }

        public bool hasUsageToday { get; set; }
        public double usageToday { get; set; }
        public bool usageTodayReported { get; set; }

        public bool hasTotal { get; set; }
        public double total { get; set; }
        public bool totalReported { get; set; }

        public DateTime usageSince { get; set; }
    }
}
