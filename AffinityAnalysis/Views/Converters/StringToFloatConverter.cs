using System;
using System.Globalization;
using System.Windows.Data;

namespace AffinityAnalysis.Views.Converters
{
    /// <summary>
    /// Turns a typed number into the float that a DelegateCommand&lt;float&gt; needs as its parameter
    /// (any other parameter type reaches the command as 0). Text that is no number gives NaN, which
    /// no range check accepts.
    /// </summary>
    public class StringToFloatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            float result;
            return float.TryParse(value as string, NumberStyles.Float, culture, out result) ? result : float.NaN;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
