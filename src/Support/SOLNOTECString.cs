using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Text helpers.
    /// </summary>
    public static class SOLNOTECString
    {
        /// <summary>
        /// The event numbers in a text, in order and with repeats, for example "1, 5 30" gives
        /// 1, 5 and 30; anything that is not a digit separates them. Null gives null.
        /// </summary>
        public static List<int> toEvents(string text)
        {
            if (text == null) return null;
            var numbers = new List<int>();
            foreach (var part in text.Split(new[] { ',', ';', ' ', '|', '[', ']', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) numbers.Add(number);
            return numbers;
        }
    }
}
