/*
 * Picks a WPF foreground brush from a multi-binding: red when the first bound value exceeds the
 * second, otherwise the system control-text brush; conversion runs one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace IndoorPositioningSystem.SharedViews
{
    internal class ControlForegroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unset inputs skip the comparison, and dynamic compares at runtime, so 12 and 10
            // gives red.
            if (values[0] != DependencyProperty.UnsetValue && values[1] != DependencyProperty.UnsetValue && ((dynamic)values[0] > (dynamic)values[1]))
            {
                return Brushes.Red;
            }

            return SystemColors.ControlTextBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Two-way bindings on this converter would fail here.
            throw new NotSupportedException();
        }
    }
}
