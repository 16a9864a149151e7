// Replacement for the Extreme.Mathematics library (not served here): curves with parameters
// (polynomials, piecewise linear curves, nonlinear curves built from lambda expressions, the
// four-parameter logistic curve) as the fitting and resampling code uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Extreme.Mathematics.LinearAlgebra;

namespace Extreme.Mathematics.Curves
{
    /// <summary>A function of x that depends on a vector of parameters.</summary>
    public abstract class Curve : ICloneable
    {
        protected Curve(int parameterCount)
        {
            Parameters = new DenseVector(parameterCount);
        }

        public DenseVector Parameters { get; private set; }

        public abstract double ValueAt(double x);

        /// <summary>Derivative in x; by default a central difference.</summary>
        public virtual double SlopeAt(double x)
        {
            var h = 1e-6 * Math.Max(Math.Abs(x), 1e-3);
            return (ValueAt(x + h) - ValueAt(x - h)) / (2 * h);
        }

        /// <summary>Partial derivatives of the value at x with respect to each parameter; by default central differences.</summary>
        public virtual void FillPartialDerivatives(double x, DenseVector derivatives)
        {
            if (derivatives == null)
                throw new ArgumentNullException(nameof(derivatives));
            for (var i = 0; i < Parameters.Length; i++)
            {
                var p = Parameters[i];
                var h = 1e-6 * (p != 0 ? Math.Abs(p) : 1e-6);
                Parameters[i] = p + h;
                var up = ValueAt(x);
                Parameters[i] = p - h;
                var down = ValueAt(x);
                Parameters[i] = p;
                derivatives[i] = (up - down) / (2 * h);
            }
        }

        /// <summary>A copy of the curve with its own parameter vector.</summary>
        public virtual object Clone()
        {
            var clone = (Curve)MemberwiseClone();
            clone.Parameters = new DenseVector(Parameters.ToArray());
            return clone;
        }
    }

    /// <summary>Polynomial whose parameters are the coefficients in ascending powers of x.</summary>
    public class Polynomial : Curve
    {
        public Polynomial(int degree) : base(degree + 1)
        {
        }

        public override double ValueAt(double x)
        {
            var value = 0.0;
            for (var i = Parameters.Length - 1; i >= 0; i--)
                value = value * x + Parameters[i];
            return value;
        }

        public override double SlopeAt(double x)
        {
            var value = 0.0;
            for (var i = Parameters.Length - 1; i >= 1; i--)
                value = value * x + i * Parameters[i];
            return value;
        }

        public override void FillPartialDerivatives(double x, DenseVector derivatives)
        {
            var power = 1.0;
            for (var i = 0; i < Parameters.Length; i++)
            {
                derivatives[i] = power;
                power *= x;
            }
        }
    }

    /// <summary>Straight lines between the given points (linear interpolation by MathNet.Numerics), extended beyond the ends.</summary>
    public class PiecewiseLinearCurve : Curve
    {
        private readonly MathNet.Numerics.Interpolation.LinearSpline _spline;

        public PiecewiseLinearCurve(double[] xValues, double[] yValues) : base(0)
        {
            _spline = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(xValues, yValues);
        }

        public override double ValueAt(double x)
        {
            return _spline.Interpolate(x);
        }

        public override double SlopeAt(double x)
        {
            return _spline.Differentiate(x);
        }
    }

    /// <summary>A curve that depends nonlinearly on its parameters.</summary>
    public abstract class NonlinearCurve : Curve
    {
        protected NonlinearCurve(int parameterCount) : base(parameterCount)
        {
        }

        public static NonlinearCurve FromExpression(Expression<Func<double, double>> expression) => Build(expression);
        public static NonlinearCurve FromExpression(Expression<Func<double, double, double>> expression) => Build(expression);
        public static NonlinearCurve FromExpression(Expression<Func<double, double, double, double>> expression) => Build(expression);
        public static NonlinearCurve FromExpression(Expression<Func<double, double, double, double, double>> expression) => Build(expression);
        public static NonlinearCurve FromExpression(Expression<Func<double, double, double, double, double, double>> expression) => Build(expression);
        public static NonlinearCurve FromExpression(Expression<Func<double, double, double, double, double, double, double>> expression) => Build(expression);

        /// <summary>
        /// The first lambda argument is x, the others are the curve's parameters in order. The body
        /// is compiled into one delegate that reads the parameters from an array.
        /// </summary>
        private static NonlinearCurve Build(LambdaExpression expression)
        {
            var x = Expression.Parameter(typeof(double), "x");
            var p = Expression.Parameter(typeof(double[]), "p");
            var map = new Dictionary<ParameterExpression, Expression> { [expression.Parameters[0]] = x };
            for (var i = 1; i < expression.Parameters.Count; i++)
                map[expression.Parameters[i]] = Expression.ArrayIndex(p, Expression.Constant(i - 1));
            var body = new ParameterReplacer(map).Visit(expression.Body);
            var function = Expression.Lambda<Func<double, double[], double>>(body, x, p).Compile();
            return new ExpressionCurve(function, expression.Parameters.Count - 1);
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly Dictionary<ParameterExpression, Expression> _map;

            public ParameterReplacer(Dictionary<ParameterExpression, Expression> map)
            {
                _map = map;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return _map.TryGetValue(node, out var replacement) ? replacement : node;
            }
        }

        private sealed class ExpressionCurve : NonlinearCurve
        {
            private readonly Func<double, double[], double> _function;

            public ExpressionCurve(Func<double, double[], double> function, int parameterCount) : base(parameterCount)
            {
                _function = function;
            }

            public override double ValueAt(double x)
            {
                return _function(x, Parameters.Values);
            }
        }
    }
}

namespace Extreme.Mathematics.Curves.Nonlinear
{
    /// <summary>
    /// y = D + (A - D) / (1 + (x / C)^B). The parameters are in the order the callers assign them:
    /// [0] A, the value at x = 0; [1] D, the value as x grows; [2] C, the inflection point (EC50);
    /// [3] B, the slope (Hill coefficient).
    /// </summary>
    public class FourParameterLogisticCurve : NonlinearCurve
    {
        public FourParameterLogisticCurve() : base(4)
        {
        }

        public override double ValueAt(double x)
        {
            var a = Parameters[0];
            var d = Parameters[1];
            var c = Parameters[2];
            var b = Parameters[3];
            return d + (a - d) / (1 + Math.Pow(x / c, b));
        }
    }
}
