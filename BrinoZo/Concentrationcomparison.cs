/*
 * Two modes for comparing concentrations: base value alone, or base value plus original unit.
 */
namespace BrinoZo
{
    public enum ConcentrationComparison
    {
        BaseValueOnly,
        BaseValueAndOriginalUnit
    }
}
