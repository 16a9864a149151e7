/*
 * Estimates a capillary's center position from a z-scan trace. The constructor sorts the points by
 * X and slices the F range, from the higher endpoint up to the peak, into about NumSlices levels.
 * At each level it interpolates the left and right crossings and keeps their midpoint, then
 * averages the midpoints. CapillaryCenter stays NaN if there are too few points or slices, a rise
 * under 10, or midpoints that scatter with a standard deviation over 0.5; AnalysisSucceeded
 * reports this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing
{
    public class ZScanAnalysis
    {
        // ReSharper disable once InconsistentNaming
        private readonly List<Point> _rawZScanTrace;

        public ushort NumSlices { get; private set; }
        public double CapillaryCenter { get; private set; }
        public double FluorescenceAtCenter { get; private set; }
        public IReadOnlyList<Point> RawZScanTrace { get; private set; }
        /// <summary>
        /// Each access returns a new copy of the sorted list, so callers cannot change the stored
        /// trace through it.
        /// </summary>
        public List<Point> RawCapScan { get { return _rawZScanTrace == null ? null : _rawZScanTrace.ToList(); } }

        public ZScanAnalysis(IEnumerable<Point> rawDataPointsToAppend, ushort numSlices = 20)
        {
            CapillaryCenter = Double.NaN;
            FluorescenceAtCenter = Double.NaN;
            NumSlices = numSlices;

            // Sorting is required because the crossings are found by their order in the list.
            _rawZScanTrace = new List<Point>(rawDataPointsToAppend.OrderBy(pt => pt.X));
            RawZScanTrace = _rawZScanTrace.AsReadOnly();
            // The analysis runs once, at construction, so its results never change afterwards.
            ComputeZScanAnalysis();
        }

        public bool RawDataIsUsable
        {
            get
            {
                if (_rawZScanTrace.Count < 5)
                {
                    return false;
                }
                if (NumSlices < 3)
                {
                    return false;
                }
                return true;
            }
        }

        public bool AnalysisSucceeded { get { return !double.IsNaN(CapillaryCenter); } }

        private void ComputeZScanAnalysis()
        {
            if (!RawDataIsUsable)
            {
                return;
            }

            // Every level is at least the higher endpoint, so neither endpoint lies above it. The
            // first point above a level therefore has index 1 or more, and the last has at most
            // Count-2, which keeps the neighbour indexing below in range.
            double minF = Math.Max(_rawZScanTrace.First().Y, _rawZScanTrace.Last().Y);
            double maxF = _rawZScanTrace.Max(pt => pt.Y);
            // A rise of less than 10 between the endpoints and the peak is treated as having no
            // result.
            if (maxF - minF < 10)
            {
                return;
            }

            // For example, minF 100, maxF 300 and 20 slices give a step of 10 and levels 100, 110
            // and so on up to 290. Floating-point accumulation can add one more level.
            double stepSizeF = (maxF - minF)/Convert.ToDouble(NumSlices);
            var xPoints = new List<double>((int)NumSlices);
            for (double fluoThreshold = minF; fluoThreshold < maxF; fluoThreshold += stepSizeF)
            {
                int indexOfFirstPointAboveThreshold = _rawZScanTrace.FindIndex(pt => pt.Y > fluoThreshold);
                int indexOLastPointAboveThreshold = _rawZScanTrace.FindLastIndex(pt => pt.Y > fluoThreshold);
                // Going by the indices, the pair (first-1, first) straddles the rising crossing
                // and the pair (last, last+1) straddles the falling one.
                Point ptBelowFirstNormalized = _rawZScanTrace[indexOfFirstPointAboveThreshold];
                Point ptAboveFirstNormalized = _rawZScanTrace[indexOfFirstPointAboveThreshold - 1];
                Point ptBelowLastNormalized = _rawZScanTrace[indexOLastPointAboveThreshold];
                Point ptAboveLastNormalized = _rawZScanTrace[indexOLastPointAboveThreshold + 1];

                double firstIntersection = InterpolateBetweenTwoPoints_Inverse(fluoThreshold, ptAboveFirstNormalized,
                                                                               ptBelowFirstNormalized);
                double lastIntersection = InterpolateBetweenTwoPoints_Inverse(fluoThreshold, ptAboveLastNormalized,
                                                                              ptBelowLastNormalized);

                xPoints.Add((firstIntersection + lastIntersection)/2.0);
            }

            var statsXPts = new BasicStats(xPoints);
            // Midpoints whose StdDev, as computed by BasicStats, is over 0.5 X units leave the
            // center at NaN.
            if (statsXPts.StdDev > 0.5)
            {
                return; // maybe another dimension is about to fade-in
            }

            if (xPoints.Any())
            {
                CapillaryCenter = xPoints.Average();
            }
        }

        public static double InterpolateBetweenTwoPoints_Inverse(double yValue, Point pt1, Point pt2)
        {
            if (pt2.Y - pt1.Y == 0)
            {
                // A flat pair has no single crossing, so the midpoint of its X values is used,
                // which also avoids dividing by zero.
                return (pt1.X + pt2.X)/2.0;
            }
            // For example, (1,100) and (2,200) at y = 150 give X = 1.5.
            return pt1.X + (yValue - pt1.Y)*(pt2.X - pt1.X)/(pt2.Y - pt1.Y);
        }
    }
}
