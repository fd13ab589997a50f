/*
 * Turns a filter preset mode group into tooltip text for a WPF binding, naming the slice modes
 * that group covers; converting back never changes the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{
    public class FilterPresetModeToToolTipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a value of another type fails this match and falls through to null, with no
            // exception.
            if (value is FilterPresetModeGroup item)
            {
                switch (item)
                {
                    case FilterPresetModeGroup.USBLSB:
                        return "Filter Presets for Slice Modes: USB, LSB. Values are reflected over slice frequency for LSB.";
                    case FilterPresetModeGroup.CW:
                        return "Filter Presets for Slice Mode: CW.";
                    case FilterPresetModeGroup.DIGLDIGU:
                        return "Filter Presets for Slice Modes: DIGL, DIGU. Presets are reflected over slice frequency for DIGL.";
                    case FilterPresetModeGroup.AM:
                        return "Filter Presets for Slice Modes: AM, AME, DFM, SAM.";
                    case FilterPresetModeGroup.RTTY:
                        return "Filter Presets for Slice Mode: RTTY.";
                    default:
                        break;
                }
            }

            // Null means no tooltip, including for groups the switch does not list.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing tells the binding engine to leave the source value unchanged.
            return Binding.DoNothing;
        }
    }
}
