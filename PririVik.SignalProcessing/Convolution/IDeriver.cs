/*
 * Declares a contract that maps one series of T/F points to a derived series.
 */
namespace PririVik.SignalProcessing.Convolution
{
    using System.Collections.Generic;
    using PririVik.Renletia.DataModel.Types;

    public interface IDeriver
    {
        IEnumerable<TfPoint<float, float>> Derive(IEnumerable<TfPoint<float, float>> input);
    }
}
