/*
 * Finds inflection points of a melting curve and ranks them. The trace is resampled and
 * differentiated twice, first with a LOESS deriver and then with a kernel deriver. Inflection
 * candidates are the sign changes of the second derivative, with the two ends always forced to be
 * changes. Each candidate is scored by how far the first derivative moves between it and its
 * neighbouring candidates. Candidates inside the region around the strongest peak get extra
 * weight, and small pairs outside that region are dropped. The rest are filtered against a noise
 * level taken from the trace's first 100 points, and Ratio traces also get a curvature-direction
 * check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Extreme.Statistics;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;
using Math = System.Math;

namespace PririVik.SignalProcessing.Convolution
{
    public class InflectionPointCalculator : ICalculateInflectionPoints
    {
        /// <summary>
        /// Holds two neighbouring zero crossings, as second-derivative indices, and the absolute
        /// first-derivative difference between them.
        /// </summary>
        private class CurvatureTemperatureArea
        {
            public int LeftEdge;
            public int RightEdge;
            public double Area;
        }

        /// <summary>
        /// Index is the left sample of the pair whose sign differs, and Temperature is the
        /// interpolated root between them.
        /// </summary>
        private class ZeroCrossing
        {
            public int Index;
            public double Temperature;
        }

        private const double CutoffForSmallCrossings = 0.0001d;

        /// <summary>
        /// These multiples scale the slope noise from CalculateErrorInSlope.
        /// WeightForInflectionPointsInMainInflectionRegion is also used as a count and a ratio in
        /// Filter.
        /// </summary>
        private const int MinimumMultipleOfSlopeNoise = 11;
        private const int MinimumMultipleOfSlopeNoiseForDominantInflectionPoint = 10;
        private const double CutoffForMainInflectionRegion = 0.75d;
        private const int WeightForInflectionPointsInMainInflectionRegion = 3;
        public const double MaximumBandwidth = 0.07;
        private const double SigmaForKernelSmoothing = 1.5;

        /// <summary>
        /// Returns null when there is no first derivative, when the second derivative is null, or
        /// when it has fewer than 2 points, since ForceTransitionsAtBeginningAndEnd reads indices
        /// 0, 1, Count-2 and Count-1.
        /// </summary>
        public ICollection<CalculatedInflectionPoint> CalculateInflectionPoints(
            IEnumerable<TfPoint<float, float>> meltingCurveTrace,
            sAcquisitionMode.AcquisitionModes detectorType)
        {
            var resampledMeltingCurveTrace = new ResampledTrace(meltingCurveTrace, false).ToTfPoints().ToList();
            var firstDerivative =
                new LoessDeriver(MaximumBandwidth, true, detectorType).Derive(resampledMeltingCurveTrace).ToList();
            if (!firstDerivative.Any())
                return null;
            var kernelSmoothing = new KernelDeriver(SigmaForKernelSmoothing);
            var secondDerivative = kernelSmoothing.Derive(firstDerivative);
            if (secondDerivative == null)
                return null;

            var secondDerivativeTrimmed = secondDerivative as List<TfPoint<float, float>> ?? secondDerivative.ToList();
            if (secondDerivativeTrimmed.Count < 2)
                return null;

            var errorInSlope = CalculateErrorInSlope(resampledMeltingCurveTrace);

            // The kernel derivative is shorter, so its index plus this shift gives the
            // first-derivative index at the same position. For example, 200 and 194 points give a
            // shift of 3, so second-derivative index 10 maps to first-derivative index 13.
            var shiftBetweenSecondAndFirstDerivative = (firstDerivative.Count - secondDerivativeTrimmed.Count)/2;

            var maxIndex = secondDerivativeTrimmed.Count - 1;
            // This must run before the ends are forced on secondDerivativeTrimmed.
            // FindDominantInflectionPoint works on a smoothed copy of that list from Smoother.
            var mainInflectionRegion = FindMainInflectionRegion(firstDerivative, secondDerivativeTrimmed,
                shiftBetweenSecondAndFirstDerivative, errorInSlope);

            // Forces a crossing at each end. This gives the first and last real crossings a
            // neighbour on both sides for scoring.
            ForceTransitionsAtBeginningAndEnd(secondDerivativeTrimmed);

            var zeroCrossings = GetZeroCrossings(secondDerivativeTrimmed).ToList();
            RemoveInsignificantZeroCrossings(zeroCrossings, firstDerivative, shiftBetweenSecondAndFirstDerivative,
                errorInSlope, maxIndex, mainInflectionRegion);

            var indexesOfCrossings =
                zeroCrossings.Select(i => i.Index + shiftBetweenSecondAndFirstDerivative).ToList();
            // Scores are computed on the first derivative, so crossing indices are shifted first.
            var scores = CalculateScores(indexesOfCrossings, firstDerivative.Select(i => (double) i.F).ToList());

            var inflectionPointsList = GetListOfCalculatedInflectionPoints(scores, zeroCrossings,
                mainInflectionRegion);
            inflectionPointsList = Filter(inflectionPointsList, errorInSlope);
            if (detectorType == sAcquisitionMode.AcquisitionModes.Ratio)
            {
                inflectionPointsList = FilterForRatio(inflectionPointsList, resampledMeltingCurveTrace,
                    firstDerivative.ToList(), secondDerivativeTrimmed.ToList());
            }
            return inflectionPointsList;
        }

        /// <summary>
        /// Scores and crossings line up by position. A point strictly inside both region bounds
        /// gets three times its score. Zero scores, including both end crossings, are dropped and
        /// the rest are sorted by score, highest first. RelativePriority is each score's share of
        /// the total as a percentage. For example, 6, 3 and 1 become 60, 30 and 10. An empty list
        /// skips the division.
        /// </summary>
        private static List<CalculatedInflectionPoint> GetListOfCalculatedInflectionPoints(
            ICollection<double> scores,
            List<ZeroCrossing> zeroCrossings, Range<TfPoint<float, float>> mainInflectionRegion)
        {
            var points = (from point in scores.Zip(zeroCrossings.Select(a => a.Temperature),
                (priority, temperature) =>
                {
                    var isInMainInflectionRegion = mainInflectionRegion.Min != null &&
                                                   mainInflectionRegion.Max != null &&
                                                   temperature > mainInflectionRegion.Min.T &&
                                                   temperature < mainInflectionRegion.Max.T;
                    return new CalculatedInflectionPoint(temperature,
                        (isInMainInflectionRegion ? WeightForInflectionPointsInMainInflectionRegion : 1)*priority);
                })
                where point.AbsolutePriority > 0.0d
                orderby point.AbsolutePriority descending
                select point).ToList();

            var scoreScalingFactor = points.Sum(p => p.AbsolutePriority);
            points.ForEach(a =>
            {
                a.RelativePriority = 100.0d*a.AbsolutePriority/scoreScalingFactor;
            });
            return points;
        }

        /// <summary>
        /// The region spans the temperatures around the dominant point where the first derivative
        /// stays at or above 75% of its value at that point. The reference value is the first
        /// derivative sample just above the point's temperature. For example, 2.0 there gives a
        /// cutoff of 1.5, and the bounds are the nearest samples on each side with an absolute
        /// value below 1.5. Any bound that is not found stays null.
        /// </summary>
        private Range<TfPoint<float, float>> FindMainInflectionRegion(
            List<TfPoint<float, float>> firstDerivative,
            List<TfPoint<float, float>> secondDerivativeTrimmed,
            int shiftBetweenSecondAndFirstDerivative,
            double errorInSlope)
        {
            var mainPoint =
                FindDominantInflectionPoint(firstDerivative, secondDerivativeTrimmed,
                    shiftBetweenSecondAndFirstDerivative, errorInSlope);
            var firstDerivativeAtMainInflectionPoint = mainPoint != null ? firstDerivative.FirstOrDefault(f => f.T > mainPoint.Temperature) : null;
            var minTemperature = firstDerivativeAtMainInflectionPoint == null
                ? null
                : firstDerivative.Where(f => f.T < mainPoint.Temperature)
                    .LastOrDefault(f => Math.Abs(f.F) < Math.Abs(firstDerivativeAtMainInflectionPoint.F*CutoffForMainInflectionRegion));
            var maxTemperature = firstDerivativeAtMainInflectionPoint == null
                ? null
                : firstDerivative.Where(f => f.T > mainPoint.Temperature)
                    .FirstOrDefault(f => Math.Abs(f.F) < Math.Abs(firstDerivativeAtMainInflectionPoint.F*CutoffForMainInflectionRegion));
            return new Range<TfPoint<float, float>>(minTemperature, maxTemperature);
        }

        private CalculatedInflectionPoint FindDominantInflectionPoint(List<TfPoint<float, float>> firstDerivative,
            List<TfPoint<float, float>> secondDerivativeTrimmed, int shiftBetweenSecondAndFirstDerivative, double errorInSlope)
        {
            // Smoothing always uses Ratio mode here, whatever the detector, before crossings are
            // searched.
            var dataWithSmallNoiseLevel = Smoother.SmoothTrace(secondDerivativeTrimmed, 0.3, false, false,
                sAcquisitionMode.AcquisitionModes.Ratio).ToList();
            ForceTransitionsAtBeginningAndEnd(dataWithSmallNoiseLevel);
            var zeroCrossings = GetZeroCrossings(dataWithSmallNoiseLevel.ToList()).ToList();
            // The dominant point is the highest-scoring crossing whose score is above 10 times the
            // slope noise. It is null when no crossing reaches that.
            CalculatedInflectionPoint mainInflectionPoint =
                (from pair in CalculateScores(zeroCrossings.Select(a => a.Index + shiftBetweenSecondAndFirstDerivative)
                    .ToList(), firstDerivative.Select(a => (double) a.F).ToList())
                    .Zip(zeroCrossings.Select(a => a.Temperature), (priority, temperature) =>
                        new CalculatedInflectionPoint(temperature, priority))
                    .Where(point => point.AbsolutePriority > 10.0d*errorInSlope)
                    .OrderByDescending(point => point.AbsolutePriority)
                 select pair).FirstOrDefault();
            return mainInflectionPoint;
        }

        private static void RemoveInsignificantZeroCrossings(List<ZeroCrossing> zeroCrossings,
            List<TfPoint<float, float>> firstDerivative, int shiftBetweenSecondAndFirstDerivative,
            double errorInSlope, int maxIndex, Range<TfPoint<float, float>> mainInflectionRegion)
        {
            // Only crossings outside the main region are considered for removal. A null lower
            // bound becomes float.MaxValue, so every crossing passes that test. A null upper bound
            // becomes 0.
            var zeroCrossingsAggregate =
                zeroCrossings.Where(
                    zc =>
                        zc.Temperature < ((mainInflectionRegion.Min != null) ? mainInflectionRegion.Min.T : float.MaxValue) ||
                        zc.Temperature > ((mainInflectionRegion.Max != null) ? mainInflectionRegion.Max.T : 0f)).ToList();
            int numberRemoved;
            // The pairs are built from zeroCrossingsAggregate, which is set once before the loop,
            // while removals act on zeroCrossings. The loop repeats only while the last pass
            // removed something.
            do
            {
                numberRemoved = 0;
                // Calculate areas between zero crossings
                var curvatureToTemperatureList = (zeroCrossingsAggregate.Zip(zeroCrossingsAggregate.Skip(1),
                    (zc1, zc2) =>
                    {
                        // The area between two crossings is the absolute change of the first
                        // derivative between them, which is the integral of the second derivative
                        // over that span.
                        var area =
                            Math.Abs(
                                firstDerivative[zc1.Index + shiftBetweenSecondAndFirstDerivative].F -
                                firstDerivative[zc2.Index + shiftBetweenSecondAndFirstDerivative].F);
                        return
                            new CurvatureTemperatureArea
                            {
                                Area = area,
                                LeftEdge = zc1.Index,
                                RightEdge = zc2.Index
                            };
                    })).ToList();

                var lowestCurvatureTemperatureArea = curvatureToTemperatureList.OrderBy(a => a.Area)
                    .FirstOrDefault();
                if ((lowestCurvatureTemperatureArea != null) &&
                    (lowestCurvatureTemperatureArea.Area < (CutoffForSmallCrossings*errorInSlope)))
                {
                    // Both edges of the smallest pair are removed when its area is below 0.0001
                    // times the slope noise. Crossings at index 0 and at maxIndex - 1, which are
                    // the forced end crossings, are kept.
                    numberRemoved =
                        zeroCrossings.RemoveAll((zc) =>
                            ((zc.Index == lowestCurvatureTemperatureArea.LeftEdge) ||
                             (zc.Index == lowestCurvatureTemperatureArea.RightEdge)) && zc.Index != 0 &&
                            zc.Index != maxIndex - 1);
                }
            } while (numberRemoved > 0);
        }

        /// <summary>
        /// Fits a straight line to the first 100 points, or fewer if the trace is shorter. The
        /// standard error of parameter 1 becomes the noise scale for every threshold in this class.
        /// </summary>
        private static double CalculateErrorInSlope(IList<TfPoint<float,float>> curveTrace)
        {
            SimpleRegressionModel linearModel = new SimpleRegressionModel(curveTrace.Take(100).Select(a => (double) a.F).ToArray(),
                curveTrace.Take(100).Select(a => (double) a.T).ToArray());
            linearModel.Compute();
            return linearModel.Parameters[1].StandardError;
        }

        /// <summary>
        /// Sets each end value to a tiny value of the opposite sign from its neighbour, which
        /// guarantees a sign change. For example, if index 1 holds 0.3, index 0 becomes
        /// -Single.Epsilon. This changes the list's points in place.
        /// </summary>
        private void ForceTransitionsAtBeginningAndEnd(List<TfPoint<float, float>> secondDerivativeTrimmed)
        {
            secondDerivativeTrimmed[0].F = (secondDerivativeTrimmed[1].F > 0.0
                ? -Single.Epsilon
                : Single.Epsilon);

            secondDerivativeTrimmed[secondDerivativeTrimmed.Count - 1].F =
                (secondDerivativeTrimmed[secondDerivativeTrimmed.Count - 2].F > 0.0
                    ? -Single.Epsilon
                    : Single.Epsilon);
        }

        /// <summary>
        /// Each crossing records the left index of a pair that changes sign. It uses the same
        /// indexing as the list it is given.
        /// </summary>
        private IEnumerable<ZeroCrossing> GetZeroCrossings(IList<TfPoint<float, float>> values)
        {
            return
                Enumerable.Range(0, values.Count - 1)
                    .Where(index => SignChanges(values[index].F, values[index + 1].F))
                    .Select(
                        index =>
                            new ZeroCrossing
                            {
                                Index = index,
                                Temperature = InterpolateCrossing(values, index)
                            }).ToList();
        }

        /// <summary>
        /// NaN never counts as a crossing, and zero counts as negative. So (0, 0.2) is a change,
        /// but (-0.1, 0) is not.
        /// </summary>
        private bool SignChanges(double first, double second)
        {
            if (Double.IsNaN(first) || Double.IsNaN(second))
                return false;
            var firstSign = Math.Sign(first);
            var secondSign = Math.Sign(second);
            if (firstSign == 0)
                firstSign = -1;
            if (secondSign == 0)
                secondSign = -1;
            return (firstSign != secondSign);
        }

        /// <summary>
        /// The first and last crossings score 0. Each inner crossing scores the smaller of its
        /// absolute first-derivative differences to its two neighbours. For example, values 0.1,
        /// 2.0 and 0.5 give min(1.9, 1.5) = 1.5. A single crossing gets a score of 0.
        /// </summary>
        private ICollection<Double> CalculateScores(IList<int> indexesOfCrossings,
            IList<double> firstDerivative)
        {
            if (indexesOfCrossings.Count == 0)
                return new Collection<double>();
            if (indexesOfCrossings.Count == 1)
                return new Collection<double>() {0.0d};
            IList<double> ret = new List<double>() {0.0d};
            for (var i = 1; i < indexesOfCrossings.Count - 1; ++i)
            {
                var diff1 = Math.Abs(firstDerivative[indexesOfCrossings[i - 1]] -
                                     firstDerivative[indexesOfCrossings[i]]);
                var diff2 = Math.Abs(firstDerivative[indexesOfCrossings[i]] -
                                     firstDerivative[indexesOfCrossings[i + 1]]);
                ret.Add(Math.Min(diff1, diff2));
            }
            ret.Add(0.0d);
            return ret.ToList();
        }

        /// <summary>
        /// The input must be sorted by score, highest first. With 3 or fewer points, a point is
        /// kept if its relative priority is at least 10 or its score is above 11 times the slope
        /// noise.
        /// </summary>
        private List<CalculatedInflectionPoint> Filter(IEnumerable<CalculatedInflectionPoint> inflectionPoints, double stdv)
        {
            var filtered = new List<CalculatedInflectionPoint>();
            var points = new List<CalculatedInflectionPoint>(inflectionPoints);
            var minimumPriority = stdv*MinimumMultipleOfSlopeNoise;
            if (points.Count <= WeightForInflectionPointsInMainInflectionRegion)
            {
                return points.Where((p) => (p.RelativePriority >= MinimumMultipleOfSlopeNoiseForDominantInflectionPoint) || p.AbsolutePriority > minimumPriority).ToList();
            }
            bool filter;
            do
            {
                // The leader is accepted if it clearly beats the remaining point at position
                // min(3, Count-1), or if it is above the noise threshold. Relative priorities are
                // not recomputed after each removal. For example, 50, 20, 15, 10 and 5: 50 beats
                // 3×10 and 20 beats 3×5, but 15 is not above 3×5. So the loop stops there unless
                // that point's score clears the noise threshold.
                var index = Math.Min(WeightForInflectionPointsInMainInflectionRegion, points.Count - 1);
                var cutOff = points.Skip(index).First().RelativePriority;
                filter = (points.First().RelativePriority >= 5.0d &&
                          points.First().RelativePriority > WeightForInflectionPointsInMainInflectionRegion*cutOff)
                         || points.First().AbsolutePriority > minimumPriority;

                if (filter)
                {
                    filtered.Add(points.First());
                    points.RemoveAt(0);
                }
            } while (filter && points.Any());

            return filtered;
        }

        /// <summary>
        /// The first derivative's sign changes, together with both ends, split the trace into
        /// rising and falling segments. The boundary temperatures are the first-derivative samples
        /// at those indices, and those indices are also used directly on meltingCurve. In a rising
        /// segment, a point is kept only if the second-derivative sample just below its temperature
        /// is positive. In a falling segment, it must be negative. A zero sign drops the point in
        /// either case.
        /// </summary>
        private List<CalculatedInflectionPoint> FilterForRatio(
            IList<CalculatedInflectionPoint> inflectionPoints,
            IList<TfPoint<float, float>> meltingCurve,
            IList<TfPoint<float, float>> firstDerivative,
            IList<TfPoint<float, float>> secondDerivative)
        {
            var reducedInflectionPoints = new List<CalculatedInflectionPoint>();
            var zeroCrossings = GetZeroCrossings(firstDerivative).ToList();
            zeroCrossings.Insert(0, new ZeroCrossing {Index = 0});
            zeroCrossings.Add(new ZeroCrossing {Index = (firstDerivative.Count() - 1)});
            zeroCrossings.ForEach(zc => zc.Temperature = firstDerivative.ElementAt(zc.Index).T);

            for (int i = 0; i < (zeroCrossings.Count - 1); i++)
            {
                var zeroCrossingFrom = zeroCrossings.ElementAt(i);
                var zeroCrossingTo = zeroCrossings.ElementAt(i + 1);
                var inflectionPointsInTransition = inflectionPoints.Where(
                    ip =>
                        ip.Temperature > zeroCrossingFrom.Temperature &&
                        ip.Temperature <= zeroCrossingTo.Temperature);
                if (meltingCurve.ElementAt(zeroCrossingFrom.Index).F <= meltingCurve.ElementAt(zeroCrossingTo.Index).F)
                {
                    foreach (var ip in inflectionPointsInTransition)
                    {
                        // Last throws if no second-derivative sample lies below the point's
                        // temperature.
                        if (Math.Sign(secondDerivative.Last(v => (v.T) < ip.Temperature).F) == 1)
                        {
                            reducedInflectionPoints.Add(ip);
                        }
                    }
                }
                else
                {
                    foreach (var ip in inflectionPointsInTransition)
                    {
                        if (Math.Sign(secondDerivative.Last(v => (v.T) < ip.Temperature).F) == -1)
                        {
                            reducedInflectionPoints.Add(ip);
                        }
                    }
                }
            }
            return reducedInflectionPoints;
        }

        /// <summary>
        /// Fits a line through the two samples and returns the temperature where it crosses zero,
        /// -Intercept/Slope. For example, (10, -1) and (11, 3) give slope 4, intercept -41 and root
        /// 10.25. A left index with no right neighbour throws.
        /// </summary>
        private double InterpolateCrossing(IList<TfPoint<float, float>> curveTrace, int leftIndex)
        {
            if (leftIndex > curveTrace.Count - 2)
                throw new ArgumentException("leftIndex");
            var rightIndex = leftIndex + 1;
            var leftT = curveTrace[leftIndex].T;
            var rightT = curveTrace[rightIndex].T;
            var leftF = curveTrace[leftIndex].F;
            var rightF = curveTrace[rightIndex].F;
            var regressionModel = new LinearRegression();
            regressionModel.AddRawData(leftT, leftF);
            regressionModel.AddRawData(rightT, rightF);
            var intercept = -1*regressionModel.Intercept/regressionModel.Slope;
            return intercept;
        }
    }
}
