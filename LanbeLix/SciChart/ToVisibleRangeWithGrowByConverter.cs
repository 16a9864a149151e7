/*
 * Multi-value converter that widens an integer min/max pair by a fractional GrowBy range, giving a
 * DoubleRange for a chart axis.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using SciChart.Data.Model;

namespace LanbeLix.SciChart
{
	public class ToVisibleRangeWithGrowByConverter : IMultiValueConverter
	{
			#region IMultiValueConverter
		/// <summary>
		/// Expects exactly three values: int min, int max, and a DoubleRange whose Min and Max are
		/// fractions of the span added below and above. Example: min 10, max 20 and GrowBy (0.1,
		/// 0.2) give 9 to 22. Missing or unset inputs return a default DoubleRange.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      if (values.Length != 3 || values.Any(value => value == null || value == DependencyProperty.UnsetValue))
      {
        return new DoubleRange();
      }

	    var min = (int) values[0];
	    var max = (int) values[1];
	    var growBy = (DoubleRange) values[2];

      var minGrown = min - ((max - min) * growBy.Min);
      var maxGrown = max + ((max - min) * growBy.Max);

      return new DoubleRange(minGrown, maxGrown);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
    #endregion
  }
}
