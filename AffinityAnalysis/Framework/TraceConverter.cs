/*
 * Converts trace point lists into SciChart XY series. Time and fluorescence pairs map straight to
 * x and y. For xyzf points, the chosen coordinate becomes x and F becomes y, sorted ascending by
 * that coordinate. The async variant runs the time conversion in Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel.Types;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.Framework {
    public static class TraceConverter {
        public static XyDataSeries<double, double> ConvertTraceToXyDataSeries(ListOfTfSingles traceData) {
            var xyDataSeries = new XyDataSeries<double, double>();

            // Both lists are sized from the count and appended in one call, not point by point.
            var timeValues = new List<double>(traceData.Count);
            var fluorescencenValues = new List<double>(traceData.Count);
            foreach (var point in traceData) {
                timeValues.Add(point.T);
                fluorescencenValues.Add(point.F);
            }
            xyDataSeries.Append(timeValues, fluorescencenValues);
            return xyDataSeries;
        }

        public static Task<XyDataSeries<double, double>> ConvertTraceToXyDataSeriesAsync(ListOfTfSingles rawTrace) {
            return Task.Run(() => ConvertTraceToXyDataSeries(rawTrace));
        }

        public static XyDataSeries<double, double> ConvertTraceToXyDataSeries(ListOfXyzfSingles traceData, Axis axis) {
            // Only this overload checks its input for null.
            if (traceData == null) throw new ArgumentNullException("traceData");
            var xyDataSeries = new XyDataSeries<double, double>();

            Func<XyzfPoint<float, float, float, float>, float> axisSelector;
            switch (axis) {
                case Axis.X:
                    axisSelector = point => point.X;
                    break;
                case Axis.Y:
                    axisSelector = point => point.Y;
                    break;
                case Axis.Z:
                    axisSelector = point => point.Z;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("axis");
            }

            // Sorting by the chosen coordinate gives ascending x: X values 3, 1, 2 are appended as
            // 1, 2, 3. OrderBy is stable, so equal values keep their input order.
            foreach (var point in traceData.OrderBy(point => axisSelector(point))) {
                xyDataSeries.Append(axisSelector(point), point.F);    
            }
            return xyDataSeries;
        }

        public enum Axis {
            X,
            Y,
            Z
        }
    }
}
