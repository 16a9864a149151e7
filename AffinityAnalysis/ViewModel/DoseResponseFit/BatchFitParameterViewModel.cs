/*
 * Aggregates one fit parameter type across several fit equations so that a single editor can show
 * and change it for all of them. The constructor subscribes to the override, input value and fixed
 * events of every parameter. Each handler recomputes one summary: whether any input is overridden,
 * whether all, none or a mix of the parameters are fixed, and the shared input value if there is
 * one. Setting CommonValue or running either command pushes changes back as undoable commands
 * grouped into one undo step, and Dispose removes the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class BatchFitParameterViewModel : IDisposable
    {
        private readonly FitParameterType _parameterType;

        /// <summary>
        /// Pairs each parameter with the equation that owns it, because every undoable command
        /// needs the equation as well as the parameter.
        /// </summary>
        private readonly List<Tuple<FitEquationBaseModel, IFitParameterModel>>
            _parameters;

        /// <summary>
        /// Set while WriteBatchInputValue issues commands, so the InputValueChanged notifications
        /// those commands raise do not recompute CommonValue mid-batch and a nested write is
        /// ignored.
        /// </summary>
        private bool _updatingInputValueByBatch;

        #region Commands

        public DelegateCommand ResetAllOverridenParameterCommand { get; private set; }
        public DelegateCommand<bool?> BatchChangeIsFixedCommand { get; private set; }

        #endregion

        #region CTors

        public BatchFitParameterViewModel(FitParameterType parameterType, IEnumerable<Tuple<FitEquationBaseModel, IFitParameterModel>> parameters)
        {
            _parameterType = parameterType;
            _parameters = parameters.ToList();

            ResetAllOverridenParameterCommand = new DelegateCommand(ResetAllOverridenParameter);
            BatchChangeIsFixedCommand = new DelegateCommand<bool?>(BatchChangeIsFixed);

            //Register all the parameters to get notifications when they get changed
            _parameters.ForEach(parameterPair => RegisterParameter(parameterPair.Item2, register: true));

            // Runs after subscribing, so the initial summaries reflect the current state of all
            // parameters.
            UpdateOverridenState();
            UpdateIsFixedState();
            // If all inputs share one value, this sets CommonValue, whose setter calls
            // WriteBatchInputValue; since every parameter already holds that value, no change
            // command is added.
            UpdateCommonValue();
        }

        #endregion

        #region Properties


        public string Name
        {
            get { return _parameterType.Caption; }
        }

        #region HasOverridenValue

        private bool _HasOverridenValue;

        public event EventHandler HasOverridenValueChanged;

        /// <summary>
        /// True when at least one parameter has an overridden input; see UpdateOverridenState.
        /// </summary>
        public bool HasOverridenValue
        {
            get { return _HasOverridenValue; }
            set
            {
                if (_HasOverridenValue != value)
                {
                    _HasOverridenValue = value;
                    OnHasOverridenValueChanged();
                }
            }
        }

        protected virtual void OnHasOverridenValueChanged()
        {
            var eh = HasOverridenValueChanged;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }

        #endregion

        #region HasFixedValue

        private bool? _HasFixedValue;

        public event EventHandler HasFixedValueChanged;

        /// <summary>
        /// True if all parameters are fixed, false if none are (or the list is empty), and null for
        /// a mix.
        /// </summary>
        public bool? HasFixedValue
        {
            get { return _HasFixedValue; }
            private set
            {
                if (_HasFixedValue != value)
                {
                    _HasFixedValue = value;
                    OnHasFixedValueChanged();
                }
            }
        }

        protected virtual void OnHasFixedValueChanged()
        {
            var eh = HasFixedValueChanged;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }

            //Update OnDifferentFixedValues as it depends on this one
            OnHasDifferentFixedValuesChanged();
        }

        #endregion

        #region HasDifferentFixedValues

        public event EventHandler HasDifferentFixedValuesChanged;

        /// <summary>
        /// Derived from HasFixedValue, so its change event is raised from OnHasFixedValueChanged
        /// rather than from a setter.
        /// </summary>
        public bool HasDifferentFixedValues
        {
            get { return !HasFixedValue.HasValue; }
        }

        protected virtual void OnHasDifferentFixedValuesChanged()
        {
            var eh = HasDifferentFixedValuesChanged;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }
        #endregion

        #region CommonValue

        private double? _CommonValue;

        public event EventHandler CommonValueChanged;

        public double? CommonValue
        {
            get { return _CommonValue; }
            // Assigning a non-null value that differs from the current one applies it to every
            // parameter; assigning null only clears the shown value and changes no parameter.
            set
            {
                if (!_CommonValue.Equals(value))
                {
                    _CommonValue = value;
                    OnCommonValueChanged();

                    //Apply this common value to all the parameters 
                    if (CommonValue != null)
                    {
                        WriteBatchInputValue(CommonValue.Value);
                    }

                }
            }
        }

        protected virtual void OnCommonValueChanged()
        {
            var eh = CommonValueChanged;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }
        #endregion

        #endregion

        private void RegisterParameter(IFitParameterModel parameterModel, bool register)
        {
            if (register)
            {
                parameterModel.IsInputOverridenChanged += ParameterModelOnIsInputOverridenChanged;
                parameterModel.InputValueChanged += ParameterModelOnInputValueChanged;
                parameterModel.IsFixedChanged += ParameterModelOnIsFixedChanged;
            }
            else
            {
                // Must remove the same three handlers that were added, because Dispose relies on
                // this to detach from every parameter.
                parameterModel.IsInputOverridenChanged -= ParameterModelOnIsInputOverridenChanged;
                parameterModel.InputValueChanged -= ParameterModelOnInputValueChanged;
                parameterModel.IsFixedChanged -= ParameterModelOnIsFixedChanged;

            }
        }

        /// <summary>
        /// Any single overridden parameter is enough to make this true; an empty list gives false.
        /// </summary>
        private void UpdateOverridenState()
        {
            //This particular fit parameter, is overriden if his parameter of the same type are
            this.HasOverridenValue = _parameters.Any(parameter => parameter.Item2.IsInputOverriden);
        }

        /// <summary>
        /// Example: fixed flags true, false stop the loop at the second parameter with null; true,
        /// true gives true; an empty list gives false.
        /// </summary>
        private void UpdateIsFixedState()
        {
            //Do we have values fixed and values not fixed
            bool someFixedValue = false;
            bool someNotFixed = false;

            foreach (var parameter in _parameters)
            {
                someFixedValue |= parameter.Item2.IsFixed;
                someNotFixed |= !parameter.Item2.IsFixed;

                //Speed up the loop. Do not continue
                if (someFixedValue && someNotFixed)
                {
                    HasFixedValue = null;
                    return;
                }
            }
            HasFixedValue = someFixedValue;
        }

        /// <summary>
        /// Take(2) is enough to tell one shared value from several. Example: inputs 1.0, 1.0, 2.0
        /// yield the distinct values 1.0 and 2.0, so CommonValue becomes null, while inputs 3.0,
        /// 3.0 yield only 3.0.
        /// </summary>
        private void UpdateCommonValue()
        {
            //If this is us which are applying the new common value to all the underlying parameters, no need to recompute it!
            if (_updatingInputValueByBatch)
                return;

            //Determine the different input values amongst the underlying input values
            //enumerate distinct input values
            var distinctValues =
                _parameters.Select(paramTuple => paramTuple.Item2.InputValue)
                           .Distinct()
                           .Take(2)
                           .ToList();

            //If there is exactly one different input value for this parameter, we can show it
            if (distinctValues.Count == 1)
            {
                CommonValue = distinctValues[0];
            }
            else
            {
                CommonValue = null;
            }
        }

        #region Commands

        private void BatchChangeIsFixed(bool? isFixed)
        {
            // A null argument is treated as true, so the batch then fixes every parameter.
            if (isFixed == null) isFixed = true;

            // All commands created in this block form one group in UndoManager, so one undo
            // reverts the whole batch; parameters already in the requested state get no command.
            using (UndoManager.Instance.StartGroupCommand())
            {
                foreach (var parameter in _parameters)
                {
                    var fitEquationModel = parameter.Item1;
                    var fitParameterModel = parameter.Item2;

                    if (fitParameterModel.IsFixed != isFixed.Value)
                    {
                        var changeIsFixedParameter = new ChangeIsFixedParameter(fitEquationModel,
                            fitParameterModel, isFixed.Value);
                        UndoManager.Instance.AddCommandAndExecute(changeIsFixedParameter);
                    }
                }
            }
        }

        private void ResetAllOverridenParameter()
        {
            using (UndoManager.Instance.StartGroupCommand())
            {
                foreach (var parameter in _parameters)
                {
                    var fitEquationModel = parameter.Item1;
                    var fitParameterModel = parameter.Item2;

                    // Only overridden parameters get a ResetOverridenParameter, which also clears
                    // their fixed flag.
                    if (fitParameterModel.IsInputOverriden)
                    {
                        var resetOverridenParameter = new ResetOverridenParameter(fitEquationModel, fitParameterModel);
                        UndoManager.Instance.AddCommandAndExecute(resetOverridenParameter);
                    }
                }
            }
        }

        #endregion

        private void WriteBatchInputValue(double commonValue)
        {
            if (_updatingInputValueByBatch)
                return;

            _updatingInputValueByBatch = true;

            using (UndoManager.Instance.StartGroupCommand())
            {
                foreach (var parameter in _parameters)
                {
                    FitEquationBaseModel fitEquationModel = parameter.Item1;
                    IFitParameterModel fitParameterModel = parameter.Item2;

                    // _CommonValue already holds commonValue at this point, so parameters whose
                    // input equals it are skipped and only the differing ones get a
                    // ChangeInputValueParameter.
                    if (!fitParameterModel.InputValue.Equals(_CommonValue))
                    {
                        var command = new ChangeInputValueParameter(fitEquationModel, fitParameterModel, commonValue);
                        UndoManager.Instance.AddCommandAndExecute(command);
                    }
                }
            }
            // Recomputed after the batch because the handlers skipped it while the flag was set,
            // so it reflects the inputs the parameters actually hold.
            _updatingInputValueByBatch = false;
            UpdateCommonValue();
        }

        #region Events

        private void ParameterModelOnIsInputOverridenChanged(object sender, EventArgs eventArgs)
        {
            UpdateOverridenState();
        }

        private void ParameterModelOnInputValueChanged(object sender, EventArgs eventArgs)
        {
            // When the event arrives off the application's dispatcher thread, the recomputation is
            // queued to that thread so that CommonValue and its change event are updated there;
            // without a running Application it runs inline.
            if (Application.Current != null && Application.Current.Dispatcher != null &&
                !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke((Action)UpdateCommonValue);
            }
            else
            {
                UpdateCommonValue();
            }
        }

        private void ParameterModelOnIsFixedChanged(object sender, EventArgs eventArgs)
        {
            UpdateIsFixedState();
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Detaches from every parameter model; until this runs, the models' events keep
        /// referencing this view model.
        /// </summary>
        public void Dispose()
        {
            _parameters.ForEach(parameter => RegisterParameter(parameter.Item2, false));
        }

        #endregion
    }
}
