/*
 * Undo support for edits to a single fit parameter. Execute snapshots the equation's fit result
 * (obtained through GetOrComputeValue), the input values of every curve parameter, and the edited
 * parameter's override and fixed flags. It then lets the subclass apply its change through
 * ApplyModifications. Undo writes the snapshot back inside a scope opened with the saved fit
 * result, so Execute must have run first on the same command.
 */
using System.Linq;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public abstract class BaseFitParameterUndoableCommand : BaseUndoableCommand
    {
        protected readonly IFitParameterModel ParameterModel;
        protected readonly FitEquationBaseModel _fitEquationModel;
        private FitParameterBackup _fitParameterBackup;

        protected BaseFitParameterUndoableCommand(FitEquationBaseModel fitEquationModel, IFitParameterModel parameterModel)
        {
            ParameterModel = parameterModel;
            _fitEquationModel = fitEquationModel;
        }

        protected abstract void ApplyModifications();
       
        public override void Execute()
        {
            var fitResult = _fitEquationModel.RawFitComputationNode.GetOrComputeValue();
            var inputValues = _fitEquationModel.CurveParameters.Select(param => param.InputValue).ToList();
            _fitParameterBackup = new FitParameterBackup(inputValues, fitResult, ParameterModel.IsInputOverriden, ParameterModel.IsFixed);

            ApplyModifications();
        }

        public override void Undo()
        {
            using (_fitEquationModel.RawFitComputationNode.FreezeComputationAndForceCleanValue(_fitParameterBackup.FitResult))
            {
                //Restore all parameters on the fit equation (and not only on for the selected one)
                _fitEquationModel.CurveParameters.ForEach((param, index) =>
                                                              {
                                                                  // Index i of the backup lists matches the i-th curve
                                                                  // parameter at Execute time, so the parameter set
                                                                  // must keep its count and order between Execute and
                                                                  // Undo.
                                                                  param.InputValue = _fitParameterBackup.InputValues[index];
                                                                  param.OutputValue = _fitParameterBackup.FitResult.OutputValues[index];
                                                                  param.Variance = _fitParameterBackup.FitResult.Variances[index];
                                                              });

                // Only the edited parameter's flags are restored; the other parameters' flags are
                // not in the backup.
                ParameterModel.IsInputOverriden = _fitParameterBackup.InputOverriden;
                ParameterModel.IsFixed = _fitParameterBackup.IsFixed;
            }
        }

        public override bool MakesDirty
        {
            get { return true; }
        }
    }
}
