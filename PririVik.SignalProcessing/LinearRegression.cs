/*
 * Ordinary least-squares straight-line fit over points that callers accumulate. Slope and
 * intercept are recomputed lazily: adding or discarding points sets dirty flags, and any read
 * through Slope, Intercept, RegressionIsValid or ComputeY refits first. Noise is the standard
 * deviation of residuals, computed by BasicStats and cached behind its own flag. The outlier
 * methods drop points by relative residual |y / fit − 1| and mark the fit dirty, so the next read
 * refits on the survivors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing {
    public class LinearRegression {
        #region Public Properties

        public int NumDataPoints {
            get {
                return _rawDataList.Count;
            }
        }

        #endregion

        #region Computed Parameters of Regression

        public double Slope {
            get {
                if (_linearRegressionNeedsToBeUpdated)
                    ComputeLinearRegression();
                return _slope;
            }
        }

        public double Intercept {
            get {
                if (_linearRegressionNeedsToBeUpdated)
                    ComputeLinearRegression();
                return _intercept;
            }
        }

        public List<Double> Residuals {
            get {
                if (RegressionIsValid == false)
                    return null;
                // RegressionIsValid refits first, so the cached _slope and _intercept are current
                // here.
                return _rawDataList.Select(d => (d.Y - (d.X * _slope + _intercept))).ToList();
            }
        }

        public Double Noise {
            get {
                if (_residualNoiseNeedsToBeUpdated)
                    ComputeResidualNoise();
                return _noise;
            }
        }

        #endregion

        #region Raw Data

        public List<Point> RawData { get { return _rawDataList.ToList(); } }

        public void AddRawData(Double x, Double y) {
            _linearRegressionNeedsToBeUpdated = true;
            _residualNoiseNeedsToBeUpdated = true;
            _rawDataList.Add(new System.Windows.Point(x, y));
        }

        public void AddRawData(IEnumerable<Point> rawDataPointsToAppend) {
            _linearRegressionNeedsToBeUpdated = true;
            _residualNoiseNeedsToBeUpdated = true;
            _rawDataList.AddRange(rawDataPointsToAppend);
        }
        #endregion

        #region Regression Evaluation

        public double ComputeY(double x) {
            return (RegressionIsValid == false) ? double.NaN : x * _slope + _intercept;
        }

        public double ComputeX(double y) {
            if (RegressionIsValid == false)
                return double.NaN;
            // A horizontal line has no unique X for a given Y.
            if (_slope.Equals(0.0))
                return double.NaN;
            return (y - _intercept) / _slope;
        }
        #endregion

        private void ComputeLinearRegression() {
            _slope = double.NaN;
            _intercept = double.NaN;
            // With fewer than two points, slope and intercept stay NaN.
            if (_rawDataList.Count > 1) {
                double averageX = _rawDataList.Average(d => d.X);
                double averageY = _rawDataList.Average(d => d.Y);
                // Example: (0,1), (1,3), (2,5) give means 1 and 3, and sums 4 over 2. That yields
                // slope 2 and intercept 3 − 2·1 = 1.
                _slope = _rawDataList.Sum(d => (d.X - averageX) * (d.Y - averageY)) / _rawDataList.Sum(d => Math.Pow(d.X - averageX, 2));
                _intercept = (double.IsNaN(_slope)) ? double.NaN
                                                    : _rawDataList.Average(d => d.Y) - _slope * _rawDataList.Average(d => d.X);
            }
            // The flag is cleared even when the result is NaN, so a failed fit is not retried
            // until the data changes.
            _linearRegressionNeedsToBeUpdated = false;
        }

        private bool _linearRegressionNeedsToBeUpdated = true;

        public bool RegressionIsValid {
            get {
                if (_linearRegressionNeedsToBeUpdated)
                    ComputeLinearRegression();
                if (Double.IsNaN(_slope) || Double.IsNaN(_intercept))
                    return false;

                return true;
            }
        }

        private void ComputeResidualNoise() {
            _noise = Double.NaN;
            if (RegressionIsValid) {
                // Residuals are taken against the current fit; RegressionIsValid has just
                // refreshed it.
                var d = _rawDataList.Select(d1 => (d1.Y - (d1.X * _slope + _intercept))).ToList();
                var basicStats = new BasicStats(d);
                _noise = basicStats.StdDev;
            }
            _residualNoiseNeedsToBeUpdated = false;
        }

        private bool _residualNoiseNeedsToBeUpdated = true;

        #region Finding Outliers

        public int DiscardOutliers_ByFixedThresholdOnResiduals(double thresholdRelativeResidual) {
            if (RegressionIsValid == false)
                return 0;
            var originalCount = _rawDataList.Count;
            // Keeps only points whose relative residual is strictly below the threshold. Example:
            // with threshold 0.1, a fit of 100 and y = 112 gives 0.12, so the point is dropped. A
            // NaN ratio fails the test and is dropped too.
            _rawDataList = _rawDataList.Where(pt => Math.Abs((pt.Y / ComputeY(pt.X)) - 1.0) < thresholdRelativeResidual).ToList();
            var discardedCount = originalCount - _rawDataList.Count;
            if (discardedCount > 0) {
                _linearRegressionNeedsToBeUpdated = true;
                _residualNoiseNeedsToBeUpdated = true;
            }
            return discardedCount;
        }

        public int DiscardOutliers_Progressively(double fractionSurvivors) {
            if (RegressionIsValid == false)
                return 0;
            var originalCount = _rawDataList.Count;
            // Convert.ToInt32 rounds halves to even: 10 points at 0.25 give 2.5 → 2, which is then
            // raised to 3.
            var minNumberSurvivors = Convert.ToInt32(_rawDataList.Count * fractionSurvivors);
            if (minNumberSurvivors < 3)
                minNumberSurvivors = 3; //Since need 3 points for useful regression
            // Each pass removes only the single worst point and marks the fit dirty. The next
            // pass's ComputeY therefore refits on the survivors. Example: 20 points at 0.8 keep
            // 16, so four passes run.
            while (_rawDataList.Count > minNumberSurvivors) {
                var relResiduals = _rawDataList.Select(pt => Math.Abs((pt.Y / ComputeY(pt.X)) - 1.0)).ToList();
                var max = relResiduals.Max();
                // IndexOf returns the first occurrence, so among tied worst points only the
                // earliest is removed per pass.
                var idxWorstOutlier = relResiduals.IndexOf(max);
                _rawDataList = _rawDataList.Where((pt, idx) => idx != idxWorstOutlier).ToList();
                _linearRegressionNeedsToBeUpdated = true;
                _residualNoiseNeedsToBeUpdated = true;
            }
            return originalCount - _rawDataList.Count;
        }
        #endregion

        #region Range
        /// <summary>
        /// On an empty list these Min/Max calls throw.
        /// </summary>
        public Double RangeXmin {
            get {
                return _rawDataList.Min(pt => pt.X);
            }
        }

        public Double RangeXmax {
            get {
                return _rawDataList.Max(pt => pt.X);
            }
        }

        public Double RangeYmin {
            get {
                // The Y range is over fitted values at the data X positions, not over the raw Y
                // values.
                return _rawDataList.Min(pt => ComputeY(pt.X));
            }
        }

        public Double RangeYmax {
            get {
                return _rawDataList.Max(pt => ComputeY(pt.X));
            }
        }

        #endregion

        #region Debugging

        public void DumpToFile(string fileName, string headerText = "") {
            // Passing false overwrites any existing file with a tab-separated report.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, false);
            if (headerText.Length > 0)
                sw.WriteLine(headerText);
            sw.WriteLine("Linear regression raw data dump");
            sw.WriteLine("Number of data points:\t{0}", this.NumDataPoints);
            sw.WriteLine("Slope:\t{0}", this.Slope);
            sw.WriteLine("Intercept:\t{0}", this.Intercept);
            sw.WriteLine();
            sw.WriteLine("raw_X\traw_Y\tfitted_Y\tResidual\tRelResidual [%]");
            foreach (var pt in _rawDataList) {
                // y-values computed from x-value via linear approximation
                var yFit = ComputeY(pt.X);
                // difference between data points and their linear approximation
                var delta_y = pt.Y - yFit;
                // Relative residual
                var delta_rel = delta_y / yFit;
                // The P6 format multiplies the relative residual by 100 and appends a percent
                // sign.
                sw.WriteLine(String.Format("{0:F6}\t{1:F6}\t{2:F6}\t{3:F6}\t{4:P6}", pt.X, pt.Y, yFit, delta_y, delta_rel));
            }
            sw.Close();
        }
        #endregion

        #region Data Storage

        /// <summary>
        /// These stay NaN until a fit or noise computation succeeds.
        /// </summary>
        private double _slope = double.NaN;
        private double _intercept = double.NaN;
        private double _noise = double.NaN;
        private List<Point> _rawDataList = new List<Point>();

        #endregion
    }
}
