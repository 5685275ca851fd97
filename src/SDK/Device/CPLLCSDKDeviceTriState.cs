/*
 * Bridges an open/close/stop device to three UI controls and maps its state back onto them. The
 * constructor builds an open/close toggle, a stop button only when the device reports hasStop, and
 * a 0 to 100 position slider. Each control sends commands to the device only while
 * settings.isDevice is set. The slider joins the controls only in establishAttributes, so
 * hasPosition must be set before that call, as the shade subclass does in its constructor. refresh
 * turns the device's move state and position into the toggle's value and the slider's value.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device that opens, closes and stops, such as a shade: open and close buttons, a stop
    /// button when the device has one, and a position from 0 (closed) to 100 (open) when
    /// hasPosition is set before establishAttributes.
    /// </summary>
    public class CPLLCSDKDeviceTriState : CPLLCSDKDevicePaired<SOLNOTECTriStateDevice>
    {
        /// <summary>
        /// The numbers 30, 35 and 40 passed below set the order of the toggle, the stop button and
        /// the slider among the controls.
        /// </summary>
        protected readonly CPLLCSDKExtensionUIToggle openClose;
        /// <summary>
        /// Stays null when the device has no stop, so it must be checked before use.
        /// </summary>
        protected readonly CPLLCSDKExtensionUIButton stop;
        protected readonly CPLLCSDKExtensionUISlider<long> positionSlider;

        public bool hasPosition = true;

        public CPLLCSDKDeviceTriState(ICPLLCOwner owner, SOLNOTECTriStateDevice device) : base(owner, device)
        {
            // The close button is the toggle's off state and the open button its on state, so
            // onValueChanged receives true for open.
            openClose = new CPLLCSDKExtensionUIToggle(owner, device, settings, 30, CPLLCSDKUIX.closeButton(settings), CPLLCSDKUIX.openButton(settings)) { hasSave = false };
            openClose.onValueChanged = open =>
            {
                onConsole?.Invoke(symbol + device.Name + " open " + open + ", device " + settings.isDevice);
                // Without isDevice the change is only logged and nothing reaches the device.
                if (!settings.isDevice) return;
                if (open) this.device.setOpen();
                else this.device.setClose();
            };
            // Any toggle press restarts the pin-code unlock time, so a user who keeps operating
            // the shade stays unlocked.
            openClose.onButtonPressed = () => pinCode.timerExtend();
            controls.Add(openClose);
            if (device.hasStop)
            {
                stop = new CPLLCSDKExtensionUIButton(owner, "stop", 35, new CPLLCSDKUIXButton { key = "stop", icon = settings.iconStop, text = settings.textStop, uiText = settings.uiStop, active = true, hasAction = true });
                stop.onButtonPressed = () => { if (settings.isDevice) this.device.setStop(); };
                controls.Add(stop);
            }
            positionSlider = new CPLLCSDKExtensionUISlider<long>(owner, "position", 40, "%") { hasSave = false };
            // The 0 to 100 range in steps of 1 matches the "%" units and the device's
            // closed-to-open position scale.
            positionSlider.setRange(0, 100, 1);
            positionSlider.onValueChanged = position => { if (settings.isDevice) this.device.setPosition(position); };
        }

        public override void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            // The Contains check keeps a repeated establishAttributes from adding the slider
            // twice.
            if (hasPosition && !controls.Contains(positionSlider)) controls.Add(positionSlider);
            base.establishAttributes(func);
        }

        /// <summary>
        /// Open while opening or not fully closed, closed while closing or at 0.
        /// </summary>
        protected override void refresh()
        {
            // Example: state opening at position 0 shows open; state closing at 50 shows closed;
            // any other state at 50 shows open, and at 0 shows closed.
            openClose.setValue(device.state == SOLNOTECMoveState.opening || (device.state != SOLNOTECMoveState.closing && device.position > 0));
            // Rounds to the nearest whole percent, so 49.6 shows as 50.
            positionSlider.setValue((long)Math.Round(device.position));
        }
    }
}
