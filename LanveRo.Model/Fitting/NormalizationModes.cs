/*
 * Named normalization choices used by fitting; each value is a plain identifier.
 */
namespace LanveRo.Model.Fitting
{
    public enum NormalizationModes
    {
        Fnorm,
        DeltaFNorm,
        FractionBound,
    }
}
