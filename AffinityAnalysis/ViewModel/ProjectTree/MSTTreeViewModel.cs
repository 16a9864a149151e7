/*
 * Tree node for one MST item that shows and edits whether the item takes part in the analysis. The
 * model stores a single three-way state (Included, Outlier, InvisibleOutlier). The view model
 * exposes that state both as a nullable bool and as two flags, visible and included, for the UI to
 * bind to. Commands write through UndoManager.SetProperty, flag setters push the combined state
 * back to the model through UpdateIncludanceFromFlags, and the model's change event drives the
 * flags the other way. The constructor subscribes to the model before it seeds the flags from the
 * current state.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.UndoRedo;
using PririVik.Renletia.DataModel;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public class MSTTreeViewModel : ObservableObject, IMSTTreeViewModel
    {
        public MSTTreeViewModel(MSTModel model)
        {
            Model = model;

            // Each command passes its argument to a method that uses UndoManager.SetProperty, so
            // changes from the toggle button or the two radio buttons go through the undo system
            // and do not set the model directly.
            SetNewIncludanceCommand = new DelegateCommand<bool?>((newIncludance) => SetIncludanceWithCommand(newIncludance));
            SetNewIncludedCommand = new DelegateCommand<bool>((newIncludedState) => SetIncludedInAnalysisWithCommand(newIncludedState));
            SetNewVisibilityCommand = new DelegateCommand<bool>((newVisbleState) => SetVisibleInAnalysisWithCommand(newVisbleState));

            Model.ItemIncludanceInAnalysisStateChanged += ModelOnItemIncludanceInAnalysisStateChanged;
            InitializeFlagsWithModelIncludance();
        }
        public MSTModel Model { get; private set; }

        public string Name
        {
            get { return Model.Caption; }
        }

        public double TemperatureMeasured
        {
            get { return Model.TemperatureMeasured; }
        }

        public double TemperatureSetpoint
        {
            get { return Model.TemperatureSetpoint; }
        }

        public DelegateCommand<bool?> SetNewIncludanceCommand { get; private set; }
        public DelegateCommand<bool> SetNewIncludedCommand { get; private set; }
        public DelegateCommand<bool> SetNewVisibilityCommand { get; private set; }



        /// <summary>
        /// Set the include flag from the toggle button
        /// </summary>
        /// <param name="newIncludance"></param>
        public void SetIncludanceWithCommand(bool? newIncludance)
        {
            // Goes through IncludedInAnalysisBoolean, so true becomes Included, false becomes
            // Outlier and null becomes InvisibleOutlier on the model.
            UndoManager.SetProperty(this, () => IncludedInAnalysisBoolean,
                newIncludance, "Change outlier/visibility mode");
        }

        /// <summary>
        /// Set the include property from the radio button
        /// </summary>
        /// <param name="newIncludedState"></param>
        private void SetIncludedInAnalysisWithCommand(bool newIncludedState)
        {
            UndoManager.SetProperty(this, () => IsIncludedInAnalysis,
                 newIncludedState, "Change Included state in the Analysis");
        }

        /// <summary>
        /// Set the visible property from the radio button
        /// </summary>
        /// <param name="newVisibleState"></param>
        private void SetVisibleInAnalysisWithCommand(bool newVisibleState)
        {
            UndoManager.SetProperty(this, () => IsVisibleInAnalysis,
                newVisibleState, "Change Visible state in the Analysis");
        }

        /// <summary>
        /// Duplication of the Include and Visible state from the toggle button Or 2 Radio button
        /// </summary>
        private bool _IsVisibleInAnalysis;
        private bool _IsIncludedInAnalysis;

        public bool? IncludedInAnalysisBoolean
        {
            // Reads and writes the model directly with no local copy. The view learns of the
            // change when the model raises its event, which
            // ModelOnItemIncludanceInAnalysisStateChanged re-raises.
            get { return IncludanceInAnalysisConverter(Model.ItemIncludanceInAnalysisState); }
            set { Model.ItemIncludanceInAnalysisState = IncludanceInAnalysisConverter(value); }
        }

        public bool IsVisibleInAnalysis
        {
            get
            {                
                return _IsVisibleInAnalysis;
            }
            set
            {
                // Hiding the item makes IsIncludedInAnalysis read false but keeps the stored
                // included flag, so showing it again restores the earlier choice. Both properties
                // are announced because the included getter depends on this one.
                if (_IsVisibleInAnalysis != value)
                {
                    _IsVisibleInAnalysis = value;
                    UpdateIncludanceFromFlags();
                    RaisePropertyChanged(() => IsVisibleInAnalysis);
                    RaisePropertyChanged(() => IsIncludedInAnalysis);
                }
            }
        }

        public bool IsIncludedInAnalysis
        {
            get
            {
                if (!IsVisibleInAnalysis)
                    return false;
                return _IsIncludedInAnalysis;
            }
            set
            {
                // Compares against the masked getter. Setting false on a hidden item changes
                // nothing, while setting true on a hidden item also makes it visible, taking it
                // from InvisibleOutlier to Included in one step.
                if (IsIncludedInAnalysis != value)
                {
                    if (!_IsVisibleInAnalysis & value) _IsVisibleInAnalysis = true;
                    _IsIncludedInAnalysis = value;
                    UpdateIncludanceFromFlags();
                    RaisePropertyChanged(() => IsVisibleInAnalysis);
                    RaisePropertyChanged(() => IsIncludedInAnalysis);
                }
            }
        }

        // Quick methods to convert enum to boolean states and reciprocally !
        public static bool? IncludanceInAnalysisConverter(ItemIncludanceInAnalysisState enumState)
        {
            // Unknown enum values trip Trace.Assert and then fall back to false, the Outlier
            // value.
            switch (enumState)
            {
                case ItemIncludanceInAnalysisState.Included:
                    return true;
                case ItemIncludanceInAnalysisState.Outlier:
                    return false;
                case ItemIncludanceInAnalysisState.InvisibleOutlier:
                    return null;
                default:
                    Trace.Assert(false);
                    return false;
            }
        }
        public static ItemIncludanceInAnalysisState IncludanceInAnalysisConverter(bool? boolState)
        {
            // Inverse of the mapping above. Null is tested first because casting a null bool? to
            // bool would throw.
            if (boolState == null)
                return ItemIncludanceInAnalysisState.InvisibleOutlier;

            if ((bool)boolState == true)
                return ItemIncludanceInAnalysisState.Included;

            if ((bool)boolState == false)
                return ItemIncludanceInAnalysisState.Outlier;

            Trace.Assert(false);
            return ItemIncludanceInAnalysisState.Outlier;
        }


        private void UpdateIncludanceFromFlags()
        {
            // Visibility wins: a hidden item becomes InvisibleOutlier whatever its included flag
            // holds. Otherwise the included flag chooses between Included and Outlier.
            if (IsVisibleInAnalysis == false)
            {
                Model.ItemIncludanceInAnalysisState = ItemIncludanceInAnalysisState.InvisibleOutlier;
                return;
            }

            if (IsIncludedInAnalysis == true)
            {
                Model.ItemIncludanceInAnalysisState = ItemIncludanceInAnalysisState.Included;
                return;
            }

            Model.ItemIncludanceInAnalysisState = ItemIncludanceInAnalysisState.Outlier;
        }

        /// <summary>
        /// Reciprocal !
        /// </summary>
        private void InitializeFlagsWithModelIncludance()
        {
            // Sets the backing fields directly, so construction raises no PropertyChanged and
            // writes nothing back to the model. An unknown state throws.
            switch (Model.ItemIncludanceInAnalysisState)
            {
                case ItemIncludanceInAnalysisState.Included:                   
                    _IsVisibleInAnalysis = true;
                    _IsIncludedInAnalysis = true;
                    return;

                case ItemIncludanceInAnalysisState.Outlier:
                    _IsVisibleInAnalysis = true;
                    _IsIncludedInAnalysis = false;
                    return;

                case ItemIncludanceInAnalysisState.InvisibleOutlier:
                    _IsVisibleInAnalysis = false;
                    _IsIncludedInAnalysis = false;
                    return;               

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ModelOnItemIncludanceInAnalysisStateChanged(object sender, EventArgs eventArgs)
        {
            // Announces the nullable bool, then drives both flags through their setters. A setter
            // that sees a different value raises PropertyChanged and writes the combined state
            // back to the model.
            RaisePropertyChanged(() => IncludedInAnalysisBoolean);
            switch (Model.ItemIncludanceInAnalysisState)
            {
                case ItemIncludanceInAnalysisState.Included:
                    IsVisibleInAnalysis = true;
                    IsIncludedInAnalysis = true;
                    return;

                case ItemIncludanceInAnalysisState.Outlier:
                    IsVisibleInAnalysis = true;
                    IsIncludedInAnalysis = false;
                    return;

                case ItemIncludanceInAnalysisState.InvisibleOutlier:
                    IsVisibleInAnalysis = false;
                    IsIncludedInAnalysis = false;
                    return;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
