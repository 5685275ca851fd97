using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Wiring shared by the device bridges: connecting their enable/disable, pin code and light
    /// controls, and publishing the page, tile and online state to the owner's properties.
    /// </summary>
    public static class CPLLCSDKExtensionBase
    {
        public const string consoleSymbol = "SDK> ";

        public const string propUI = "propUI";
        public const string propUIEnabled = "propUIEnabled";
        public const string propUIMessage = "propUIMessage";
        public const string propTileIcon = "propTileIcon";
        public const string propTileTitle = "propTileTitle";
        public const string propTileText = "propTileText";
        public const string propOnline = "online";

        /// <summary>
        /// Converts between Celsius and Fahrenheit when the two scales differ, rounded to 0.1.
        /// </summary>
        public static double convertTemperature(double value, bool fromCelsius, bool toCelsius)
        {
            if (fromCelsius == toCelsius) return value;
            return Math.Round(toCelsius ? (value - 32) * 5 / 9 : value * 9 / 5 + 32, 1);
        }

        /// <summary>
        /// Passes enable/disable changes to onChange; without the control nothing is wired.
        /// </summary>
        public static void linkEnableDisable(ICPLLCOwner owner, CPLLCSDKExtensionUIEnableDisable control, SOLNOTECBaseDevice device, Action<bool> onChange, Action<string> console, Action<string, Exception> onException, string symbol)
        {
            if (control == null) return;
            control.onConsole = console;
            control.onException = onException;
            control.onValueChanged = state =>
            {
                control.onConsole?.Invoke(symbol + device?.Name + " enabled " + state);
                onChange?.Invoke(state);
            };
            control.Link(owner.isTesting);
        }

        public static void linkPinCode(ICPLLCOwner owner, CPLLCSDKExtensionUIPinCode control, CPLLCSDKDeviceSettings settings, SOLNOTECBaseDevice device, Action<string> console, Action<string, Exception> onException, string symbol)
        {
            if (control == null) return;
            control.onConsole = console;
            control.onException = onException;
            control.onPinLocked = () => settings.hasPin = control.hasPinCode;
            control.onPinUnLocked = () => settings.hasPin = control.hasPinCode;
            control.Link(settings.isTesting);
        }

        /// <summary>
        /// Connects the level slider or the on/off switch of a sub-light to it and shows its
        /// current state; a light that is not present gets neither.
        /// </summary>
        public static void linkSubLight(ICPLLCOwner owner, CPLLCSDKDeviceSettings settings, SOLNOTECBaseDevice device, Func<SOLNOTECSubLight> light, string name, bool secondary,
            CPLLCSDKExtensionUIToggleSlider<long> level, CPLLCSDKExtensionUIToggleSwitch onOff, Action<string> console, Action<string, Exception> onException, string symbol)
        {
            var current = light();
            console?.Invoke(symbol + device.Name + " " + name + " present=" + current?.isPresent + " secondary=" + secondary);
            if (current == null || !current.isPresent) return;
            if (level != null)
            {
                level.onConsole = console;
                level.onException = onException;
                level.onValueChanged = value => { if (settings.isDevice) light().setLevel(value / 100.0); };
                level.setValue((long)Math.Round(current.level * 100));
            }
            if (onOff != null)
            {
                onOff.onConsole = console;
                onOff.onException = onException;
                onOff.onValueChanged = value => { if (settings.isDevice) light().setOn(value); };
                onOff.setValue(current.isOn);
            }
        }

        /// <summary>
        /// The device shows online while the state holds and the device is available.
        /// </summary>
        public static void setOnline(ICPLLCOwner owner, SOLNOTECBaseDevice device, bool state, Action<string> console, string symbol)
        {
            var online = state && (device?.isAvailable ?? false);
            console?.Invoke(symbol + device?.Name + " online " + online);
            if (owner.Properties.TryGetValue(propOnline, out var property)) ((SOLNOTECProperty<bool>)property).Value = online;
        }

        public static void showUI(ICPLLCOwner owner, string ui, bool state, Action<string> console)
        {
            showUI(owner, ui, state, string.Empty, console);
        }

        /// <summary>
        /// Publishes the page markup, whether it is usable, and a message to show over it.
        /// </summary>
        public static void showUI(ICPLLCOwner owner, string ui, bool state, string message, Action<string> console)
        {
            console?.Invoke(consoleSymbol + "showUI " + state + " " + message);
            set(owner, propUI, ui ?? string.Empty);
            set(owner, propUIMessage, message ?? string.Empty);
            if (owner.Properties.TryGetValue(propUIEnabled, out var enabled)) ((SOLNOTECProperty<bool>)enabled).Value = state;
        }

        public static void showTile(ICPLLCOwner owner, string icon, string title, string text, Action<string> console)
        {
            console?.Invoke(consoleSymbol + "showTile " + icon + " " + title + " " + text);
            set(owner, propTileIcon, icon ?? string.Empty);
            set(owner, propTileTitle, title ?? string.Empty);
            set(owner, propTileText, text ?? string.Empty);
        }

        /// <summary>
        /// The page shown while the device is disabled: its title and a notice, nothing to press.
        /// </summary>
        public static string disabledUI(CPLLCSDKDeviceSettings settings, SOLNOTECBaseDevice device, Action<string> console, string symbol)
        {
            console?.Invoke(symbol + device?.Name + " disabledUI");
            return CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, false, true, false)
                + CPLLCSDKUIX.uiPageBegin("disabled", true)
                + CPLLCSDKUIX.uiControl("text", settings.uiTitle, 4, " value=\"Disabled\"")
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private static void set(ICPLLCOwner owner, string key, string value)
        {
            if (owner.Properties.TryGetValue(key, out var property)) ((SOLNOTECProperty<string>)property).Value = value;
        }
    }
}
