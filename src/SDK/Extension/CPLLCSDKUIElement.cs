/*
 * Constant texts and keys for the sensor readings page, plus three small helpers that build
 * console lines and detail lines from them. Some constants take their values from constants in
 * CPLLCSDKDeviceSensorReadings and CPLLCSDKDeviceSettings, so those texts follow that code.
 * Several constants share the same text, and each one still has to be changed separately.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Short-named texts and keys of the sensor readings page: console phrases, page and
    /// property keys, configuration item ids, and the kind, title, key, text and icon of each
    /// reading and detail line.
    /// </summary>
    public static class CPLLCSDKUIElement
    {
        // console phrases
        public const string cm = "SensorReadings ";
        /// <summary>
        /// Each phrase starts with a space, and cm ends with one, so cm, a name and a phrase can be
        /// joined with no separator. ja, ku, rat and rau also end with a space, which leaves room
        /// for a value after them.
        /// </summary>
        public const string ee = " constructor issue";
        public const string cel = " establish properties";
        public const string ele = " initialize";
        public const string elj = " attribute issue";
        public const string elk = " link issue";
        public const string elm = " retrieve attributes";
        public const string elp = " establish events";
        public const string elq = " update issue";
        public const string lr = " reset energy issue";
        public const string ja = " read setting ";
        public const string ku = " tile ";
        public const string rat = " UI ";
        public const string rau = " readings, scale ";

        // page, tile and button texts
        public const string co = ", ";
        public const string cr = "Sensor";
        /// <summary>
        /// This is the same separator that friendlyName puts between the device kind and the text.
        /// </summary>
        public const string eq = ": ";
        public const string he = "details";
        public const string enDue = "sensor";
        public const string rs = "Reset energy";
        public const string t8b = "resetEnergy";
        public const string ax = "Disabled";
        public const string dp = "Unavailable";
        /// <summary>
        /// These are one-letter temperature scale marks.
        /// </summary>
        public const string cb = "C";
        public const string ce = "F";
        /// <summary>
        /// These are yes and no texts for flags.
        /// </summary>
        public const string dl = "yes";
        public const string dm = "no";

        // property keys and state events
        public const string diTitle = "propUITitle";
        public const string diEnableDisable = "deviceEnabled";
        /// <summary>
        /// These take their text from the state constants of CPLLCSDKDeviceSensorReadings, so they
        /// always match the event names used there.
        /// </summary>
        public const string ls = CPLLCSDKDeviceSensorReadings.ceStateOn;
        public const string lt = CPLLCSDKDeviceSensorReadings.ceStateOff;

        // configuration items and temperature scales
        public const string t6f = "controls-";
        /// <summary>
        /// t6f and yk hold the same prefix.
        /// </summary>
        public const string yk = "controls-";
        public const string vt = "controls-title";
        /// <summary>
        /// These match the "open" and "close" keys that CPLLCSDKUIX gives its two buttons.
        /// </summary>
        public const string Open = "open";
        public const string Close = "close";
        /// <summary>
        /// These are suffixes that begin with a hyphen, so they can be appended directly to a key.
        /// </summary>
        public const string Icon = "-icon";
        public const string Label = "-ui";
        public const string Feedback = "-text";
        public const string tempScaleKey = "display-scale";
        /// <summary>
        /// These copy the scale constants of CPLLCSDKDeviceSettings.
        /// </summary>
        public const string t7k = CPLLCSDKDeviceSettings.celsius;
        public const string t7f = CPLLCSDKDeviceSettings.fahrenheit;

        // readings: kind, title, threshold key, event text and icon
        public const string tn = "temperature";
        /// <summary>
        /// Each reading has a kind, a title, a threshold key, an event text and an icon. The kinds
        /// tn, tc and tg all hold "temperature".
        /// </summary>
        public const string to = "Temperature high";
        public const string tp = "temperatureHigh";
        public const string td = "temperature above";
        public const string tc = "temperature";
        public const string tg = "temperature";
        public const string th = "Temperature low";
        public const string tj = "temperatureLow";
        public const string te = "temperature below";
        public const string tf = "temperature_low";
        public const string ti = "humidity";
        public const string tk = "Humidity high";
        public const string tm = "humidityHigh";
        public const string tl = "humidity above";
        /// <summary>
        /// ta holds the same text as enDue.
        /// </summary>
        public const string ta = "sensor";
        public const string tb = "humidity";
        public const string tr = "Humidity low";
        public const string tt = "humidityLow";
        public const string ts = "humidity below";
        public const string tu = "power";
        public const string tw = "Power running";
        /// <summary>
        /// From here on, each threshold key comes from CPLLCSDKDeviceSensorReadings rather than
        /// from a literal, so it follows that class.
        /// </summary>
        public const string ty = CPLLCSDKDeviceSensorReadings.ioPowerRunning;
        public const string tv = "power running";
        public const string u1 = "co2";
        public const string u3 = "CO2 high";
        public const string u5 = CPLLCSDKDeviceSensorReadings.ioCo2High;
        public const string u2 = "co2 above";
        public const string u4 = "air";
        public const string ue = "radon";
        public const string ug = "Radon high";
        public const string uh = CPLLCSDKDeviceSensorReadings.ioRadonHigh;
        public const string uf = "radon above";
        public const string u6 = "pm25";
        public const string u8 = "PM2.5 high";
        public const string u9 = CPLLCSDKDeviceSensorReadings.ioPm25High;
        public const string un = "pm25 above";
        public const string up = "flow";
        public const string ur = "Flow running";
        public const string ut = CPLLCSDKDeviceSensorReadings.ioFlowRunning;
        public const string uq = "flow running";
        public const string uu = "usage";
        public const string uw = "Water usage high";
        public const string uy = CPLLCSDKDeviceSensorReadings.ioUsageHigh;
        public const string uv = "usage above";

        // detail lines and property titles
        public const string tlm = "Temperature";
        /// <summary>
        /// These are the titles of detail lines and properties, shown as written.
        /// </summary>
        public const string tls = "Humidity";
        public const string me = "Light level";
        public const string u0 = "Colour temperature";
        public const string u7 = "External photosensor";
        public const string uk = "Air quality";
        public const string uo = "VOC";
        public const string ym = "CO2";
        public const string yn = "CO";
        public const string yo = "Radon";
        public const string y5 = "PM10";
        public const string y2 = "PM2.5";
        public const string ml = "Voltage";
        public const string mm = "Amperage";
        public const string tq = "Power";
        public const string ms = "Energy";
        public const string mx = "Frequency";
        public const string my = "Water this month";
        public const string m3 = "Gas total";
        /// <summary>
        /// These are the titles of the flow and daily usage tiles.
        /// </summary>
        public const string waterFlowRateTile = "Flow rate";
        public const string waterUsageTodayTile = "Water today";
        public const string waterGasUsageTodayTile = "Gas today";

        /// <summary>
        /// A console line of the given parts separated by spaces.
        /// </summary>
        public static string cln(params object[] parts)
        {
            // A null array gives an empty string, and each null part prints as "null". For
            // example, cln("a", null, 3) gives "a null 3".
            return string.Join(" ", (parts ?? new object[0]).Select(part => part?.ToString() ?? "null"));
        }

        /// <summary>
        /// This returns a fixed text for a reading that has no value.
        /// </summary>
        public static string noReadingText() { return "No reading"; }

        /// <summary>
        /// Adds a detail line unless it is blank.
        /// </summary>
        public static void updateText(List<string> lines, string text)
        {
            // Null, empty and whitespace-only texts are skipped, and any other text is trimmed
            // first, so "  Open " is added as "Open". The list itself must not be null.
            if (!string.IsNullOrWhiteSpace(text)) lines.Add(text.Trim());
        }
    }
}
