/*
 * Converts a double into a Thickness whose left and right sides take the bound value and whose top
 * and bottom take the converter parameter; ConvertBack reads only the left side back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanbeLix.Converters
{
    public class DoubleToLeftRightMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a double gives a zero Thickness rather than throwing.
            if (!(value is double) || value == DependencyProperty.UnsetValue)
            {
                return new Thickness();
            }

            double parameterValue = 0;
            // Any IConvertible parameter works, and a XAML string is parsed; for example, value 5
            // with parameter "2" gives Thickness(5, 2, 5, 2). Without a parameter, top and bottom
            // are 0.
            IConvertible convertibleParameter = parameter as IConvertible;
            if (convertibleParameter != null)
            {
                parameterValue = convertibleParameter.ToDouble(null);
            }
            double thicknessValue = (double)value;
            return new Thickness(thicknessValue, parameterValue, thicknessValue, parameterValue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Thickness) || value == DependencyProperty.UnsetValue)
            {
                return 0d;
            }

            // A non-Thickness value gives 0.
            return ((Thickness)value).Left;
        }
    }
}
