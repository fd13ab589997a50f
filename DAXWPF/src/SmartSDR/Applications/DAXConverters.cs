/*
 * Converts a StreamStateEnum for display; the binding never writes back.
 */
using DAXWPF;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SmartSDR.Applications
{
    // A stream state as its [Description] text, else as its name
    public class StreamStateToTextConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a StreamStateEnum yields UnsetValue, so the binding falls back to
        /// its fallback value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is StreamStateEnum state))
                return DependencyProperty.UnsetValue;

            // Example: NoPan gives "No Panadapter", while Busy has no attribute and gives "Busy".
            return typeof(StreamStateEnum).GetField(state.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? state.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
