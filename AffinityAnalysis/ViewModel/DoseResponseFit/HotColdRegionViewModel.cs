/*
 * Presents a hot/cold region model's four bounds and its mode to the view, and re-raises each
 * model change as its own event. Every bound edit calls Model.SetHotColdRegionValues inside a task
 * context and a modification scope from HotColdRegionModificationManager, so each edit becomes an
 * undo entry. StartRegionModification and EndRegionModification group a series of edits into one
 * entry. When the region computation node changes, its newly computed values are applied unless
 * the mode is Manual. In Manual mode the view model also tracks the node giving the
 * coldest-to-hottest range of MST traces, whose maximum limits the custom on-time command.
 */
using System;
using AffinityAnalysis.Framework;
using LanveRo.Model.PipelineModel;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class HotColdRegionViewModel : IDisposable, IHotColdRegionViewModel
    {
        /// <summary>
        /// Entered around every model change; what it postpones is decided by the ITaskPosponerUser
        /// passed in.
        /// </summary>
        private readonly ITaskPosponerUser _zoomExtentTaskPostponerContext;
        private readonly HotColdRegionModificationManager _hotColdRegionModificationManager;
        /// <summary>
        /// Last range read from ColdestAndHotestRangeOfMSTTracesComputationNode. While it is null,
        /// SetCustomOnTime does nothing and CanSetCustomOnTime returns false.
        /// </summary>
        private Range<double> _maxHotColdRegionRange;

        private float _maxCustomOnTimeValue;

        public HotColdRegionViewModel(HotColdRegionModel hotColdRegionModel, ITaskPosponerUser zoomExtentTaskPostponerContext)
        {
            Model = hotColdRegionModel;
            SetCustomOnTimeCommand = new DelegateCommand<float>(SetCustomOnTime, CanSetCustomOnTime);

            _hotColdRegionModificationManager = new HotColdRegionModificationManager(hotColdRegionModel);

            _zoomExtentTaskPostponerContext = zoomExtentTaskPostponerContext;
           
            Model.ColdStartChanged += OnModelColdStartChanged;
            Model.ColdEndChanged += OnModelColdEndChanged;
            Model.HotStartChanged += OnModelHotStartChanged;
            Model.HotEndChanged += OnModelHotEndChanged;
            Model.HotColdRegionModeChanged += ModelMSTEvaluationStrategyChanged;
            Model.HotColdRegionComputationNode.ValueChanged += HotColdRegionComputationNodeOnValueChanged;
            // Initial sync from the computation node. The method is async void, so the constructor
            // returns before the value arrives.
            UpdateHotColdRegion();

            // Subscribes to the trace range node only if the starting mode is Manual.
            RegisterForAvailableOnTimePresets();
        }

        public HotColdRegionModel Model { get; private set; }

        public DelegateCommand<float> SetCustomOnTimeCommand { get; private set; }

        public event EventHandler ColdRegionStartChanged;
        public double ColdRegionStart
        {
            get { return Model.ColdStart;}
            set
            {
                // Moving the start shifts the end by the same amount, keeping the width. For
                // example, cold 2–7 with a new start of 4 gives a difference of -2, so the region
                // becomes 4–9.
                var difference = ColdRegionStart - value;

                // Disposal runs in reverse order: the modification scope records its undo entry
                // before the task context closes.
                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                using (_hotColdRegionModificationManager.StartRegionModelModification())
                {
                    Model.SetHotColdRegionValues(value, ColdRegionEnd - difference, HotRegionStart, HotRegionEnd);
                }
            }
        }

        protected virtual void OnColdRegionStartChanged()
        {
            var handler = ColdRegionStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler ColdRegionEndChanged;
        public double ColdRegionEnd
        {
            get { return Model.ColdEnd; }
            set
            {
                var newColdRegionStart = ColdRegionStart;

                // An end below the start drags the start down with it. For example, cold 2–7 with
                // a new end of 1 becomes 1–1; otherwise the start stays put.
                if (value < ColdRegionStart)
                    newColdRegionStart = value;

                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                using (_hotColdRegionModificationManager.StartRegionModelModification())
                {
                    Model.SetHotColdRegionValues(newColdRegionStart, value, HotRegionStart, HotRegionEnd);
                }
            }
        }

        protected virtual void OnColdRegionEndChanged()
        {
            var handler = ColdRegionEndChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler HotRegionStartChanged;
        public double HotRegionStart
        {
            get { return Model.HotStart; }
            set
            {
                // Same width-preserving shift as ColdRegionStart, applied to the hot bounds only.
                var difference = HotRegionStart - value;

                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                using (_hotColdRegionModificationManager.StartRegionModelModification())
                {
                    Model.SetHotColdRegionValues(ColdRegionStart, ColdRegionEnd, value, HotRegionEnd - difference);
                }
            }
        }

        protected virtual void OnHotRegionStartChanged()
        {
            var handler = HotRegionStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler HotRegionEndChanged;
        public double HotRegionEnd
        {
            get { return Model.HotEnd; }
            set
            {
                var newHotStart = HotRegionStart;

                // Same clamping as ColdRegionEnd: an end below the hot start pulls the start down
                // to it.
                if (value < HotRegionStart)
                    newHotStart = value;

                using (_zoomExtentTaskPostponerContext.StartTaskContext())
                using (_hotColdRegionModificationManager.StartRegionModelModification())
                {
                    Model.SetHotColdRegionValues(ColdRegionStart, ColdRegionEnd, newHotStart, value);
                }
            }
        }

        protected virtual void OnHotRegionEndChanged()
        {
            var handler = HotRegionEndChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler MSTEvaluationStrategyChanged;
        public HotColdRegionState MSTEvaluationStrategy
        {
            get { return Model.HotColdRegionMode; }
            set
            {
                // The mode change is recorded as an undo step. The model's
                // HotColdRegionModeChanged then reaches ModelMSTEvaluationStrategyChanged.
                BrinoZo.UndoRedo.UndoManager.SetProperty(Model, () => Model.HotColdRegionMode, value, "Change MST Evaluation Strategy Mode", true);
            }
        }

        private void ModelMSTEvaluationStrategyChanged(object sender, EventArgs eventArgs)
        {
            // Re-registers before notifying, so in Manual mode range tracking and its update have
            // started before listeners react.
            RegisterForAvailableOnTimePresets();

            OnMSTEvaluationStrategyChanged();
        }

        protected virtual void OnMSTEvaluationStrategyChanged()
        {
            var handler = MSTEvaluationStrategyChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public float MaxCustomOnTimeValue
        {
            get { return _maxCustomOnTimeValue; }
            private set
            {
                // The change event fires only when the value actually differs.
                if (_maxCustomOnTimeValue != value)
                {
                    _maxCustomOnTimeValue = value;
                    OnMaxCustomOnTimeValueChanged();
                }
            }
        }

        public event EventHandler MaxCustomOnTimeValueChanged;

        protected virtual void OnMaxCustomOnTimeValueChanged()
        {
            var handler = MaxCustomOnTimeValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void StartRegionModification()
        {
            _hotColdRegionModificationManager.StartBatchModification();
        }

        public void EndRegionModification()
        {
            _hotColdRegionModificationManager.EndBatchModification();
        }

        private void OnModelColdStartChanged(object sender, EventArgs e)
        {
            OnColdRegionStartChanged();
        }

        private void OnModelColdEndChanged(object sender, EventArgs e)
        {
            OnColdRegionEndChanged();
        }

        private void OnModelHotStartChanged(object sender, EventArgs e)
        {
            OnHotRegionStartChanged();
        }

        private void OnModelHotEndChanged(object sender, EventArgs e)
        {
            OnHotRegionEndChanged();
        }

        private void HotColdRegionComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            UpdateHotColdRegion();
        }

        private async void UpdateHotColdRegion()
        {
            var hotColdRegionValues = await Model.HotColdRegionComputationNode.GetOrComputeValueAsync();

            // The mode is checked after the await, so switching to Manual during the computation
            // keeps the manual bounds untouched.
            if (MSTEvaluationStrategy != HotColdRegionState.Manual)
                Model.SetHotColdRegionValues(hotColdRegionValues);
        }

        private void RegisterForAvailableOnTimePresets()
        {
            if (MSTEvaluationStrategy != HotColdRegionState.Manual)
            {
                // Removing a handler that is not attached has no effect in C#, so this is harmless
                // whenever the mode is not Manual.
                Model.ColdestAndHotestRangeOfMSTTracesComputationNode.ValueChanged -= ColdestAndHotestRangeOfMSTTracesComputationNodeOnValueChanged;
            }
            else
            {
                Model.ColdestAndHotestRangeOfMSTTracesComputationNode.ValueChanged += ColdestAndHotestRangeOfMSTTracesComputationNodeOnValueChanged;
                UpdateAvailableOnTimePresets();
            }
        }

        private async void UpdateAvailableOnTimePresets()
        {
            _maxHotColdRegionRange = await Model.ColdestAndHotestRangeOfMSTTracesComputationNode.GetOrComputeValueAsync();

            // A null range gives 0; otherwise the range maximum is narrowed to float.
            MaxCustomOnTimeValue = _maxHotColdRegionRange != null ? (float)_maxHotColdRegionRange.Max : 0;

            // Lets bound command sources re-check CanSetCustomOnTime against the new maximum.
            SetCustomOnTimeCommand.RaiseCanExecuteChanged();
        }

        private void ColdestAndHotestRangeOfMSTTracesComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            UpdateAvailableOnTimePresets();
        }

        private void SetCustomOnTime(float seconds)
        {
            if (_maxHotColdRegionRange == null) return;

            using (_zoomExtentTaskPostponerContext.StartTaskContext())
            using (_hotColdRegionModificationManager.StartRegionModelModification())
            {
                // The cold region spans the range minimum to 0, and the hot region is the last
                // second before the on-time. For example, a minimum of -5 and seconds of 20 give
                // cold -5..0 and hot 19..20.
                Model.SetHotColdRegionValues(_maxHotColdRegionRange.Min, 0, seconds - 1, seconds);
            }
        }

        private bool CanSetCustomOnTime(float seconds)
        {
            if (_maxHotColdRegionRange == null)
            {
                return false;
            }

            // Compares the range maximum with the requested seconds using a 1e-5 tolerance.
            return BrinoZo.Math.IsGreaterOrEqualWithEpsilon((float)_maxHotColdRegionRange.Max, seconds, 1e-05f);
        }

        /// <summary>
        /// Removes the model subscriptions made in the constructor.
        /// </summary>
        public void Dispose()
        {
            Model.ColdStartChanged -= OnModelColdStartChanged;
            Model.ColdEndChanged -= OnModelColdEndChanged;
            Model.HotStartChanged -= OnModelHotStartChanged;
            Model.HotEndChanged -= OnModelHotEndChanged;
            Model.HotColdRegionModeChanged -= ModelMSTEvaluationStrategyChanged;
            Model.HotColdRegionComputationNode.ValueChanged -= HotColdRegionComputationNodeOnValueChanged;
        }
    }
}
