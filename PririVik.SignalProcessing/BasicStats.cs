/*
 * Computes, once at construction, the mean and sample standard deviation of a sequence of doubles;
 * a field stays NaN when there is too little data for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PririVik.SignalProcessing
{
    public class BasicStats
    {
        public readonly double Average;
        public readonly double StdDev;
        public readonly int Count;

        public BasicStats(IEnumerable<double> values)
        {
            Average = double.NaN;
            StdDev = double.NaN;

            if (values == null)
                return;

            var statBase = values.ToList();
            Count = statBase.Count;

            if (!statBase.Any())
                return;

            Average = statBase.Average();

            // With one value, Average is set but StdDev stays NaN.
            if(statBase.Count < 2)
                return;

            var variance = statBase.Sum(d => Math.Pow(d - Average, 2));
            // Divides by Count - 1; e.g. values 1 and 3 give mean 2, squared deviations summing to
            // 2, and StdDev sqrt(2/1) ≈ 1.414.
            StdDev = Math.Sqrt(variance / (statBase.Count - 1));
        }
    }
}
