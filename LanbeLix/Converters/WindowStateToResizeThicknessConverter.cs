/*
 * Maps a WindowState to a uniform Thickness: 0 when the window is maximized and 8 on every side
 * otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanbeLix.Converters
{
    public class WindowStateToResizeThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast throws if the bound value is not a WindowState. Normal and Minimized both
            // give 8.
            if ((WindowState)value == WindowState.Maximized)
            {
                return new Thickness(0);
            }

            return new Thickness(8);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
