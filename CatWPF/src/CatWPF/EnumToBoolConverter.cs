using System;
using System.Globalization;
using System.Windows.Data;

namespace CatWPF
{
    /// <summary>
    /// This converter checks a box when an enum value is the one named by the parameter,
    /// and sets that value when the box is checked.
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == parameter as string;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking writes nothing, so only the checked box sets the value; parameter must
            // name a member of targetType or Enum.Parse throws.
            return (value is bool isChecked && isChecked) ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
        }
    }
}
