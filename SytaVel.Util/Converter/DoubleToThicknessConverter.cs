/*
 * Turns a bound number into a Thickness that sets one side, chosen by Mode, for one-way bindings
 * only; ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace SytaVel.Util.Converter
{
    public class DoubleToThicknessConverter : IValueConverter
    {
        /// <summary>
        /// Defaults to Left because Left is the enum's zero value, so the uniform default branch is
        /// reached only for a Mode outside the defined members.
        /// </summary>
        public ThicknessConverterMode Mode {get;set;}

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double doubleValue = 0;

            if (value == null)
                return new Thickness();

            // Parses the value's text, so a boxed double or a numeric string both work, and
            // unparsable text yields a zero Thickness; for example, 5 with Mode Top gives
            // (0,5,0,0).
            if (!double.TryParse(value.ToString(), out doubleValue))
                return new Thickness();

            switch (this.Mode)
            {
                case ThicknessConverterMode.Left:
                    return new Thickness(doubleValue, 0, 0, 0);
                   
                case ThicknessConverterMode.Top:
                    return new Thickness(0, doubleValue, 0, 0);
                   
                case ThicknessConverterMode.Right:
                    return new Thickness(0, 0, doubleValue, 0);
                    
                case ThicknessConverterMode.Bottom:
                    return new Thickness(0, 0, 0, doubleValue);
                   
                default:
                    return new Thickness(doubleValue);
                    
            }
            
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
