/*
 * Turns a bool into a grid row or column size. False or a non-bool gives zero; true gives the size
 * in the parameter, star-sized if it ends in "*". For example, "2*" gives two stars and "40" gives
 * 40 pixels, and conversion back is unsupported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SmartSDR.UserControls;

public class ConditionalHeightVisibilityConverter : IValueConverter {
  public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
    if (value is not bool visible || !visible) return new GridLength(0);
    string heightStr = parameter?.ToString() ?? "0";
    bool star = heightStr.EndsWith("*");
    if (star) heightStr = heightStr.TrimEnd('*');
    double height = double.TryParse(heightStr, out double result) ? result : 0;
    return star ? new GridLength(height, GridUnitType.Star) : new GridLength(height);
  }

  public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
    throw new NotSupportedException();
  }
}
