/*
 * Defines a fireplace on top of the on/off device: flame height, fan, pilot, thermostat with
 * setpoint and room temperature, a sleep timer in seconds, up to three lights and the current
 * errors. errorNames lists every error the fireplace can report, errors the ones active now. The
 * commands are empty hooks for a subclass to override.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECFirePlaceDevice : SOLNOTECRelayDevice
    {
        public SOLNOTECFirePlaceDevice()
            : base()
        {
        }

        public bool isCelsius { get; set; }

        public bool hasSetFlame { get; set; }
        public SOLNOTECRange flame { get; set; } = new SOLNOTECRange();

        public bool hasFan { get; set; }
        public bool fanIsOn { get; set; }
        public bool hasSetFan { get; set; }
        public SOLNOTECRange fanSpeed { get; set; } = new SOLNOTECRange();

        public bool hasPilot { get; set; }
        public bool pilot { get; set; }

        public bool hasThermostat { get; set; }
        public bool thermostatOn { get; set; }
        public SOLNOTECRange setpoint { get; set; } = new SOLNOTECRange();

        public bool hasRoomTemp { get; set; }
        public double roomTemp { get; set; }

        public bool hasSleepTimer { get; set; }
        /// <summary>
        /// Seconds left; sleepTimerMax of 0 or less means no limit.
        /// </summary>
        public long sleepTimer { get; set; }
        public long sleepTimerMax { get; set; }

        public SOLNOTECSubLight light { get; set; } = new SOLNOTECSubLight();
        public SOLNOTECSubLight upLight { get; set; } = new SOLNOTECSubLight();
        public SOLNOTECSubLight downLight { get; set; } = new SOLNOTECSubLight();

        public List<string> errorNames { get; set; } = new List<string>();
        public List<string> errors { get; set; } = new List<string>();

        public virtual void setFlame(long value)
        {
        }

        public virtual void setFanOn()
        {
        }

        public virtual void setFanOff()
        {
        }

        public virtual void setFanSpeed(long value)
        {
        }

        public virtual void setPilot(bool on)
        {
        }

        public virtual void setThermostat(bool on)
        {
        }

        public virtual void setSetpoint(double value)
        {
        }

        public virtual void setSleepTimer(long seconds)
        {
        }
    }
}
