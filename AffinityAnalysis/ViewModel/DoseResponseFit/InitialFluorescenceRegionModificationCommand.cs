/*
 * Records one manual edit of the initial-fluorescence region as an undoable command. The
 * constructor snapshots the model's region bounds as the undo target. After the edit has been
 * written to the model directly, SetFinalValuesFromModel captures the new bounds and sets IsDirty,
 * which the caller checks before registering the command. Execute reapplies the captured final
 * bounds, and Undo restores the snapshot.
 */
using LanveRo.Model.PipelineModel;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class InitialFluorescenceRegionModificationCommand : BaseUndoableCommand
    {
        private readonly InitialFluorescenceResponseEvaluatorModel _model;
        private readonly double _initialStart;
        private readonly double _initialEnd;

        public override string CommandDescription
        {
            get { return "Initial Fluoresnce Region changes in manual mode"; }
        }

        public double FinalRegionStart { get; set; }

        public double FinalRegionEnd { get; set; }

        public bool IsDirty { get; private set; }

        public InitialFluorescenceRegionModificationCommand(InitialFluorescenceResponseEvaluatorModel model)
        {
            IsDirty = false;
            _model = model;
            _initialStart = _model.RegionStart;
            _initialEnd = _model.RegionEnd;
        }

        public override void Execute()
        {
            _model.SetRegionValues(FinalRegionStart, FinalRegionEnd);
        }

        public override void Undo()
        {
            _model.SetRegionValues(_initialStart, _initialEnd);
        }

        public void SetFinalValuesFromModel()
        {
            FinalRegionStart = _model.RegionStart;
            FinalRegionEnd = _model.RegionEnd;
            // Exact comparison: dragging a bound away and back to the identical value leaves the
            // command clean.
            IsDirty = _initialStart != FinalRegionStart || _initialEnd != FinalRegionEnd;
        }

        public override bool MakesDirty
        {
            get { return true; }
        }
    }
}
