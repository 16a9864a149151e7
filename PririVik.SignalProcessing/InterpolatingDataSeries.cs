/*
 * Stores points sorted by X and returns linearly interpolated Y values between the two points
 * bracketing a query X. Static helpers interpolate between any two given points in either
 * direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing {
    public class InterpolatingDataSeries {
        #region Private Fields

        private List<Point> _rawData;
        private double _minX = double.NaN;
        private double _maxX = double.NaN;
        private double _minY = double.NaN;
        private double _maxY = double.NaN;

        #endregion

        #region Constructor

        ///<summary>Linear interpolation using straight lines through neighbouring data points</summary>
        public InterpolatingDataSeries(IEnumerable<Point> rawData) {
            // An empty input makes Min throw, so the series needs at least one point.
            _rawData = new List<Point>(rawData.OrderBy(pt => pt.X));
            _minX = _rawData.Min(pt => pt.X);
            _maxX = _rawData.Max(pt => pt.X);
            _minY = _rawData.Min(pt => pt.Y);
            _maxY = _rawData.Max(pt => pt.Y);
        }

        #endregion

        #region Linear Interpolation Methods

        public static double InterpolateX(double xValue, Point pt1, Point pt2) {
            // Example: (0,0) and (2,4) at x = 1 give 2. Points with equal X give the mean of their
            // Ys instead of dividing by zero.
            return (pt2.X - pt1.X == 0) ? (pt1.Y + pt2.Y) / 2
                                        : pt1.Y + (xValue - pt1.X) * (pt2.Y - pt1.Y) / (pt2.X - pt1.X);
        }

        public static double InterpolateY(double yValue, Point pt1, Point pt2) {
            // This is the mirror of InterpolateX: it returns X for a given Y, and averages the Xs
            // when the Ys are equal.
            return (pt2.Y - pt1.Y == 0) ? (pt1.X + pt2.X) / 2
                                        : pt1.X + (yValue - pt1.Y) * (pt2.X - pt1.X) / (pt2.Y - pt1.Y);
        }

        #endregion

        ///<summary>Linear interpolation of Y value for given xValue</summary>
        public double InterpolateX(double xValue) {
            // The bounds are strict, so even the first and last data X values are rejected.
            if (xValue <= _minX || xValue >= _maxX)
                throw new ArgumentException("X value out of range!");

            // If xValue equals a data X, both lookups land on points at that X, and the equal-X
            // branch then returns their average Y.
            Point pt1 = _rawData.FindLast(pt => pt.X <= xValue);
            Point pt2 = _rawData.Find(pt => pt.X >= xValue);

            return InterpolateX(xValue, pt1, pt2);
        }
    }
}
