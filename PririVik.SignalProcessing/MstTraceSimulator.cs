/*
 * Builds simulated three-phase time traces, one per ligand concentration in a twofold dilution
 * series. GetKdDoseResponse maps each concentration to a response value from a quadratic binding
 * equation. GenerateTrace turns each value into a list of Points whose X is time relative to the
 * end of phase 1 and whose Y is fluorescence. AddNoise optionally adds scaled Gaussian noise in
 * place. Dictionaries keyed by concentration carry the data from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PririVik.SignalProcessing
{
    public static class MstTraceSimulator
    {
        /// <summary>
        /// Creates a ‘perfect’ KdModel dose response curve
        /// Symmetric and Quadratic Binding
        /// </summary>
        public static Dictionary<double, List<Point>> GenerateKdTimeTraces(double samplingRateInHertz, int numberOfTraces, double durationOfMstPhase1,
                                                                      double durationOfMstPhase2, double durationOfMstPhase3,
                                                                      double ligandStartConcentration, double fnormOfBoundState,
                                                                      double fnormOfUnboundState, double kD, double targetConcentration,
                                                                      double bleachingRate, double noiseValue, double rawFluorecenceValue)
        {
            // The dose-response map is the only thing that makes the traces differ between
            // concentrations; every other input is shared by all traces.
            Dictionary<double, double> doseRespDictionary = GetKdDoseResponse(numberOfTraces, ligandStartConcentration, fnormOfBoundState,
                                                    fnormOfUnboundState, kD, targetConcentration);
            
            var dictionaryWithTraces = GenerateTrace(bleachingRate, durationOfMstPhase1, durationOfMstPhase2, durationOfMstPhase3, samplingRateInHertz,
                                  doseRespDictionary, rawFluorecenceValue);

            // An exact zero returns the traces unchanged. Any other value mutates and returns the
            // same dictionary.
            if (noiseValue == 0.0)
                return dictionaryWithTraces;

            return AddNoise(dictionaryWithTraces, noiseValue);
        }

        public static Dictionary<double, List<Point>> GenerateHillTimeTrace(double sampleRate, int numberOfTraces, double durationOfMstPhase1,
                                                                      double durationOfMstPhase2, double durationOfMstPhase3, double ligandStartConcentration, 
                                                                      double fnormOfBoundState, double fnormOfUnboundState, double rate, double ec50, double bleachingRate)
        {
            throw new NotImplementedException(@"No hill eqaution implemented yet!");
        }


        private static Dictionary<double, double> GetKdDoseResponse(int numberOfTraces, double ligandStartConcentration, double fnormOfBoundState,
                                                                    double fnormOfUnboundState, double kD, double targetConcentration)
        {
            var doseRespDictionary = new Dictionary<double, double>();
            // Counting i down from numberOfTraces-1 to 0 adds the concentrations in ascending
            // order. For example, a start of 100 with three traces gives 25, 50 and 100.
            for (int i = numberOfTraces - 1; i >= 0; i--)
            {
                double ligandConc = ligandStartConcentration/Math.Pow(2, i);
                // This is the fraction bound, (L+T+K - sqrt((L+T+K)^2 - 4LT)) / (2T), scaled
                // between the unbound and bound values. For example, L = T = K = 1 gives (3 -
                // sqrt(5)) / 2 ≈ 0.382, so with unbound 800 and bound 900 the result is ≈ 838.2. A
                // targetConcentration of 0 gives 0/0, which is NaN.
                double fnorm = fnormOfUnboundState + (fnormOfBoundState - fnormOfUnboundState)
                                                         *
                                                         (ligandConc + targetConcentration + kD -
                                                          Math.Sqrt(Math.Pow(ligandConc + targetConcentration + kD, 2.0) -
                                                                    4*ligandConc*targetConcentration))
                                                         /(2*targetConcentration);
                // Dictionary.Add throws on a repeated key, so a start concentration of 0 with more
                // than one trace throws here.
                doseRespDictionary.Add(ligandConc, fnorm);
            }
            return doseRespDictionary;
        }

        private static Dictionary<double, List<Point>> AddNoise(Dictionary<double, List<Point>> traces, double noiseValue)
        {
            var gaussianNoiseSimulator = new GaussianNoiseSimulator();

            foreach (List<Point> trace in traces.Values)
            {
                for (int i = 0; i < trace.Count; i++)
                {
                    // Point is a struct, so it is copied out, changed and written back. Changing
                    // the copy alone would leave the list untouched.
                    Point point = trace[i];
                    double falsePositive = gaussianNoiseSimulator.Next()*noiseValue;
                    point.Y += falsePositive;
                    trace[i] = point;
                }
            }
            return traces;
        }

        private static Dictionary<double, List<Point>> GenerateTrace(double bleachingRate, double durationOfMstPhase1,
                                                                     double durationOfMstPhase2, double durationOfMstPhase3, 
                                                                     double sampleRate, Dictionary<double, double> doseRespDictionary, double rawFluorecenceValue)
        {
            // This reduces to -bleachingRate / durationOfMstPhase1, so the baseline falls linearly
            // from 1 by the fraction bleachingRate over phase 1. For example, 0.05 over 5 s gives
            // -0.01 per second and 0.95 at t = 5.
            double slopeBleaching = (((1 - bleachingRate)*1) - 1)/durationOfMstPhase1;

            var traces = new Dictionary<double, List<Point>>();

            foreach (double ligandConc in doseRespDictionary.Keys)
            {
                // NaN marks "not yet computed". These values are reset for each concentration and
                // filled on the first sample that reaches phase 2 or phase 3.
                double dropOfAverageRawfluoresenceInPhase1 = double.NaN;
                double targetFractionBound = double.NaN;
                double diffBetweenBoundAndUnbound = double.NaN;
                double fnormInThreshold = double.NaN;

                traces.Add(ligandConc, new List<Point>());
                // The number of samples is the total duration times the rate. For example, 5 + 30
                // + 5 s at 10 Hz gives 400 samples, at times 0 to 39.9 s.
                for (int i = 0; i < (durationOfMstPhase3 + durationOfMstPhase1 + durationOfMstPhase2)*sampleRate; i++)
                {
                    double timeInSec = i/sampleRate;
                    double fnorm = slopeBleaching*timeInSec + 1;

                    // Both bounds are strict, so a sample exactly at the end of phase 1 follows
                    // only the bleaching line.
                    if (timeInSec > durationOfMstPhase1 && timeInSec < durationOfMstPhase1 + durationOfMstPhase2)
                    {
                        if (double.IsNaN(dropOfAverageRawfluoresenceInPhase1))
                        {
                            // Stored X is time minus the phase 1 duration, so the filter X <=
                            // durationOfMstPhase1 keeps every point added so far. At the first
                            // phase 2 sample these are the phase 1 points, averaged as Y /
                            // rawFluorecenceValue.
                            dropOfAverageRawfluoresenceInPhase1 =
                                    traces[ligandConc].Where(x => x.X <= durationOfMstPhase1).Select(x => x.Y/rawFluorecenceValue).ToList().Average();
                        }
                        if (double.IsNaN(targetFractionBound))
                        {
                            // For example, a dose response of 838.2 with a phase 1 average of
                            // 0.975 gives 838.2 * 0.975 / 1000 ≈ 0.817.
                            targetFractionBound = doseRespDictionary[ligandConc] * dropOfAverageRawfluoresenceInPhase1/1e3;
                        }
                        if (double.IsNaN(diffBetweenBoundAndUnbound))
                        {
                            diffBetweenBoundAndUnbound = dropOfAverageRawfluoresenceInPhase1 - targetFractionBound;
                        }

                        // The drop uses two exponential approaches with time constants of 5 s and
                        // 1 s and weights 0.7 and 0.3. The weights sum to 1, so the drop tends to
                        // the full difference. For example, 5 s into phase 2 gives 0.7*(1-e^-1) +
                        // 0.3*(1-e^-5) ≈ 0.442 + 0.298 = 0.740 of it.
                        fnorm -= diffBetweenBoundAndUnbound*0.7*(1 - Math.Pow(Math.E, -((timeInSec - durationOfMstPhase1)/5.0)));
                        fnorm -= diffBetweenBoundAndUnbound*0.3*(1 - Math.Pow(Math.E, -((timeInSec - durationOfMstPhase1)/1.0)));

                        // Substituting fnorm shows this equals the total drop below the bleaching
                        // line at this sample. The value from the last phase 2 sample is carried
                        // into phase 3.
                        fnormInThreshold = 1 - fnorm + slopeBleaching*timeInSec;
                    }
                    if (timeInSec >= durationOfMstPhase1 + durationOfMstPhase2)
                    {
                        // Phase 3 starts from the drop reached at the end of phase 2. If phase 2
                        // had no samples, this value is still NaN and every phase 3 point becomes
                        // NaN.
                        fnorm -= fnormInThreshold;

                        if (double.IsNaN(dropOfAverageRawfluoresenceInPhase1))
                        {
                            // This branch fills the values only when no phase 2 sample did, and it
                            // averages the stored Y values as they are.
                            dropOfAverageRawfluoresenceInPhase1 =
                                    traces[ligandConc].Where(x => x.X <= durationOfMstPhase1).Select(x => x.Y).ToList().Average();
                        }
                        if (double.IsNaN(targetFractionBound))
                        {
                            targetFractionBound = doseRespDictionary[ligandConc] * dropOfAverageRawfluoresenceInPhase1/1e3;
                        }
                        if (double.IsNaN(diffBetweenBoundAndUnbound))
                        {
                            diffBetweenBoundAndUnbound = dropOfAverageRawfluoresenceInPhase1 - targetFractionBound;
                        }

                        // Recovery uses the same time constants but only half the phase 2
                        // amplitude, timed from the start of phase 3. For example, 5 s into phase
                        // 3 restores ≈ 0.740 * diff / 2 = 0.370 of diff.
                        fnorm += (diffBetweenBoundAndUnbound/2)*0.7*(1 - Math.Exp(-(timeInSec - durationOfMstPhase1 - durationOfMstPhase2)/5));
                        fnorm += (diffBetweenBoundAndUnbound/2)*0.3*(1 - Math.Exp(-(timeInSec - durationOfMstPhase1 - durationOfMstPhase2)/1));
                    }
                    // X is shifted so that phase 1 ends at 0; with a 5 s phase 1, the first sample
                    // has X = -5. Y is scaled back to raw fluorescence units.
                    var point = new Point(timeInSec - durationOfMstPhase1, fnorm*rawFluorecenceValue);
                    traces[ligandConc].Add(point);
                }
            }
            return traces;
        }
    }
}
