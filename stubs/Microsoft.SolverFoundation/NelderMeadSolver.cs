// Replacement for Microsoft Solver Foundation (not served here): a Nelder-Mead simplex minimiser
// that keeps every vertex inside the given box bounds (points are projected onto the box).
using System;
using System.Linq;
using Microsoft.SolverFoundation.Services;

namespace Microsoft.SolverFoundation.Solvers
{
    public class NelderMeadSolver
    {
        private const double Reflection = 1, Expansion = 2, Contraction = 0.5, Shrink = 0.5;
        private const double FunctionTolerance = 1e-12, PointTolerance = 1e-10;

        /// <summary>
        /// Minimises f from the starting point within [lowerBound, upperBound] per variable.
        /// Throws ArgumentOutOfRangeException when the arrays differ in length, a bound or start
        /// value is NaN, a lower bound exceeds its upper bound, or the start lies outside the bounds.
        /// </summary>
        public static INonlinearSolution Solve(Func<double[], double> functionToMinimize, double[] startingPoint, double[] lowerBound, double[] upperBound)
        {
            if (functionToMinimize == null)
                throw new ArgumentNullException(nameof(functionToMinimize));
            var n = startingPoint.Length;
            if (lowerBound.Length != n || upperBound.Length != n)
                throw new ArgumentOutOfRangeException(nameof(lowerBound), "The bounds must have one entry per variable.");
            for (var i = 0; i < n; i++)
            {
                if (double.IsNaN(startingPoint[i]) || double.IsNaN(lowerBound[i]) || double.IsNaN(upperBound[i]) || lowerBound[i] > upperBound[i])
                    throw new ArgumentOutOfRangeException(nameof(lowerBound), "Invalid bounds for variable " + (i + 1) + ".");
                if (startingPoint[i] < lowerBound[i] || startingPoint[i] > upperBound[i])
                    throw new ArgumentOutOfRangeException(nameof(startingPoint), "The starting point lies outside the bounds for variable " + (i + 1) + ".");
            }

            Func<double[], double> f = x =>
            {
                var value = functionToMinimize((double[])x.Clone());
                return double.IsNaN(value) ? double.PositiveInfinity : value;
            };
            Func<double[], double[]> project = x =>
                x.Select((v, i) => Math.Max(lowerBound[i], Math.Min(upperBound[i], v))).ToArray();

            // Initial simplex: the start and one vertex per variable moved by 5% (0.00025 from zero),
            // turned the other way when that would leave the box.
            var simplex = new double[n + 1][];
            simplex[0] = (double[])startingPoint.Clone();
            for (var i = 0; i < n; i++)
            {
                var vertex = (double[])startingPoint.Clone();
                var step = startingPoint[i] != 0 ? 0.05 * Math.Abs(startingPoint[i]) : 0.00025;
                vertex[i] = startingPoint[i] + step <= upperBound[i] ? startingPoint[i] + step : startingPoint[i] - step;
                simplex[i + 1] = project(vertex);
            }
            var values = simplex.Select(f).ToArray();

            var maxIterations = 2000 * Math.Max(n, 1);
            var converged = n == 0;
            for (var iteration = 0; iteration < maxIterations && !converged; iteration++)
            {
                var order = Enumerable.Range(0, n + 1).OrderBy(i => values[i]).ToArray();
                simplex = order.Select(i => simplex[i]).ToArray();
                values = order.Select(i => values[i]).ToArray();

                var spread = simplex.Skip(1).Max(v => v.Select((x, i) => Math.Abs(x - simplex[0][i])).Max());
                var scale = simplex[0].Select(Math.Abs).DefaultIfEmpty(0).Max();
                if (!double.IsInfinity(values[0]) &&
                    Math.Abs(values[n] - values[0]) <= FunctionTolerance * Math.Abs(values[0]) + 1e-300 &&
                    spread <= PointTolerance * (1 + scale))
                {
                    converged = true;
                    break;
                }

                var centroid = new double[n];
                for (var j = 0; j < n; j++)
                    centroid[j] = simplex.Take(n).Average(v => v[j]);
                Func<double, double[]> along = t => project(centroid.Select((c, j) => c + t * (simplex[n][j] - c)).ToArray());

                var reflected = along(-Reflection);
                var reflectedValue = f(reflected);
                if (reflectedValue < values[0])
                {
                    var expanded = along(-Expansion);
                    var expandedValue = f(expanded);
                    if (expandedValue < reflectedValue)
                        Replace(simplex, values, n, expanded, expandedValue);
                    else
                        Replace(simplex, values, n, reflected, reflectedValue);
                }
                else if (reflectedValue < values[n - 1])
                {
                    Replace(simplex, values, n, reflected, reflectedValue);
                }
                else
                {
                    var outside = reflectedValue < values[n];
                    var contracted = along(outside ? -Contraction : Contraction);
                    var contractedValue = f(contracted);
                    if (contractedValue < (outside ? reflectedValue : values[n]))
                    {
                        Replace(simplex, values, n, contracted, contractedValue);
                    }
                    else
                    {
                        for (var i = 1; i <= n; i++)
                        {
                            simplex[i] = project(simplex[i].Select((x, j) => simplex[0][j] + Shrink * (x - simplex[0][j])).ToArray());
                            values[i] = f(simplex[i]);
                        }
                    }
                }
            }

            var best = Enumerable.Range(0, n + 1).OrderBy(i => values[i]).First();
            var goal = functionToMinimize((double[])simplex[best].Clone());
            var result = double.IsNaN(goal) || double.IsInfinity(goal) ? NonlinearResult.Invalid
                : converged ? NonlinearResult.LocalOptimal : NonlinearResult.Interrupted;
            return new Solution(result, goal, simplex[best]);
        }

        private static void Replace(double[][] simplex, double[] values, int index, double[] point, double value)
        {
            simplex[index] = point;
            values[index] = value;
        }

        private sealed class Solution : INonlinearSolution
        {
            private readonly double _goal;
            private readonly double[] _point;

            public Solution(NonlinearResult result, double goal, double[] point)
            {
                Result = result;
                _goal = goal;
                _point = point;
            }

            public NonlinearResult Result { get; }

            public double GetValue(int vid)
            {
                if (vid < 0 || vid > _point.Length)
                    throw new ArgumentOutOfRangeException(nameof(vid));
                return vid == 0 ? _goal : _point[vid - 1];
            }
        }
    }
}
