/*
 * Smooths a temperature/fluorescence trace with LOESS, and can optionally return its derivative.
 * Points with NaN or infinite values are removed first. Very short traces come back unsmoothed. A
 * first pass uses a bandwidth clamped between a count-based minimum and 0.35. With a dynamic
 * bandwidth, the residual spread of that pass sets the bandwidth of a second pass. If smoothing
 * returns null, a flat trace at the mean fluorescence is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel.Types;
using PririVik.SignalProcessing.Aggregation;

namespace PririVik.SignalProcessing.Convolution
{
    public static class Smoother
    {
        /// <summary>
        /// Also caps how short a trace can be: fewer than six valid points gives 2/n above 0.35.
        /// </summary>
        private const double MaximumBandwidth = 0.35;

        public static IEnumerable<TfPoint<float, float>> SmoothTrace(IReadOnlyList<TfPoint<float, float>> meltingCurveTrace, double initialBandwidth, bool derive = false, bool dynamicBandwidth = true, sAcquisitionMode.AcquisitionModes detectorType = sAcquisitionMode.AcquisitionModes.type20)
        {
            if (meltingCurveTrace == null)
            {
                throw new ArgumentNullException("meltingCurveTrace");
            }
            var validMeltingCurveTrace = meltingCurveTrace.Where(a => !double.IsNaN(a.T) && !double.IsNaN(a.F) && !double.IsInfinity(a.T) && !double.IsInfinity(a.F)).ToList();
            if (!validMeltingCurveTrace.Any())
            {
                return new List<TfPoint<float, float>>();
            }
            // For 5 points 2/5 = 0.4, so the filtered trace is returned as is; for 6 points 2/6 ≈
            // 0.33, so smoothing goes ahead.
            if (2.0 / validMeltingCurveTrace.Count() > MaximumBandwidth)
            {
                return validMeltingCurveTrace;
            }

            double[] temperatures = validMeltingCurveTrace.Select(a => (double)a.T).ToArray();

            // The derivative is requested here only when no second pass follows; otherwise the
            // second pass produces it.
            double[] smoothedValues = new LoessInterpolator(GetValidBandwidth(initialBandwidth, 20.0 / validMeltingCurveTrace.Count(), MaximumBandwidth)).Smooth(temperatures, validMeltingCurveTrace.Select(a => (double)a.F).ToArray(), derive && !dynamicBandwidth);

            if (dynamicBandwidth && smoothedValues != null)
            {
                // Zip pairs each smoothed value with the filtered point at the same position.
                double stdDev = smoothedValues.Zip(validMeltingCurveTrace, (point, tfPoint) => point - tfPoint.F).StdDev();
                // A constant smoothed curve would give a zero range, so 1 is used as the divisor.
                double denominator = smoothedValues.Max() != smoothedValues.Min() ? smoothedValues.Max() - smoothedValues.Min() : 1;
                double factor = 3; // it worked best in preliminary tests
                double correctionBandwidth = 40.0;
                // The type07 mode uses a smaller minimum bandwidth of 20/n and an unscaled noise
                // ratio.
                if (detectorType == sAcquisitionMode.AcquisitionModes.type07)
                {
                    correctionBandwidth = 20.0;
                    factor = 1.0;
                }

                smoothedValues = new LoessInterpolator(GetValidBandwidth(factor * stdDev / denominator, correctionBandwidth / validMeltingCurveTrace.Count(), MaximumBandwidth)).Smooth(temperatures, validMeltingCurveTrace.Select(a => (double)a.F).ToArray(), derive);
            }

            if (smoothedValues == null)
            {
                // This fallback uses the unfiltered input, so its points include any that were
                // removed as NaN or infinite.
                return TraceWithAverageFluorerscence(meltingCurveTrace);
            }
			
			var smoothedMeltingCurveTrace = new List<TfPoint<float, float>>();

            for (var i = 0; i < smoothedValues.Length; i++)
            {
                smoothedMeltingCurveTrace.Add(new TfPoint<float, float>((float)temperatures[i], (float)smoothedValues[i]));
            }
            return smoothedMeltingCurveTrace;
        }

        /// <summary>
        /// Clamps the desired value into [lower, upper], and returns upper when the bounds are
        /// crossed. Example: with 100 points, a lower bound of 20/100 = 0.2 lifts 0.05 to 0.2; with
        /// 50 points, a lower bound of 0.4 is above 0.35, so the result is 0.35.
        /// </summary>
        public static double GetValidBandwidth(double desiredValue, double lowerBound, double upperBound)
        {
            if (upperBound < lowerBound)
            {
                return upperBound;
            }
            return Math.Max(Math.Min(desiredValue, upperBound), Math.Min(lowerBound, upperBound));
        }

        private static IEnumerable<TfPoint<float, float>> TraceWithAverageFluorerscence(IReadOnlyList<TfPoint<float, float>> meltingCurveTrace)
        {
            float averageFluorescence = meltingCurveTrace.Average(point => point.F);
            return meltingCurveTrace.Select(point => new TfPoint<float, float>(point.T, averageFluorescence));
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Population standard deviation, dividing by n, and 0 for fewer than two values. For
        /// example, [1, 3] gives a mean of 2, a sum of squares of 2, and a result of sqrt(2/2) = 1.
        /// </summary>
        public static double StdDev(this IEnumerable<double> values)
        {
            double result = 0;
            IList<double> list = values as IList<double> ?? values.ToList();
            int cnt = list.Count();
            if (cnt > 1)
            {
                double avg = list.Average();
                result = Math.Sqrt(list.Sum(d => (d - avg)*(d - avg))/cnt);
            }
            return result;
        }
    }
}
