/*
 * Computes ranges for SciChart axes: it turns a range into a Point for an axis, grows a range in
 * linear or log space, and derives an axis's full data extent. GetAbsoluteMaximumRange drives the
 * last of these. It unions the data ranges of the visible series bound to the axis and widens
 * zero-width results. It then applies the axis GrowBy and VisibleRangeLimit, and falls back to the
 * visible or default range when nothing defined comes out.
 */
using System;
using System.Linq;
using System.Windows;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Data.Model;

namespace LanbeLix.SciChart
{
    public static class AxisBaseHelper
    {
        private const double ZeroRangeGrowBy = 0.01;

        public static Point TransformRangeToPoint(AxisBase axis, IRange range)
        {
            // The Point carries Min in X and Max in Y; on logarithmic axes both are logs in the
            // axis base, e.g. 10..1000 in base 10 gives (1, 3).
            var min = range.AsDoubleRange().Min;
            var max = range.AsDoubleRange().Max;

            if (axis.IsLogarithmicAxis)
            {
                var logbase = ((ILogarithmicAxis)axis).LogarithmicBase;
                min = Math.Log(min, logbase);
                max = Math.Log(max, logbase);
            }

            return new Point(min, max);
        }

        public static IRange GrowBy(IRange range, double minFraction, double maxFraction, bool isLogarithmic, double logBase)
        {
            if (!isLogarithmic)
            {
                return range.GrowBy(minFraction, maxFraction);
            }

            var logRange = range.AsDoubleRange();
            // Non-positive bounds are clamped to double.Epsilon so the logarithm stays finite, and
            // growth is applied to the log values so it is proportional on a log scale: 10..1000
            // in base 10 with fractions 0.1 and 0.1 gives logs 1..3, width 2, and so
            // 10^0.8..10^3.2, about 6.31..1584.9.
            var min = logRange.Min <= 0 ? double.Epsilon : logRange.Min;
            var max = logRange.Max <= 0 ? double.Epsilon : logRange.Max;
            var logMin = Math.Log(min, logBase);
            var logMax = Math.Log(max, logBase);

            var logDiff = logMax - logMin;
            var logMinFraction = logDiff * minFraction;
            var logMaxFraction = logDiff * maxFraction;
            var min2 = Math.Pow(logBase, logMin - logMinFraction);
            var max2 = Math.Pow(logBase, logMax + logMaxFraction);

            // Negative fractions that together exceed the full width leave min above max, so the
            // bounds are swapped back into order.
            if (min2 > max2)
            {
                Swap(ref min2, ref max2);
            }

            var grownRange = new DoubleRange(min2, max2);

            return RangeFactory.NewWithMinMax(range, grownRange.Min, grownRange.Max);
        }

        public static void Swap(ref double value1, ref double value2)
        {
            var tmp = value2;
            value2 = value1;
            value1 = tmp;
        }

        private static IRange CoerceZeroRange(IRange maximumRange)
        {
            return maximumRange.GrowBy(
                ZeroRangeGrowBy,
                ZeroRangeGrowBy);
        }

        public static IRange GetAbsoluteMaximumRange(AxisBase axis)
        {
            // Stays NaN when the surface has no series, which sends the method to the fallback on
            // its last line.
            IRange result = new DoubleRange(double.NaN, double.NaN);
            if (axis.ParentSurface != null && axis.ParentSurface.RenderableSeries.Count != 0)
            {
                var series = axis.IsXAxis ? GetXDataRange(axis) : GetYDataRange(axis);
                // A null union, meaning no visible series with a defined range is bound to this
                // axis, keeps the NaN range.
                result = series ?? result;

                if (result.IsZero)
                {
                    result = CoerceZeroRange(result);
                }

                if (axis.GrowBy != null)
                {
                    // The base is unused for non-logarithmic axes because GrowBy returns before
                    // reading it.
                    var logBase = axis.IsLogarithmicAxis ? ((ILogarithmicAxis)axis).LogarithmicBase : 0d;
                    result = GrowBy(result, axis.GrowBy.Min, axis.GrowBy.Max, axis.IsLogarithmicAxis,
                                    logBase);
                }

                if (axis.VisibleRangeLimit != null)
                {
                    result.ClipTo(axis.VisibleRangeLimit.AsDoubleRange(), axis.VisibleRangeLimitMode);
                }
            }

            var defaultRange = axis.VisibleRange != null && axis.VisibleRange.IsDefined ? axis.VisibleRange : axis.GetDefaultNonZeroRange();
            return result == null || !result.IsDefined ? defaultRange.AsDoubleRange() : result;
        }

        private static IRange GetXDataRange(AxisBase axis)
        {
            IRange union = null;
            foreach (
                var series in
                    axis.ParentSurface.RenderableSeries.Where(x => x.XAxisId == axis.Id && x.IsVisible && x.DataSeries != null))
            {
                var itemRange = series.GetXRange();
                if (itemRange != null && itemRange.IsDefined)
                {
                    var range = itemRange.AsDoubleRange();
                    union = union != null ? range.Union(union) : range;
                }
            }

            return union;
        }

        private static IRange GetYDataRange(AxisBase axis)
        {
            IRange union = null;
            foreach (
                var series in
                    axis.ParentSurface.RenderableSeries.Where(x => x.YAxisId == axis.Id && x.IsVisible && x.DataSeries != null))
            {
                var itemRange = series.DataSeries.YRange;
                if (itemRange != null && itemRange.IsDefined)
                {
                    var range = itemRange.AsDoubleRange();
                    union = union != null ? range.Union(union) : range;
                }
            }

            return union;
        }
    }
}
