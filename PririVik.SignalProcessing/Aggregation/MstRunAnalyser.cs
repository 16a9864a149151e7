/*
 * Selects, from a set of MST records, those judged to show aggregation. FindMSTsWithAggregation
 * cuts each trace to the window 0 ≤ T ≤ TrueDurationOfPhase2, drops flat or low traces, and
 * rescales the rest so they start near 1 and end at 0. If the average rescaled minimum points to
 * convection, each record is judged on its own by AggregationCalculator. Otherwise every kept
 * trace is compared with every other kept trace, and a trace is flagged when it is unlike most of
 * the set.
 */
namespace PririVik.SignalProcessing.Aggregation
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using PririVik.Renletia.DataModel;
    using PririVik.Renletia.DataModel.Types;

    public class MstRunAnalyser
    {
        const int StartTemperatureForComparison = 2;
        const double ConvectionThreshold = -0.25;
        const double SdThreshold         = 0.01;
        const double AutoCorrThreshold   = 0.025;
        const double AggregateThreshold  = 0.85;
 
        readonly TraceSource _logger;

        public MstRunAnalyser(TraceSource logger)
        {
            _logger = logger;
        }

        public IEnumerable<mMst> FindMSTsWithAggregation(IList<mMst> msts)
        {
            if (msts == null)
            {
                throw new ArgumentNullException();
            }

            if (msts.Any(mst => double.IsNaN(mst.TrueDurationOfPhase2)))
            {
                throw new ArgumentException("MST Trace needs to have the 'TrueDurationOfPhase2' initialized", "msts");
            }

            var allTraces = msts.Select(mst => mst.MstTrace.Where(tfPoint => tfPoint.T >=     0.0f &&
                                                                             tfPoint.T <= mst.TrueDurationOfPhase2).ToList()).ToList();

            var mstTraces = excludeFlatTraces(allTraces);

            // List does not override Equals, so Contains matches the exact list instances that
            // excludeFlatTraces kept. The records stay in their input order, so index i here lines
            // up with aggregates[i] below.
            var keptMsts = msts.Where((mst, index) => mstTraces.Contains(allTraces[index])).ToList();

            var normalizedTraces = NormalizeForAggregateDetection(mstTraces);

            if (HasConvection(normalizedTraces))
            {
                _logger.TraceInformation("Aggregation Detection: Traces have convection");

                var result = new List<mMst>();

                foreach (var msttrace in msts)
                {
                    var analyser = new AggregationCalculator(msttrace);
                    if (analyser.HasAggregation)
                    {
                        result.Add(msttrace);
                    }
                }

                return result;
            }

            // Only points with T at or above StartTemperatureForComparison are compared.
            // HasSimilarity throws if any trace has fewer than 26 such points left.
            var shortTraces = normalizedTraces.Select(tfp => tfp.Where(tfp2 => tfp2.T >= StartTemperatureForComparison).ToList()).ToList();

            int traceNumber = shortTraces.Count;

            // Builds an N×N matrix: row i holds trace i's similarity to every trace, including
            // trace i itself.
            var similar = new List<bool[]>();

            foreach (var trace in shortTraces)
            {
                var similarities = new bool[traceNumber];

                int boolIndex = 0;

                foreach (var comparisonTrace in shortTraces)
                {
                    similarities[boolIndex] = HasSimilarity(trace, comparisonTrace);
                    boolIndex++;
                }

                similar.Add(similarities);
            }

            var aggregates = DetectAggregates(similar);

            var aggregate_traces = new List<mMst>();

            for (int i = 0; i < aggregates.Count; i++)
            {
                if (aggregates[i])
                {
                    aggregate_traces.Add(keptMsts[i]);
                }
            }

            return aggregate_traces;
        }

        /// <summary>
        /// Each trace is shifted so its last F becomes 0, then divided by the absolute value of its
        /// shifted first F. For example, F falling from 100 to 60 becomes 1.0 falling to 0. If the
        /// first and last F are equal, the division yields NaN or infinity; this is logged but the
        /// trace is kept.
        /// </summary>
        List<List<TfPoint<float, float>>> NormalizeForAggregateDetection(IEnumerable<List<TfPoint<float, float>>> msts)
        {
            var normalizedTraces = new List<List<TfPoint<float, float>>>();
 
            foreach (var mst in msts)
            {
                float fEnd = mst.Last().F;

                var normalizedByF = mst.Select(tfp => new TfPoint<float,float>(tfp.T, tfp.F - fEnd)).ToList();

                float fMax = normalizedByF.First().F;

                var normalizedByFmin = normalizedByF.Select(tfp => new TfPoint<float,float>(tfp.T, tfp.F / Math.Abs(fMax))).ToList();

                if (normalizedByFmin.Any(tfp => float.IsNaN(tfp.F)))
                {
                    _logger.TraceInformation("Aggregation Detection: Normalized trace contains NaN");
                }

                normalizedTraces.Add(normalizedByFmin);
            }

            return normalizedTraces;
        }
 
        /// <summary>
        /// Averages each trace's lowest rescaled F. An average below -0.25 means the traces
        /// typically dip under their end value by more than a quarter of their initial drop.
        /// </summary>
        bool HasConvection(List<List<TfPoint<float, float>>> msts)
        {
            var mins = new List<double>();

            foreach (var mst in msts)
            {
                var minimum = Convert.ToDouble(mst.Min(tfp => tfp.F));
                mins.Add(minimum);
            }

            var stats = new BasicStats(mins);

            return stats.Average < ConvectionThreshold;
        }

        /// <summary>
        /// Zip pairs points by position, so the longer trace's extra points are ignored. A
        /// near-constant difference, with standard deviation under 0.01, counts as similar.
        /// Otherwise, autocorrelations of the difference series at lags 1 to 24 are summarised, and
        /// a mean times standard deviation below 0.025 also counts as similar.
        /// </summary>
        bool HasSimilarity(List<TfPoint<float,float>> trace1, List<TfPoint<float,float>> trace2)
        {
            if (trace1.Count < 26) throw new ArgumentException("MST Trace too short for comparison", "trace1");
            if (trace2.Count < 26) throw new ArgumentException("MST Trace too short for comparison", "trace2");
            
            double[] differences = trace1.Zip(trace2, (tfp1, tfp2) => (double)tfp1.F - tfp2.F).ToArray();

            var stats_diff = new BasicStats(differences);

            if (stats_diff.StdDev < SdThreshold) return true;
 
            //otherwise, check for identifying similarity in noise by autocorrelation
            double[] autocorr = new double[25];

            for (int i = 1; i < 25; i++)
            {
                autocorr[i-1] = Extreme.Statistics.Stats.Autocorrelation(differences, i);
            }

            var stats_autocorr = new BasicStats(autocorr);

            double avg = stats_autocorr.Average;
            double sd  = stats_autocorr.StdDev;

            return avg*sd < AutoCorrThreshold;
        }

        /// <summary>
        /// A row is flagged when its count of false cells reaches 0.85·N − 1. With N = 10 the bar
        /// is 7.5, so 8 or more dissimilar traces flag it.
        /// </summary>
        List<bool> DetectAggregates(List<bool[]> similar)
        {
            int traceNumber = similar.Count();

            var detected_aggregates = (from arr in similar
                                       let unequally_many = arr.Count(cell => cell == false) >= AggregateThreshold * traceNumber - 1 
                                          select unequally_many).ToList();

            return detected_aggregates;
        }

        /// <summary>
        /// Keeps a trace only if every F exceeds 10 and its F values are not all equal. Input order
        /// is preserved, which the index pairing in FindMSTsWithAggregation depends on.
        /// </summary>
        List<List<TfPoint<float, float>>> excludeFlatTraces(List<List<TfPoint<float, float>>> msts)
        {
            var filteredMsts = new List<List<TfPoint<float, float>>>();

            foreach (var mst in msts)
            {
                var mstFs = mst.Select(tfp => (float)tfp.F).ToList();
                var all_F_greater_1000 = mstFs.All(f => f > 10);
                var all_F_the_same     = mstFs.Distinct().Count() == 1;
                if (all_F_greater_1000 && !all_F_the_same) filteredMsts.Add(mst);
            }

            return filteredMsts;
        }
    }
}
