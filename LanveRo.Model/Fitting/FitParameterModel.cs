using System;
using System.Globalization;
using System.Windows;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace LanveRo.Model.Fitting
{
    /// <summary>
    /// Stores all relevant information regarding possible input, output values
    /// and constraints for fit parameters.
    /// </summary>
    public class FitParameterModel : IFitParameterModel
    {
        #region Fields

         
        private string _unit = string.Empty;
        /// <summary>
        /// Provides details of the used evaluation strategy.
        /// </summary>
        private readonly IReadOnlyPropertyWrapper<IKnowEvaluationStrategyDetails> _evaluationStrategyDetailsSource;

        /// <summary>
        /// The last set evaluation strategy details.
        /// </summary>
        private IKnowEvaluationStrategyDetails _evaluationStrategyDetails;

        #endregion
        #region Handles

        /// <summary>
        /// RENLETIA representation of this instance.
        /// </summary>
        private readonly RENLETIAHandle<FitParameter> _handleFitParameter;

        #endregion

        /// <summary>
        /// Creates a new instance from the given <see cref="FitParameter"/>.
        /// </summary>
        /// <param name="renletiaFitParameter">Used to initialize an instance of this class.</param>
        /// <param name="evaluationStrategyDetailsSource"> Provides details of the used evaluation strategy.</param>
        public FitParameterModel(FitParameter renletiaFitParameter, IReadOnlyPropertyWrapper<IKnowEvaluationStrategyDetails> evaluationStrategyDetailsSource)
        {
            if (renletiaFitParameter == null) throw new ArgumentNullException("renletiaFitParameter");
            if (evaluationStrategyDetailsSource == null) throw new ArgumentNullException("evaluationStrategyDetails");
            _evaluationStrategyDetailsSource = evaluationStrategyDetailsSource;
           // A weak subscription means the longer-lived source does not keep this model alive. The
           // handler re-reads the details and re-applies the limits whenever the strategy changes.
           WeakEventManager<IValueChangedTrigger, EventArgs>.AddHandler((IValueChangedTrigger)_evaluationStrategyDetailsSource, "ValueChanged", (o, s) => UpdateEvaluationStrategyDetails());
            FitParameterType = renletiaFitParameter.FitParameterType;
            _handleFitParameter = new RENLETIAHandle<FitParameter>(renletiaFitParameter);
            // Must run before InputValue is assigned. The setter reads the bounds, and the bounds
            // depend on _evaluationStrategyDetails being set.
            UpdateEvaluationStrategyDetails();
            // Values loaded from the database are clamped as well. A stored start value outside
            // the current limits changes here, and the change is persisted on the next Save.
            InputValue = renletiaFitParameter.InputValue;
            IsInputOverriden = renletiaFitParameter.IsInputOverridden;
            IsFixed = renletiaFitParameter.IsFixed;
            OutputValue = renletiaFitParameter.OutputValue;
            Variance = renletiaFitParameter.Variance;
            // Unit starts empty, and assigning an empty string at this point raises no event
            // because _unit already holds that value.
            Unit = string.Empty;
        }

        #region Methods

        /// <summary>
        /// Writes the current state into the RENLETIA object, creating that object on first save. The
        /// write happens within the caller's transaction and attaches the object to fittedEntity.
        /// Unit and OverriddenInitialGuess are not persisted.
        /// </summary>
        public void Save(TransactionScope transactionScope, RenletiaBase fittedEntity)
        {
            if (transactionScope == null) throw new ArgumentNullException("transactionScope");
            if (fittedEntity == null) throw new ArgumentNullException("fittedEntity");
            // The handle may return a new object if this instance was never saved. Every persisted
            // field is therefore assigned here, not only the changed ones.
            var renletiaFitParameter = _handleFitParameter.GetOrCreateObject();
            renletiaFitParameter.FitParameterType = FitParameterType;
            renletiaFitParameter.FittedEntity = fittedEntity;
            renletiaFitParameter.InputValue = InputValue;
            renletiaFitParameter.IsFixed = IsFixed;
            renletiaFitParameter.IsInputOverridden = IsInputOverriden;
            renletiaFitParameter.OutputValue = OutputValue;
            renletiaFitParameter.Variance = Variance;
            // The object is passed by ref because the handle may replace it during the save.
            _handleFitParameter.SaveObjectTo(ref renletiaFitParameter, transactionScope);
        }

        /// <summary>
        /// Get the constraint of the parameter.
        /// </summary>
        /// <param name="parameterType">The type of parameter.</param>
        /// <param name="evaluationStrategyDetails">The currently used strategy.</param>
        /// <returns>The constraint for the given parameter type.</returns>
        private Range<double> ParameterConstraint(FitParameterType.FitParameterTypes parameterType, IKnowEvaluationStrategyDetails evaluationStrategyDetails)
        {
            switch (parameterType) {
                case FitParameterType.FitParameterTypes.kd_u:
                case FitParameterType.FitParameterTypes.kd_b:
                case FitParameterType.FitParameterTypes.hill_u:
                case FitParameterType.FitParameterTypes.hill_b:
                    // Response-type parameters may go down to -1e6 only when the strategy can
                    // produce negative response values; otherwise the lower limit is 0. Example: a
                    // start value of -5 becomes 0 under a strategy without negative responses.
                    var min = evaluationStrategyDetails.CanGenerateNegativeResponseValues ? -1e+6 : 0;
                    return new Range<double>(min, 1e+6);
                case FitParameterType.FitParameterTypes.kd_kd:
                case FitParameterType.FitParameterTypes.hill_s:
                    // Dissociation constants and the Hill coefficient must stay strictly positive,
                    // so the lower limit is 1e-15 rather than 0.
                    return new Range<double>(1e-15, 1e+6);
                default:
                    // Parameter types not listed here are effectively unconstrained.
                    return new Range<double>(double.MinValue, double.MaxValue);
            }
        }

        /// <summary>
        /// Applies the <see cref="IKnowEvaluationStrategyDetails"/>.
        /// </summary>
        private void UpdateEvaluationStrategyDetails() {
            // Unsubscribes from the previous details object before switching to the new one.
            // Without this, an old strategy would keep triggering re-clamping, and would also keep
            // this instance alive.
            if (_evaluationStrategyDetails != null)  _evaluationStrategyDetails.CanGenerateNegativeResponseValuesChanged -= OnEvaluationStrategyDetailsOnCanGenerateNegativeResponseValuesChanged;
            _evaluationStrategyDetails = _evaluationStrategyDetailsSource.Value;
            if (_evaluationStrategyDetails != null)  _evaluationStrategyDetails.CanGenerateNegativeResponseValuesChanged += OnEvaluationStrategyDetailsOnCanGenerateNegativeResponseValuesChanged;
            ApplyConstraint();
        }

        private void OnEvaluationStrategyDetailsOnCanGenerateNegativeResponseValuesChanged(object sender, EventArgs args) {
            ApplyConstraint();
        }
        /// <summary>
        /// Ensures the value of <see cref="InputValue"/> stays inside of
        /// given constraints.
        /// </summary>
        private void ApplyConstraint()
        {
            // Re-assigning the current value runs it back through the setter, so a value that now
            // lies outside the current strategy's limits is clamped to them. InputValueChanged is
            // raised only if clamping actually moves the value.
            InputValue = InputValue;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The type of fit parameter.
        /// </summary>
        public FitParameterType FitParameterType { get; private set; }

        /// <summary>
        /// The caption like shown in GUI.
        /// </summary>
        public string Name {
            get { return FitParameterType.Caption; }
        }

        /// <summary>
        /// The minimum value a fit parameter can have.
        /// </summary>
        public double LowerBoundConstraint {
            // _evaluationStrategyDetails is dereferenced only for the asymptote and Delta types.
            // For those types the source value must not be null, otherwise reading this property
            // throws.
            get { return ParameterConstraint((FitParameterType.FitParameterTypes)FitParameterType, _evaluationStrategyDetails).Min; }
        }

        /// <summary>
        /// The maximum value a fit parameter can have.
        /// </summary>
        public double UpperBoundConstraint {
            get { return ParameterConstraint((FitParameterType.FitParameterTypes)FitParameterType, _evaluationStrategyDetails).Max; }
        }
        /// <summary>
        /// Id to identify this object within  the sql database.
        /// </summary>
        public string SqlId
        {
            get { return _handleFitParameter.SqlId; }
        }

        #region Input value

        private double _inputValue;

        /// <summary>
        /// The inputvalue <see cref="InputValue"/> has changed.
        /// </summary>
        public event EventHandler InputValueChanged;

        /// <summary>
        /// Raises the <see cref="InputValueChanged"/> event.
        /// </summary>
        private void OnInputValueChanged()
        {
            var handler = InputValueChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Input the fitting algorithm uses as a starting point.
        /// </summary>
        public double InputValue
        {
            get
            {
                return _inputValue;
            }
            set
            {
                double correctedValue = value;
                // Clamping happens before the equality check. Setting an out-of-range value that
                // clamps to the current value therefore raises no event.
                if (correctedValue < LowerBoundConstraint)
                {
                    correctedValue = LowerBoundConstraint;
                }
                if (correctedValue > UpperBoundConstraint)
                {
                    correctedValue = UpperBoundConstraint;
                }
                // With double.Epsilon as tolerance, this is effectively an exact comparison. Any
                // real change raises InputValueChanged.
                if (BrinoZo.Math.EqualsWithEpsilon_Basic(correctedValue, _inputValue, double.Epsilon)) return;
                _inputValue = correctedValue;
                OnInputValueChanged();
            }
        }
        #endregion
        #region IsInputOverriden

        private bool _isInputOverriden;

        /// <summary>
        /// Fired when <see cref="IsInputOverriden"/> has changed.
        /// </summary>
        public event EventHandler IsInputOverridenChanged;

        /// <summary>
        /// Indicates if this instance provides an input value for fitting algorithm.
        /// </summary>
        public bool IsInputOverriden
        {
            get
            {
                return _isInputOverriden;
            }
            set
            {
                if (value == _isInputOverriden) return;
                _isInputOverriden = value;
                OnIsInputOverridenChanged();
            }
        }

        /// <summary>
        /// Raises the <see cref="IsInputOverridenChanged"/> event.
        /// </summary>
        public void OnIsInputOverridenChanged()
        {
            var handler = IsInputOverridenChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        #endregion

        #region OverriddenInitialGuess

        private double? _overriddenInitialGuess;

        /// <summary>
        /// Fired when <see cref="OverriddenInitialGuess"/> has changed.
        /// </summary>
        public event EventHandler OverriddenInitialGuessChanged;

        public double? OverriddenInitialGuess
        {
            get { return _overriddenInitialGuess; }
            set
            {
                // Comparing nullable doubles treats two nulls as equal and null as different from
                // any number, so changes between null and a value are reported.
                if (_overriddenInitialGuess == value) return;
                _overriddenInitialGuess = value;
                OnOverriddenInitialGuessChanged();
            }
        }

        protected virtual void OnOverriddenInitialGuessChanged()
        {
            var handler = OverriddenInitialGuessChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        #endregion

        #region IsFixed

        private bool _isFixed;

        /// <summary>
        /// Fired when <see cref="IsFixed"/> has changed.
        /// </summary>
        public event EventHandler IsFixedChanged;

        /// <summary>
        /// Parameter is fixed on its <see cref="InputValue"/>.
        /// </summary>
        public bool IsFixed
        {
            get
            {
                return _isFixed;
            }
            set
            {
                if (value == _isFixed) return;
                _isFixed = value;
                OnIsFixedChanged();
                OnPrettyOutputValueChanged();
            }
        }

        /// <summary>
        /// Raises the <see cref="IsFixedChanged"/> event.
        /// </summary>
        public void OnIsFixedChanged()
        {
            var handler = IsFixedChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        #endregion

        #region OutputValue

        private double _outputValue;

        /// <summary>
        /// Fired when <see cref="OutputValue"/> has changed.
        /// </summary>
        public event EventHandler OutputValueChanged;

        public double OutputValue
        {
            get
            {
                return _outputValue;
            }
            set
            {
                // Because this is effectively an exact comparison, NaN never compares equal to
                // itself. Assigning NaN therefore always raises OutputValueChanged again.
                if (BrinoZo.Math.EqualsWithEpsilon_Basic(value, _outputValue, double.Epsilon)) return;
                _outputValue = value;
                OnOutputValueChanged();
            }
        }

        /// <summary>
        /// Raises the <see cref="OutputValueChanged"/> event.
        /// </summary>
        public void OnOutputValueChanged()
        {
            var handler = OutputValueChanged;
            if (null != handler) handler(this, EventArgs.Empty);
            // PrettyOutputValue is derived from OutputValue, so listeners of the formatted text
            // are notified as well. It also shows IsFixed, so a change to IsFixed raises
            // PrettyOutputValueChanged too.
            OnPrettyOutputValueChanged();
        }

        #endregion

        #region PrettyOutputValue

        /// <summary>
        /// Fired if pretty output value has changed.
        /// </summary>
        public event EventHandler PrettyOutputValueChanged;

        /// <summary>
        /// The pretty output value of fit parameter.
        /// </summary>
        public string PrettyOutputValue
        {
            get
            {
                var prettyOutputValue = "";
                if (!double.IsNaN(OutputValue)) {
                    // Uses at most five significant digits, formatted with the invariant culture
                    // so the decimal separator does not depend on the user's locale. Example:
                    // 0.000123456 becomes "0.00012346". NaN is shown as an empty string.
                    prettyOutputValue = OutputValue.ToString("G5", CultureInfo.InvariantCulture);
                }
                // A fixed parameter is prefixed with a lock symbol, which the text also carries
                // when the value is NaN.
                return IsFixed ? "🔒" + prettyOutputValue : prettyOutputValue;
            }
        }

        /// <summary>
        /// Raise method for <see cref="PrettyOutputValueChanged"/>.
        /// </summary>
        public void OnPrettyOutputValueChanged()
        {
            var handler = PrettyOutputValueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        #endregion

        #region Variance

        double _variance;

        /// <summary>
        /// Fired if the value of <see cref="Variance"/> has changed.
        /// </summary>
        public event EventHandler VarianceChanged;

        /// <summary>
        /// Variance of parameter.
        /// </summary>
        public double Variance
        {
            get { return _variance; }
            set
            {
                // Exact comparison. A NaN variance is never equal to itself, so assigning NaN
                // repeatedly raises VarianceChanged every time.
                if (_variance == value) return;
                _variance = value;
                OnVarianceChanged();
            }
        }

        /// <summary>
        /// Raises the <see cref="VarianceChanged"/> event.
        /// </summary>
        protected virtual void OnVarianceChanged()
        {
            var handler = VarianceChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region Unit

        /// <summary>
        /// Fired when the value of <see cref="Unit"/> has changed.
        /// </summary>
        public event EventHandler UnitChanged;

        /// <summary>
        /// Unit of a parameter.
        /// </summary>
        public string Unit
        {
            get { return _unit; }
            set
            {
                if(_unit == value) return;
                _unit = value;
                OnUnitChanged();
            }
        }

        /// <summary>
        /// Raises the <see cref="UnitChanged"/> event.
        /// </summary>
        protected virtual void OnUnitChanged()
        {
            var handler = UnitChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion
        #endregion Properties
    }
}
