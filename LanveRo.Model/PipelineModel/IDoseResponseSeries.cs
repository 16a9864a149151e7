/*
 * Exposes a computation node that produces the merged dose response points for a series.
 */
namespace LanveRo.Model.PipelineModel
{
    using System.Collections.Generic;
    using BrinoZo;

    public interface IDoseResponseSeries
    {
        ComputationNode<List<MergedDoseResponsePointValue>> MergedDoseResponseSeriesComputationNode { get; }
    }
}
