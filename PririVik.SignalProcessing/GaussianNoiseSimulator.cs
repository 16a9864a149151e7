/*
 * Produces standard normal samples (mean 0, deviation 1) using the Box–Muller transform of two
 * uniform draws. The seeded constructor gives a repeatable sequence.
 */
using System;

namespace PririVik.SignalProcessing
{
    public class GaussianNoiseSimulator
    {

        public GaussianNoiseSimulator()
        {
            _rnd = new Random();
        }

        public GaussianNoiseSimulator(Int32 randomSeed)
        {
            _rnd = new Random(randomSeed);
        }

        public Double Next()
        {
            var u1 = _rnd.NextDouble();
            var u2 = _rnd.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
        }

        private readonly Random _rnd;
    }
}
