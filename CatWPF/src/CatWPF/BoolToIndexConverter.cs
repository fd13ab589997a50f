using System;
using System.Globalization;
using System.Windows.Data;

namespace CatWPF
{
    /// <summary>
    /// This converter selects the first entry of a two-entry list for true and the second for false.
    /// </summary>
    public class BoolToIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool b && b) ? 0 : 1;
        }

        /// <summary>
        /// Index 0 gives true and any other non-negative index gives false; a negative index such
        /// as -1 writes nothing back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int index && index >= 0 ? index == 0 : Binding.DoNothing;
        }
    }
}
