using System;
using System.Windows.Data;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Globalization;

namespace CatWPF
{
    /// <summary>
    /// This converter is used to present the description of an enum value.
    /// </summary>
    public class EnumToStringConverter : IValueConverter
    {
        /// <summary>
        ///   Converts the given value to the specified target type using the provided format and culture information.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null source yields UnsetValue, so the binding shows its FallbackValue instead of
            // an empty string.
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Any non-null value must be an enum; anything else makes this cast throw
            // InvalidCastException.
            string output = GetDescription((Enum)value);

            return output;
        }

        /// <summary>
        /// Converts a value of a specified type to another type.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be an integral number; Enum.ToObject rejects a description string.
            return Enum.ToObject(targetType, value);
        }

        public static string GetDescription(Enum en)
        {
            // A combined flags value or an undefined number has no matching member, so the enum's
            // ToString() text is returned.
            MemberInfo[] memInfo = en.GetType().GetMember(en.ToString());

            if (memInfo?.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs is not null && attrs.Length > 0)
                {
                    return ((DescriptionAttribute)attrs[0]).Description;
                }
            }

            return en.ToString();
        }
    }
}
