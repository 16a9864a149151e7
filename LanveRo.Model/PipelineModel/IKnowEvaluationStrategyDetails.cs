namespace LanveRo.Model.PipelineModel
{
    using System;

    /// <summary>
    /// A place to place all details that only concern a certain analysis evaluation strategy.
    /// </summary>
    public interface IKnowEvaluationStrategyDetails
    {
        /// <summary>
        /// Tells consumers whether responses under this strategy may be negative, e.g. for choosing
        /// axes or bounds.
        /// </summary>
        bool CanGenerateNegativeResponseValues { get; }

        event EventHandler CanGenerateNegativeResponseValuesChanged;
    }
}
