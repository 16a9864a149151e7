/*
 * Resamples a melting-curve trace, derives it with a LoessDeriver using the caller's bandwidth
 * settings, and splits the resulting points into parallel T and F lists of doubles.
 */
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.SignalProcessing.Convolution
{
    public class FirstDerivativeCalculator : ICalculateFirstDerivative
    {
        public FirstDerivativeOfFluorescenceOverXTrace CalculateFirstDerivative(
            IEnumerable<TfPoint<float, float>> meltingCurveTrace,
            sAcquisitionMode.AcquisitionModes detectorType,
            double bandwidth,
            bool dynamicBandwidth)
        {
            var resample = new ResampledTrace(meltingCurveTrace, false);
            // Materialized once, so the two projections below do not rerun the smoothing and both
            // read one index order.
            var result = new LoessDeriver(bandwidth, dynamicBandwidth, detectorType)
                .Derive(resample.ToTfPoints()).ToList();
            return new FirstDerivativeOfFluorescenceOverXTrace(result.Select(x => (double)x.T).ToList(),
                                                               result.Select(x => (double)x.F).ToList());
        }
    }
}
