/*
 * Value converter for binding a uint to text. Convert formats a boxed uint with ToString, and
 * ConvertBack parses a string, returning an empty string when the input is not a string or not a
 * valid uint.
 */
using System;
using System.Windows.Data;

namespace SmartSDR.Utils.Wpf
{
    [ValueConversion(typeof(string), typeof(uint))]
    public class UintStringConverter : IValueConverter
    {
        public object Convert(object value, Type targettype, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((uint)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is string))
                return "";

            uint result;

            if (!UInt32.TryParse(value as string, out result))
                return "";

            return result;
        }
    }
}
