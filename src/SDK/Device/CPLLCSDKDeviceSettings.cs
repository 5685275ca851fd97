using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// How a device shows on the panels and which setup prompts it offers: page and tile keys,
    /// icons and texts for the close, open and stop buttons, feature switches and the display
    /// temperature scale.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public const string celsius = "Celsius";
        public const string fahrenheit = "Fahrenheit";

        public bool isTesting;
        public bool isDevice;
        public bool hasUi = true;
        public bool hasEvents = true;
        public bool hasActions;
        public bool hasEnableDisable;
        public bool hasHome;
        public bool hasRoom = true;
        public bool hasClick;
        public bool hasTileOnly;
        public bool hasPin;
        public bool hasAuto;
        public bool hasOpen = true;
        public bool hasClose = true;
        public bool locShowAll;

        public bool promptScreen;
        public bool promptFields;
        public bool promptAuto;
        public bool promptAutoSeconds;
        public bool promptStop;
        public bool promptTransition;
        public bool promptIcons;
        public bool promptPolling;

        public string ui = string.Empty;
        public string coverType = string.Empty;
        public string uiTitle = string.Empty;
        public string tempScale = string.Empty;
        public string defAuto = string.Empty;
        public string uiAutoMinutes = string.Empty;
        public string uiAutoSeconds = string.Empty;

        public string iconOpen = string.Empty;
        public string textOpen = "Open";
        public string uiOpen = string.Empty;
        public string uiOpenFeedback = string.Empty;
        public string uiOpening = string.Empty;
        public string iconClose = string.Empty;
        public string textClose = "Close";
        public string uiClose = string.Empty;
        public string uiCloseFeedback = string.Empty;
        public string uiClosing = string.Empty;
        public string iconStop = string.Empty;
        public string textStop = "Stop";
        public string uiStop = string.Empty;

        /// <summary>
        /// Whether temperatures show in Celsius: the chosen scale when one is set, else the
        /// device's own unit.
        /// </summary>
        public bool isCelsius(bool deviceIsCelsius)
        {
            if (tempScale == celsius) return true;
            if (tempScale == fahrenheit) return false;
            return deviceIsCelsius;
        }

        /// <summary>
        /// The label of a detail line; an empty label hides the line.
        /// </summary>
        public string uiDetail(string key)
        {
            return key != null && details.TryGetValue(key, out var label) ? label : key ?? string.Empty;
        }

        /// <summary>
        /// Labels given to detail lines by key.
        /// </summary>
        public readonly Dictionary<string, string> details = new Dictionary<string, string>();
    }
}
