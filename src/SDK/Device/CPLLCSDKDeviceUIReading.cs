using System;
using System.Collections.Generic;
using SOLNOTEC.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// One sensor reading with an installer threshold under Key: the reading is above when its
    /// value reaches the threshold, or below it when isInverted. A reading whose event keys are
    /// set raises those events as it crosses the threshold; a threshold of 0 is off.
    /// </summary>
    public class CPLLCSDKDeviceUIReading
    {
        public string Kind = string.Empty;
        public string Title = string.Empty;
        public string Key = string.Empty;
        public string getText = string.Empty;
        public string getIcon = string.Empty;
        public string eventAbove = string.Empty;
        public string eventBelow = string.Empty;
        public bool isInverted;
        public Func<bool> Available = () => false;
        public Func<bool> Active = () => false;
        public Func<double> UI = () => 0;

        public long Threshold;
        public SOLNOTECChangeEvent Event;

        public string DetailText()
        {
            return Title + (isInverted ? " <= " : " >= ") + Threshold;
        }

        /// <summary>
        /// Whether the current value is past the threshold.
        /// </summary>
        public bool isPast()
        {
            var value = UI();
            return isInverted ? value <= Threshold : value >= Threshold;
        }

        public static void establishAttributes(ICPLLCOwner owner, IEnumerable<CPLLCSDKDeviceUIReading> readings, Action<string> console)
        {
            foreach (var reading in readings)
            {
                if (!reading.Available()) continue;
                console?.Invoke("reading attribute " + reading.Key);
                owner.Configuration.addNumber(reading.Key, reading.Title, "Threshold for " + reading.getText + ", 0 for none", (int)reading.Threshold, false, false);
            }
        }

        public static void retrieveAttributes(ICPLLCOwner owner, IEnumerable<CPLLCSDKDeviceUIReading> readings, Action<string> console)
        {
            foreach (var reading in readings)
                if (reading.Available()) reading.Threshold = owner.Configuration.getLong(reading.Key);
        }

        /// <summary>
        /// Drops the events of every reading.
        /// </summary>
        public static void establishEvents(ICPLLCOwner owner, IEnumerable<CPLLCSDKDeviceUIReading> readings, Action<string> console)
        {
            foreach (var reading in readings)
            {
                SOLNOTECEvent.Remove(owner, reading.eventAbove);
                SOLNOTECEvent.Remove(owner, reading.eventBelow);
                reading.Event = null;
            }
        }

        /// <summary>
        /// Creates the events of the available readings that name them.
        /// </summary>
        public static void establishEvents(IEnumerable<CPLLCSDKDeviceUIReading> readings, Func<string, string, string, string, SOLNOTECChangeEvent> create, Action<string> console)
        {
            foreach (var reading in readings)
            {
                if (!reading.Available() || string.IsNullOrEmpty(reading.eventAbove) || string.IsNullOrEmpty(reading.eventBelow)) continue;
                console?.Invoke("reading events " + reading.eventAbove + " " + reading.eventBelow);
                reading.Event = create(reading.eventAbove, reading.Title, reading.eventBelow, reading.Title);
            }
        }

        /// <summary>
        /// Passes each reported reading with a threshold to its events.
        /// </summary>
        public static void establishEvents(IEnumerable<CPLLCSDKDeviceUIReading> readings, Action<string> console)
        {
            foreach (var reading in readings)
                if (reading.Event != null && reading.Threshold != 0 && reading.Available() && reading.Active())
                    reading.Event.Update(reading.isPast());
        }
    }
}
