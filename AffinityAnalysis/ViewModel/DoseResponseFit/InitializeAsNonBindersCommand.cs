/*
 * Undoable command that initializes the fits of a merge set as non-binders. Execute backs up, for
 * every fit equation of the merge set, the fit result and each curve parameter's input value,
 * fixed flag and override flag, keyed by equation type, then calls ApplyModifications.
 * InitializeAsNonBinders applies the change only to equations whose type the analysis has enabled,
 * while Undo restores every equation from the backup. The two structs hold the snapshots, with
 * list positions matching the order of CurveParameters.
 */
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model;
using LanveRo.Model.Fitting;
using BrinoZo;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public abstract class InitializeAsNonBindersBaseCommand : BaseUndoableCommand
    {
        protected readonly MergeSetModel _mergeSetModel;
        /// <summary>
        /// Null until Execute runs; Undo refuses to run without it.
        /// </summary>
        protected Dictionary<FitEquationType, EquationFitParametersBackup> _fitParameterBackups;

        protected InitializeAsNonBindersBaseCommand(MergeSetModel mergeSetModel)
        {
            _mergeSetModel = mergeSetModel;
        }

        protected abstract void ApplyModifications();

        public override string CommandDescription
        {
            get { return "Initialize as Non-Binder"; }
        }

        public override void Execute()
        {
            // A fresh dictionary is built on each Execute, so each run snapshots the current
            // state; Add throws if two equations share a FitEquationType.
            _fitParameterBackups = new Dictionary<FitEquationType, EquationFitParametersBackup>();
            //Backup the Fit Results, for each equations
            foreach (var fitEquationModel in _mergeSetModel.FitEquationModels)
            {
                var fitResult = fitEquationModel.RawFitComputationNode.GetOrComputeValue();
                var inputValues =
                    fitEquationModel.CurveParameters.Select(param => param.InputValue).ToList();
                var isFixedValues =
                    fitEquationModel.CurveParameters.Select(param => param.IsFixed).ToList();
                var isInputOverridenValues =
                    fitEquationModel.CurveParameters.Select(param => param.IsInputOverriden).ToList();
                _fitParameterBackups.Add(fitEquationModel.FitEquationType,
                                         new EquationFitParametersBackup(fitResult, inputValues,
                                                                         isFixedValues, isInputOverridenValues));
            }
            ApplyModifications();
        }

        public override void Undo()
        {
            if (_fitParameterBackups == null)
                throw new System.InvalidOperationException("_fitParameterBackups is null!");

            // Each equation is looked up by its type, so an equation that was not present when
            // Execute ran has no entry and the dictionary indexer throws.
            foreach (var fitEquationModel in _mergeSetModel.FitEquationModels)
            {
                //Restore all FitResult
                using (fitEquationModel.RawFitComputationNode.FreezeComputationAndForceCleanValue(_fitParameterBackups[fitEquationModel.FitEquationType].FitResult))
                {
                    // Copied into a local so the lambda captures this iteration's model.
                    var localFitEquationBaseModel = fitEquationModel;
                    fitEquationModel.CurveParameters.ForEach((fitParameterModel, index) =>
                    {
                        var backup = _fitParameterBackups[localFitEquationBaseModel.FitEquationType];
                        // Input values and flags are restored before the fitted outputs and
                        // variances, all within the scope opened with the saved fit result.
                        fitParameterModel.InputValue = backup.InputValues[index];
                        fitParameterModel.IsFixed = backup.IsFixedValues[index];
                        fitParameterModel.IsInputOverriden = backup.IsInputOverridenValues[index];
                        fitParameterModel.OutputValue = backup.FitResult.OutputValues[index];
                        fitParameterModel.Variance = backup.FitResult.Variances[index];
                    });
                }
            }
        }

        public override bool MakesDirty
        {
            get { return true; }
        }
    }

    public class InitializeAsNonBinders : InitializeAsNonBindersBaseCommand
    {
        private readonly AnalysisModel _analysisModel;

        public InitializeAsNonBinders(AnalysisModel analysisModel, MergeSetModel mergeSetModel)
            : base(mergeSetModel)
        {
            _analysisModel = analysisModel;
        }

        protected override void ApplyModifications()
        {
            // Equations whose type is not in EnabledFitEquationTypes are left untouched, although
            // Execute backed them up as well.
            _mergeSetModel.InitializeFitsAsNonBinders(_mergeSetModel.FitEquationModels
                .Where(fitEquationModel => _analysisModel.EnabledFitEquationTypes.Contains(fitEquationModel.FitEquationType)));
        }
    }

    /// <summary>
    /// Snapshot for the single-parameter commands: it holds the input values of all curve
    /// parameters but the override and fixed flags of only the edited one.
    /// </summary>
    public struct FitParameterBackup
    {
        public readonly List<double> InputValues;
        //Fitter Results - Values not serializable and computed by the Fitter
        public readonly FitEquationBaseModel.RawFitResultValue FitResult;
        public readonly bool InputOverriden;
        public readonly bool IsFixed;

        public FitParameterBackup(List<double> inputValues, FitEquationBaseModel.RawFitResultValue fitResult, bool inputOverriden, bool isFixed)
            : this()
        {
            InputValues = inputValues;
            FitResult = fitResult;
            InputOverriden = inputOverriden;
            IsFixed = isFixed;
        }
    }

    /// <summary>
    /// Snapshot of one whole equation; all three lists are indexed like its CurveParameters.
    /// </summary>
    public struct EquationFitParametersBackup
    {
        public readonly List<double> InputValues;
        public readonly List<bool> IsFixedValues;
        public readonly List<bool> IsInputOverridenValues;
        public readonly FitEquationBaseModel.RawFitResultValue FitResult;

        public EquationFitParametersBackup(FitEquationBaseModel.RawFitResultValue fitResult, List<double> inputValues, List<bool> isFixedValues, List<bool> isInputOverridenValues)
            : this()
        {
            InputValues = inputValues;
            FitResult = fitResult;
            IsFixedValues = isFixedValues;
            IsInputOverridenValues = isInputOverridenValues;
        }
    }
}
