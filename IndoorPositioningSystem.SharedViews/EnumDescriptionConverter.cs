/*
 * A one-way WPF converter that shows an enum value as its localised description.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Racelogic.Core;

namespace IndoorPositioningSystem.SharedViews
{
    /// <summary>
    /// Shows an enum value as its localised description.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not an enum, including null, is returned unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is Enum e ? e.LocalisedString(false) : value;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
