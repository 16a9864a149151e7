/*
 * Turns a set of per-point evaluation nodes into one dose-response series node. An inner
 * ComputationNode awaits every point node in parallel, drops null results and maps each remaining
 * value to a DoseResponsePointValue, keeping the input order. The inner node's ValueChanged is
 * raised again as this wrapper's own event. Disposing the wrapper also disposes every point node
 * it was given. Two small immutable classes carry the evaluator settings and the per-point
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace LanveRo.Model.PipelineModel
{
    public class DoseResponseSeriesComputationNode : IComputationNode<List<DoseResponsePointValue>>
    {
        /// <summary>
        /// Kept so that Dispose can dispose each point node; the wrapper treats these nodes as its
        /// own.
        /// </summary>
        private readonly List<IComputationNode<InitialFluorescenceResponseEvaluatorValues>> _doseResponsePointComputationNodes;

        /// <summary>
        /// Does the actual caching and recomputation; this class only delegates to it and relays
        /// its change event.
        /// </summary>
        private readonly ComputationNode<List<DoseResponsePointValue>> _doseResponseSeriesComputationNode;


        public DoseResponseSeriesComputationNode(List<IComputationNode<InitialFluorescenceResponseEvaluatorValues>> doseResponsePointComputationNodes)
        {
            _doseResponsePointComputationNodes = doseResponsePointComputationNodes;
            _doseResponseSeriesComputationNode =
                new ComputationNode<List<DoseResponsePointValue>>(() => ComputeDoseResponseSeries(doseResponsePointComputationNodes));
            // Registers the same point nodes that the compute function reads, so the inner node's
            // dependency list matches its inputs.
            _doseResponseSeriesComputationNode.AddDependencies(doseResponsePointComputationNodes);
            // Listeners subscribe to this wrapper and never see the private inner node, so its
            // event has to be relayed; Dispose detaches this handler again.
            _doseResponseSeriesComputationNode.ValueChanged += ComputationNodeOnValueChanged;
        }

        public Task<List<DoseResponsePointValue>> GetOrComputeValueAsync()
        {
            return _doseResponseSeriesComputationNode.GetOrComputeValueAsync();
        }

        public event EventHandler ValueChanged;

        protected virtual void OnValueChanged()
        {
            var handler = ValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Task.WhenAll returns results in input order, so the series follows the order of the
        /// point nodes. A point whose node yields null is skipped, so an empty input or an all-null
        /// input gives an empty list.
        /// </summary>
        public static async Task<List<DoseResponsePointValue>> ComputeDoseResponseSeries(
            IEnumerable<IComputationNode<InitialFluorescenceResponseEvaluatorValues>> doseResponsePoints)
        {
            var i =
                await
                    Task.WhenAll(
                        doseResponsePoints.Select(doseResponsePointNode => doseResponsePointNode.GetOrComputeValueAsync()))
                        .ConfigureAwait(continueOnCapturedContext: false);

            return
                i.Where(point => point != null)
                    .Select(initialFluorescencePoint => initialFluorescencePoint.ToDoseResponsePointValue())
                    .ToList();
        }


        private void ComputationNodeOnValueChanged(object sender, EventArgs e)
        {
            OnValueChanged();
        }

        #region Implementation of IDisposable
        /// <summary>
        /// Point nodes are disposed first. The handler is then detached before the inner node is
        /// disposed, so the inner node no longer holds a reference to this wrapper.
        /// </summary>
        public void Dispose()
        {
            foreach (var doseResponsePointComputationNode in _doseResponsePointComputationNodes)
            {
                doseResponsePointComputationNode.Dispose();
            }
            _doseResponseSeriesComputationNode.ValueChanged -= ComputationNodeOnValueChanged;
            _doseResponseSeriesComputationNode.Dispose();
        }
        #endregion
    }

    public class InitialFluorescenceResponseEvaluatorParameters
    {
        public readonly IniFluoEvaluationStrategyType EvaluationStrategy;
        public readonly double RegionStart;
        public readonly double RegionEnd;


        public InitialFluorescenceResponseEvaluatorParameters(IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes evaluationStrategy,
            double regionStart, double regionEnd)
        {
            EvaluationStrategy = evaluationStrategy;
            RegionStart = regionStart;
            RegionEnd = regionEnd;
        }
    }

    public class InitialFluorescenceResponseEvaluatorValues
    {
        public readonly double Slope;
        public readonly double InitialFluorescence;
        public readonly double Dose;
        public readonly double Response;
        public readonly ItemIncludanceInAnalysisState Includance;
        public readonly MSTModel MSTModel;

        public InitialFluorescenceResponseEvaluatorValues(double dose, double response, ItemIncludanceInAnalysisState includance, MSTModel mstModel, 
            double slope, double initialFluorescence)
        {
            Dose = dose;
            Response = response;
            Includance = includance;
            MSTModel = mstModel;
            Slope = slope;
            InitialFluorescence = initialFluorescence;
        }

        /// <summary>
        /// Only dose, response, includance and model are carried over; Slope and
        /// InitialFluorescence are discarded.
        /// </summary>
        public DoseResponsePointValue ToDoseResponsePointValue()
        {
            return new DoseResponsePointValue(Dose, Response, Includance, MSTModel);
        }
    }

}
