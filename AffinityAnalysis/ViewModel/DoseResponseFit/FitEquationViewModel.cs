/*
 * Presents one fit equation type of the current analysis to the UI, in either single or batch
 * mode. With a merge set selected, it takes that merge set's model of its type, wraps each curve
 * parameter in a parameter view model and shows the model's confidence interval in the ligand
 * concentration's original unit. With no merge set (batch mode), it collects every model of its
 * type across all merge sets of the analysis, groups their curve parameters by parameter type, and
 * watches each model's raw fit computation node to count failed fits. Context events drive
 * everything: analysis changes re-register merge sets, and merge set changes re-select the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    /// <summary>
    /// Every change notification is a plain EventHandler event raised from a protected virtual
    /// On... method after the backing field changes.
    /// </summary>
    public class FitEquationViewModel
    {
        #region member

        /// <summary>
        /// Filters which models are used, both for the selected merge set and for the batch data.
        /// </summary>
        private readonly FitEquationType _fitEquationType;
        /// <summary>
        /// Key presence means the node is registered and counted in NumberOfFits; the value is the
        /// FitFailed flag of its latest result and starts as false until that result arrives.
        /// </summary>
        private readonly Dictionary<ComputationNode<FitEquationBaseModel.RawFitResultValue>, bool> _computationNodesFitFailed = new Dictionary<ComputationNode<FitEquationBaseModel.RawFitResultValue>, bool>();
        private readonly Dictionary<MergeSetModel, NotifyCollectionChangedHelper<FitEquationBaseModel>> _mergeSetsFitEquationsChangedHelpers = new Dictionary<MergeSetModel, NotifyCollectionChangedHelper<FitEquationBaseModel>>();
        /// <summary>
        /// Created in RegisterAnalysis(true) to forward merge set additions and removals of the
        /// current analysis, and disposed when that analysis is unregistered.
        /// </summary>
        private NotifyCollectionChangedHelper<MergeSetModel> _mergeSetsHelper;
        private List<FitEquationParameterVM> _parameters = new List<FitEquationParameterVM>();
        private List<BatchFitParameterViewModel> _BatchParameters = new List<BatchFitParameterViewModel>();
        /// <summary>
        /// Each UpdateFitFailedFlag call holds a scope from this counter around its await;
        /// IsFitting reads it and IsLoadingChanged is forwarded as IsFittingChanged.
        /// </summary>
        private readonly LoadingFlagCounter _isFittingCounter = new LoadingFlagCounter();
        private MergeSetModel _mergeSet;
        private bool _useFitEquation;
        private FitEquationBaseModel _fitEquationModel;
        private bool _showParameters;
        private int _NumberOfFailedFits;
        /// <summary>
        /// Starts as NaN and is reset to NaN whenever a merge set or model is missing.
        /// </summary>
        private double _confidenceInterval = double.NaN;
        private string _confidenceIntervalLabel;

        #endregion

        #region CTOR

        /// <summary>
        /// Subscribes to the context first and then runs the initial merge set selection and
        /// analysis registration; RegisterAnalysis returns early if no analysis is loaded yet.
        /// </summary>
        public FitEquationViewModel(FitEquationType fitEquationType, ApplicationContext context)
        {
            Context = context;
            _fitEquationType = fitEquationType;

            _isFittingCounter.IsLoadingChanged += (sender, args) => OnIsFittingChanged();

            ToggleUseFitEquationCommand = new DelegateCommand(ToggleUseFitEquationWithCommand);

            // Runs while Context.CurrentAnalysis still points to the outgoing analysis, so
            // handlers on its merge sets can be detached before it is replaced.
            Context.CurrentAnalysisChanging += (sender, args) => RegisterAnalysis(false);
            Context.CurrentAnalysisChanged += (sender, args) => RegisterAnalysis(true);
            Context.CurrentMergeSetChanged += ContextOnCurrentMergeSetChanged;

            UpdateMergesetForFitEquation();
            RegisterAnalysis(true);
        }
        #endregion

        #region Properties

        public FitEquationType FitEquationType
        {
            get { return _fitEquationType; }
        }

        public ApplicationContext Context { get; private set; }

        /// <summary>
        /// Null puts the view model into batch mode, and BatchModeChanged is raised on every
        /// change.
        /// </summary>
        public MergeSetModel MergeSet
        {
            get { return _mergeSet; }
            set
            {
                if (_mergeSet != value)
                {
                    // Handlers are detached from the old merge set before the swap, so its
                    // collection and concentration changes no longer refresh this view model.
                    if (MergeSet != null)
                    {
                        ((INotifyCollectionChanged)MergeSet.FitEquationModels).CollectionChanged -= OnMergeSetFitEquationModelsCollectionChanged;
                        MergeSet.HighestLigandConcentrationChanged -= OnConfidenceIntervalChanged;
                    }

                    _mergeSet = value;

                    if (MergeSet != null)
                    {
                        ((INotifyCollectionChanged)MergeSet.FitEquationModels).CollectionChanged += OnMergeSetFitEquationModelsCollectionChanged;
                        MergeSet.HighestLigandConcentrationChanged += OnConfidenceIntervalChanged;
                    }

                    // Re-selecting the model rebuilds Parameters and, when a model is found, the
                    // confidence interval.
                    UpdateFitEquationModel();
                    OnBatchModeChanged();
                }
            }
        }

        public event EventHandler ParametersChanged;

        /// <summary>
        /// Replaced as a whole list rather than edited in place, so listeners react to
        /// ParametersChanged instead of to collection changes.
        /// </summary>
        public List<FitEquationParameterVM> Parameters
        {
            get { return _parameters; }
            private set
            {
                if (_parameters != value)
                {
                    _parameters = value;
                    OnParametersChanged();
                }
            }
        }

        protected virtual void OnParametersChanged()
        {
            EventHandler handler = ParametersChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler UseFitEquationChanged;

        public bool UseFitEquation
        {
            get { return _useFitEquation; }
            set
            {
                if (_useFitEquation != value)
                {
                    _useFitEquation = value;
                    OnUseFitEquationChanged();
                }
            }
        }

        protected virtual void OnUseFitEquationChanged()
        {
            EventHandler handler = UseFitEquationChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public DelegateCommand ToggleUseFitEquationCommand { get; private set; }

        public event EventHandler FitEquationModelChanged;

        /// <summary>
        /// Only UpdateFitEquationModel assigns this, and it assigns a non-null model only while
        /// MergeSet is non-null; ConcentrationForUnitConversion depends on that.
        /// </summary>
        public FitEquationBaseModel FitEquationModel
        {
            get
            {
                return _fitEquationModel;
            }
            private set
            {
                if (_fitEquationModel != value)
                {
                    if (_fitEquationModel != null)
                    {
                        _fitEquationModel.ConfidenceIntervalChanged -= OnConfidenceIntervalChanged;
                    }

                    _fitEquationModel = value;

                    List<FitEquationParameterVM> newParameters = new List<FitEquationParameterVM>();
                    if (FitEquationModel != null)
                    {
                        // AddRange enumerates this lazy query immediately, so each parameter's
                        // concentration is taken from the current MergeSet at this point.
                        var fitParameterViewModels = FitEquationModel.CurveParameters.Select(
                                    parameterModel => new FitEquationParameterVM(_fitEquationModel, parameterModel,
                                        ConcentrationForUnitConversion(parameterModel.FitParameterType)));
                        newParameters.AddRange(fitParameterViewModels);

                        // Subscribed before the first UpdateConfidenceInterval, so later interval
                        // changes of this model keep the displayed value current.
                        FitEquationModel.ConfidenceIntervalChanged += OnConfidenceIntervalChanged;
                        UpdateConfidenceInterval();
                    }

                    // Parameters still holds the old list here, so the previous parameter view
                    // models are disposed before they are replaced.
                    Parameters.ForEach(paramVM => paramVM.Dispose());
                    Parameters = newParameters;

                    OnFitEquationModelChanged();
                }
            }
        }

        protected virtual void OnFitEquationModelChanged()
        {
            EventHandler handler = FitEquationModelChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region MergeSetRelatedStuff

        /// <summary>
        /// Takes the first model in the merge set whose type equals this view model's type, or null
        /// if there is none; for example, a merge set holding only a Kd model gives null for a Hill
        /// view model.
        /// </summary>
        private void UpdateFitEquationModel()
        {
            if (MergeSet == null)
            {
                FitEquationModel = null;
                return;
            }

            FitEquationModel =
                MergeSet.FitEquationModels.FirstOrDefault(fem => _fitEquationType.Equals(fem.FitEquationType));
        }

        /// <summary>
        /// Any add, remove or replace in the selected merge set's model collection re-selects the
        /// model.
        /// </summary>
        private void OnMergeSetFitEquationModelsCollectionChanged(object sender,
            NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            UpdateFitEquationModel();
        }

        #endregion

        #region BatchRelatedStuff

        public event EventHandler ShowParametersChanged;

        public bool ShowParameters
        {
            get { return _showParameters; }
            set
            {
                if (_showParameters != value)
                {
                    _showParameters = value;
                    OnShowParametersChanged();
                }
            }
        }

        protected virtual void OnShowParametersChanged()
        {
            EventHandler handler = ShowParametersChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler BatchModeChanged;

        /// <summary>
        /// True exactly when no merge set is selected; UpdateMergesetForFitEquation avoids this
        /// state for an analysis with a single merge set.
        /// </summary>
        public bool BatchMode
        {
            get
            {
                return MergeSet == null;
            }
        }

        protected virtual void OnBatchModeChanged()
        {
            EventHandler handler = BatchModeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler BatchParametersChanged;

        public List<BatchFitParameterViewModel> BatchParameters
        {
            get { return _BatchParameters; }
            private set
            {
                if (_BatchParameters != value)
                {
                    _BatchParameters = value;
                    OnBatchParametersChanged();
                }
            }
        }

        protected virtual void OnBatchParametersChanged()
        {
            EventHandler handler = BatchParametersChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler NumberOfFitsChanged;

        /// <summary>
        /// Counts registered raw fit nodes, so three merge sets each holding one model of this type
        /// give 3.
        /// </summary>
        public int NumberOfFits
        {
            get
            {
                return _computationNodesFitFailed.Count;
            }
        }

        /// <summary>
        /// FittingStatusString depends on this count, so its change is raised as well.
        /// </summary>
        protected virtual void OnNumberOfFitsChanged()
        {
            EventHandler handler = NumberOfFitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
            OnFittingStatusStringChanged();
        }

        public event EventHandler NumberOfFailedFitsChanged;

        public int NumberOfFailedFits
        {
            get { return _NumberOfFailedFits; }
            set
            {
                if (_NumberOfFailedFits != value)
                {
                    _NumberOfFailedFits = value;
                    OnNumberOfFailedFitsChanged();
                }
            }
        }

        protected virtual void OnNumberOfFailedFitsChanged()
        {
            EventHandler handler = NumberOfFailedFitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
            OnFittingStatusStringChanged();
        }

        public event EventHandler IsFittingChanged;

        public bool IsFitting
        {
            get { return _isFittingCounter.IsLoading; }
        }

        protected virtual void OnIsFittingChanged()
        {
            EventHandler handler = IsFittingChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler FittingStatusStringChanged;

        /// <summary>
        /// With no failed fits (this includes zero fits) the text is "All fits succeeded"; 2
        /// failures among 5 fits give "Number of failed fits: 2 of 5".
        /// </summary>
        public string FittingStatusString
        {
            get
            {
                if (NumberOfFailedFits == 0)
                    return "All fits succeeded";

                return string.Format("Number of failed fits: {0} of {1}", NumberOfFailedFits, NumberOfFits);
            }
        }

        protected virtual void OnFittingStatusStringChanged()
        {
            EventHandler handler = FittingStatusStringChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region ConfidenceInterval related stuff

        /// <summary>
        /// Because NaN != NaN is true, assigning NaN while the value is already NaN still raises
        /// ConfidenceIntervalChanged.
        /// </summary>
        public double ConfidenceInterval
        {
            get { return _confidenceInterval; }
            private set
            {
                if (_confidenceInterval != value)
                {
                    _confidenceInterval = value;
                    OnConfidenceIntervalChanged();
                }
            }
        }

        public event EventHandler ConfidenceIntervalChanged;

        protected virtual void OnConfidenceIntervalChanged()
        {
            EventHandler handler = ConfidenceIntervalChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public string ConfidenceIntervalLabel
        {
            get { return _confidenceIntervalLabel; }
            private set
            {
                if (_confidenceIntervalLabel != value)
                {
                    _confidenceIntervalLabel = value;
                    OnConfidenceIntervalLabelChanged();
                }
            }
        }

        public event EventHandler ConfidenceIntervalLabelChanged;

        protected virtual void OnConfidenceIntervalLabelChanged()
        {
            EventHandler handler = ConfidenceIntervalLabelChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shared handler for the model's ConfidenceIntervalChanged and the merge set's
        /// HighestLigandConcentrationChanged, because both affect the displayed value and unit.
        /// </summary>
        private void OnConfidenceIntervalChanged(object sender, EventArgs eventArgs)
        {
            UpdateConfidenceInterval();
        }

        /// <summary>
        /// The label names EC50 for Hill fits and Kd for every other type.
        /// </summary>
        private void UpdateConfidenceInterval()
        {
            string param = (FitEquationType.FitEquationTypes)_fitEquationType == FitEquationType.FitEquationTypes.hill
                ? "EC50"
                : "Kd";

            if (MergeSet == null || FitEquationModel == null)
            {
                ConfidenceInterval = double.NaN;
                ConfidenceIntervalLabel = string.Format("{0} Confidence: " + "±", param);
                return;
            }

            // The highest ligand concentration supplies the units: a dimensionless one leaves the
            // model's number as it is, otherwise the number is converted and its unit is shown in
            // brackets.
            var ligandFitRange = MergeSet.HighestLigandConcentration;
            if (ligandFitRange.IsDimensionless)
            {
                ConfidenceInterval = FitEquationModel.ConfidenceInterval;
                ConfidenceIntervalLabel = string.Format("{0} Confidence: " + "±", param);
            }
            else
            {
                // Wraps the model's interval with the ligand concentration's base and original
                // units and shows its OriginalValue, so the number is in the same unit the label
                // names.
                Concentration confInter = new Concentration(FitEquationModel.ConfidenceInterval,
                    ligandFitRange.BaseUnit, ligandFitRange.OriginalUnit);

                ConfidenceInterval = confInter.OriginalValue;
                ConfidenceIntervalLabel = string.Format("{0} Confidence [{1}]: " + "±", param,
                    MergeSet.HighestLigandConcentration.OriginalUnit);
            }
        }

        #endregion

        #region internal / private methods

        private void ContextOnCurrentMergeSetChanged(object sender, EventArgs eventArgs)
        {
            UpdateMergesetForFitEquation();
        }

        /// <summary>
        /// With no current merge set and exactly one merge set in the analysis, that one is used;
        /// with no current merge set and, say, three merge sets, MergeSet becomes null and batch
        /// mode starts.
        /// </summary>
        private void UpdateMergesetForFitEquation()
        {
            if (Context.CurrentMergeSet == null && Context.CurrentAnalysis != null && Context.CurrentAnalysis.MergeSets.Count == 1)
            {
                MergeSet = Context.CurrentAnalysis.MergeSets[0];
            }
            else
            {
                MergeSet = Context.CurrentMergeSet;
            }
        }

        /// <summary>
        /// Registering attaches to every merge set of the current analysis and builds batch data;
        /// unregistering detaches and empties it. Both end by recounting failures and re-selecting
        /// the merge set.
        /// </summary>
        private void RegisterAnalysis(bool register)
        {
            if (Context.CurrentAnalysis == null)
                return;

            if (register)
            {
                _mergeSetsHelper = NotifyCollectionChangedHelper<MergeSetModel>.Create(Context.CurrentAnalysis.MergeSets, OnNewMergeSet, OnRemovedMergeSet);
                // Each OnNewMergeSet call rebuilds the full batch data, so n merge sets mean n
                // rebuilds.
                Context.CurrentAnalysis.MergeSets.ForEach(OnNewMergeSet);
            }
            else
            {
                // Each OnRemovedMergeSet call rebuilds batch data from the analysis, which still
                // holds these merge sets, so the ClearBatchData below is what leaves no node
                // registered.
                Context.CurrentAnalysis.MergeSets.ForEach(OnRemovedMergeSet);
                _mergeSetsHelper.Dispose();
                ClearBatchData();
                BatchParameters = new List<BatchFitParameterViewModel>();
                // The fit count is now zero, so listeners and the status string are refreshed.
                OnNumberOfFitsChanged();
            }

            UpdateFitFailedCount();
            UpdateMergesetForFitEquation();
        }

        /// <summary>
        /// Watching the merge set's model collection makes adding or removing a model rebuild the
        /// batch data.
        /// </summary>
        private void OnNewMergeSet(MergeSetModel newMergeSet)
        {
            ((INotifyCollectionChanged)newMergeSet.FitEquationModels).CollectionChanged += OnMergeSetFitEquationsChanged;
            UpdateBatchData();
            UpdateMergesetForFitEquation();
        }

        private void OnRemovedMergeSet(MergeSetModel removedMergeSet)
        {
            ((INotifyCollectionChanged)removedMergeSet.FitEquationModels).CollectionChanged -= OnMergeSetFitEquationsChanged;
            UpdateBatchData();
            UpdateMergesetForFitEquation();
        }

        private void OnMergeSetFitEquationsChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            UpdateBatchData();
        }

        /// <summary>
        /// Keys are copied with ToList because unregistering removes entries, and changing a
        /// Dictionary while enumerating it throws InvalidOperationException. BatchParameters keeps
        /// its disposed items until the caller replaces the list.
        /// </summary>
        private void ClearBatchData()
        {
            BatchParameters.ForEach(param => param.Dispose());
            _computationNodesFitFailed.Keys.ToList().ForEach(computationNode => RegisterFitEquationModel(computationNode, false));
            _computationNodesFitFailed.Clear();
        }

        /// <summary>
        /// Rebuilds batch data from scratch and relies on Context.CurrentAnalysis being non-null.
        /// </summary>
        private void UpdateBatchData()
        {
            ClearBatchData();

            var fitEquationModels = Context.CurrentAnalysis.MergeSets.SelectMany(mergeSet => mergeSet.FitEquationModels)
                .Where(fitEquationModel => fitEquationModel.FitEquationType == FitEquationType).ToList();

            // Item2 of each pair is a curve parameter; two Kd models that each have kd_kd and
            // kd_ct parameters give two groups of two parameters.
            var groupedByParameterType = fitEquationModels
                .SelectManyWithSource(fitEquationModel => fitEquationModel.CurveParameters)
                .GroupBy(fitParameterInfo => fitParameterInfo.Item2.FitParameterType);

            var fitParameterViewModels = new List<BatchFitParameterViewModel>();
            foreach (var parametersForType in groupedByParameterType)
            {
                var parameterType = parametersForType.Key;
                fitParameterViewModels.Add(new BatchFitParameterViewModel(parameterType, parametersForType));
            }
            BatchParameters = fitParameterViewModels;

            // Registering a node starts its evaluation immediately, so failure counts fill in as
            // results arrive.
            fitEquationModels.Select(fitEquationModel => fitEquationModel.RawFitComputationNode).ToList()
                .ForEach(computationNode => RegisterFitEquationModel(computationNode, true));

            OnNumberOfFitsChanged();
        }

        /// <summary>
        /// Goes through the undo manager, so the toggle can be undone and redone under the given
        /// description.
        /// </summary>
        private void ToggleUseFitEquationWithCommand()
        {
            BrinoZo.UndoRedo.UndoManager.SetProperty(this, () => UseFitEquation, !UseFitEquation, "Toggle Fit Model Usage", true);
        }

        /// <summary>
        /// Registering marks the node as not failed, subscribes to its changes and starts
        /// evaluation. Unregistering unsubscribes and removes the entry, which makes a pending
        /// result for that node be ignored.
        /// </summary>
        private void RegisterFitEquationModel(ComputationNode<FitEquationBaseModel.RawFitResultValue> computationNode, bool register)
        {
            if (register)
            {
                _computationNodesFitFailed[computationNode] = false;
                computationNode.ValueChanged += RawFitComputationNodeOnValueChanged;
                UpdateFitFailedFlag(computationNode);
            }
            else
            {
                computationNode.ValueChanged -= RawFitComputationNodeOnValueChanged;
                _computationNodesFitFailed.Remove(computationNode);
            }
        }

        /// <summary>
        /// Only raw fit computation nodes are subscribed to this handler, so the cast matches the
        /// sender.
        /// </summary>
        private void RawFitComputationNodeOnValueChanged(object sender, EventArgs eventArgs)
        {
            ComputationNode<FitEquationBaseModel.RawFitResultValue> computationNode = (ComputationNode<FitEquationBaseModel.RawFitResultValue>)sender;
            UpdateFitFailedFlag(computationNode);
        }

        /// <summary>
        /// The loading scope stays open across the await, keeping IsFitting true until this
        /// evaluation returns. The node may be unregistered while the await is pending, so its
        /// result is stored only if the entry still exists.
        /// </summary>
        private async void UpdateFitFailedFlag(ComputationNode<FitEquationBaseModel.RawFitResultValue> computationNode)
        {
            using (_isFittingCounter.StartLoading())
            {
                FitEquationBaseModel.RawFitResultValue result = await computationNode.GetOrComputeValueAsync();
                if (_computationNodesFitFailed.ContainsKey(computationNode))
                {
                    _computationNodesFitFailed[computationNode] = result.FitFailed;
                    UpdateFitFailedCount();
                }
            }
        }

        /// <summary>
        /// Values false, true and true give 2.
        /// </summary>
        private void UpdateFitFailedCount()
        {
            NumberOfFailedFits = _computationNodesFitFailed.Values.Count(fitFailed => fitFailed);
        }

        /// <summary>
        /// kd_kd and hill_e parameters convert against the highest ligand concentration, kd_ct
        /// against the target concentration, and every other type gets null. MergeSet must be
        /// non-null here.
        /// </summary>
        private IReadOnlyPropertyWrapper<Concentration> ConcentrationForUnitConversion(
            FitParameterType fitParameterType)
        {
            if ((FitParameterType.FitParameterTypes)fitParameterType == FitParameterType.FitParameterTypes.kd_kd ||
                (FitParameterType.FitParameterTypes)fitParameterType == FitParameterType.FitParameterTypes.hill_e)
            {
                return ConstReadOnlyProperty.Create(MergeSet.HighestLigandConcentration);
            }
            if ((FitParameterType.FitParameterTypes)fitParameterType == FitParameterType.FitParameterTypes.kd_ct)
            {
                return ConstReadOnlyProperty.Create(MergeSet.TargetConcentration);
            }
            return null;
        }


        #endregion
    }
}
