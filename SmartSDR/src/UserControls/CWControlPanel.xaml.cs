/*
 * Converts between a positive integer and a slider position that holds its power-of-two exponent
 * relative to a base parsed from the converter parameter. ConvertBack rebuilds the integer by
 * shifting that base. Invalid input in either direction yields DependencyProperty.UnsetValue.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SmartSDR.UserControls
{
    // Convert an int to/from a slider position that maps to powers of two.
    // The parameter supplies the base multiplier by which the power is computed.
    [ValueConversion(typeof(int), typeof(double))]
    public class PowerOf2SliderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is int intValue) || intValue <= 0)
                return DependencyProperty.UnsetValue;

            if (!int.TryParse(parameter?.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int baseValue) || baseValue <= 0)
                return DependencyProperty.UnsetValue;

            // With base 100, a value of 400 gives ratio 4 and log2 of 2, so position 2.0. A value
            // of 300 gives about 1.585, which rounds to 2. Values below the base give negative
            // powers, which are clamped to 0.
            var ratio = (double)intValue / baseValue;
            var power = System.Math.Log(ratio, 2.0);
            var rounded = System.Math.Max(0.0, System.Math.Round(power));

            return rounded;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is double d))
                return DependencyProperty.UnsetValue;

            if (!int.TryParse(parameter?.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int baseValue) || baseValue <= 0)
                return DependencyProperty.UnsetValue;

            // The slider position is rounded to a whole exponent and negatives are clamped to 0,
            // so position 2.0 with base 100 becomes 100 << 2 = 400.
            var power = System.Math.Max(0, (int)System.Math.Round(d));
            var result = baseValue << power; // baseValue * (2^power)

            return result;
        }
    }
}
