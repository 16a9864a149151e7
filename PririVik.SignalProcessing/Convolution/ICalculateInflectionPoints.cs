/*
 * Declares a contract that finds the inflection points of a melting-curve trace for a given
 * detector type and returns them as a collection.
 */
namespace PririVik.SignalProcessing.Convolution
{
    using System.Collections.Generic;
    using PririVik.Renletia.DataModel.Types;
    using static PririVik.Renletia.DataModel.Types.sAcquisitionMode;

    public interface ICalculateInflectionPoints
    {
        ICollection<CalculatedInflectionPoint> CalculateInflectionPoints(IEnumerable<TfPoint<float, float>> meltingCurveTrace,
                                                                  AcquisitionModes detectorType);
    }
}
