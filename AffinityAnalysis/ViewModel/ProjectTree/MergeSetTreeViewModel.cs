/*
 * Tree node for a merge set. It keeps a read-only list of run nodes built from the model's runs,
 * re-raises the model's caption and color changes as its own events, and recolors its runs to
 * match. While the shared dragging context reports a drag, it decides whether the dragged run
 * could be dropped here and builds a multi-line reason when it could not. Name and Color edits go
 * through the undo manager. SetAsNonBinderCommand adds InitializeAsNonBinders to the undo manager
 * and runs it, enabled only while both the merge set and the analysis have fit equations. Dispose
 * removes every event subscription made in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.DoseResponseFit;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.UndoRedo;
using LanbeLix;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class MergeSetTreeViewModel : IMergeSetTreeViewModel, IDisposable
    {
        public MergeSetTreeViewModel(MergeSetModel model, AnalysisModel analysisModel, IDraggingContext draggingContext)
        {
            _analysisModel = analysisModel;
            _draggingContext = draggingContext;
            // CreateNewRunViewModel reads Color from Model, so Model is assigned before the
            // synchronizer that creates run nodes is built.
            Model = model;

            //insert ReadOnly wrapper
            _runsReadOnly = new ReadOnlyObservableCollection<IRunTreeViewModel>(_runs);

            //auto-update TreeView entries from Model
            _runsSynchronizer = new CollectionSynchronizer<RunModel, IRunTreeViewModel>(model.Runs,
                _runs, CreateNewRunViewModel);

            //subheader only
            _runs.CollectionChanged += RunsOnCollectionChanged;

            //Event handling Model Changes
            Model.CaptionChanged += OnNameChanged;
            // The model's caption and color events become NameChanged and ColorChanged on this
            // node; the color handler also recolors every run node.
            Model.ColorChanged += ModelOnColorChanged;

            //event handler to rise corresponding ViewModel changed.
            _draggingContext.DraggingChanged += DraggingContextOnDraggingChanged;

            //Module related
            IsExpanded = false;

            //renaming initialization
            IsEditingNameInView = EditingNameWorkflowStep.NotEditing;
            // The view drives the rename workflow by passing the next step. Passing the current
            // step again raises no event.
            NameEditingRequestCommand = new DelegateCommand<EditingNameWorkflowStep>(editingContext =>
            {
                IsEditingNameInView = editingContext;
            });

            //set as non binders
            SetAsNonBinderCommand = new DelegateCommand(() => {
                // Wrapping the work in a command object added to the undo manager makes it
                // undoable. The second DelegateCommand argument enables it only when
                // CanInitializeActiveFitsAsNonBinder returns true.
                BrinoZo.UndoRedo.UndoManager.Instance.AddCommandAndExecute(new InitializeAsNonBinders(analysisModel, Model));
            }, CanInitializeActiveFitsAsNonBinder);
            ((INotifyCollectionChanged)_analysisModel.EnabledFitEquationTypes).CollectionChanged += FitEquationsOnCollectionChanged;
            ((INotifyCollectionChanged)Model.FitEquationModels).CollectionChanged += FitEquationsOnCollectionChanged;
        }

        private IRunTreeViewModel CreateNewRunViewModel(RunModel runModel)
        {
            // A new run node takes the merge set's current color; later color changes reach it
            // through ModelOnColorChanged.
            return new RunTreeViewModel(runModel) { Color = Color };
        }

        #region View-Model related property
        public event EventHandler NameChanged;

        public string Name
        {
            get { return Model.Caption; }
            set
            {
                // not required to introduce another local variable, as we  got the name in the value variable.
                UndoManager.SetProperty(Model, () => Model.Caption, value, "Change MergeSet Name");
            }
        }

        protected void OnNameChanged(object sender, EventArgs eventArgs)
        {
            var handler = NameChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler SubHeaderTextChanged;

        public String SubHeaderText
        {
            get
            {
                // Excitation power 39.6 and setpoint 25.0 give "MST: <power>  Exc: 40%" followed
                // by " T=25°C", since F0 rounds. A NaN setpoint leaves the temperature out.
                // InvariantCulture makes the number format independent of the user's locale.
                string subHeader = String.Format(CultureInfo.InvariantCulture, "MST: {0}  Exc: {1:F0}%",
                        MSTPowerConverter.FormattedMSTPower(Model.MstPower, "F0"), Model.ExcitationPower);
                if (!double.IsNaN(Model.TemperatureSetpoint)) {
                    subHeader += string.Format(CultureInfo.InvariantCulture, " T={0:F0}°C", Model.TemperatureSetpoint);
                }
                return subHeader;
            }
        }

        /// <summary>
        /// Raises the SubHeaderTextChanged event.
        /// </summary>
        protected virtual void OnSubHeaderTextChanged()
        {
            var handler = SubHeaderTextChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler ColorChanged;

        public Color Color
        {
            get
            {
                return Model.Color;
            }
            set
            {
                // Equal colors are skipped, so a no-op records no undo entry. ColorChanged comes
                // from the model's event, not from this setter.
                if (Model.Color != value)
                {
                    UndoManager.SetProperty(Model, () => Model.Color, value, "Change Merge-Set color");
                }
            }
        }

        /// <summary>
        /// Raises the ColorChanged event.
        /// </summary>
        protected virtual void OnColorChanged()
        {
            var handler = ColorChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsDraggingCompatibleRunChanged;

        public bool IsDraggingCompatibleRun
        {
            get
            {
                return _IsDraggingCompatibleRun;
            }
            set
            {
                // Notifies only on an actual change, so the drag handler can set both flags on
                // every drag change without raising redundant events.
                if (_IsDraggingCompatibleRun != value)
                {
                    _IsDraggingCompatibleRun = value;
                    OnIsDraggingCompatibleRunChanged();
                }
            }
        }

        /// <summary>
        /// Raises the IsDraggingCompatibleRunChanged event.
        /// </summary>
        protected virtual void OnIsDraggingCompatibleRunChanged()
        {
            var handler = IsDraggingCompatibleRunChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler IsDraggingIncompatibleRunChanged;

        public bool IsDraggingIncompatibleRun
        {
            get
            {
                return _IsDraggingIncompatibleRun;
            }
            set
            {
                if (_IsDraggingIncompatibleRun != value)
                {
                    _IsDraggingIncompatibleRun = value;
                    OnIsDraggingIncompatibleRunChanged();
                }
            }
        }

        /// <summary>
        /// Raises the IsDraggingIncompatibleRunChanged event.
        /// </summary>
        protected virtual void OnIsDraggingIncompatibleRunChanged()
        {
            var handler = IsDraggingIncompatibleRunChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler RunDraggingIncompatibilityReasonChanged;

        public string RunDraggingIncompatibilityReason
        {
            get
            {
                return _RunDraggingIncompatibilityReason;
            }
            set
            {
                if (_RunDraggingIncompatibilityReason != value)
                {
                    _RunDraggingIncompatibilityReason = value;
                    OnRunDraggingIncompatibilityReasonChanged();
                }
            }
        }

        protected virtual void OnRunDraggingIncompatibilityReasonChanged()
        {
            var handler = RunDraggingIncompatibilityReasonChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public string AdditionalHeader { get; private set; }

        #endregion
        #region Model-view related property

        public MergeSetModel Model { get; private set; }

        public ReadOnlyObservableCollection<IRunTreeViewModel> Runs
        {
            get { return _runsReadOnly; }
        }

        public event EventHandler IsExpandedChanged;
        /// <summary>
        /// Gets or sets the user defined expansion state of this view model.
        /// 
        /// </summary>
        /// <value>
        /// <c>true</c> if the node is expanded; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                if (_IsExpanded != value)
                {
                    _IsExpanded = value;
                    OnIsExpandedChanged();
                }
            }
        }

        /// <summary>
        /// Raises the IsExpandedChanged event.
        /// </summary>
        protected virtual void OnIsExpandedChanged()
        {
            var handler = IsExpandedChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public DelegateCommand<EditingNameWorkflowStep> NameEditingRequestCommand { get; private set; }

        public event EventHandler IsEditingNameInViewChanged;

        public EditingNameWorkflowStep IsEditingNameInView
        {
            get
            {
                return _IsEditingNameInView;
            }
            set
            {
                if (_IsEditingNameInView != value)
                {
                    _IsEditingNameInView = value;
                    OnIsEditingNameInViewChanged();
                }
            }
        }

        /// <summary>
        /// Raises the IsEditingNameChanged event.
        /// </summary>
        protected virtual void OnIsEditingNameInViewChanged()
        {
            var handler = IsEditingNameInViewChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        public DelegateCommand SetAsNonBinderCommand { get; private set; }
        #endregion

        /// <summary>
        /// The color changed in the model !
        /// </summary>
        /// <param name="sender">The sender of the event (usualy the designated model)</param>
        /// <param name="eventArgs"></param>
        private void ModelOnColorChanged(object sender, EventArgs eventArgs)
        {
            // Raises ColorChanged first, then gives every run node the merge set's color so the
            // whole set shows one color.
            OnColorChanged();
            _runs.ForEach(run => run.Color = Color);
        }

        private void DraggingContextOnDraggingChanged(object sender, EventArgs eventArgs)
        {
            // When the drag ends, both highlight flags are cleared; the last reason text is left
            // unchanged.
            if (!_draggingContext.IsDragging)
            {
                IsDraggingCompatibleRun = false;
                IsDraggingIncompatibleRun = false;
                return;
            }

            // Only runs are judged. Any other dragged item, or none, clears both flags in the else
            // branch below.
            var runModel = _draggingContext.DraggedProjectItemModel as RunModel;
            if (runModel != null)
            {
                // During a run drag exactly one of the two flags is true. The reason text is
                // rebuilt only for an incompatible run.
                var isCompatible = Model.CanAppendRun(runModel);
                IsDraggingCompatibleRun = isCompatible;
                IsDraggingIncompatibleRun = !isCompatible;
                if (!isCompatible)
                {
                    // Each known flag that is present adds one line and is removed from this local
                    // copy. AlreadyContainedInMergeSet together with MismatchingMstPower yields
                    // those two lines in that order.
                    var incompatibilityFlags = Model.CheckRunCompatibility(runModel);

                    // The reason is built up through the property, so
                    // RunDraggingIncompatibilityReasonChanged fires after each appended part that
                    // changes the text, not only once at the end.
                    RunDraggingIncompatibilityReason = string.Empty;

                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.AlreadyContainedInMergeSet))
                        RunDraggingIncompatibilityReason += "Item already exists in this merge-set" + Environment.NewLine;

                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingAcquisitionMode))
                        RunDraggingIncompatibilityReason += String.Format(CultureInfo.InvariantCulture, "This merge-set only accepts items with '{0}' as acquisition mode. (Your item: '{1}'){2}",
                            Model.AcquisitionMode.FullDescription, runModel.AcquisitionMode.FullDescription, Environment.NewLine);

                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingExcitationPower))
                        RunDraggingIncompatibilityReason += String.Format(CultureInfo.InvariantCulture, "This merge-set only accepts items with {0:F1}% excitation-power. (Your item: {1:F1}%){2}",
                            Model.ExcitationPower, runModel.ExcitationPower, Environment.NewLine);

                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingMstPower))
                        RunDraggingIncompatibilityReason += String.Format(CultureInfo.InvariantCulture, "This merge-set only accepts items with {0} MST-power. (Your item: {1}){2}",
                            MSTPowerConverter.FormattedMSTPower(Model.MstPower, "F1"), MSTPowerConverter.FormattedMSTPower(runModel.MstPower, "F1"), Environment.NewLine);

                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingTemperatureSetpoint))
                        RunDraggingIncompatibilityReason += String.Format(CultureInfo.InvariantCulture, "This merge-set only accepts items measured at {0:F2}°C. (Your item: {1:F1}°C){2}",
                            Model.TemperatureSetpoint, runModel.TemperatureSetpoint, Environment.NewLine);
                    
                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingOpticsModule))
                        RunDraggingIncompatibilityReason += "Item has been measured with a different optics-module than the items in this merge-set" + Environment.NewLine;


                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingCapillaryType))
                        RunDraggingIncompatibilityReason += "Item has been measured with a different capillary type than the items in this merge-set" + Environment.NewLine;

                    if (CheckAndClearCompatibilityFlag(ref incompatibilityFlags, RunCompatibility.MismatchingLigandConcentrationUnit))
                        RunDraggingIncompatibilityReason += String.Format(CultureInfo.InvariantCulture, "This merge-set only accepts items with ligand concentrations given in units of '{0}'. (Your item: '{1}'){2}",
                            Model.LigandConcentrationBaseUnit, runModel.LigandConcentrationBaseUnit, Environment.NewLine);

                    // Catches any incompatibility kind left over that has no message of its own
                    // above.
                    if (incompatibilityFlags != RunCompatibility.Compatible)
                        RunDraggingIncompatibilityReason += "Incompatible with this merge-set!";

                    // Removes the newline left after the last line.
                    RunDraggingIncompatibilityReason = RunDraggingIncompatibilityReason.TrimEnd();
                }
            }
            else
            {
                IsDraggingCompatibleRun = false;
                IsDraggingIncompatibleRun = false;
            }
        }

        /// <summary>
        /// Change the Subheader test at each change in the collection
        /// </summary>
        private void RunsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            OnSubHeaderTextChanged();
        }

        private static bool CheckAndClearCompatibilityFlag(
           ref RunCompatibility compatibilityFlags, RunCompatibility flagToTestAndClear)
        {
            // True only when every bit of flagToTestAndClear is set. Those bits are then cleared
            // in the caller's variable. A partly set multi-bit flag is left alone and yields
            // false.
            if ((compatibilityFlags & flagToTestAndClear) != flagToTestAndClear)
                return false;
            compatibilityFlags &= ~flagToTestAndClear;
            return true;
        }

        /// <summary>
        /// Writable list behind _runsReadOnly; outside code sees only the wrapper.
        /// </summary>
        private readonly ObservableCollection<IRunTreeViewModel> _runs = new ObservableCollection<IRunTreeViewModel>();
        private readonly AnalysisModel _analysisModel;
        private readonly IDraggingContext _draggingContext;
        private readonly ReadOnlyObservableCollection<IRunTreeViewModel> _runsReadOnly;
        /// <summary>
        /// Kept so Dispose can release the link between model.Runs and _runs.
        /// </summary>
        private readonly CollectionSynchronizer<RunModel, IRunTreeViewModel> _runsSynchronizer;

        private bool _IsDraggingCompatibleRun;
        private bool _IsDraggingIncompatibleRun;
        private string _RunDraggingIncompatibilityReason;
        private bool _IsExpanded;
        private EditingNameWorkflowStep _IsEditingNameInView;

        private bool CanInitializeActiveFitsAsNonBinder()
        {
            // Both collections must be non-empty. FitEquationsOnCollectionChanged asks the command
            // to re-check whenever either one changes.
            return Model.FitEquationModels.Any() && _analysisModel.EnabledFitEquationTypes.Any();
        }

        private void FitEquationsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            SetAsNonBinderCommand.RaiseCanExecuteChanged();
        }

        #region IDisposable Members

        public void Dispose()
        {
            // The synchronizer is released first, then the model, dragging-context and
            // fit-equation handlers are removed. After that each run node is disposed and the
            // run-list handler removed; _runs keeps its entries.
            _runsSynchronizer.Dispose();
            Model.CaptionChanged -= OnNameChanged;
            Model.ColorChanged -= ModelOnColorChanged;
            _draggingContext.DraggingChanged -= DraggingContextOnDraggingChanged;
            ((INotifyCollectionChanged)_analysisModel.EnabledFitEquationTypes).CollectionChanged -= FitEquationsOnCollectionChanged;
            ((INotifyCollectionChanged)Model.FitEquationModels).CollectionChanged -= FitEquationsOnCollectionChanged;
            // This node creates its run nodes, so it disposes them with itself.
            _runs.ForEach(run => run.Dispose());
            _runs.CollectionChanged -= RunsOnCollectionChanged;
        }

        #endregion
    }
}
