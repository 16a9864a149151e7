/*
 * Converts a double into a Thickness with only its left side set to the value and the other sides
 * set to the parameter. ThicknessConverterHelper handles both directions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LanbeLix.Converters
{
    public class DoubleToLeftThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ThicknessConverterHelper.CreateThicknessFromConverterValues(value, parameter, ThicknessSide.Left);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The left side is returned, or 0 when the value is not a usable Thickness.
            return ThicknessConverterHelper.GetThicknessValue(value, ThicknessSide.Left);
        }
    }
}
