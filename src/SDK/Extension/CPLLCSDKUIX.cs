using System;
using System.Text;
using System.Text.RegularExpressions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// One button of a device page: its icon, its text, the text shown once pressed, and whether
    /// it is active and sends a command.
    /// </summary>
    public class CPLLCSDKUIXButton
    {
        public string key = string.Empty;
        public string icon = string.Empty;
        public string text = string.Empty;
        public string uiText = string.Empty;
        public bool active;
        public bool hasAction;
    }

    /// <summary>
    /// Builds the markup of the device pages the panels show: header, pages, control and button
    /// groups, and footer. Each element is one line indented by the given number of spaces.
    /// </summary>
    public static class CPLLCSDKUIX
    {
        public static CPLLCSDKUIXButton closeButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton { key = "close", icon = settings.iconClose, text = settings.textClose, uiText = settings.uiCloseFeedback, active = settings.hasClose, hasAction = settings.hasClose };
        }

        public static CPLLCSDKUIXButton openButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton { key = "open", icon = settings.iconOpen, text = settings.textOpen, uiText = settings.uiOpenFeedback, active = settings.hasOpen, hasAction = settings.hasOpen };
        }

        public static string uiHeader(bool home, bool room, bool click, bool tileOnly, bool pin)
        {
            return string.Format("<ui home=\"{0}\" room=\"{1}\" click=\"{2}\" tileOnly=\"{3}\" pin=\"{4}\">\n", flag(home), flag(room), flag(click), flag(tileOnly), flag(pin));
        }

        public static string uiFooter(string text = "")
        {
            return (string.IsNullOrEmpty(text) ? string.Empty : "<footer>" + escape(text) + "</footer>\n") + "</ui>\n";
        }

        public static string uiPageBegin(string name, bool visible)
        {
            return string.Format("  <page name=\"{0}\" visible=\"{1}\">\n", escape(name), flag(visible));
        }

        public static string uiPageEnd() { return "  </page>\n"; }

        public static string uiControlGroupBegin(string name, int indent)
        {
            return new string(' ', indent) + "<group name=\"" + escape(name) + "\">\n";
        }

        public static string uiControlGroupEnd(int indent) { return new string(' ', indent) + "</group>\n"; }

        public static string uiButtonGroupBegin(int indent) { return new string(' ', indent) + "<buttons>\n"; }

        public static string uiButtonGroupEnd(int indent) { return new string(' ', indent) + "</buttons>\n"; }

        /// <summary>
        /// One control element with its kind, name and attributes.
        /// </summary>
        public static string uiControl(string kind, string name, int indent, string attributes = "")
        {
            return new string(' ', indent) + "<" + kind + " name=\"" + escape(name) + "\"" + attributes + "/>\n";
        }

        /// <summary>
        /// A text as it shows on a panel: markup, a leading caret and extra spaces removed, for
        /// example "^&lt;b&gt;Open&lt;/b&gt;  now" gives "Open now".
        /// </summary>
        public static string cleanIt(string text)
        {
            var plain = Regex.Replace(text ?? string.Empty, "<[^>]*>", " ");
            if (plain.StartsWith("^")) plain = plain.Substring(1);
            return Regex.Replace(plain, "\\s+", " ").Trim();
        }

        public static string escape(string text)
        {
            return (text ?? string.Empty).Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        private static string flag(bool value) { return value ? "true" : "false"; }
    }
}
