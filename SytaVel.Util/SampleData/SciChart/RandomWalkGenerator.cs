using System;

namespace SytaVel.Util.SampleData.SciChart
{
    public class RandomWalkGenerator
    {
        private readonly Random _random;
        /// <summary>
        /// Last Y value and next X index persist across calls, so a second call continues the walk
        /// instead of restarting at zero.
        /// </summary>
        private double _last;
        private int _i;

        /// <summary>
        /// Shifts each step's range from [-0.5, 0.5) to [-0.49, 0.51), so the walk drifts upward on
        /// average.
        /// </summary>
        private const double Bias = 0.01;

        /// <summary>
        /// Initializes a new instance of the <see cref="RandomWalkGenerator"/> class.
        /// </summary>
        public RandomWalkGenerator()
        {
            _random = new Random();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RandomWalkGenerator"/> class with the specified seed
        /// </summary>
        /// <param name="seed">Seed for the random number generator</param>
        public RandomWalkGenerator(int seed)
        {
            _random = new Random(seed);
        }

        /// <summary>
        /// Returns a set of data in X- and a set in Y-data. X-Data is a running numeric count. Y-Data is a 
        /// random walk where each iteration a random number is added or subtracted to the last value
        /// </summary>
        /// <param name="count">Number of data-points to return</param>
        public DoubleSeries GetRandomWalkSeries(int count)
        {
            var series = new DoubleSeries(count);
            for (var i = 0; i < count; i++)
            {
                // Example: _last 2.0 and NextDouble 0.3 give 2.0 + (0.3 - 0.5 + 0.01) = 1.81.
                var next = _last + (_random.NextDouble() - 0.5 + Bias);
                _last = next;

                // X counts up across calls; two calls of 3 points give X values 0 to 5.
                series.Add(new XYPoint {X = _i++, Y= next});
            }
            return series;
        }
    }
}
