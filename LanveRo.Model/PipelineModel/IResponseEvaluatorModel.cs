/*
 * Contract for deriving dose response points from MST models: it reports its response unit with a
 * change event, builds a computation node for given models, registers or unregisters models and
 * describes itself.
 */
namespace LanveRo.Model.PipelineModel
{
    using System.Collections.Generic;
    using PririVik.Renletia.DataModel;
    using BrinoZo;

    public interface IResponseEvaluatorModel : IKnowEvaluationStrategyDetails
    {
        ResponseUnitType ResponseUnitType { get; }

        event System.EventHandler ResponseUnitTypeChanged;

        IComputationNode<List<DoseResponsePointValue>> CreateDoseResponseSeriesComputationNode(IEnumerable<MSTModel> mstModels);

        void RegisterMstModels(IEnumerable<MSTModel> mstModels);

        void UnregisterMstModels(IEnumerable<MSTModel> mstModels);

        string FullDescription();
    }
}
