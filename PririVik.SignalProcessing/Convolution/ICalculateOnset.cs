/*
 * Declares a contract that computes a single onset value from a melting-curve trace and its
 * acquisition mode.
 */
namespace PririVik.SignalProcessing.Convolution
{
    using System.Collections.Generic;
    using PririVik.Renletia.DataModel.Types;
    using static PririVik.Renletia.DataModel.Types.sAcquisitionMode;

    public interface ICalculateOnset
    {
        double CalculateOnset(IEnumerable<TfPoint<float, float>> meltingCurveTrace, AcquisitionModes acquisitionMode);
    }
}
