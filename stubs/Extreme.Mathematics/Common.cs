// Replacement for the Extreme.Mathematics library (not served here): exceptions, status values
// and special functions that the callers name.
using System;

namespace Extreme.Mathematics
{
    public enum DimensionType
    {
        MatrixOrVectorDimensions,
        Rows,
        Columns
    }

    /// <summary>Thrown when vectors or matrices do not have matching sizes.</summary>
    public class DimensionMismatchException : ArgumentException
    {
        public DimensionMismatchException(DimensionType dimensionType, string paramName, string message)
            : base(message, paramName)
        {
        }
    }

    /// <summary>Thrown when there are fewer observations than parameters to estimate.</summary>
    public class InsufficientDataException : InvalidOperationException
    {
        public InsufficientDataException(string message) : base(message)
        {
        }
    }

    public enum AlgorithmStatus
    {
        NoResult,
        Converged,
        IterationLimitExceeded,
        Divergent
    }

    public static class Special
    {
        public static double Factorial(int n)
        {
            return MathNet.Numerics.SpecialFunctions.Factorial(n);
        }
    }
}

namespace Extreme.Statistics
{
    public static class Stats
    {
        /// <summary>
        /// Autocorrelation of the series at the given lag: the lagged sum of products of deviations
        /// from the mean divided by the sum of squared deviations (MathNet.Numerics Correlation.Auto).
        /// </summary>
        public static double Autocorrelation(double[] values, int lag)
        {
            return MathNet.Numerics.Statistics.Correlation.Auto(values, lag, lag)[0];
        }
    }
}

namespace Extreme.Statistics
{
    /// <summary>A fitted regression parameter's standard error.</summary>
    public class Parameter
    {
        internal Parameter(double standardError)
        {
            StandardError = standardError;
        }

        public double StandardError { get; }
    }

    /// <summary>
    /// Straight-line least-squares regression y = a + b x (MathNet.Numerics Fit.Line). Parameters[0]
    /// is the intercept, Parameters[1] the slope, each with its standard error from the residual
    /// variance over n - 2.
    /// </summary>
    public class SimpleRegressionModel
    {
        private readonly double[] _y, _x;

        public SimpleRegressionModel(Extreme.Mathematics.Vector dependentVariable, Extreme.Mathematics.Vector independentVariable)
        {
            if (dependentVariable.Length != independentVariable.Length)
                throw new Extreme.Mathematics.DimensionMismatchException(Extreme.Mathematics.DimensionType.MatrixOrVectorDimensions, "independentVariable", "The variables differ in length.");
            _y = dependentVariable.ToArray();
            _x = independentVariable.ToArray();
        }

        public System.Collections.Generic.IList<Parameter> Parameters { get; private set; }

        public void Compute()
        {
            var n = _x.Length;
            if (n < 2)
                throw new Extreme.Mathematics.InsufficientDataException("A straight line needs at least two points.");
            var line = MathNet.Numerics.Fit.Line(_x, _y);
            var meanX = System.Linq.Enumerable.Average(_x);
            double sxx = 0, sumX2 = 0, rss = 0;
            for (var i = 0; i < n; i++)
            {
                sxx += (_x[i] - meanX) * (_x[i] - meanX);
                sumX2 += _x[i] * _x[i];
                var residual = _y[i] - line.Item1 - line.Item2 * _x[i];
                rss += residual * residual;
            }
            var s2 = rss / (n - 2);
            Parameters = new[]
            {
                new Parameter(System.Math.Sqrt(s2 * sumX2 / (n * sxx))),
                new Parameter(System.Math.Sqrt(s2 / sxx))
            };
        }
    }
}
