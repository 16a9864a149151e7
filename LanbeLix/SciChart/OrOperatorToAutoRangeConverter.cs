using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using SciChart.Charting.Visuals.Axes;

namespace LanbeLix.SciChart
{
    /// <summary>
    /// Multi-value converter that gives AutoRange.Always when any bound value is a true bool and
    /// Never otherwise, including for empty input; non-bool values are ignored and ConvertBack
    /// throws.
    /// </summary>
    public class OrOperatorToAutoRangeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = values.OfType<bool>().Any(boolValue => boolValue)
                ? AutoRange.Always
                : AutoRange.Never;
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
