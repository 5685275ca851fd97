using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A relay on a device page: the open button switches it on, the close button off, and its
    /// state shows on the same control.
    /// </summary>
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevicePaired<SOLNOTECRelayDevice>
    {
        protected readonly CPLLCSDKExtensionUIToggle power;

        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : base(owner, device)
        {
            power = new CPLLCSDKExtensionUIToggle(owner, device, settings, 30, CPLLCSDKUIX.closeButton(settings), CPLLCSDKUIX.openButton(settings)) { hasSave = false };
            power.onValueChanged = on =>
            {
                onConsole?.Invoke(symbol + device.Name + " relay " + on + ", device " + settings.isDevice);
                if (!settings.isDevice) return;
                if (on) this.device.setOn();
                else this.device.setOff();
            };
            power.onButtonPressed = () => pinCode.timerExtend();
            controls.Add(power);
        }

        protected override void refresh() { power.setValue(device.isOn); }

        /// <summary>
        /// Fires the owner event of that name; false when there is none.
        /// </summary>
        public bool deviceEvent(string name)
        {
            if (name == null || !owner.Events.TryGetValue(name, out var raised)) return false;
            raised.Trigger();
            return true;
        }
    }
}
