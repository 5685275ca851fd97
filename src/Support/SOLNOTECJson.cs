//-------------------------------------------------------------------------------------------------
//
//      SOLNOTECJson - JSON on JToken
//
//	Reads JSON through Newtonsoft.Json.Linq.JToken: scalar values, numbers, whole
//	numbers, flags and nested values addressed by a path.
//
//-------------------------------------------------------------------------------------------------
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECJson
    {
        public static Action<string> onConsole;         // console feed helper

        // A scalar value as text, and the fallback when there is not one.
        // A token that is not a scalar value comes back as its own JSON text.
        public static string text(JToken token, string otherwise = "", bool trim = false)
        {
            if (isNull(token)) { return otherwise; }

            string s = (token is JValue) ? Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
            if (s == null) { return otherwise; }
            return trim ? s.Trim() : s;
        }

        // A number. Integers and floats are taken as they are, and a string is parsed
        // as a number unless strict is set. Anything else has none.
        public static double? number(JToken token, bool strict = false)
        {
            if (isNull(token)) { return null; }

            JValue val = token as JValue;
            if (val == null) { return null; }

            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    try
                    {
                        double d = Convert.ToDouble(val.Value, CultureInfo.InvariantCulture);
                        return (Double.IsNaN(d) || Double.IsInfinity(d)) ? (double?)null : d;
                    }
                    catch { return null; }

                case JTokenType.String:
                    if (strict) { return null; }
                    double v;
                    if (!Double.TryParse(((string)val.Value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { return null; }
                    return (Double.IsNaN(v) || Double.IsInfinity(v)) ? (double?)null : v;

                default:
                    return null;
            }
        }

        // A whole number, rounded rather than truncated.
        public static long? whole(JToken token, bool strict = false)
        {
            if (isNull(token)) { return null; }
            if (token.Type == JTokenType.Integer)
            {
                try { return Convert.ToInt64(((JValue)token).Value, CultureInfo.InvariantCulture); }
                catch { return null; }
            }
            double? d = number(token, strict);
            if (d == null || Double.IsNaN(d.Value) || d.Value >= 9.2233720368547758E18 || d.Value < -9.2233720368547758E18) { return null; }
            return (long)Math.Round(d.Value, MidpointRounding.AwayFromZero);
        }

        // A boolean, also accepted as a number or as one of the usual words.
        public static bool? flag(JToken token)
        {
            if (isNull(token)) { return null; }

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return (bool)((JValue)token).Value;

                case JTokenType.Integer:
                case JTokenType.Float:
                    double? d = number(token);
                    return d == null ? (bool?)null : (d.Value != 0);

                case JTokenType.String:
                    string s = (((string)((JValue)token).Value) ?? string.Empty).Trim().ToLowerInvariant();
                    switch (s)
                    {
                        case "true": case "yes": case "on": case "1": return true;
                        case "false": case "no": case "off": case "0": return false;
                    }
                    return null;

                default: return null;
            }
        }

        // A nested value, addressed by names and indexes, so a call is
        //
        //   SOLNOTECJson.get(doc, "devices", "controller", "faceplate");
        public static JToken get(JToken token, params string[] path)
        {
            JToken at = token;

            if (path == null) { return at; }

            foreach (string step in path)
            {
                if (isNull(at)) { return null; }

                JObject obj; JArray arr;
                if ((obj = at as JObject) != null) { at = obj[step ?? string.Empty]; continue; }
                if ((arr = at as JArray) != null)
                {
                    int i;
                    if (!Int32.TryParse(step, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) || i < 0 || i >= arr.Count) { return null; }
                    at = arr[i];
                    continue;
                }
                return null;
            }
            return at;
        }

        public static JObject obj(JToken token) { return token as JObject; }
        public static JArray array(JToken token) { return token as JArray; }

        // The parsed document, or null when there is no document - an empty text
        // or a failed parse.
        public static JToken parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) { return null; }
            try { return JToken.Parse(json); }
            catch (Exception ex) { onConsole?.Invoke("SOLNOTECJson::parse exception " + ex.Message); return null; }
        }

        //-----------------------------------------------------------------
        // A missing token, a JSON null and an undefined value all count as null.
        //-----------------------------------------------------------------
        public static bool isNull(JToken token)
        {
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;
        }
    }
}
