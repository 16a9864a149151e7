namespace LanveRo.Model.Fitting
{
    using System;
    using PririVik.Renletia.DataModel.Types;
    using PririVik.Renletia.Helper.SQLManagement;

    /// <summary>
    /// Contains all information which is necessary to fit the fit parameter
    /// </summary>
    public interface IFitParameterModel
    {
        /// <summary>
        /// Every fit parameter must know its type
        /// </summary>
        FitParameterType FitParameterType { get; }

        /// <summary>
        /// The fit parameters name, mainly used for generating graphical representations.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The lower bound for fitting
        /// </summary>
        double LowerBoundConstraint { get; }

        /// <summary>
        /// The upper bound for fitting
        /// </summary>
        double UpperBoundConstraint { get; }

        /// <summary>
        /// The x symbol refers to the order in which the the fit parameters are passed into the compute node.
        /// </summary>
        double InputValue { get; set; }

        /// <summary>
        /// Each settable property has a paired changed event that implementers raise on change.
        /// </summary>
        event EventHandler InputValueChanged;

        /// <summary>
        /// If true the value set by InputValue will serve as the initial guess.
        /// </summary>
        bool IsInputOverriden { get; set; }

        event EventHandler IsInputOverridenChanged;

        /// <summary>
        /// The value that was used for the initial guess of the fitter
        /// The NullableDouble is locked as soon as the corresponding FitModel has been fitted.
        /// </summary>
        double? OverriddenInitialGuess { get; set; }

        event EventHandler OverriddenInitialGuessChanged;

        /// <summary>
        /// If true, x will not be fitted to the data.
        /// </summary>
        bool IsFixed { get; set; }

        event EventHandler IsFixedChanged;

        /// <summary>
        /// The string representation of the value of x after fitting.
        /// </summary>
        string PrettyOutputValue { get; }

        event EventHandler PrettyOutputValueChanged;

        /// <summary>
        /// The value of x after fitting.
        /// </summary>
        double OutputValue { get; set; }

        event EventHandler OutputValueChanged;

        /// <summary>
        /// Not yet used.
        /// </summary>
        double Variance { get; set; }

        /// <summary>
        /// Unit of the fit parameter. Currently not all units are shown.
        /// </summary>
        string Unit { get; set; }

        /// <summary>
        /// The SQL Status Identifier of the WrappedEntity
        /// </summary>
        string SqlId { get; }

        /// <summary>
        /// Persists the parameter in the given transaction, tied to the entity that was fitted.
        /// </summary>
        void Save(TransactionScope transactionScope, PririVik.Renletia.DataModel.RenletiaBase fittedEntity);
    }
}
