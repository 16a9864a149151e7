/*
 * Produces derivative traces from (T, F) point sequences through IDeriver in two ways:
 * LoessDeriver runs Smoother.SmoothTrace twice in a row, and KernelDeriver convolves the F values
 * with a first-derivative kernel from Kernels and trims the edge samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.SignalProcessing.Convolution
{
    public class LoessDeriver : IDeriver
    {
        public bool DynamicBandwidth { get; set; }
        public sAcquisitionMode.AcquisitionModes DetectorType { get; set; }
        private double MaximumBandwidth { get; set; }

        public LoessDeriver(double maximumBandwidth, bool dynamicBandwidth, sAcquisitionMode.AcquisitionModes detectorType)
        {
            MaximumBandwidth = maximumBandwidth;
            DetectorType = detectorType;
            DynamicBandwidth = dynamicBandwidth;
        }

        public IEnumerable<TfPoint<float, float>> Derive(IEnumerable<TfPoint<float, float>> input)
        {
            // The inner pass gets true and the configured DynamicBandwidth flag; its output is
            // materialized and fed to a second pass with both flags false and the same
            // MaximumBandwidth.
            return Smoother.SmoothTrace(Smoother.SmoothTrace(input.ToList(), MaximumBandwidth, true, DynamicBandwidth, 
                                                             DetectorType).ToList(), MaximumBandwidth, false, false, DetectorType);
        }
    }


    public class KernelDeriver : IDeriver
    {
        private double SigmaForKernelSmoothing { get; set; }

        public KernelDeriver(double sigmaForKernelSmoothing)
        {
            SigmaForKernelSmoothing = sigmaForKernelSmoothing;
        }

        public IEnumerable<TfPoint<float, float>> Derive(IEnumerable<TfPoint<float, float>> input)
        {
            // Reuses the input if it is already a list, so it is not enumerated repeatedly; an
            // empty trace makes Max and Min throw.
            var trace = input as IList<TfPoint<float, float>> ?? input.ToList();
            // create kernel and apply
            var kernel = Kernels.CreateKernelForFirstDerivative(
                    (trace.Max(x => x.T) - trace.Min(x => x.T)) / trace.Count, SigmaForKernelSmoothing, 3d);
            var convertedToDouble = trace.Select(x => (double) x.F).ToList();
            var executed = Kernels.ApplyKernel(kernel, convertedToDouble);
            if (executed == null)
            {
                return null;
            }
            // Edge samples are dropped evenly from both ends; a 7-tap kernel gives skip 4, so 100
            // samples become 92.
            var skip = (kernel.Length + 1) / 2;
            var smoothed = Trim(executed, skip);
            // The T values are trimmed by the same skip, so Zip pairs each smoothed value with its
            // original T.
            var xValues = Trim(trace.Select(k => (double)k.T).ToList(), skip);
            return smoothed.Zip(xValues, (s, t) => new TfPoint<float, float>((float)t, (float)s));
        }

        /// <summary>
        /// Trim first and last elements of the vector.
        /// </summary>
        private static List<double> Trim(IList<double> vector, int skip)
        {
            // If 2 * skip exceeds the count, take is negative and Take returns an empty list.
            var take = vector.Count - 2 * skip;
            return vector.Skip(skip).Take(take).ToList();
        }
    }
}
