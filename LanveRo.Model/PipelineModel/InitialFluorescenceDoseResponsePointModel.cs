/*
 * Supplies the response value of one dose-response point, computed from a single MSTModel under
 * whichever evaluation strategy the owning InitialFluorescenceResponseEvaluatorModel currently
 * holds. One ComputationNode per model does the work and depends on both the evaluator's parameter
 * node and the MSTModel's inclusion state. Callers never receive that node directly: each request
 * gets a new DoseResponsePointTrackerCounter that forwards values and change events and counts as
 * one registration. When the last wrapper is disposed, the evaluator is told to unregister this
 * MSTModel, and it then disposes this model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel.Types;
using PririVik.SignalProcessing;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace LanveRo.Model.PipelineModel
{
    /// <summary>
    /// <para>Instances of <see cref="InitialFluorescenceDoseResponsePointModel"/> represent a <see cref="ComputationNode{T}"/> for a <see cref="DoseResponsePointValue"/> derived from a measurement <see cref="MSTModel"/>.</para> 
    /// <seealso cref="InitialFluorescenceResponseEvaluatorModel"/>
    /// </summary>
    public class InitialFluorescenceDoseResponsePointModel
    {
        /// <summary>
        /// Owner that supplies the evaluation parameters and that is called back once no wrapper
        /// references this point any more.
        /// </summary>
        private readonly InitialFluorescenceResponseEvaluatorModel _evaluatorModel;
        /// <summary>
        /// The single node shared by every wrapper handed out for this MSTModel.
        /// </summary>
        private readonly ComputationNode<InitialFluorescenceResponseEvaluatorValues> _doseResponsePointEvaluator;
        /// <summary>
        /// Number of wrappers created and not yet disposed; when it drops back to zero, the owner
        /// unregisters this point.
        /// </summary>
        private int _registeringCount;


        public InitialFluorescenceDoseResponsePointModel(InitialFluorescenceResponseEvaluatorModel evaluatorModel, MSTModel mstModel)
        {
            _evaluatorModel = evaluatorModel;
            MSTModel = mstModel;
            // Turns changes of ItemIncludanceInAnalysisState into something the node can depend
            // on, because that state is copied into every computed result.
            var itemIncludanceInAnalysisStateChangedWrapper = PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(mstModel, () => mstModel.ItemIncludanceInAnalysisState);

            // The node's compute function reads the current parameters and then dispatches on the
            // strategy they carry.
            _doseResponsePointEvaluator = new ComputationNode<InitialFluorescenceResponseEvaluatorValues>(
                () => ComputeInitialFluorescenceDoseResponsePointValue(mstModel));

            // The parameter node is a dependency because the strategy and region it provides
            // decide which computation runs.
            _doseResponsePointEvaluator.AddDependency(evaluatorModel.ResponseEvaluatorParameterComputationNode);
            _doseResponsePointEvaluator.AddDependency(itemIncludanceInAnalysisStateChangedWrapper);
        }

        public MSTModel MSTModel { get; private set; }

        /// <summary>
        /// Each call counts one more registration and returns a separate wrapper, so every caller
        /// must dispose its own wrapper exactly once to keep the count balanced.
        /// </summary>
        public IComputationNode<InitialFluorescenceResponseEvaluatorValues> CreateDoseResponsePointComputationNode()
        {
            _registeringCount++;
            return new DoseResponsePointTrackerCounter(this);
        }
        
        /// <summary>
        /// Lightweight handle around the shared node: it adds no computation of its own, only
        /// forwarding and the release that decrements the owner's count.
        /// </summary>
        class DoseResponsePointTrackerCounter : IComputationNode<InitialFluorescenceResponseEvaluatorValues>
        {
            private readonly InitialFluorescenceDoseResponsePointModel _initialFluorescenceDoseResponsePointModel;
            
            public DoseResponsePointTrackerCounter(InitialFluorescenceDoseResponsePointModel initialFluorescenceDoseResponsePointModel)
            {
                _initialFluorescenceDoseResponsePointModel = initialFluorescenceDoseResponsePointModel;
                // Subscribes to the shared node so that this wrapper re-raises changes with itself
                // as sender; Dispose removes the subscription again.
                ComputationNode.ValueChanged += ComputationNodeOnValueChanged;
            }

            private void OnValueChanged()
            {
                var handler = ValueChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }

            /// <summary>
            /// All wrappers of one MSTModel read through to the same node.
            /// </summary>
            public Task<InitialFluorescenceResponseEvaluatorValues> GetOrComputeValueAsync()
            {
                return ComputationNode.GetOrComputeValueAsync();
            }

            private IComputationNode<InitialFluorescenceResponseEvaluatorValues> ComputationNode
            {
                get { return _initialFluorescenceDoseResponsePointModel._doseResponsePointEvaluator; }
            }

            private void ComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
            {
                OnValueChanged();
            }

            public event EventHandler ValueChanged;                        

            /// <summary>
            /// Unsubscribes before decrementing, so that no change event reaches a wrapper whose
            /// release may already have disposed the shared node.
            /// </summary>
            public void Dispose()
            {
                ComputationNode.ValueChanged -= ComputationNodeOnValueChanged;
                _initialFluorescenceDoseResponsePointModel.DecreaseDoseResponsePointTrackerCount();
            }
        }       

        /// <summary>
        /// Awaits the evaluator's parameters first and then computes with them, so the result
        /// always matches the strategy and region in effect at that moment.
        /// </summary>
        public async Task<InitialFluorescenceResponseEvaluatorValues> ComputeInitialFluorescenceDoseResponsePointValue(MSTModel mstModel)
        {
            var evaluationParameters = await _evaluatorModel.ResponseEvaluatorParameterComputationNode.GetOrComputeValueAsync().ConfigureAwait(false);
            return await ComputeInitialFluorescenceDoseResponsePointValue(mstModel, evaluationParameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses the computation from the strategy; the two Phase1 strategies read precomputed
        /// MSTModel values, while the manual strategies load the raw trace and evaluate the region
        /// between RegionStart and RegionEnd.
        /// </summary>
        private static async Task<InitialFluorescenceResponseEvaluatorValues> ComputeInitialFluorescenceDoseResponsePointValue(MSTModel mstModel, InitialFluorescenceResponseEvaluatorParameters evaluationParameters)
        {
            switch ((IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes)evaluationParameters.EvaluationStrategy)
            {
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1:
                    return ComputeDoseResponsePointValue_IniFluoOfPhase1(mstModel);
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1:
                    return ComputeDoseResponsePointValue_SlopeOfPhase1(mstModel);
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfManualRegion:
                    // The final argument selects the intercept (true) or the bleaching rate
                    // (false) as the response value.
                    return await ComputeDoseResponsePointValue_LinearRegressionOfManualRegion(mstModel, evaluationParameters.RegionStart, evaluationParameters.RegionEnd, true).ConfigureAwait(false);
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion:
                    return await ComputeDoseResponsePointValue_LinearRegressionOfManualRegion(mstModel, evaluationParameters.RegionStart, evaluationParameters.RegionEnd, false).ConfigureAwait(false);
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.AverageOfManualRegion:
                    return await ComputeDoseResponsePointValue_AverageOfManualRegion(mstModel, evaluationParameters.RegionStart, evaluationParameters.RegionEnd).ConfigureAwait(false);
            }
            // Reached for any strategy value not listed, including unknown.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// The response is the model's stored InitialFluorescence, and the slope passed along is
        /// derived from the stored BleachingRate and InitialFluorescence.
        /// </summary>
        private static InitialFluorescenceResponseEvaluatorValues ComputeDoseResponsePointValue_IniFluoOfPhase1(MSTModel mstModel)
        {                        
            double bleachingRate = InitialFluorescenceAndBleachingRateAnalysis.GetSlopeFromBleachingRate(mstModel.BleachingRate, mstModel.InitialFluorescence);
            return new InitialFluorescenceResponseEvaluatorValues(mstModel.LigandConcentration.BaseValue, 
                                                                    mstModel.InitialFluorescence,    
                                                                    mstModel.ItemIncludanceInAnalysisState,
                                                                    mstModel,
                                                                    bleachingRate,
                                                                    mstModel.InitialFluorescence);            
        }

        /// <summary>
        /// Same as the Phase1 initial-fluorescence case except that the response value is the
        /// stored BleachingRate.
        /// </summary>
        private static InitialFluorescenceResponseEvaluatorValues ComputeDoseResponsePointValue_SlopeOfPhase1(MSTModel mstModel)
        {
            double bleachingRate = InitialFluorescenceAndBleachingRateAnalysis.GetSlopeFromBleachingRate(mstModel.BleachingRate, mstModel.InitialFluorescence);
            return new InitialFluorescenceResponseEvaluatorValues(mstModel.LigandConcentration.BaseValue, 
                                                                    mstModel.BleachingRate, 
                                                                    mstModel.ItemIncludanceInAnalysisState,
                                                                    mstModel,
                                                                    bleachingRate,
                                                                    mstModel.InitialFluorescence);            
        }

        /// <summary>
        /// Fits the raw trace over the region, which gives an intercept, a slope and a t0 (t0 is
        /// not used here).
        /// </summary>
        private static async Task<InitialFluorescenceResponseEvaluatorValues> ComputeDoseResponsePointValue_LinearRegressionOfManualRegion(MSTModel mstModel, double regionStart, double regionEnd, bool responseIsIniFluo)
        {
            var raw = await mstModel.GetRawMstTraceAsync().ConfigureAwait(false);
            double initialFluorescence, slope, t0;            
            InitialFluorescenceAndBleachingRateAnalysis.ComputeInitialFluorescenceAndSlopeOfRegion(raw, regionStart, regionEnd, out initialFluorescence, out slope, out t0);
            
            // For the slope strategy, the slope is converted to a bleaching rate relative to the
            // fitted intercept.
            var responseValue = responseIsIniFluo ? initialFluorescence : InitialFluorescenceAndBleachingRateAnalysis.GetBleachingRateFromSlope(slope, initialFluorescence);
            // A NaN response yields null instead of a value object, so this MSTModel contributes
            // no point.
            if (double.IsNaN(responseValue))
            {
                return null;
            }
            return new InitialFluorescenceResponseEvaluatorValues(mstModel.LigandConcentration.BaseValue, 
                                                                    responseValue,
                                                                    mstModel.ItemIncludanceInAnalysisState,
                                                                    mstModel,
                                                                    slope,
                                                                    initialFluorescence);
        }

        /// <summary>
        /// Response is the mean fluorescence of the raw points whose time lies in the region.
        /// </summary>
        private static async Task<InitialFluorescenceResponseEvaluatorValues> ComputeDoseResponsePointValue_AverageOfManualRegion(MSTModel mstModel, double regionStart, double regionEnd)
        {
            var raw = await mstModel.GetRawMstTraceAsync().ConfigureAwait(false);
            // Both bounds are inclusive; with the default region of -4 to 0, points at T = -4 and
            // T = 0 are included.
            var averageSet = raw.Where(p => p.T >= regionStart && p.T <= regionEnd).ToList();
            // An empty region yields null instead of letting Average throw on an empty sequence.
            if (!averageSet.Any())
            {
                return null;
            }            
            // Example: points with F 10, 12 and 14 in the region give an average of 12, which is
            // used as both the response and the initial fluorescence.
            double average = averageSet.Average(p => p.F);                        
            return new InitialFluorescenceResponseEvaluatorValues(mstModel.LigandConcentration.BaseValue,
                                                                    average,
                                                                    mstModel.ItemIncludanceInAnalysisState,
                                                                    mstModel,
                                                                    1,
                                                                    average);
        }

        /// <summary>
        /// Called only from a wrapper's Dispose; when the count reaches exactly zero, the evaluator
        /// disposes this model and removes it from its map.
        /// </summary>
        private void DecreaseDoseResponsePointTrackerCount()
        {
            if (--_registeringCount == 0)
            {
                _evaluatorModel.UnregisterDoseResponsePoint(MSTModel);
            }
        }

        /// <summary>
        /// Disposes the shared node; the owner calls this after the last wrapper has been released.
        /// </summary>
        public void Dispose()
        {
            _doseResponsePointEvaluator.Dispose();
        }
    }
}
