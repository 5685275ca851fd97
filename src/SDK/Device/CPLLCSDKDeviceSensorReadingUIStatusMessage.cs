using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device.Manager
{
    /// <summary>
    /// The connection status line of a sensor page: empty while the sensor is reachable, a notice
    /// while it is not, and whether its events are on.
    /// </summary>
    public class CPLLCSDKDeviceSensorReadingUIStatusMessage
    {
        public const string propStatus = "propStatus";
        public const string propStatusIcon = "propStatusIcon";

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECBaseDevice device;
        private Action<string> console;
        private bool connected = true;

        public Action<string, Exception> onException;

        public CPLLCSDKDeviceSensorReadingUIStatusMessage(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        public void setConsole(Action<string> console) { this.console = console; }

        public void establishProperties()
        {
            owner.Properties[propStatus] = new SOLNOTECProperty<string>(owner, propStatus) { Value = statusText() ?? string.Empty };
            owner.Properties[propStatusIcon] = new SOLNOTECProperty<string>(owner, propStatusIcon) { Value = string.Empty };
        }

        public void SetLicenseIcon(bool eventsOn) { set(propStatusIcon, eventsOn ? "events" : "events_off"); }

        public void Update(bool connected)
        {
            this.connected = connected;
            console?.Invoke("status " + device?.Name + " connected " + connected);
            set(propStatus, statusText() ?? string.Empty);
        }

        /// <summary>
        /// The status line, or null while the sensor is connected.
        /// </summary>
        public string statusText()
        {
            return connected ? null : "Not connected";
        }

        private void set(string key, string value)
        {
            if (owner.Properties.TryGetValue(key, out var property)) ((SOLNOTECProperty<string>)property).Value = value;
        }
    }
}
