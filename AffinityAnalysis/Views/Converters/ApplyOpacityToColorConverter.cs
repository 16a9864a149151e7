/*
 * Multi-value converter that takes a series color and an opacity and returns that color with its
 * alpha scaled by the opacity. It returns Transparent when the binding does not yet supply both
 * values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace AffinityAnalysis.Views.Converters
{
    public class ApplyOpacityToColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Covers bindings that are not ready yet: a wrong count, a null, or an unset
            // dependency property gives a transparent color instead of a cast exception.
            if ( values.Length != 2 || values.Any( value => value == null ) || values.Any( value => value == DependencyProperty.UnsetValue ) )
            {
                return Colors.Transparent;
            }

            // Direct casts, so the binding must supply a Color first and a double second.
            var seriesColor = ( Color ) values[0];
            var opacity = ( double ) values[1];

            return PointMarkerHelper.GetPointMarkerColorWithOpacity( seriesColor, opacity );
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public static class PointMarkerHelper 
    {
        /// <summary>
        /// Keeps the RGB channels and sets alpha to 255 times opacity, truncated by the byte cast;
        /// for example, an opacity of 0.5 gives 127.5 and so an alpha of 127.
        /// </summary>
        public static Color GetPointMarkerColorWithOpacity(Color seriesColor, double opacity)
        {
            return new Color() 
            {
                A = (byte) ( 255 * opacity ),
                R = seriesColor.R,
                G = seriesColor.G,
                B = seriesColor.B
            };
        }
    }
}
