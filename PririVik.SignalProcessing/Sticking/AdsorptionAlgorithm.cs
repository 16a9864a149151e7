/*
 * Classifies a capillary scan trace as sticking or not, entirely inside the constructor, and sets
 * Adsorption and AdsorptionFactor. It first scales F to the value near the capillary center and
 * reports sticking if more than 15 points lie above that value. Otherwise, unless only that check
 * is requested, it finds where the rising and falling flanks cross 75% of the way from baseline to
 * peak. It compares the X distance between the two crossings against a threshold, and a missing
 * crossing gives Sticking.Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PririVik.Renletia.DataModel.Types;
using PririVik.SignalProcessing;

namespace PririVik.SignalProcessing.Sticking
{
    public class AdsorptionAlgorithm
    {
        /// <summary>
        /// This is an X-width limit. It is a per-instance field because the constructor may rescale
        /// it. For example, a spacing of 0.5 turns it into 0.9.
        /// </summary>
        private double ThresholdForSticking = 0.45;
        private const double PercentualThresholdForYaxis = 0.75;
        

        public Sticking Adsorption { get; private set; }

        public double AdsorptionFactor { get; private set; }

        public AdsorptionAlgorithm(ICollection<XyzfPoint<float, float, float, float>> capScanTrace,
            double centerPosition, double? nominalCapillarySpacing,
            int? capillaryPositionIndex, bool useOnlyBatmanDetection)
        {
            // Both values are required; if either is missing, the limit stays at 0.45.
            if (nominalCapillarySpacing.HasValue && capillaryPositionIndex.HasValue)
            {
                ThresholdForSticking /= nominalCapillarySpacing.Value;
            }

            // Just for readability
            var xValues = capScanTrace.Select(point => (double) point.X).ToArray();
            var yValues = capScanTrace.Select(point => (double) point.F).ToArray();

            // ############ Batman #############
            if (FindBatman(xValues, yValues, centerPosition, nominalCapillarySpacing, capillaryPositionIndex))
            {
                Adsorption = Sticking.Yes;
                // The width is not measured on this path, so the factor is NaN.
                AdsorptionFactor = double.NaN;

                return;
            }

            // Still experimental above!
            if (useOnlyBatmanDetection)
            {
                // On this path AdsorptionFactor keeps its default value of 0.
                Adsorption = Sticking.No;
                return;
            }

            // ########## Left Wall ############
            var xMin = GetXvalueOfYthreshold(xValues, yValues);
            
            // ########## Right Wall ###########
            var reverseXvalues = xValues.Reverse().ToArray();
            // Reversing both arrays lets the same first-crossing search find the last crossing,
            // coming in from the right.
            var reverseYvalues = yValues.Reverse().ToArray();

            var xMax = GetXvalueOfYthreshold(reverseXvalues, reverseYvalues);

            // ########## Calc and Result ###########
            if (Double.IsNaN(xMin) || Double.IsNaN(xMax))
            {
                Adsorption = Sticking.Error;
                AdsorptionFactor = double.NaN;
                return;
            }
            
            // For example, crossings at 2.1 and 2.8 give 0.7, which is above 0.45, so the result
            // is Yes.
            AdsorptionFactor = xMax - xMin;

            if (AdsorptionFactor > ThresholdForSticking)
            {
                Adsorption = Sticking.Yes;
            }
            else
            {
                Adsorption = Sticking.No;
            }
        }

        private double GetXvalueOfYthreshold(double[] xValues, double[] yValues)
        {
            // The baseline is the mean of the first 10 and last 10 values; with fewer than 20
            // points the two sets overlap. For example, a baseline of 100 and a maximum of 500
            // give a threshold of 400.
            double average = yValues.Take(10).Concat(yValues.Reverse().Take(10)).Average();
            double maxValue = yValues.Max();
            double threshold = PercentualThresholdForYaxis*(maxValue - average) + average;

            // Starting at 1 guarantees a previous point to interpolate from. A first point that is
            // already at or above the threshold is never reported.
            for (int i = 1; i < yValues.Length; i++)
            {
                if (yValues[i] >= threshold)
                {
                    return this.LinearInterpolation(xValues[i - 1], xValues[i],
                        yValues[i - 1], yValues[i], threshold);
                }
            }
            return Double.NaN;
        }

        private double LinearInterpolation(double littleX, double bigX, double littleY, double bigY, double threshold)
        {
            // For example, (1,300) and (2,500) with threshold 400 give slope 200 and intercept
            // 100, so X = 1.5.
            double slope = (bigY - littleY)/(bigX - littleX);
            double yIntercept = littleY - (littleX*slope);

            return (threshold - yIntercept)/slope;
        }


        private bool FindBatman(double[] xValues, double[] fValues, double centerPosition, double? capSpacing, int? capPositionIndex)
        {
            var normalizedToCenter = NormalizeToCenter(xValues, fValues, centerPosition, capSpacing, capPositionIndex);

            // ## Find candidates for batmans wings
            var countOfValuesAboveOne = normalizedToCenter.Count(f => f > 1);

            // Only values strictly above the center value count, and more than 15 of them are
            // needed.
            return countOfValuesAboveOne > 15;
        }

        private double[] NormalizeToCenter(double[] xValues, double[] fValues,
            double centerPosition, double? capSpacing, int? capPositionIndex)
        {
            // ## if centerPosition is NaN, determine it via z-scan
            if (Double.IsNaN(centerPosition))
            {
                // When no center is given, it is taken from the CapillaryCenter of a
                // CapShapeAnalysis built from the trace.
                var zScanAnalysis = new CapShapeAnalysis(xValues.Zip(fValues, (x, f) => new Point(x, f)).ToList(), 100);
                centerPosition = zScanAnalysis.CapillaryCenter;
            }

            // ## normalize the x-values to (the initial estimate of) the center of the capillary
            double[] normalizedXvalues;
            if (!capSpacing.HasValue || !capPositionIndex.HasValue)
            {
                normalizedXvalues = xValues;
            }
            else
            {
                // For example, with spacing 0.5, index 3 and center 10, x = 3 maps to 10 and x = 4
                // maps to 10.5.
                normalizedXvalues =
                    xValues.Select(x => capSpacing.Value*(x - capPositionIndex.Value) + centerPosition)
                           .ToArray();
            }

            // ## normalize F-values to the fluorescence signal at the (rough estimate of) the center
            int lowerCapCenterIndex = normalizedXvalues.ToList().FindLastIndex(x => x <= centerPosition);
            // These are the last point at or below the center and the first point at or above it,
            // which assumes ascending X. If the center lies outside the range, one index is -1 and
            // the array access below throws IndexOutOfRangeException.
            int upperCapCenterIndex = normalizedXvalues.ToList().FindIndex(x => x >= centerPosition);

            // When a point lies exactly on the center, both indices are equal and centerF is
            // simply that point's F.
            double centerF = (fValues[lowerCapCenterIndex] + fValues[upperCapCenterIndex])/2;

            return fValues.Select(f => f/centerF).ToArray();
        }
    }
}
