/*
 * Value converter that passes values through unchanged in both directions, so a binding can go
 * through it without altering any data.
 */
using System;
using System.Globalization;
using JetBrains.Common.UI.WPF.Converters;

namespace JetBrains.dotMemory
{
  public class DebugValueConverter : ValueConverter
  {
    protected override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value;
    }

    protected override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value;
    }
  }
}
