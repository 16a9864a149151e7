// Replacement for the Extreme.Mathematics library (not served here): least-squares curve fitters.
// The linear fitter solves the least-squares problem by QR decomposition, the nonlinear fitter runs
// the Levenberg-Marquardt minimizer of MathNet.Numerics; bounds are kept by a change of variables.
using System;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics.LinearAlgebra;
using Extreme.Mathematics.Optimization;
using MathNet.Numerics.Optimization;
using MathNetMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;
using MathNetVector = MathNet.Numerics.LinearAlgebra.Vector<double>;

namespace Extreme.Mathematics.Curves
{
    /// <summary>Least-squares fit of a curve that is linear in its parameters (e.g. a polynomial).</summary>
    public class LinearCurveFitter
    {
        public Curve Curve { get; set; }

        public Vector XValues { get; set; }

        public Vector YValues { get; set; }

        /// <summary>Accepted for compatibility; a linear fit needs no starting point.</summary>
        public Vector InitialGuess { get; set; }

        public Vector BestFitParameters { get; private set; }

        public Vector Fit()
        {
            CurveFitting.Check(Curve, XValues, YValues, InitialGuess);
            var k = Curve.Parameters.Length;
            var n = XValues.Length;
            var a = MathNetMatrix.Build.Dense(n, k);
            var row = new DenseVector(k);
            for (var i = 0; i < n; i++)
            {
                Curve.FillPartialDerivatives(XValues[i], row);
                for (var j = 0; j < k; j++)
                    a[i, j] = row[j];
            }
            var solution = a.QR().Solve(MathNetVector.Build.DenseOfArray(YValues.ToArray()));
            for (var j = 0; j < k; j++)
                Curve.Parameters[j] = solution[j];
            BestFitParameters = Vector.Create(solution.ToArray());
            return BestFitParameters;
        }
    }

    /// <summary>
    /// Nonlinear least-squares fit by Levenberg-Marquardt (MathNet.Numerics), optionally within
    /// lower and upper bounds per parameter (infinite bounds allowed).
    /// </summary>
    public class NonlinearCurveFitter
    {
        private MathNetMatrix _covariance;

        public Curve Curve { get; set; }

        public Vector XValues { get; set; }

        public Vector YValues { get; set; }

        public Vector InitialGuess { get; set; }

        public Vector LowerBounds { get; set; }

        public Vector UpperBounds { get; set; }

        public LevenbergMarquardtOptimizer Optimizer { get; } = new LevenbergMarquardtOptimizer();

        public Vector BestFitParameters => _best ?? (Vector)Vector.Create((InitialGuess ?? (Vector)Curve?.Parameters ?? Vector.Create()).ToArray());

        private Vector _best;

        public Vector Fit()
        {
            _best = null;
            _covariance = null;
            Optimizer.Status = AlgorithmStatus.NoResult;
            CurveFitting.Check(Curve, XValues, YValues, InitialGuess);
            var k = Curve.Parameters.Length;
            var guess = InitialGuess ?? Vector.Create(Curve.Parameters.ToArray());
            var lower = LowerBounds ?? Vector.CreateConstant(k, double.NegativeInfinity);
            var upper = UpperBounds ?? Vector.CreateConstant(k, double.PositiveInfinity);
            if (lower.Length != k || upper.Length != k)
                throw new DimensionMismatchException(DimensionType.MatrixOrVectorDimensions, "bounds", "The bounds must have one entry per curve parameter.");
            for (var j = 0; j < k; j++)
                if (lower[j] > upper[j])
                    throw new ArgumentException("A lower bound lies above its upper bound.");

            var transforms = Enumerable.Range(0, k).Select(j => new BoundTransform(lower[j], upper[j])).ToArray();
            var q0 = MathNetVector.Build.Dense(k, j => transforms[j].ToInternal(guess[j]));
            var isFixed = transforms.Select(t => t.IsFixed).ToList();
            var partials = new DenseVector(k);

            Func<MathNetVector, double, double> value = (q, x) =>
            {
                SetParameters(transforms, q);
                return Curve.ValueAt(x);
            };
            Func<MathNetVector, double, MathNetVector> gradient = (q, x) =>
            {
                SetParameters(transforms, q);
                Curve.FillPartialDerivatives(x, partials);
                return MathNetVector.Build.Dense(k, j => partials[j] * transforms[j].Derivative(q[j]));
            };
            var model = ObjectiveFunction.NonlinearModel(value, gradient,
                MathNetVector.Build.DenseOfArray(XValues.ToArray()), MathNetVector.Build.DenseOfArray(YValues.ToArray()));

            var minimizer = new LevenbergMarquardtMinimizer(maximumIterations: Optimizer.MaxIterations);
            NonlinearMinimizationResult result;
            try
            {
                result = minimizer.FindMinimum(model, q0, isFixed: isFixed);
            }
            catch (Exception e) when (!(e is InvalidOperationException))
            {
                Optimizer.Status = AlgorithmStatus.Divergent;
                throw new InvalidOperationException("The nonlinear fit did not converge: " + e.Message, e);
            }

            var best = Enumerable.Range(0, k).Select(j => transforms[j].ToExternal(result.MinimizingPoint[j])).ToArray();
            Optimizer.Status = best.Any(v => double.IsNaN(v) || double.IsInfinity(v)) ? AlgorithmStatus.Divergent
                : result.ReasonForExit == ExitCondition.ExceedIterations ? AlgorithmStatus.IterationLimitExceeded
                : result.ReasonForExit == ExitCondition.InvalidValues ? AlgorithmStatus.Divergent
                : AlgorithmStatus.Converged;
            for (var j = 0; j < k; j++)
                Curve.Parameters[j] = best[j];
            _best = Vector.Create(best);
            return _best;
        }

        /// <summary>
        /// Variance-covariance matrix of the best-fit parameters: s² (JᵀJ)⁻¹ with s² the residual
        /// sum of squares over n - k and J the partial derivatives at the best fit. Parameters held
        /// by equal bounds get zero rows and columns. NaN entries when no fit result exists.
        /// </summary>
        public Matrix GetVarianceCovarianceMatrix()
        {
            var k = Curve?.Parameters.Length ?? 0;
            if (_best == null)
                return new Matrix(MathNetMatrix.Build.Dense(k, k, double.NaN));
            if (_covariance != null)
                return new Matrix(_covariance.Clone());

            var free = Enumerable.Range(0, k)
                .Where(j => LowerBounds == null || UpperBounds == null || LowerBounds[j] != UpperBounds[j]).ToList();
            var n = XValues.Length;
            var jacobian = MathNetMatrix.Build.Dense(n, free.Count);
            var partials = new DenseVector(k);
            var sumOfSquares = 0.0;
            for (var i = 0; i < n; i++)
            {
                Curve.FillPartialDerivatives(XValues[i], partials);
                for (var j = 0; j < free.Count; j++)
                    jacobian[i, j] = partials[free[j]];
                var residual = YValues[i] - Curve.ValueAt(XValues[i]);
                sumOfSquares += residual * residual;
            }
            var variance = sumOfSquares / (n - free.Count);
            MathNetMatrix inverse;
            try
            {
                inverse = (jacobian.TransposeThisAndMultiply(jacobian)).Inverse();
            }
            catch (Exception)
            {
                inverse = MathNetMatrix.Build.Dense(free.Count, free.Count, double.NaN);
            }
            _covariance = MathNetMatrix.Build.Dense(k, k);
            for (var a = 0; a < free.Count; a++)
                for (var b = 0; b < free.Count; b++)
                    _covariance[free[a], free[b]] = variance * inverse[a, b];
            return new Matrix(_covariance.Clone());
        }

        private void SetParameters(BoundTransform[] transforms, MathNetVector q)
        {
            for (var j = 0; j < transforms.Length; j++)
                Curve.Parameters[j] = transforms[j].ToExternal(q[j]);
        }
    }

    internal static class CurveFitting
    {
        internal static void Check(Curve curve, Vector xValues, Vector yValues, Vector initialGuess)
        {
            if (curve == null)
                throw new InvalidOperationException("No curve to fit.");
            if (xValues == null || yValues == null)
                throw new InvalidOperationException("No data to fit.");
            if (xValues.Length != yValues.Length)
                throw new DimensionMismatchException(DimensionType.MatrixOrVectorDimensions, "yValues", "The x and y values differ in length.");
            if (initialGuess != null && initialGuess.Length != curve.Parameters.Length)
                throw new DimensionMismatchException(DimensionType.MatrixOrVectorDimensions, "initialGuess", "The initial guess must have one entry per curve parameter.");
            if (xValues.Length < curve.Parameters.Length)
                throw new InsufficientDataException("There are fewer data points than curve parameters.");
        }
    }

    /// <summary>
    /// Maps an unbounded internal variable onto a parameter range: lb + (ub - lb)(1 + sin q)/2 for two
    /// finite bounds, lb + e^q or ub - e^q for one, the identity for none, a constant for equal bounds.
    /// Starting values on or beyond a bound are moved just inside it.
    /// </summary>
    internal sealed class BoundTransform
    {
        private readonly double _lower, _upper;
        private readonly bool _hasLower, _hasUpper;

        public BoundTransform(double lower, double upper)
        {
            _lower = lower;
            _upper = upper;
            _hasLower = !double.IsInfinity(lower) && !double.IsNaN(lower);
            _hasUpper = !double.IsInfinity(upper) && !double.IsNaN(upper);
            if (_hasLower && _hasUpper && double.IsInfinity(upper - lower))
            {
                // A range wider than a double can hold is treated as open on both sides.
                _hasLower = _hasUpper = false;
            }
        }

        public bool IsFixed => _hasLower && _hasUpper && _lower == _upper;

        public double ToInternal(double p)
        {
            if (IsFixed)
                return 0;
            if (_hasLower && _hasUpper)
            {
                var s = 2 * (p - _lower) / (_upper - _lower) - 1;
                return Math.Asin(Math.Max(-1 + 1e-6, Math.Min(1 - 1e-6, s)));
            }
            if (_hasLower)
                return Math.Log(Math.Max(p - _lower, Inset(p, _lower)));
            if (_hasUpper)
                return Math.Log(Math.Max(_upper - p, Inset(p, _upper)));
            return p;
        }

        public double ToExternal(double q)
        {
            if (IsFixed)
                return _lower;
            if (_hasLower && _hasUpper)
                return _lower + (_upper - _lower) * (1 + Math.Sin(q)) / 2;
            if (_hasLower)
                return _lower + Math.Exp(q);
            if (_hasUpper)
                return _upper - Math.Exp(q);
            return q;
        }

        public double Derivative(double q)
        {
            if (IsFixed)
                return 0;
            if (_hasLower && _hasUpper)
                return (_upper - _lower) * Math.Cos(q) / 2;
            if (_hasLower)
                return Math.Exp(q);
            if (_hasUpper)
                return -Math.Exp(q);
            return 1;
        }

        private static double Inset(double p, double bound)
        {
            var scale = Math.Max(Math.Abs(p), Math.Abs(bound));
            return 1e-6 * (scale > 0 ? scale : 1);
        }
    }
}

namespace Extreme.Mathematics.Optimization
{
    /// <summary>Settings and outcome of the Levenberg-Marquardt run inside a NonlinearCurveFitter.</summary>
    public class LevenbergMarquardtOptimizer
    {
        public int MaxIterations { get; set; } = 1000;

        public AlgorithmStatus Status { get; internal set; } = AlgorithmStatus.NoResult;
    }
}
