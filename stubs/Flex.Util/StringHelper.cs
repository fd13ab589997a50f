// Stands in for Flex.Util's StringHelper: makes port traffic printable for the log, and writes and reads numbers
// culture-independently (a '.' decimal point; a ',' is read as one too).
using System.Globalization;
using System.Text;

namespace Flex.Util
{
    public static class StringHelper
    {
        /// <summary>Writes each character outside printable ASCII as &lt;XX&gt; (its hex code).</summary>
        public static string HandleNonPrintableChars(string data)
        {
            if (data == null) return null;
            StringBuilder sb = new StringBuilder(data.Length);
            foreach (char c in data)
            {
                if (c >= ' ' && c <= '~') sb.Append(c);
                else sb.Append('<').Append(((int)c).ToString("X2")).Append('>');
            }
            return sb.ToString();
        }

        public static string HandleNonPrintableChars(byte[] buffer) =>
            buffer == null ? null : HandleNonPrintableChars(Encoding.Latin1.GetString(buffer));

        public static string DoubleToString(this double value) => value.ToString(CultureInfo.InvariantCulture);

        public static bool TryParseDouble(string s, out double value) =>
            double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
