/*
 * Evaluates MST measurements by initial fluorescence, by bleaching rate, or by a fit or average
 * over a manually chosen time region. The chosen strategy and region are published as one
 * parameter ComputationNode. Every per-measurement point node depends on that parameter node, so a
 * change of strategy or region flows through to all points. Point models are kept one per MSTModel
 * in a locked map. They are created on first request, and each is removed again when its last
 * handed-out wrapper is disposed. Changing the strategy raises, in order, the negative-values,
 * response-unit and strategy-changed events. Region edits raise the start, end and any-region
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace LanveRo.Model.PipelineModel
{
    /// <summary>
    /// <para>An instance of <see cref="InitialFluorescenceResponseEvaluatorModel"/> implements the evaluation strategy <see cref="IResponseEvaluatorModel"/>.</para>
    /// <para>According to its name <see cref="InitialFluorescenceResponseEvaluatorModel"/> is used to compute the <see cref="DoseResponsePointValue"/> based on initial fluorescence or bleaching rate. 
    /// The evaluation strategy itself is determined by the <see cref="EvaluationStrategy"/> which combines an evaluation strategy with a certain response unit (initial fluorescence or bleaching rate).
    /// In addition, the strategy can be evaluated based on a manually selected region. In the latter case <see cref="IniFluoEvaluationStrategyType.RequiresUserDefinedRegion"/> is true. Beside the region this strategy is described by a 
    /// <see cref="EvaluationStrategy"/> where <see cref="EvaluationStrategy"/> is used to comprise <see cref="IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1"/>,
    ///  <see cref="IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1"/>, <see cref="IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfManualRegion"/>, 
    /// <see cref="IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion"/>, <see cref="IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.AverageOfManualRegion"/>. The selected <see cref="IniFluoEvaluationStrategyType"/> can be identified via 
    /// <see cref="DoseResponseStrategyToString"/>.
    /// </para>
    /// 	<para>
    /// 		<list type="">
    /// 			<item>		
    /// 				<term>EvaluationStrategy</term>
    /// 				<description>Get or set the evaluation strategy of this model</description>
    /// 			</item>
    /// 			<item>		
    /// 				<term>ResponseUnitType</term>
    /// 				<description>Returns the physical measurement unit i.e. raw fluorescence or bleaching rate</description>
    /// 			</item>
    /// 			<item>		
    /// 				<term>EvaluationStrategy.RequiresUserDefinedRegion</term>
    /// 				<description>true if the given evaluation strategy of this model requires a user selection e.g. to determine linear regression</description>
    /// 			</item>
    /// 			<item>		
    /// 				<term>CanGenerateNegativeResponseValues</term>
    /// 				<description>true if the evaluation strategy is based on the bleaching rate</description>
    /// 			</item>
    /// 		</list>
    /// 	</para>
    /// 	<participants>
    /// 		<para>The following types participate in this model:</para>
    /// 		<list type="">
    /// 			<item>		
    /// 				<term><see cref="InitialFluorescenceResponseEvaluatorParameters"/></term>
    /// 				<description>Parameter model for a given evaluation strategy and selected region</description>
    /// 			</item>
    /// 			<item>		
    /// 				<term><see cref="ComputationNode{T}"/></term>
    /// 				<description>Where T is any of the following
    /// 				<list type="">
    /// 					<item>	
    /// 						<term><see cref="InitialFluorescenceResponseEvaluatorParameters"/></term>
    /// 						<description>Parameter model for a given evaluation strategy and selected region</description>
    /// 					</item>
    /// 					<item>	
    /// 						<term><see cref="InitialFluorescenceDoseResponsePointModel"/></term>
    /// 						<description>Model for the response value <see cref="DoseResponsePointValue"/> derived from a single measurement <see cref="MSTModel"/></description>
    /// 					</item>
    /// 					</list>
    ///                 </description>
    /// 			</item>
    ///         </list>
    /// 	</participants>
    /// </summary>
    public class InitialFluorescenceResponseEvaluatorModel : IResponseEvaluatorModel, IKnowEvaluationStrategyDetails
    {
        /// <summary>
        /// Wraps the AnyRegionParameterChanged event; it is a dependency of the parameter node only
        /// while the strategy requires a user-defined region, so region edits under a Phase1
        /// strategy do not disturb the parameter node.
        /// </summary>
        private readonly PropertyChangedEventWrapper _anyRegionChangedWrapper;        
        /// <summary>
        /// Null until the constructor assigns the initial strategy; the setter relies on that to
        /// add or remove the region dependency the first time.
        /// </summary>
        private IniFluoEvaluationStrategyType _evaluationStrategy;

        /// <summary>
        /// Guards the strategy switch together with the dependency change, and the writes of both
        /// region bounds.
        /// </summary>
        private readonly object _lockRegionValues = new object();
        /// <summary>
        /// NaN means no region has been set yet; the parameter computation then substitutes
        /// defaults.
        /// </summary>
        private double _regionStart = double.NaN;
        private double _regionEnd = double.NaN;

        /// <summary>
        /// Guards only the tracker map; the per-point registration counting happens outside this
        /// lock.
        /// </summary>
        private readonly object _lockDoseResponseTrackers = new object();
        /// <summary>
        /// At most one point model per MSTModel, shared by every node requested for that
        /// measurement.
        /// </summary>
        private readonly Dictionary<MSTModel, InitialFluorescenceDoseResponsePointModel> _doseResponsePointTrackerMap =
            new Dictionary<MSTModel, InitialFluorescenceDoseResponsePointModel>();

       public InitialFluorescenceResponseEvaluatorModel()
        {
            // The wrapper is created here but attached to the parameter node only later, by the
            // strategy setter, depending on the strategy.
            _anyRegionChangedWrapper = PropertyChangedEventWrapper.CreateChangedEventWrapperForEvent(this, "AnyRegionParameterChanged");
            // The parameter node must exist before EvaluationStrategy is assigned below, because
            // the setter adds or removes a dependency on it.
            ResponseEvaluatorParameterComputationNode = new ComputationNode<InitialFluorescenceResponseEvaluatorParameters>(ComputeResponseEvaluatorParameters);
            // Makes every strategy change a dependency of the parameter node, independent of the
            // region dependency.
            ResponseEvaluatorParameterComputationNode.AddDependency(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(this, () => EvaluationStrategy));
            // Assigning the enum value goes through the setter, which replaces the null strategy
            // and sets the region dependency for the initial strategy.
            EvaluationStrategy = IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1;
        }
                
        /// <summary>
        /// Each point model depends on this node and awaits it before computing, so it is the
        /// single source of the current strategy and region.
        /// </summary>
        public ComputationNode<InitialFluorescenceResponseEvaluatorParameters> ResponseEvaluatorParameterComputationNode { get; private set; }
        
        public event EventHandler EvaluationStrategyChanged;        
        public IniFluoEvaluationStrategyType EvaluationStrategy
        {
            get { return _evaluationStrategy; }
            set
            {
                // An unchanged value returns at once, so no events are raised.
                if (value == _evaluationStrategy) return;
                lock (_lockRegionValues)
                {                   
                    // The region dependency needs to change only on the first assignment or when
                    // switching between region-based and Phase1 strategies; switching between two
                    // manual strategies keeps the existing dependency.
                    bool dependencyChanged = _evaluationStrategy == null || _evaluationStrategy.RequiresUserDefinedRegion != value.RequiresUserDefinedRegion;
                    _evaluationStrategy = value;
                    if (dependencyChanged)
                    {                                                
                        if (_evaluationStrategy.RequiresUserDefinedRegion)
                        {
                            ResponseEvaluatorParameterComputationNode.AddDependency(_anyRegionChangedWrapper);
                        }
                        else
                        {
                            ResponseEvaluatorParameterComputationNode.RemoveDependency(_anyRegionChangedWrapper);
                        }
                    }
                }

                // Raised on every real strategy change, even when
                // CanGenerateNegativeResponseValues keeps the same value; these events fire
                // outside the lock.
                OnCanGenerateNegativeResponseValuesChanged();
                OnEvaluationStrategyChanged();
            }
        }

        protected virtual void OnEvaluationStrategyChanged()
        {
            // The response-unit event fires before EvaluationStrategyChanged, so listeners of the
            // latter already see the new ResponseUnitType.
            OnResponseUnitTypeChanged();

            var handler = EvaluationStrategyChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
                
        public event EventHandler RegionStartChanged;
        public double RegionStart { get { return _regionStart; } }
        protected virtual void OnRegionStartChanged()
        {
            var handler = RegionStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler RegionEndChanged;
        public double RegionEnd { get { return _regionEnd; } }
        protected virtual void OnRegionEndChanged()
        {
            var handler = RegionEndChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }        
        
        /// <summary>
        /// The event that _anyRegionChangedWrapper is bound to by name; it is raised after the
        /// start and end events for every effective region change.
        /// </summary>
        public event EventHandler AnyRegionParameterChanged;
        protected virtual void OnAnyRegionParameterChanged()
        {
            var handler = AnyRegionParameterChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }        

        /// <summary>
        /// Initial-fluorescence and average strategies report raw fluorescence, and the two slope
        /// strategies report bleaching rate.
        /// </summary>
        public ResponseUnitType ResponseUnitType
        {
            get
            {
                switch ((IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes) EvaluationStrategy)
                {
                    case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1:
                    case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfManualRegion:
                    case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.AverageOfManualRegion:
                    return LanveRo.Model.PipelineModel.ResponseUnitType.RawFluorescence;

                    case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1:
                    case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion:
                    return LanveRo.Model.PipelineModel.ResponseUnitType.BleachingRate;

                    // unknown is treated as raw fluorescence here, although a point computation
                    // throws for it.
                    case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.unknown:
                    return LanveRo.Model.PipelineModel.ResponseUnitType.RawFluorescence;
                }
                // Reached only for strategy values that are not listed above.
                throw new ArgumentOutOfRangeException();
            }
        }
        public event EventHandler ResponseUnitTypeChanged;
        protected virtual void OnResponseUnitTypeChanged()
        {
            var handler = ResponseUnitTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }       
        
        #region Region values modification        
        /// <summary>
        /// Stores both bounds together and raises change events only for the bounds that actually
        /// differ.
        /// </summary>
        public void SetRegionValues(double newRegionStart, double newRegionEnd)
        {
            // Example: SetRegionValues(5, -3) stores start -3 and end 5, so the stored start is
            // never after the stored end.
            if (newRegionStart > newRegionEnd) // ensure the right order
            {
                double tmp = newRegionStart;
                newRegionStart = newRegionEnd;
                newRegionEnd = tmp;
            }
            // While a bound is still NaN, this comparison is always true, so the first call that
            // sets real values counts as a change of both bounds.
            bool regionStartChanged = _regionStart != newRegionStart;
            bool regionEndChanged = _regionEnd != newRegionEnd;

            if (!regionStartChanged && !regionEndChanged)
            {
                return;
            }

            // Both bounds are written under the lock so that they are updated together; the events
            // below are raised after it is released.
            lock (_lockRegionValues)
            {
                _regionStart = newRegionStart;
                _regionEnd = newRegionEnd;
            }

            if (regionStartChanged)
            {
                OnRegionStartChanged();
            }

            if (regionEndChanged)
            {
                OnRegionEndChanged();
            }

            // Raised once per call even when both bounds changed, so the parameter node is told
            // about a region edit once rather than twice.
            OnAnyRegionParameterChanged();
        }        
        #endregion Region values modification

        #region IResponseEvaluatorModel implementation
                
        public IComputationNode<List<DoseResponsePointValue>> CreateDoseResponseSeriesComputationNode(IEnumerable<MSTModel> mstModels)
        {
            // Points are ordered by ascending ligand concentration before their nodes are created.
            var doseResponsePointComputationNodes = from mstModel in mstModels.OrderBy(mstModel => mstModel.LigandConcentration.BaseValue) 
                                                    select GetDoseResponsePointComputationNodeForMST(mstModel);
            // ToList requests every point node immediately, so each MSTModel gains one
            // registration now, and that registration must be released through the returned
            // wrappers.
            return new DoseResponseSeriesComputationNode(doseResponsePointComputationNodes.ToList());            
        }

        /// <summary>
        /// Each call counts as one more registration for this MSTModel, even when its point model
        /// already exists.
        /// </summary>
        public IComputationNode<InitialFluorescenceResponseEvaluatorValues> CreateDoseResponsePointComputationNode(MSTModel mstModel)
        {
            return GetDoseResponsePointComputationNodeForMST(mstModel);
        }

        /// <summary>
        /// Registration is left empty; point models are instead created and released through the
        /// node requests and wrapper disposal.
        /// </summary>
        public void RegisterMstModels(IEnumerable<MSTModel> mstModels)
        {
            // Not required        
        }

        public void UnregisterMstModels(IEnumerable<MSTModel> mstModels)
        {
            // Not required
        }                
               
        public string FullDescription()
        {            
            return "Initial Fluorescence";
        }
        #endregion IResponseEvaluatorModel implementation
               
        /// <summary>
        /// Maps each selectable strategy to a display label; unknown and any other value throw.
        /// </summary>
        public static string DoseResponseStrategyToString(IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes evaluationStrategy)
        {
            switch (evaluationStrategy)
            {
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1: return "Phase 1 : Initial Fluorescence";
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1: return "Phase 1 : Bleaching Rate";
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfManualRegion: return "Manual : Initial Fluorescence";
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion: return "Manual : Slope of Linear Regression";
                case IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.AverageOfManualRegion: return "Manual : Average of Region";
            }
            throw new ArgumentOutOfRangeException("evaluationStrategy");
        }

        /// <summary>
        /// Called by a point model whose registration count has reached zero; it disposes that
        /// model and removes it from the map, so a later request for the same MSTModel creates a
        /// fresh one.
        /// </summary>
        internal void UnregisterDoseResponsePoint(MSTModel mstModel)
        {
            lock (_lockDoseResponseTrackers)
            {
                InitialFluorescenceDoseResponsePointModel doseResponsePointTracker;
                if (_doseResponsePointTrackerMap.TryGetValue(mstModel, out doseResponsePointTracker))
                {
                    doseResponsePointTracker.Dispose();
                    _doseResponsePointTrackerMap.Remove(mstModel);
                }
            }
        }

        /// <summary>
        /// Returns a new counting wrapper around the shared point model for this MSTModel, creating
        /// that model on first use.
        /// </summary>
        private IComputationNode<InitialFluorescenceResponseEvaluatorValues> GetDoseResponsePointComputationNodeForMST(MSTModel mstModel)
        {
            InitialFluorescenceDoseResponsePointModel doseResponsePointModel;

            lock (_lockDoseResponseTrackers)
            {
                // The lookup and the insert happen under one lock, so concurrent requests for the
                // same MSTModel cannot create two point models.
                if (!_doseResponsePointTrackerMap.TryGetValue(mstModel, out doseResponsePointModel))
                {
                    doseResponsePointModel = new InitialFluorescenceDoseResponsePointModel(this, mstModel);
                    _doseResponsePointTrackerMap[mstModel] = doseResponsePointModel;
                }
            }

            // The registration count increments outside the map lock.
            return doseResponsePointModel.CreateDoseResponsePointComputationNode();
        }
        
        /// <summary>
        /// The value is available at once; the task form only fits the ComputationNode constructor.
        /// </summary>
        private Task<InitialFluorescenceResponseEvaluatorParameters> ComputeResponseEvaluatorParameters()
        {
            // An unset region falls back to start -4 and end 0, so with no region ever set, the
            // manual strategies evaluate the range -4 to 0.
            double regionStart = double.IsNaN(RegionStart) ? -4 : RegionStart;
            double regionEnd = double.IsNaN(RegionEnd) ? 0 : RegionEnd;
            return Task.FromResult(new InitialFluorescenceResponseEvaluatorParameters((IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes)EvaluationStrategy,
                                                                                      regionStart, 
                                                                                      regionEnd));
        }

        /// <summary>
        /// True only for the two slope strategies, whose bleaching-rate responses may fall below
        /// zero; the other strategies report fluorescence values.
        /// </summary>
        public bool CanGenerateNegativeResponseValues
        {
            get
            {
                return _evaluationStrategy == IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfManualRegion
                    || _evaluationStrategy == IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.SlopeOfPhase1;
            }
        }

        /// <summary>
        /// Raised from the EvaluationStrategy setter, before the response-unit and strategy-changed
        /// events.
        /// </summary>
        protected virtual void OnCanGenerateNegativeResponseValuesChanged()
        {
            var handler = CanGenerateNegativeResponseValuesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler CanGenerateNegativeResponseValuesChanged;
    }
}
