/*
 * Unit tests for the signal-processing routines: finding capillary centres in scans, fitting the
 * initial fluorescence and bleaching line, linear regression with outlier removal, melting-curve
 * values (inflection point, first derivative, onset, smoothing), spotting aggregation among MST
 * traces, judging sticking from peak shape, and choosing excitation power with DAC conversion.
 * Every input is synthetic, built by simulators or by FluorescenceTests.Trace, so each expected
 * number follows from the formula used to build it. The melting-curve class shares one read-only
 * sigmoid trace, and none of its tests changes it, so the tests do not depend on running order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.SignalProcessing;
using PririVik.SignalProcessing.Aggregation;
using PririVik.SignalProcessing.Convolution;
using PririVik.SignalProcessing.Sticking;
using Xunit;
using Modes = PririVik.Renletia.DataModel.Types.sAcquisitionMode.AcquisitionModes;

namespace Tests.SignalProcessing
{
    public class CapillaryTests
    {
        [Fact]
        public void CapScanAnalysisFindsEachSimulatedCapillary()
        {
            var scan = new CapScanSimulator(numCaps: 4, firstCapPos_X: 10).CapScanTrace;
            // The index list asks for capillary 9, which the four-capillary simulation lacks, and
            // it gets no entry. Indices 0 to 3 are found. Each centre must lie at 10 + 4.5 ×
            // index, for example 19 for index 2.
            var analysis = new CapScanAnalysis(scan, 10, 4.5, new[] { 3, 0, 1, 2, 9 });
            Assert.Equal(new[] { 0, 1, 2, 3 }, analysis.CapShapeAnalyses.Keys.OrderBy(i => i));
            foreach (var cap in analysis.CapShapeAnalyses)
                Assert.Equal(10 + 4.5 * cap.Key, cap.Value.CapillaryCenter, 2);
        }

        [Fact]
        public void CapScanAnalysisNeedsIndicesAndEnoughPoints()
        {
            var scan = new CapScanSimulator(numCaps: 2).CapScanTrace;
            // Leaving out the index list throws, so it is required. A nine-point scan or a
            // capillary distance of zero gives an empty result instead of an exception.
            Assert.Throws<ArgumentNullException>(() => new CapScanAnalysis(scan, 0, 4.5));
            Assert.Empty(new CapScanAnalysis(scan.Take(9), 0, 4.5, new[] { 0 }).CapShapeAnalyses);
            Assert.Empty(new CapScanAnalysis(scan, 0, 0, new[] { 0 }).CapShapeAnalyses);
        }

        [Fact]
        public void CapShapeAnalysisFindsPeakCentre()
        {
            // The noisy peak is centred at 0.3 and cut into 100 slices. Its centre only needs to
            // match to one decimal.
            var trace = new CapShapeSimulator(peakCenter: 0.3, fluoNoise: 5).CapShapeTrace;
            var analysis = new CapShapeAnalysis(trace, 100);
            Assert.True(analysis.AnalysisSucceeded);
            Assert.Equal(0.3, analysis.CapillaryCenter, 1);
        }

        [Fact]
        public void SimulatedShapeSitsOnItsBaseline()
        {
            // The first sample equals the 200 baseline and the maximum is 1200, so the default
            // peak stands 1000 above its baseline.
            var trace = new CapShapeSimulator(51, peakBaseline: 200).CapShapeTrace;
            Assert.Equal(200, trace[0].Y, 3);
            Assert.Equal(1200, trace.Max(p => p.Y), 0);
        }

        /// <summary>
        /// Each row is built to fail in a different way, and every row must leave AnalysisSucceeded
        /// false rather than throw.
        /// </summary>
        [Theory]
        [InlineData(19, 1000.0, 100, 0.0)]  // too few points
        [InlineData(50, 0.0, 100, 0.0)]     // flat, no signal above the borders
        [InlineData(50, 1000.0, 2, 0.0)]    // fewer than three slices
        [InlineData(50, 1000.0, 100, 1.6)]  // second peak: slice centres disagree
        public void CapShapeAnalysisLeavesCentreOpen(int points, double height, int slices, double secondPeakAt)
        {
            var trace = new CapShapeSimulator((ushort)points, peakHeight: height).CapShapeTrace;
            if (secondPeakAt != 0)
                trace = trace.Select(p => new Point(p.X, p.Y + 2 * height * Math.Exp(-Math.PI * Math.Pow(p.X - secondPeakAt, 2) / 0.25))).ToList();
            var analysis = new CapShapeAnalysis(trace, (ushort)slices);
            Assert.False(analysis.AnalysisSucceeded);
        }

        [Fact]
        public void ZScanAnalysisFindsCentreAndRejectsWeakPeak()
        {
            // A broad peak (width 1.5) centred at −0.4 is located to two decimals. A peak only 5
            // high is rejected.
            var trace = new CapShapeSimulator(peakCenter: -0.4, peakWidth: 1.5).CapShapeTrace;
            Assert.Equal(-0.4, new ZScanAnalysis(trace).CapillaryCenter, 2);
            var weak = new CapShapeSimulator(peakHeight: 5).CapShapeTrace;
            Assert.False(new ZScanAnalysis(weak).AnalysisSucceeded);
        }
    }

    public class FluorescenceTests
    {
        /// <summary>
        /// Samples f from `from` to `to` inclusive. The 1e-9 margin keeps the last sample when i ×
        /// step lands slightly past `to` in floating point, so −5..10 at 0.1 yields 151 points. The
        /// noise is a seeded Gaussian draw times `noise`; with noise 0 the values are exactly f(t)
        /// rounded to float.
        /// </summary>
        internal static ListOfTfSingles Trace(Func<double, double> f, double from, double to, double step, int seed = 0, double noise = 0)
        {
            var rnd = new GaussianNoiseSimulator(seed);
            var trace = new ListOfTfSingles();
            for (var i = 0; from + i * step <= to + 1e-9; i++)
            {
                var t = from + i * step;
                trace.Add(new TfPoint<float, float>((float)t, (float)(f(t) + noise * rnd.Next())));
            }
            return trace;
        }

        [Fact]
        public void InitialFluorescenceAndBleachingRateComeFromPhaseOne()
        {
            var trace = Trace(t => t <= 0 ? 1000 - 2 * (t + 5) : 500, -5, 10, 0.1);
            var analysis = new InitialFluorescenceAndBleachingRateAnalysis(trace);
            Assert.Equal(1000, analysis.InitialFluorescence, 2);
            Assert.Equal(-2, analysis.Slope, 3);
            Assert.Equal(2, analysis.BleachingRate, 3);
            Assert.Equal(0, analysis.Noise, 2);
            Assert.Equal(-2, InitialFluorescenceAndBleachingRateAnalysis.GetSlopeFromBleachingRate(analysis.BleachingRate, 1000), 3);
        }

        [Fact]
        public void InitialFluorescenceWithoutUsableFit()
        {
            // Samples at t = 0..5 leave only t = 0 in phase one. That single point still gives an
            // initial fluorescence of 700, but no bleaching rate.
            var single = new InitialFluorescenceAndBleachingRateAnalysis(Trace(t => 700, 0, 5, 1));
            Assert.Equal(700, single.InitialFluorescence);
            Assert.False(single.IsBleachingRateValid);

            var sameTime = new ListOfTfSingles();
            // Six points share the time −1, so no line can be fitted through them. An initial
            // fluorescence of 30 is still expected, but the noise is marked invalid.
            sameTime.AddRange(new[] { 10f, 20f, 30f, 40f, 50f, 60f }.Select(f => new TfPoint<float, float>(-1, f)));
            var analysis = new InitialFluorescenceAndBleachingRateAnalysis(sameTime);
            Assert.Equal(30, analysis.InitialFluorescence);
            Assert.False(analysis.IsNoiseValid);

            // Every sample lies after t = 0, so there is no phase-one data and no valid initial
            // fluorescence.
            Assert.False(new InitialFluorescenceAndBleachingRateAnalysis(Trace(t => 1, 1, 5, 1)).IsInitialFluorescenceValid);
        }

        [Fact]
        public void LinearRegressionDropsOutliers()
        {
            // Ten points on y = 2x + 1 plus the outlier (5, 40), whose residual is about 29.
            var points = Enumerable.Range(1, 10).Select(x => new Point(x, 2 * x + 1)).Concat(new[] { new Point(5, 40) }).ToList();
            var byThreshold = new LinearRegression();
            byThreshold.AddRawData(points);
            Assert.Equal(1, byThreshold.DiscardOutliers_ByFixedThresholdOnResiduals(1.0));
            Assert.Equal(2, byThreshold.Slope, 9);
            Assert.Equal(1, byThreshold.Intercept, 9);
            // With the outlier gone the line is exact: ComputeX(6) = (6 − 1) / 2 = 2.5.
            Assert.Equal(2.5, byThreshold.ComputeX(6), 9);

            var progressive = new LinearRegression();
            progressive.AddRawData(points);
            // The progressive method also removes exactly one point. It takes the outlier out of
            // RawData itself, and the noise left over is zero.
            Assert.Equal(1, progressive.DiscardOutliers_Progressively(0.9));
            Assert.Equal(0, progressive.Noise, 9);
            Assert.DoesNotContain(new Point(5, 40), progressive.RawData);
        }

        [Fact]
        public void LinearRegressionNeedsTwoDistinctX()
        {
            var regression = new LinearRegression();
            // One point, then a second point at the same X, both leave the regression invalid. In
            // that state ComputeY gives NaN and the progressive discard removes nothing.
            regression.AddRawData(3, 4);
            Assert.False(regression.RegressionIsValid);
            regression.AddRawData(3, 5);
            Assert.False(regression.RegressionIsValid);
            Assert.True(double.IsNaN(regression.ComputeY(1)));
            Assert.Equal(0, regression.DiscardOutliers_Progressively(0.5));
        }
    }

    public class MeltingCurveTests
    {
        /// <summary>
        /// Sigmoid rising from 1 to 1.5 with its inflection at 60 and scale 2, sampled 20..95 in
        /// steps of 0.1. It carries slight seeded noise of 0.0003.
        /// </summary>
        private static readonly ListOfTfSingles Sigmoid =
            FluorescenceTests.Trace(t => 1.0 + 0.5 / (1 + Math.Exp(-(t - 60) / 2.0)), 20, 95, 0.1, 3, 0.0003);

        [Fact]
        public void InflectionPointOfSigmoid()
        {
            var points = new InflectionPointCalculator().CalculateInflectionPoints(Sigmoid, Modes.Ratio);
            // The main inflection point is the one with the highest RelativePriority. It must sit
            // within 0.5 of 60 and have a priority between 90 and 100.
            var main = points.OrderByDescending(p => p.RelativePriority).First();
            Assert.InRange(main.Temperature, 59.5, 60.5);
            Assert.InRange(main.RelativePriority, 90, 100);
        }

        [Fact]
        public void FirstDerivativePeaksAtInflection()
        {
            var derivative = new FirstDerivativeCalculator().CalculateFirstDerivative(Sigmoid, Modes.type20, 0.1, true);
            // Pairs each temperature with its derivative and takes the largest derivative. That
            // pair must sit at the inflection.
            var peak = derivative.XValues.Zip(derivative.FirstDerivativeOfFluorescences, (t, d) => new { t, d }).OrderByDescending(p => p.d).First();
            Assert.InRange(peak.t, 59, 61);
            Assert.InRange(peak.d, 0.05, 0.07); // 0.5 / (4 * 2) = 0.0625
        }

        [Fact]
        public void OnsetOfRatioCurveLiesBeforeInflection()
        {
            // The sigmoid leaves its baseline by 0.5 % near 60 - 2 ln 99 = 50.8.
            Assert.InRange(new OnsetCalculator().CalculateOnset(Sigmoid, Modes.MODE_FL_RATIO), 49, 55);
        }

        [Fact]
        public void OnsetOfScatteringRise()
        {
            // Stays at 100 until t = 60, then rises as 50(t − 60)². The onset should be found
            // close to where the rise starts.
            var trace = FluorescenceTests.Trace(t => 100 + (t < 60 ? 0 : 50 * (t - 60) * (t - 60)), 20, 95, 0.1, 4, 0.005);
            Assert.InRange(new OnsetCalculator().CalculateOnset(trace, Modes.MODE_OP_SCATTERING), 58, 64);
        }

        [Fact]
        public void TooShortTraceOrUntreatedModeGivesNoResult()
        {
            // Four points are too few: the inflection search returns null, and onset returns NaN
            // in both modes. A mode that onset does not handle (cR) throws instead.
            var shortTrace = Sigmoid.Take(4).ToList();
            Assert.Null(new InflectionPointCalculator().CalculateInflectionPoints(shortTrace, Modes.Ratio));
            Assert.True(double.IsNaN(new OnsetCalculator().CalculateOnset(shortTrace, Modes.MODE_FL_RATIO)));
            Assert.True(double.IsNaN(new OnsetCalculator().CalculateOnset(shortTrace, Modes.MODE_OP_SCATTERING)));
            Assert.Throws<ArgumentException>(() => new OnsetCalculator().CalculateOnset(Sigmoid, Modes.cR));
        }

        [Fact]
        public void FlatScatteringTraceHasNoOnset()
        {
            // A flat trace with noise must give NaN, so noise alone is not read as an onset.
            var flat = FluorescenceTests.Trace(t => 100, 20, 95, 0.1, 5, 0.005);
            Assert.True(double.IsNaN(new OnsetCalculator().CalculateOnset(flat, Modes.MODE_OP_SCATTERING)));
        }

        [Fact]
        public void SavitzkyGolayKeepsPolynomialAndDerives()
        {
            // A window of 5 and order 2 reproduce x² exactly and give the slope 2x. The loop skips
            // two points at each end, the half-window, where the full window does not fit.
            var y = Enumerable.Range(0, 21).Select(x => (double)x * x).ToList();
            var smoothed = SavitzkyGolay.Compute(y, 5, 2);
            var slope = SavitzkyGolay.Compute(y, 5, 2, deriv: 1);
            for (var x = 2; x <= 18; x++)
            {
                Assert.Equal(y[x], smoothed[x], 6);
                Assert.Equal(2.0 * x, slope[x], 6);
            }
        }

        [Fact]
        public void SavitzkyGolayWindowRules()
        {
            var y = Enumerable.Range(0, 10).Select(x => (double)x).ToList();
            // An even window throws. A window of 3 at order 2 returns null, and so does a
            // five-point window over only four values.
            Assert.Throws<ArgumentException>(() => SavitzkyGolay.Compute(y, 4, 2));
            Assert.Null(SavitzkyGolay.Compute(y, 3, 2));
            Assert.Null(SavitzkyGolay.Compute(y.Take(4).ToList(), 5, 2));
        }

        [Fact]
        public void KernelSmoothingKeepsConstantAndRefusesShortData()
        {
            // Smoothing a constant keeps the constant and the length of 40. Two values are too
            // short, and null is returned.
            var kernel = Kernels.CreateKernelForSmoothing(0.1);
            var smoothed = Kernels.ApplyKernel(kernel, Enumerable.Repeat(3.0, 40).ToList());
            Assert.Equal(40, smoothed.Count);
            Assert.All(smoothed, v => Assert.Equal(3.0, v, 9));
            Assert.Null(Kernels.ApplyKernel(kernel, new List<double> { 1, 2 }));
        }

        [Fact]
        public void FallingTemperaturesFallBackToTheMeanFluorescence()
        {
            // Temperatures run 95 down to 20, and each fluorescence equals its temperature.
            // Smoothing keeps the count, but every smoothed value becomes the overall mean, 57.5.
            var falling = FluorescenceTests.Trace(t => t, 20, 95, 0.1).AsEnumerable().Reverse().ToList();
            var mean = falling.Average(p => p.F);
            var smoothed = Smoother.SmoothTrace(falling, 0.3).ToList();
            Assert.Equal(falling.Count, smoothed.Count);
            Assert.All(smoothed, p => Assert.Equal(mean, p.F, 3));
        }
    }

    public class AggregationTests
    {
        /// <summary>
        /// Phase one falls from 1000 to 997.5 by t = 0. After that the trace decays by up to 100
        /// with time constant 5, and it stays continuous at t = 0.
        /// </summary>
        private static double Mst(double t) => t <= 0 ? 1000 - 0.5 * (t + 5) : 997.5 - 100 * (1 - Math.Exp(-t / 5));

        /// <summary>
        /// Adds a 30-high sine wave after t = 0. That wave is the kind of waviness that should
        /// count as aggregation.
        /// </summary>
        private static double Aggregated(double t) => Mst(t) + (t > 0 ? 30 * Math.Sin(t) : 0);

        /// <summary>
        /// Traces run −5..30 with noise 0.5. The default phase-two length of 30 matches the end of
        /// the trace.
        /// </summary>
        private static mMst Trace(Func<double, double> f, int seed, double phase2 = 30) =>
            new mMst { MstTrace = FluorescenceTests.Trace(f, -5, 30, 0.1, seed, 0.5), TrueDurationOfPhase2 = phase2 };

        [Fact]
        public void AggregationCalculatorSeesWavyTrace()
        {
            Assert.False(new AggregationCalculator(Trace(Mst, 1)).HasAggregation);
            Assert.True(new AggregationCalculator(Trace(Aggregated, 2)).HasAggregation);
        }

        [Fact]
        public void AggregationCalculatorRefusesShortOrIncompleteTraces()
        {
            // A phase-two length of 0.3 is too short, so the calculation is marked failed. A NaN
            // length throws from the constructor instead.
            Assert.True(new AggregationCalculator(Trace(Mst, 1, phase2: 0.3)).AggregationCalculationFailed);
            Assert.Throws<ArgumentException>(() => new AggregationCalculator(Trace(Mst, 1, phase2: double.NaN)));
        }

        [Fact]
        public void RunAnalyserFlagsTheDissimilarTrace()
        {
            // Ten smooth traces get different seeds so their noise differs. Trace 3 is then
            // replaced by the wavy one.
            var msts = Enumerable.Range(0, 10).Select(i => Trace(Mst, 10 + i)).ToList();
            msts[3] = Trace(Aggregated, 50);
            var analyser = new MstRunAnalyser(new TraceSource("Tests.SignalProcessing"));
            Assert.Equal(new[] { msts[3] }, analyser.FindMSTsWithAggregation(msts));

            msts[5].TrueDurationOfPhase2 = double.NaN;
            // ToList forces the result to be enumerated, so the expected exception is caught
            // whether it arises from the call or from enumeration.
            Assert.Throws<ArgumentException>(() => analyser.FindMSTsWithAggregation(msts).ToList());
        }
    }

    public class StickingTests
    {
        /// <summary>
        /// 50 points evenly spaced from −2.25 to 2.25 (about 0.092 apart). Y and Z are zero, and F
        /// is f(x).
        /// </summary>
        private static List<XyzfPoint<float, float, float, float>> Scan(Func<double, double> f) =>
            Enumerable.Range(0, 50).Select(i => -2.25 + 4.5 * i / 49)
                .Select(x => new XyzfPoint<float, float, float, float>((float)x, 0, 0, (float)f(x))).ToList();

        /// <summary>
        /// A peak of height 1000 that falls to 75 % at x = ±0.303 × width. Its full width there is
        /// about 0.6 × width, which is the AdsorptionFactor checked below.
        /// </summary>
        private static double Peak(double x, double width) => 1000 * Math.Exp(-Math.PI * x * x / (width * width));

        [Theory]
        [InlineData(0.5, Sticking.No)]   // width at 75 % of the peak 0.3 < 0.45
        [InlineData(1.5, Sticking.Yes)]  // 0.9 > 0.45
        public void AdsorptionFromPeakWidth(double width, Sticking expected)
        {
            var algorithm = new AdsorptionAlgorithm(Scan(x => Peak(x, width)), 0, null, null, false);
            Assert.Equal(expected, algorithm.Adsorption);
            Assert.Equal(0.6 * width, algorithm.AdsorptionFactor, 1);
        }

        [Fact]
        public void DipInTheMiddleIsSticking()
        {
            // Two peaks at ±0.8 over a background of 50 leave a dip in the middle. With the last
            // argument true this counts as sticking and gives no factor. The same argument turns
            // the wide 1.5 peak, sticking in the theory above, into No.
            var algorithm = new AdsorptionAlgorithm(Scan(x => Peak(x - 0.8, 0.8) + Peak(x + 0.8, 0.8) + 50), 0, null, null, true);
            Assert.Equal(Sticking.Yes, algorithm.Adsorption);
            Assert.True(double.IsNaN(algorithm.AdsorptionFactor));
            Assert.Equal(Sticking.No, new AdsorptionAlgorithm(Scan(x => Peak(x, 1.5)), 0, null, null, true).Adsorption);
        }

        [Fact]
        public void PeakAtTheScanStartIsAnError()
        {
            // The signal is largest at the scan's first point and falls off from there, and this
            // must be reported as Error.
            var algorithm = new AdsorptionAlgorithm(Scan(x => 1000 * Math.Exp(-3 * (x + 2.25))), -2.2, null, null, false);
            Assert.Equal(Sticking.Error, algorithm.Adsorption);
        }
    }

    public class ExcitationPowerTests
    {
        private static IndividualCapillaryExcitationPowerOptimizationHistory Optimize(string id, double brightnessPerPercent)
        {
            // The numbers read as upper limit 6000, goal 5000 and lower limit 4000 (a goal of 7000
            // above 6000 is refused). The loop registers brightness in proportion to power until
            // no further power is requested, and it guards against more than ten rounds.
            var history = new IndividualCapillaryExcitationPowerOptimizationHistory(6000, 5000, 4000, 10, id);
            double power;
            for (var i = 0; history.NeedsToTestNextExcitationPower(out power); i++)
            {
                Assert.True(i < 10);
                history.RegisterNewMeasurement(power, brightnessPerPercent * power, false);
            }
            return history;
        }

        [Fact]
        public void OptimisationConvergesOnGoal()
        {
            var history = Optimize("A1", 100);
            // At 100 per percent, the goal 5000 needs 50 % and the limits map to 40 % and 60 %.
            Assert.Equal(50, history.GetOptimalExcitationWithinSpecs(), 6);
            Assert.Equal(40, history.GetLowestExcitationWithinSpecs(), 6);
            Assert.Equal(60, history.GetHighestExcitationWithinSpecs(), 6);

            var overall = IndividualCapillaryExcitationPowerOptimizationHistory.ComputeOverallExcitationPowerOptimum(
                new[] { history, Optimize("A2", 80) }, out var measurable);
            // A2 at 80 per percent wants 62.5 % within 50–75 %. The shared window with A1 is 50–60
            // %.
            Assert.Equal(55, overall, 6); // 50 and 62.5 clamped to the common upper limit 60
            Assert.Equal(new[] { "A1", "A2" }, measurable);
        }

        [Fact]
        public void UnreliablePointStaysOutOfTheFit()
        {
            var history = new IndividualCapillaryExcitationPowerOptimizationHistory(6000, 5000, 4000, 10, "D1");
            history.RegisterNewMeasurement(40, 4400, false);
            history.RegisterNewMeasurement(60, 1000, true);
            history.NeedsToTestNextExcitationPower(out var next);
            // The point at 60 is marked unreliable and left out, so only 40 → 4400 (110 per
            // percent) sets the next power: 5000 / 110 ≈ 45.45.
            Assert.Equal(5000 / 110.0, next, 6);
        }

        [Fact]
        public void SteepSampleBracketedCloselyIsFittedBetweenItsTwoPowers()
        {
            var history = new IndividualCapillaryExcitationPowerOptimizationHistory(6000, 5000, 4000, 10, "E1");
            history.RegisterNewMeasurement(40, 3000, false);
            history.RegisterNewMeasurement(44, 7000, false);
            // Through 40 → 3000 and 44 → 7000 the line climbs 1000 per percent. It reaches 5000 at
            // 42, 4000 at 41 and 6000 at 43, and no further power is needed.
            Assert.False(history.NeedsToTestNextExcitationPower(out var next));
            Assert.Equal(42, next, 6);
            Assert.Equal(41, history.GetLowestExcitationWithinSpecs(), 6);
            Assert.Equal(43, history.GetHighestExcitationWithinSpecs(), 6);
            Assert.Equal(42, history.GetOptimalExcitationWithinSpecs(), 6);
        }

        [Fact]
        public void TooBrightEvenAtLowestPower()
        {
            var history = Optimize("B1", 10000);
            // At 10000 per percent every power is too bright. The optimum is negative infinity and
            // no capillary counts as measurable.
            Assert.True(double.IsNegativeInfinity(history.GetOptimalExcitationWithinSpecs()));
            Assert.True(double.IsNegativeInfinity(IndividualCapillaryExcitationPowerOptimizationHistory.ComputeOverallExcitationPowerOptimum(new[] { history }, out var ids)));
            Assert.Empty(ids);
        }

        [Fact]
        public void EvidenceRules()
        {
            var history = new IndividualCapillaryExcitationPowerOptimizationHistory(6000, 5000, 4000, 10, "C1");
            // Asking for the optimum before any measurement throws. A repeated power, a second
            // unreliable measurement after the one at 20, a power of 0.5, and a goal above the
            // upper limit are all refused.
            Assert.Throws<InvalidOperationException>(() => history.GetOptimalExcitationWithinSpecs());
            history.RegisterNewMeasurement(10, 1000, false);
            Assert.Throws<ArgumentException>(() => history.RegisterNewMeasurement(10, 1100, false));
            history.RegisterNewMeasurement(20, 2000, true);
            Assert.Throws<InvalidOperationException>(() => history.RegisterNewMeasurement(30, 3000, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => history.RegisterNewMeasurement(0.5, 50, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => new IndividualCapillaryExcitationPowerOptimizationHistory(6000, 7000, 4000, 10, "C2"));
        }

        [Fact]
        public void DacValuesRoundTrip()
        {
            // The numbers fit a map of 1..100 % onto the DAC bounds: (50.5 − 1) / 99 = 0.5, and
            // 1000 + 0.5 × 2000 = 2000. Reversing the bounds gives the same result, while 100.5 %
            // and a raw value below both bounds are refused.
            Assert.Equal(2000u, DacValueConversion.PowerPercentageToUInt32Value(50.5, 1000, 3000));
            Assert.Equal(50.5, DacValueConversion.UInt32ValueToPowerPercentage(2000, 1000, 3000), 9);
            Assert.Equal(50.5, DacValueConversion.UInt32ValueToPowerPercentage(2000, 3000, 1000), 9);
            Assert.Throws<ArgumentOutOfRangeException>(() => DacValueConversion.PowerPercentageToUInt32Value(100.5, 1000, 3000));
            Assert.Throws<ArgumentOutOfRangeException>(() => DacValueConversion.UInt32ValueToPowerPercentage(999, 1000, 3000));
        }
    }
}
