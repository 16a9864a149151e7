/*
 * Smooths or differentiates a sequence with a Savitzky–Golay filter. The filter weights come from
 * the pseudo-inverse of a matrix of window offsets raised to each power up to the order. These
 * weights are convolved with the data padded at both ends, and the result is trimmed back to the
 * input length. Calls into the Extreme.Mathematics library run under a shared lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics;
using Extreme.Mathematics.LinearAlgebra;

namespace PririVik.SignalProcessing
{
    public static class SavitzkyGolay
    {
        public static IList<double> Compute(IList<double> y, int windowWidth, int order, int deriv = 0, int rate = 1)
        {
            if (windowWidth%2 != 1 || windowWidth < 1)
            {
                throw new ArgumentException("Window size must be a positive odd number", "windowWidth");
            }

            // The window must have at least order+2 points, or the method returns null instead of
            // throwing. For example, order 3 needs a width of at least 5.
            if (windowWidth < order + 2)
            {
                return null;
            }

            if (y == null || y.Count() < windowWidth)
            {
                return null;
            }

            // For example, width 5 gives sidePts 2 and window offsets -2 to 2.
            int sidePts = (windowWidth - 1)/2;
            var orderRange = Enumerable.Range(0, order + 1).ToList();
            var windowRange = Enumerable.Range(-1 * sidePts, windowWidth).ToList();

            // Determine the filter's coefficients
            // x^order
            // the matrix with one row for each value in the window, one column for each order
            // e.g.,
            //      | -2^0 | -2^1 | -2^2 | -2^3 |
            // A =  | -1^0 | -1^1 | -1^2 | -1^3 |
            //      |  0^0 |  0^1 |  0^2 |  0^3 | 
            //      |  1^0 |  1^1 |  1^2 |  1^3 |
            //      |  2^0 |  2^1 |  2^2 |  2^3 |

            //https://en.wikipedia.org/wiki/Savitzky%E2%80%93Golay_filter

            var a = Matrix.Create(windowRange.Count, orderRange.Count,
                                  (from i in orderRange
                                   from k in windowRange
                                   select Math.Pow(k, i)).ToArray(),
                                  MatrixElementOrder.ColumnMajor);

            // Multiply by rate^deriv* deriv!
            Vector m;

            lock (ExtremeMathematics.Lock)
            {
                 // Row deriv of the pseudo-inverse gives the weights for the deriv-th polynomial
                 // coefficient. Multiplying by rate^deriv * deriv! turns that coefficient into a
                 // derivative. For example, deriv 2 at rate 10 scales by 100 * 2 = 200, while
                 // deriv 0 scales by 1.
                 m = a.GetPseudoInverse().GetRow(deriv).MultiplyInPlace(Math.Pow(rate, deriv)*Special.Factorial(deriv));
            }

            DenseVector ycentered = Vector.Create((IList<double>) y.ToList());
            // Repeating the first and last values sidePts times gives the edge windows full
            // support. For example, 10 values with width 5 become 14.
            var startRepeatedValue = Enumerable.Repeat(ycentered.First(), sidePts);
            var endRepeatedValue = Enumerable.Repeat(ycentered.Last(), sidePts);
            ycentered = Vector.Create((IList<double>)startRepeatedValue.Concat(ycentered).Concat(endRepeatedValue).ToList());

            Vector result;

            lock (ExtremeMathematics.Lock)
            {
                // The weights are reversed because convolution flips its kernel, so the net effect
                // is a sliding weighted sum with m as written.
                result = Vector.Convolution(
                    Vector.Create((IList<double>) m.Reverse().ToList()),
                    ycentered);
            }
            // Skipping half the surplus of the output over y.Count and then taking y.Count values
            // keeps the centered part, so the output has the same length as y.
            return result.Skip((result.Count() - y.Count)/2).Take(y.Count).ToList();
        }
    }
}
