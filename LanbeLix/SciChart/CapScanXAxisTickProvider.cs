/*
 * Builds the X-axis major ticks. If either the visible range or the maximum range is missing or
 * undefined, the base numeric provider decides. Views wider than 30 units keep the base ticks but
 * drop any at or below zero or beyond the data maximum. Narrower views get one tick at each whole
 * number in both ranges, and minor ticks are never shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;

namespace LanbeLix.SciChart
{
	public class CapScanXAxisTickProvider : NumericTickProvider
	{
		public override IList<double> GetMajorTicks(IAxisParams axis)
		{
			var visibleRange = axis.VisibleRange as Range<double>;
		    var rangeData = axis.GetMaximumRange() as Range<double>;
		    if(visibleRange == null || !visibleRange.IsDefined || rangeData == null || !rangeData.IsDefined)
		    {
		        return base.GetMajorTicks(axis);
		    }

            if (visibleRange.Diff > 30)
            {
                return base.GetMajorTicks(axis)
                .Where(value => 0 < value && value <= rangeData.Max).ToArray();
            }
            // Clipping to both ranges and rounding inward keeps ticks inside the data. For
            // example, a visible range of 2.3–8.7 over data 0–10 gives ticks 3 through 8. If no
            // whole number fits, min exceeds max and the list comes back empty.
            var min = Convert.ToInt32(Math.Ceiling(Math.Max(visibleRange.Min,rangeData.Min)));
            var max = Convert.ToInt32(Math.Floor(Math.Min(visibleRange.Max, rangeData.Max)));
            var values = new List<double>();
            for (int i = min; i <= max; i++)
            {
                values.Add(i );
            }

            return values.ToArray();
		}

		public override IList<double> GetMinorTicks(IAxisParams axis)
		{
            return new double[0];
		}
	}
}
