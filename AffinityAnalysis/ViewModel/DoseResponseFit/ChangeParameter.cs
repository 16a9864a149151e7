/*
 * Three concrete undoable edits of one fit parameter, each supplying only ApplyModifications while
 * the base class takes the snapshot beforehand and restores it on undo. ResetOverridenParameter
 * clears both the override and fixed flags. ChangeInputValueParameter marks the input as
 * overridden and sets it, and ChangeIsFixedParameter sets the fixed flag to the given value.
 */
using LanveRo.Model;
using LanveRo.Model.Fitting;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class ResetOverridenParameter : BaseFitParameterUndoableCommand
    {
        public ResetOverridenParameter(FitEquationBaseModel fitEquationModel, IFitParameterModel parameterModel)
            : base(fitEquationModel, parameterModel)
        {
        }

        public override string CommandDescription
        {
            get { return "Reset user input value"; }
        }

        protected override void ApplyModifications()
        {
            ParameterModel.IsInputOverriden = false;
            ParameterModel.IsFixed = false;
        }
    }


    public class ChangeInputValueParameter : BaseFitParameterUndoableCommand
    {
        private readonly double _newValue;

        public ChangeInputValueParameter(FitEquationBaseModel fitEquationModel, IFitParameterModel parameterModel,
                                         double newValue)
            : base(fitEquationModel, parameterModel)
        {
            _newValue = newValue;
        }

        public override string CommandDescription
        {
            get { return "Change Input Value"; }
        }

        protected override void ApplyModifications()
        {
            // Both assignments happen inside the FreezeComputation scope of the equation's fit
            // node, with the override flag set before the new value.
            using (_fitEquationModel.RawFitComputationNode.FreezeComputation())
            {
                ParameterModel.IsInputOverriden = true;
                ParameterModel.InputValue = _newValue;
            }
        }
    }

    public class ChangeIsFixedParameter : BaseFitParameterUndoableCommand
    {
        private readonly bool _isFixed;

        public ChangeIsFixedParameter(FitEquationBaseModel fitEquationModel, IFitParameterModel parameterModel,
                                      bool isFixed) : base(fitEquationModel, parameterModel)
        {
            _isFixed = isFixed;
        }

        public override string CommandDescription
        {
            get { return "Toggle the \"Fixed\" state of the fit parameter"; }
        }

        protected override void ApplyModifications()
        {
            // Assigns the stored value rather than toggling it, so executing twice leaves the same
            // state.
            ParameterModel.IsFixed = _isFixed;
        }
    }
}
