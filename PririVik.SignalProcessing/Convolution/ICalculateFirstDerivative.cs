/*
 * Declares a contract that turns a melting-curve trace into its first-derivative trace, given the
 * detector type, a bandwidth, and a dynamicBandwidth flag that defaults to true.
 */
namespace PririVik.SignalProcessing.Convolution
{
    using System.Collections.Generic;
    using PririVik.Renletia.DataModel.Types;
    using static PririVik.Renletia.DataModel.Types.sAcquisitionMode;

    public interface ICalculateFirstDerivative
    {
        FirstDerivativeOfFluorescenceOverXTrace CalculateFirstDerivative(IEnumerable<TfPoint<float, float>> meltingCurveTrace,
                                                                  AcquisitionModes detectorType,
                                                                  double bandwidth,
                                                                  bool dynamicBandwidth = true);
    }
}
