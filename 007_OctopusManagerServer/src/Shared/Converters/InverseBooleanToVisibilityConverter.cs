/*
 * Turns a bool into an inverted visibility: true gives Collapsed and false gives Visible.
 * Conversion works only in this one direction. A null or non-bool input makes the cast in Convert
 * throw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Octopus.Manager.Server.Shared.Converters
{
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if ((bool)value)
                return Visibility.Collapsed;

            return Visibility.Visible;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion IValueConverter Members
    }
}
