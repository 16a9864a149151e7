/*
 * Presents one fit parameter to the view. When a concentration wrapper is supplied, values are
 * converted between the model's base unit and the unit the user entered. Editing the initial
 * guess, resetting an overridden input and toggling the fixed flag each go through an undoable
 * command on UndoManager.Instance rather than writing to the parameter. Model events are relayed
 * as property-change notifications, and a change of the concentration wrapper refreshes every
 * unit-dependent property. Dispose removes all subscriptions made in the constructor.
 */
using System;
using System.Linq.Expressions;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class FitEquationParameterVM : ObservableObject, IDisposable
    {
        private readonly FitEquationBaseModel _fitEquationModel;
        private readonly IFitParameterModel _parameterModel;
        private readonly IReadOnlyPropertyWrapper<Concentration> _concentrationWrapperForUnitConversion;

        public FitEquationParameterVM(FitEquationBaseModel fitEquationModel, 
            IFitParameterModel parameterModel, 
            IReadOnlyPropertyWrapper<Concentration> concentrationWrapperForUnitConversion)
        {
            _fitEquationModel = fitEquationModel;
            _parameterModel = parameterModel;

            _parameterModel.InputValueChanged += ParameterModelOnInputValueChanged;
            _parameterModel.IsFixedChanged += ParameterModelOnIsFixedChanged;
            _parameterModel.OutputValueChanged += ParameterModelOnOutputValueChanged;
            _parameterModel.IsInputOverridenChanged += ParameterModelOnIsInputOverridenChanged;

            _concentrationWrapperForUnitConversion = concentrationWrapperForUnitConversion;
            // The wrapper is optional. With null, the name gets no unit suffix and values pass
            // through unconverted.
            if (_concentrationWrapperForUnitConversion != null)
                _concentrationWrapperForUnitConversion.ValueChanged += ConcentrationWrapperForUnitConversionOnValueChanged;

            // CanExecute follows IsInputOverriden and is re-queried when the override flag
            // changes.
            ResetParameterToInitialValuesCommand = new DelegateCommand(ResetParameterToInitialValues, CanResetParameterToInitialValues);
            ToggleIsFixedParameterCommand = new DelegateCommand(ToggleIsFixedParameter);
        }

        public string Name
        {
            get
            {
                // The unit suffix appears only when a wrapper exists and its base unit is not
                // Dimless, giving "Name [unit]".
                if (_concentrationWrapperForUnitConversion == null || _concentrationWrapperForUnitConversion.Value.BaseUnit == Concentration.BaseUnits.Dimless)
                    return _parameterModel.Name;

                return string.Format("{0} [{1}]", _parameterModel.Name, _concentrationWrapperForUnitConversion.Value.OriginalUnit);
            }
        }

        public double InitialGuess
        {
            get { return ConvertFromBaseUnit(_parameterModel.InputValue); }
            set
            {
                // Converting before comparing works in the model's units, so re-entering the
                // displayed value adds no undo entry.
                value = ConvertToBaseUnit(value);

                if (_parameterModel.InputValue == value)
                    return;

                // The value reaches the model only through the executed command; the getter is
                // then refreshed by InputValueChanged, not here.
                var cmd = new ChangeInputValueParameter(_fitEquationModel, _parameterModel, value);
                UndoManager.Instance.AddCommandAndExecute(cmd);
            }
        }

        public bool Fix 
        {
            get { return _parameterModel.IsFixed; }
        }

        public BrinoZo.DelegateCommand ResetParameterToInitialValuesCommand { get; private set; }
        public BrinoZo.DelegateCommand ToggleIsFixedParameterCommand { get; private set; }

        public bool IsInputOverriden
        {
            get { return _parameterModel.IsInputOverriden; }
        }

        public double Result
        {
            get { return ConvertFromBaseUnit(_parameterModel.OutputValue); }
        }

        public bool CanResetParameterToInitialValues()
        {
            return IsInputOverriden;
        }

        public void ResetParameterToInitialValues()
        {
            // Repeats the CanExecute check so that direct calls do nothing when the input is not
            // overridden.
            if (!CanResetParameterToInitialValues()) return;

            var cmd = new ResetOverridenParameter(_fitEquationModel, _parameterModel);
            UndoManager.Instance.AddCommandAndExecute(cmd);
        }

        private void ParameterModelOnOutputValueChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => Result);
        }

        private void ConcentrationWrapperForUnitConversionOnValueChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => Result);
            RaisePropertyChanged(() => InitialGuess);
            RaisePropertyChanged(() => Name);
        }

        private void ParameterModelOnIsFixedChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => Fix);
        }

        private void ParameterModelOnInputValueChanged(object sender, EventArgs eventArgs)
        {
            RaisePropertyChanged(() => InitialGuess);
        }

        private void ParameterModelOnIsInputOverridenChanged(object sender, EventArgs eventArgs)
        {
            // InitialGuess is re-read along with the flag, and the reset command re-evaluates
            // because its CanExecute reads IsInputOverriden.
            RaisePropertyChanged(() => InitialGuess);
            RaisePropertyChanged(() => IsInputOverriden);
            ResetParameterToInitialValuesCommand.RaiseCanExecuteChanged();
        }

        private void ToggleIsFixedParameter()
        {
            // The target state is read from the model when invoked, so each invocation flips the
            // current flag as its own undo step.
            var cmd = new ChangeIsFixedParameter(_fitEquationModel, _parameterModel, !_parameterModel.IsFixed);
            UndoManager.Instance.AddCommandAndExecute(cmd);
        }

        private double ConvertFromBaseUnit(double value)
        {
            // Conversion is skipped with no wrapper or no original unit. Unlike Name, a Dimless
            // base unit with an original unit still goes through Concentration.
            if (_concentrationWrapperForUnitConversion == null || _concentrationWrapperForUnitConversion.Value.OriginalUnit == null)
                return value;

            // Builds a concentration from the base-unit value and reads OriginalValue, which is
            // the same amount in the user's unit.
            var concentration = new Concentration(value, _concentrationWrapperForUnitConversion.Value.BaseUnit, _concentrationWrapperForUnitConversion.Value.OriginalUnit);
            return concentration.OriginalValue;
        }

        private double ConvertToBaseUnit(double value)
        {
            if (_concentrationWrapperForUnitConversion == null || _concentrationWrapperForUnitConversion.Value.OriginalUnit == null)
                return value;

            // Reverses ConvertFromBaseUnit: FromUserValues reads value in the original unit, and
            // BaseValue returns it in the base unit.
            Concentration concentration = Concentration.FromUserValues(value, _concentrationWrapperForUnitConversion.Value.BaseUnit, _concentrationWrapperForUnitConversion.Value.OriginalUnit);
            return concentration.BaseValue;
        }

        public void Dispose()
        {
            if (_concentrationWrapperForUnitConversion != null)
                _concentrationWrapperForUnitConversion.ValueChanged -= ConcentrationWrapperForUnitConversionOnValueChanged;

            _parameterModel.InputValueChanged -= ParameterModelOnInputValueChanged;
            _parameterModel.IsFixedChanged -= ParameterModelOnIsFixedChanged;
            _parameterModel.OutputValueChanged -= ParameterModelOnOutputValueChanged;
            _parameterModel.IsInputOverridenChanged -= ParameterModelOnIsInputOverridenChanged;
        }
    }
}
