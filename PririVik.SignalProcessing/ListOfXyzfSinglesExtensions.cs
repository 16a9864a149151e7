/*
 * Computes trapezoid-rule areas under a trace's F values plotted against X. One method uses F
 * directly. The other first fits a baseline line to the outer parts of the trace, divides each F
 * by that baseline, and takes the negative base-10 logarithm. Both methods then share the same
 * summing loop, the single halving step and the sign flip for descending X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel.Types;
using System.Windows;

namespace PririVik.SignalProcessing
{
    public static class ListOfXyzfSinglesExtensions
    {
        /// <summary>
        ///     get the area under the curve, using the trapezoid method
        ///     see http://en.wikipedia.org/wiki/Trapezoidal_rule
        /// </summary>
        public static float IntegrateFluorescenceOverX(this ListOfXyzfSingles trace)
        {
            if (trace == null)
            {
                throw new ArgumentNullException("trace");
            }

            // With fewer than two points there is no interval to sum over, so the result is NaN
            // rather than 0.
            if (trace.Count < 2)
            {
                return float.NaN;
            }

            // https://en.wikipedia.org/wiki/Trapezoidal_rule
            double integratedSignal = 0.0;
            for (int pointIdx = 1; pointIdx < trace.Count; pointIdx++)
            {
                XyzfPoint<float, float, float, float> pt1 = trace[pointIdx - 1];
                XyzfPoint<float, float, float, float> pt2 = trace[pointIdx];

                float f1 = pt1.F;
                float f2 = pt2.F;
                double deltaX = pt2.X - pt1.X;
                // Each step adds twice its trapezoid area, and the factor 1/2 is applied once
                // after the loop. For example, points (0,2) and (1,4) add (2+4)*1 = 6, which
                // halves to 3.
                integratedSignal += (f1 + f2)*deltaX;
            }

            integratedSignal /= 2;

            // this is an integral, the step width must not be negative
            if (trace.First().X > trace.Last().X)
            {
                // When X descends, every deltaX is negative, so negating gives the same value as
                // an ascending scan. For example, (1,4) then (0,2) sums to -6, halves to -3 and
                // becomes 3.
                integratedSignal = -integratedSignal;
            }

            // The sum is kept in double precision and narrowed to float only once, at the end.
            return Convert.ToSingle(integratedSignal);
        }

        public static float IntegrateBackreflectionOverX(this ListOfXyzfSingles trace)
        {
            if (trace == null)
            {
                throw new ArgumentNullException("trace");
            }

            if (trace.Count < 2)
            {
                return float.NaN;
            }

            // Only points farther than 40% of the X span from the middle, the outer tenth on each
            // side, feed the baseline regression. For example, with X from 0 to 10 (length 10,
            // center 5), only points with X < 1 or X > 9 are kept.
            float traceLengthInMillimeter = Math.Abs(trace.First().X - trace.Last().X);
            double traceCenter = (trace.First().X + trace.Last().X)/2;
            IEnumerable<Point> wavyBits = trace
                .Where(pt => (Math.Abs(pt.X - traceCenter) > traceLengthInMillimeter*0.4))
                .Select(pt => new Point(pt.X, pt.F));

            var linearRegression = new LinearRegression();
            linearRegression.AddRawData(wavyBits);
            linearRegression.DiscardOutliers_Progressively(0.8);

            // https://en.wikipedia.org/wiki/Trapezoidal_rule
            double integratedSignal = 0.0;
            for (int pointIdx = 1; pointIdx < trace.Count; pointIdx++)
            {
                XyzfPoint<float, float, float, float> pt1 = trace[pointIdx - 1];
                XyzfPoint<float, float, float, float> pt2 = trace[pointIdx];

                // Each F is divided by the regression's ComputeY value at the same X. Where F
                // equals the baseline the ratio is 1 and the term is 0. For example, F = 50
                // against a baseline of 100 gives -log10(0.5) ≈ 0.301. A ratio of 0 makes the term
                // +Infinity, and a negative ratio makes it NaN, which then carries into the whole
                // sum.
                double normalized_f1 = pt1.F/linearRegression.ComputeY(pt1.X);
                double normalized_f2 = pt2.F/linearRegression.ComputeY(pt2.X);
                double f1 = -Math.Log10(normalized_f1);
                double f2 = -Math.Log10(normalized_f2);
                double deltaX = pt2.X - pt1.X;
                integratedSignal += (f1 + f2)*deltaX;
            }

            integratedSignal /= 2;

            // this is an integral, the step width must not be negative
            if (trace.First().X > trace.Last().X)
            {
                integratedSignal = -integratedSignal;
            }

            return Convert.ToSingle(integratedSignal);
        }
    }
}
