/*
 * Fits a straight line to trace points with time at or below 0 and derives three values from it.
 * The initial fluorescence is the fitted value at the earliest time, the slope is the fit's slope,
 * and the noise is the standard deviation of the residuals. The bleaching rate is -1000 * slope /
 * initial fluorescence. NaN marks any value that could not be computed, and the Is...Valid
 * properties test for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.SignalProcessing {
    public class InitialFluorescenceAndBleachingRateAnalysis {
        #region Public Fields

        public double BleachingRate { get; private set; }

        public bool IsBleachingRateValid { get {
            return !double.IsNaN(BleachingRate);
        } }

        public double Slope { get; private set; }

        public double InitialFluorescence { get; private set; }

        public bool IsInitialFluorescenceValid { get {
            return !double.IsNaN(InitialFluorescence);
        } }

        public double Noise { get; private set; }

        public bool IsNoiseValid { get { return !double.IsNaN(Noise); } }

        #endregion

        #region Constructor

        public InitialFluorescenceAndBleachingRateAnalysis(IEnumerable<TfPoint<float, float>> rawMstTrace) {
            double initialFluorescence;
            double slope;
            double noise;
            ComputeInitialFluorescenceAndSlopeOfPhaseOne(rawMstTrace, out initialFluorescence, out slope, out noise);
            InitialFluorescence = initialFluorescence;
            Slope = slope;
            Noise = noise;
            BleachingRate = GetBleachingRateFromSlope(slope, initialFluorescence);
        }

        #endregion

        public static double GetBleachingRateFromSlope(double slope, double initialFluorescence) {
            // Example: slope -0.5 and initial fluorescence 1000 give a bleaching rate of 0.5, i.e.
            // the per-mille drop of initial fluorescence per time unit. An initial fluorescence of
            // 0 gives infinity or NaN.
            return (slope / initialFluorescence) * -1000;
        }

        public static double GetSlopeFromBleachingRate(double bleachingRate, double initialFluorescence) {
            // Exact inverse of GetBleachingRateFromSlope for the same initial fluorescence.
            return (bleachingRate * initialFluorescence) / -1000;
        }

        ///<summary>Compute the linear-regression of all raw data with time values prior to 0</summary>
        public static void ComputeInitialFluorescenceAndSlopeOfPhaseOne(IEnumerable<TfPoint<float, float>> rawMstTrace, out double initialFluorescence, out double slope, out double noise) {
            // double.MinValue admits every negative time, and the inclusive upper bound also keeps
            // points at exactly 0.
            ComputeInitialFluorescenceAndSlopeOfRegion(rawMstTrace, double.MinValue, 0, out initialFluorescence, out slope, out noise);
        }

        ///<summary>Compute the linear-regression of all raw data with start &lt;= time values &lt;= end</summary>
        public static void ComputeInitialFluorescenceAndSlopeOfRegion(IEnumerable<TfPoint<float, float>> rawMstTrace, double regionStart, double regionEnd, out double initialFluorescence, out double slope, out double noise) {
            // Float time/fluorescence pairs become Point(X = time, Y = fluorescence); input order
            // is kept.
            var rawDataPoints = rawMstTrace.Where(p => (p.T >= regionStart) && (p.T <= regionEnd)).Select(p => new Point(p.T, p.F)).ToList();
            if (rawDataPoints.Count < 2) {
                slope = double.NaN;
                noise = double.NaN;
                // With exactly one point, its fluorescence is still reported while slope and noise
                // stay NaN.
                initialFluorescence = rawDataPoints.Count == 0 ? double.NaN : rawDataPoints.FirstOrDefault().Y;
            } else {
                var linearRegression = new LinearRegression();
                linearRegression.AddRawData(rawDataPoints);
                if (linearRegression.RegressionIsValid) {
                    // The line is evaluated at the earliest time in the region, not at time 0.
                    initialFluorescence = linearRegression.ComputeY(rawDataPoints.Select(p => p.X).Min());
                    slope = linearRegression.Slope;
                    noise = linearRegression.Noise;
                } else {
                    slope = double.NaN;
                    noise = double.NaN;
                    // This fallback is used when the fit yields a NaN slope or intercept. It
                    // averages up to the first five points in input order.
                    initialFluorescence = rawDataPoints.Take(5).Select(p => p.Y).Average();
                }
            }
        }
    }
}
