/*
 * Drives the initial-fluorescence region and its fitted annotation line for an MST trace chart.
 * When the evaluator's strategy requires a user-defined region, the region bounds come from the
 * evaluator model; otherwise they come from a phase-one region that runs from the earliest trace
 * start across the aggregator's MST models to zero. A computation node depends on the evaluator's
 * parameter node and, once MSTModel is set, on a per-trace dose-response node. Each new node value
 * recomputes the line endpoints, and each changed coordinate raises its own event.
 * StartRegionModification and EndRegionModification bracket a user drag so the edit lands on the
 * undo stack as one command.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using AffinityAnalysis.Framework;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using Math = System.Math;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class InitialFluorescenceResponseEvaluatorViewModel
    {
        /// <summary>
        /// Non-null only between StartRegionModification and EndRegionModification; holds the
        /// region snapshot taken when the drag began.
        /// </summary>
        private InitialFluorescenceRegionModificationCommand _command;

        /// <summary>
        /// Phase-one bounds, used in place of the model's region when the strategy needs no
        /// user-defined region; UpdatePhaseOneRegion sets the start, and the end is always 0.
        /// </summary>
        private double _phaseOneRegionStart;

        private double _phaseOneRegionEnd;

        private readonly InitialFluorescenceResponseEvaluatorModel _initialFluorescenceResponseEvaluatorModel;

        private readonly AnalysisElementsAggregator _analysisElementsAggregator;

        /// <summary>
        /// Produces the line endpoints; it depends on the evaluator's parameter node and, while an
        /// MST model is set, on _doseResponseValuesForMST.
        /// </summary>
        private readonly ComputationNode<InitialFluorescenceAnnotationCoordinates> _annotationValuesComputationNodeForMST;

        /// <summary>
        /// Replaced whenever MSTModel changes; null while no MST model is set, in which case
        /// ComputeLineCoordinates yields all-zero coordinates.
        /// </summary>
        private IComputationNode<InitialFluorescenceResponseEvaluatorValues> _doseResponseValuesForMST;

        /// <summary>
        /// Region writes run inside a task context started on this object, scoped by using so the
        /// context ends even if the write throws.
        /// </summary>
        private readonly ITaskPosponerUser _zoomExtentTaskPostponerContext;

        public event EventHandler LineStartXChanged;

        private double _lineStartX;

        public double LineStartX
        {
            get { return _lineStartX; }
            set
            {
                // Exact comparison: assigning the same value raises no event, so
                // UpdateLineCoordinates can assign all four coordinates unconditionally.
                if (_lineStartX != value)
                {
                    _lineStartX = value;
                    OnStartXChanged();
                }
            }
        }

        protected virtual void OnStartXChanged()
        {
            var handler = LineStartXChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private double _LineStartY;

        public event EventHandler LineStartYChanged;

        public double LineStartY
        {
            get { return _LineStartY; }
            set
            {
                if (_LineStartY != value)
                {
                    _LineStartY = value;
                    OnLineStartYChanged();
                }
            }
        }

        protected virtual void OnLineStartYChanged()
        {
            var handler = LineStartYChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private double _LineEndX;

        public event EventHandler LineEndXChanged;

        public double LineEndX
        {
            get { return _LineEndX; }
            set
            {
                if (_LineEndX != value)
                {
                    _LineEndX = value;
                    OnLineEndXChanged();
                }
            }
        }

        protected virtual void OnLineEndXChanged()
        {
            var handler = LineEndXChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private double _LineEndY;

        public event EventHandler LineEndYChanged;

        public double LineEndY
        {
            get { return _LineEndY; }
            set
            {
                if (_LineEndY != value)
                {
                    _LineEndY = value;
                    OnLineEndYChanged();
                }
            }
        }

        protected virtual void OnLineEndYChanged()
        {
            var handler = LineEndYChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double RegionStart
        {
            get
            {
                return _initialFluorescenceResponseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion ? _initialFluorescenceResponseEvaluatorModel.RegionStart : _phaseOneRegionStart;
            }
            set
            {
                // Moving the start shifts the whole region, and the end moves by the same amount
                // so the width is kept. Example: region 10..30 with a new start of 15 gives delta
                // -5 and an end of 35.
                var delta = RegionStart - value;

                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                {
                    _initialFluorescenceResponseEvaluatorModel.SetRegionValues(value, RegionEnd - delta);
                }
            }
        }

        public event EventHandler RegionStartChanged;

        protected virtual void OnRegionStartChanged()
        {
            var handler = RegionStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public double RegionEnd
        {

            get
            {
                return _initialFluorescenceResponseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion ? _initialFluorescenceResponseEvaluatorModel.RegionEnd : _phaseOneRegionEnd;
            }

            set
            {
                // Setting the end keeps the start unless the new end falls before it, in which
                // case the region collapses to start = end = value. Example: region 10..30 with
                // the end set to 5 gives 5..5.
                var start = RegionStart;
                if (value < RegionStart)
                {
                    start = value;
                }

                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                {
                    _initialFluorescenceResponseEvaluatorModel.SetRegionValues(start, value);
                }
            }
        }

        public event EventHandler RegionEndChanged;

        protected virtual void OnRegionEndChanged()
        {
            var handler = RegionEndChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler MSTModelChanged;

        private MSTModel _mstModel;

        public MSTModel MSTModel
        {
            get { return _mstModel; }
            set
            {
                // Swapping the trace detaches and disposes the old dose-response node before a new
                // one is created for the new trace, so the annotation node depends on at most one
                // trace node.
                if (_mstModel != value)
                {
                    if (_mstModel != null)
                    {
                        _annotationValuesComputationNodeForMST.RemoveDependency(_doseResponseValuesForMST);
                        _doseResponseValuesForMST.Dispose();
                        _doseResponseValuesForMST = null;
                    }

                    _mstModel = value;

                    if (_mstModel != null)
                    {
                        _doseResponseValuesForMST = _initialFluorescenceResponseEvaluatorModel.CreateDoseResponsePointComputationNode(MSTModel);
                        _annotationValuesComputationNodeForMST.AddDependency(_doseResponseValuesForMST);
                    }

                    OnMSTModelChanged();
                }
            }
        }

        protected virtual void OnMSTModelChanged()
        {
            var handler = MSTModelChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public InitialFluorescenceResponseEvaluatorViewModel(
            InitialFluorescenceResponseEvaluatorModel initialFluorescenceResponseEvaluatorModel,
            AnalysisElementsAggregator analysisElementsAggregator,
            ITaskPosponerUser zoomExtentTaskPostponerContext)
        {
            _zoomExtentTaskPostponerContext = zoomExtentTaskPostponerContext;
            _initialFluorescenceResponseEvaluatorModel = initialFluorescenceResponseEvaluatorModel;
            _initialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged += InitialFluorescenceResponseEvaluatorModelOnEvaluationStrategyChanged;

            // Model region events are forwarded as this class's region events; the view then
            // re-reads RegionStart and RegionEnd, which pick the model's bounds or the phase-one
            // bounds.
            _initialFluorescenceResponseEvaluatorModel.RegionStartChanged += delegate { OnRegionStartChanged(); };
            _initialFluorescenceResponseEvaluatorModel.RegionEndChanged += delegate { OnRegionEndChanged(); };
            _analysisElementsAggregator = analysisElementsAggregator;
            _analysisElementsAggregator.MSTModelsChanged += AnalysisElementsAggregatorOnMSTModelsChanged;

            // When the node's ValueChanged fires, UpdateLineCoordinates runs and awaits the node's
            // value again.
            _annotationValuesComputationNodeForMST = new ComputationNode<InitialFluorescenceAnnotationCoordinates>(ComputeLineCoordinates);
            _annotationValuesComputationNodeForMST.AddDependency(initialFluorescenceResponseEvaluatorModel.ResponseEvaluatorParameterComputationNode);
            _annotationValuesComputationNodeForMST.ValueChanged += AnnotationValuesComputationNodeForMSTOnValueChanged;

            // The phase-one region is set up first because it may seed a NaN model region, and in
            // automatic mode the line's X values read the phase-one bounds.
            UpdatePhaseOneRegion();
            UpdateLineCoordinates();
        }

        private void AnnotationValuesComputationNodeForMSTOnValueChanged(object sender, EventArgs eventArgs)
        {
            UpdateLineCoordinates();
        }

        /// <summary>
        /// Callers do not await this method; the coordinates are assigned once the computation node
        /// yields its value.
        /// </summary>
        private async void UpdateLineCoordinates()
        {
            var annotationPoints = await _annotationValuesComputationNodeForMST.GetOrComputeValueAsync();

            if (annotationPoints.HasValidData)
            {
                // With a user-defined region, the line spans the clipped region computed in
                // ComputeLineCoordinates; otherwise X comes from the phase-one bounds while Y
                // still comes from the computed points.
                LineStartX = _initialFluorescenceResponseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion ? annotationPoints.StartX : _phaseOneRegionStart;
                LineEndX = _initialFluorescenceResponseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion ? annotationPoints.EndX : _phaseOneRegionEnd;
                LineStartY = annotationPoints.StartY;
                LineEndY = annotationPoints.EndY;
            }
            else
            {
                // Invalid coordinates (all zero or any NaN) collapse the line to the origin; each
                // setter raises an event only if its value was non-zero.
                LineStartX = 0;
                LineStartY = 0;
                LineEndX = 0;
                LineEndY = 0;
            }
        }

        private void InitialFluorescenceResponseEvaluatorModelOnEvaluationStrategyChanged(object sender, EventArgs eventArgs)
        {
            // A strategy switch changes which bounds RegionStart and RegionEnd return, so both are
            // re-announced along with the handle visibility.
            OnShowManualRegionHandlesChanged();
            OnRegionStartChanged();
            OnRegionEndChanged();
        }

        private void AnalysisElementsAggregatorOnMSTModelsChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            UpdatePhaseOneRegion();
        }

        private void UpdatePhaseOneRegion()
        {
            // With no MST models, the phase-one bounds and the model's region stay as they were.
            if (!_analysisElementsAggregator.MSTModels.Any())
            {
                return;
            }

            // Example: traces starting at -5 and -3 give a phase-one region of -5..0.
            _phaseOneRegionStart = _analysisElementsAggregator.MSTModels.Min(mstModel => mstModel.TimeValueOfFirstPointInTrace);
            _phaseOneRegionEnd = 0;

            // The model's region is seeded only while either bound is NaN, so a region that is
            // already set is kept.
            if (double.IsNaN(_initialFluorescenceResponseEvaluatorModel.RegionStart)
                || double.IsNaN(_initialFluorescenceResponseEvaluatorModel.RegionEnd))
            {
                _initialFluorescenceResponseEvaluatorModel.SetRegionValues(_phaseOneRegionStart, _phaseOneRegionEnd);
            }

            OnRegionStartChanged();
            OnRegionEndChanged();
        }

        private async Task<InitialFluorescenceAnnotationCoordinates> ComputeLineCoordinates()
        {
            if (_doseResponseValuesForMST == null)
            {
                return new InitialFluorescenceAnnotationCoordinates();
            }

            // Local copy of the node reference, because MSTModel may replace the field during the
            // awaits below.
            var originalDoseResponsePointComputationNode = _doseResponseValuesForMST;
            var evaluationParameters = await _initialFluorescenceResponseEvaluatorModel.ResponseEvaluatorParameterComputationNode.GetOrComputeValueAsync();
            var doseResponsePoint = await originalDoseResponsePointComputationNode.GetOrComputeValueAsync();

            if (doseResponsePoint == null)
            {
                return new InitialFluorescenceAnnotationCoordinates();
            }

            var mstModel = doseResponsePoint.MSTModel;
            // The region is clipped to the trace's time span, and the line follows
            // InitialFluorescence + Slope * duration. Example: trace 0..20, region -5..10, slope 2
            // and initial 100 give a line from (0,100) to (10,120).
            var startOfRegion = Math.Max(mstModel.TimeValueOfFirstPointInTrace, evaluationParameters.RegionStart);
            var endOfRegion = Math.Min(mstModel.TimeValueOfLastPointInTrace, evaluationParameters.RegionEnd);
            var duration = endOfRegion - startOfRegion;
            var startX = startOfRegion;
            var startY = doseResponsePoint.InitialFluorescence;
            var endX = endOfRegion;
            var endY = doseResponsePoint.Slope * duration + doseResponsePoint.InitialFluorescence;
            return new InitialFluorescenceAnnotationCoordinates(startX, startY, endX, endY);
        }

        public bool ShowManualRegionHandles
        {
            get
            {
                return _initialFluorescenceResponseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion;
            }
        }

        public event EventHandler ShowManualRegionHandlesChanged;

        protected virtual void OnShowManualRegionHandlesChanged()
        {
            var handler = ShowManualRegionHandlesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when a region drag begins; a second call before EndRegionModification replaces
        /// the pending snapshot.
        /// </summary>
        public void StartRegionModification()
        {
            _command = new InitialFluorescenceRegionModificationCommand(_initialFluorescenceResponseEvaluatorModel);
        }

        public void EndRegionModification()
        {
            if (_command == null)
                return;

            // The drag has already written the model, so the command is registered as executed
            // rather than run; an unchanged region adds no undo entry.
            _command.SetFinalValuesFromModel();
            if (_command.IsDirty)
            {
                UndoManager.Instance.AddExecutedCommand(_command);
            }
            // Cleared so that a repeated end call does nothing.
            _command = null;
        }
    }
}
