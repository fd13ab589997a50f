using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SmartSDR.Utils.Wpf
{
    /// <summary>
    /// A frequency in MHz shown as "14.225.000" (MHz.kHz.Hz); text back to MHz, "," taken as ".",
    /// any separator after the first dropped. Text that is no number gives NaN.
    /// </summary>
    [ValueConversion(typeof(double), typeof(string))]
    public class FrequencyTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-double value shows as empty text.
            if (!(value is double))
                return "";

            // Six decimals give whole-hertz resolution. Example: 14.225 becomes "14.225000", then
            // a dot goes three places from the end, giving "14.225.000". Negative values keep
            // their sign.
            string text = ((double)value).ToString("0.000000", CultureInfo.InvariantCulture);
            return text.Insert(text.Length - 3, ".");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the first separator is kept as the decimal point. Example: "14,225.000" splits
            // into "14", "225" and "000", giving "14.225000".
            string[] parts = (value as string ?? "").Replace(',', '.').Split('.');
            string text = parts[0] + (parts.Length > 1 ? "." + string.Concat(parts.Skip(1)) : "");

            double freq;
            // Text that will not parse returns NaN rather than throwing, so the bound target has
            // to handle NaN.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out freq))
                return double.NaN;

            return freq;
        }
    }
}
