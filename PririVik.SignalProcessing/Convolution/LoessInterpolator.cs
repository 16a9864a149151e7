using System;
using System.Linq;

namespace PririVik.SignalProcessing.Convolution
{
    /// <summary>
    /// Local regression (LOESS): each point is replaced by the value, or with derive the slope, of a
    /// straight line fitted with tricube weights to the nearest bandwidth fraction of the points,
    /// followed by two robustness passes that down-weight outliers by their residuals. Returns null
    /// when the input cannot be smoothed (lengths differ, non-finite values, temperatures
    /// decreasing, or fewer than two points in the bandwidth).
    /// </summary>
    public class LoessInterpolator
    {
        private const int RobustnessIterations = 2;
        private const double Accuracy = 1e-12;

        private readonly double _bandwidth;

        public LoessInterpolator(double bandwidth)
        {
            _bandwidth = bandwidth;
        }

        public double[] Smooth(double[] x, double[] y, bool derive)
        {
            var n = x.Length;
            if (n != y.Length || n == 0 || x.Concat(y).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                return null;
            for (var i = 1; i < n; i++)
                if (x[i] < x[i - 1])
                    return null;
            if (n == 1)
                return new[] { derive ? 0.0 : y[0] };

            var bandwidthInPoints = (int)(_bandwidth * n);
            if (bandwidthInPoints < 2)
                return null;

            var result = new double[n];
            var slopes = new double[n];
            var residuals = new double[n];
            var robustnessWeights = Enumerable.Repeat(1.0, n).ToArray();

            for (var iteration = 0; iteration <= RobustnessIterations; iteration++)
            {
                int left = 0, right = bandwidthInPoints - 1;
                for (var i = 0; i < n; i++)
                {
                    // Slide the window right while that brings it closer to x[i].
                    if (i > 0)
                    {
                        while (right + 1 < n && x[right + 1] - x[i] < x[i] - x[left])
                        {
                            left++;
                            right++;
                        }
                    }
                    var edge = x[i] - x[left] > x[right] - x[i] ? left : right;
                    var range = Math.Abs(x[edge] - x[i]);
                    double sumWeights = 0, sumX = 0, sumXSquared = 0, sumY = 0, sumXY = 0;
                    // A window whose points were all weighted out as outliers is fitted without
                    // the robustness weights.
                    for (var pass = 0; pass < 2 && sumWeights <= 0; pass++)
                    {
                        sumWeights = sumX = sumXSquared = sumY = sumXY = 0;
                        for (var k = left; k <= right; k++)
                        {
                            var distance = Math.Abs(x[k] - x[i]);
                            var w = (range > 0 ? Tricube(distance / range) : 1) * (pass == 0 ? robustnessWeights[k] : 1);
                            sumWeights += w;
                            sumX += w * x[k];
                            sumXSquared += w * x[k] * x[k];
                            sumY += w * y[k];
                            sumXY += w * x[k] * y[k];
                        }
                    }
                    if (sumWeights <= 0)
                        return null;
                    var meanX = sumX / sumWeights;
                    var meanY = sumY / sumWeights;
                    var varianceX = sumXSquared / sumWeights - meanX * meanX;
                    var beta = Math.Sqrt(Math.Abs(varianceX)) < Accuracy ? 0 : (sumXY / sumWeights - meanX * meanY) / varianceX;
                    var alpha = meanY - beta * meanX;
                    result[i] = beta * x[i] + alpha;
                    slopes[i] = beta;
                    residuals[i] = Math.Abs(y[i] - result[i]);
                }

                if (iteration == RobustnessIterations)
                    break;
                var medianResidual = residuals.OrderBy(r => r).ElementAt(n / 2);
                if (medianResidual < Accuracy)
                    break;
                for (var i = 0; i < n; i++)
                {
                    var arg = residuals[i] / (6 * medianResidual);
                    robustnessWeights[i] = arg >= 1 ? 0 : (1 - arg * arg) * (1 - arg * arg);
                }
            }
            return derive ? slopes : result;
        }

        private static double Tricube(double x)
        {
            var a = Math.Abs(x);
            if (a >= 1)
                return 0;
            var t = 1 - a * a * a;
            return t * t * t;
        }
    }
}
