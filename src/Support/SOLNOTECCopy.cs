/*
 * Byte helpers shared by the support code.
 */
using System.Text;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECCopy
    {
        /// <summary>
        /// Two hex digits per byte, in upper or lower case, joined by separator.
        /// </summary>
        public static string ToHex(byte[] data, bool upper, string separator)
        {
            StringBuilder text = new StringBuilder();
            string format = upper ? "X2" : "x2";
            for (int i = 0; i < (data?.Length ?? 0); i++)
            {
                if (i > 0) text.Append(separator);
                text.Append(data[i].ToString(format));
            }
            return text.ToString();
        }
    }
}
