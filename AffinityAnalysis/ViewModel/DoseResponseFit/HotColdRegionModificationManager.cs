/*
 * Turns changes to a hot/cold region model into undo entries. A command takes a snapshot of the
 * model's four bounds when created. When the modification ends, it reads the model's current
 * bounds as its final values and is added to UndoManager as already executed only if a bound
 * differs. StartRegionModelModification returns a disposable that does this for a single edit.
 * While a batch from StartBatchModification is open, it returns a no-op instead, so all edits up
 * to EndBatchModification form one undo entry.
 */
using System;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public class HotColdRegionModificationManager
    {
        private class HotColdRegionModificationCommand : BaseUndoableCommand
        {
            private readonly HotColdRegionModel _model;
            private readonly double _initialColdStart;
            private readonly double _initialColdEnd;
            private readonly double _initialHotStart;
            private readonly double _initialHotEnd;

            public HotColdRegionModificationCommand(HotColdRegionModel model)
            {
                IsDirty = false;
                _model = model;

                _initialColdStart = _model.ColdStart;
                _initialColdEnd = _model.ColdEnd;
                _initialHotStart = _model.HotStart;
                _initialHotEnd = _model.HotEnd;
            }

            public override string CommandDescription { get { return "HotCold Region changes in manual mode"; } }

            public double FinalColdStart { get; set; }

            public double FinalColdEnd { get; set; }

            public double FinalHotStart { get; set; }

            public double FinalHotEnd { get; set; }

            public bool IsDirty { get; private set; }

            /// <summary>
            /// Applies the final values captured by SetFinalValuesFromModel; Undo restores the
            /// snapshot taken in the constructor.
            /// </summary>
            public override void Execute()
            {
                _model.SetHotColdRegionValues(FinalColdStart, FinalColdEnd, FinalHotStart, FinalHotEnd);
            }

            public override void Undo()
            {
                _model.SetHotColdRegionValues(_initialColdStart, _initialColdEnd, _initialHotStart, _initialHotEnd);
            }

            public void SetFinalValuesFromModel()
            {
                FinalColdStart = _model.ColdStart;
                FinalColdEnd = _model.ColdEnd;
                FinalHotStart = _model.HotStart;
                FinalHotEnd = _model.HotEnd;

                // Exact comparison of all four bounds. For example, a drag that returns to the
                // starting bounds leaves IsDirty false, so no entry is recorded.
                IsDirty = _initialColdStart != FinalColdStart || _initialColdEnd != FinalColdEnd || _initialHotStart != FinalHotStart || _initialHotEnd != FinalHotEnd;
            }

            /// <summary>
            /// Always true and independent of IsDirty, which only decides whether the command is
            /// recorded at all.
            /// </summary>
            public override bool MakesDirty
            {
                get { return true; }
            }
        }

        private readonly HotColdRegionModel _model;
        private HotColdRegionModificationCommand _batchCommand;

        public HotColdRegionModificationManager(HotColdRegionModel model)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            _model = model;
        }

        public void StartBatchModification() 
        {
            _batchCommand = new HotColdRegionModificationCommand(_model);
        }

        public void EndBatchModification()
        {
            ExecuteRegionModelModificationCommandIfNeeded(_batchCommand);
            // Clearing closes the batch. Calling this with no batch open does nothing, because a
            // null command is ignored.
            _batchCommand = null;
        }

        public IDisposable StartRegionModelModification() 
        {
            // Inside a batch, single edits are left to the batch command, which sees their
            // combined result at the end.
            if (_batchCommand != null)
                return new NoOpDisposable();

            var localModelModificationCommand = new HotColdRegionModificationCommand(_model);

            return new DelegateDisposable(() =>
            {
                ExecuteRegionModelModificationCommandIfNeeded(localModelModificationCommand);
            });
        }

        private void ExecuteRegionModelModificationCommandIfNeeded(HotColdRegionModificationCommand command)
        {
            if (command == null)
                return;

            command.SetFinalValuesFromModel();

            // AddExecutedCommand is used because the caller has already changed the model before
            // the command was recorded.
            if (command.IsDirty)
                UndoManager.Instance.AddExecutedCommand(command);
        }
    }
}
