using System;
using System.Globalization;
using System.Windows.Data;
using SciChart.Charting.Visuals.Axes;

namespace LanbeLix.SciChart
{
    /// <summary>
    /// One-way converter that turns a bool into an axis AutoRange: true gives Always, while false
    /// or any value failing the bool check gives Never, and ConvertBack throws.
    /// </summary>
    public class BooleanToAutoRangeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!ConverterHelper.IsValidValueForConverter<bool>(value))
            {
                return AutoRange.Never;
            }

            return (bool)value ? AutoRange.Always : AutoRange.Never;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
