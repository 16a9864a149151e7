/*
 * Lets other view models change the main window's current workflow step through undoable property
 * commands on MainWindowViewModel.CurrentWorkflowStep, which makes each step change revertible.
 * The loading command wraps the switch to data selection and the opening of the dropped or given
 * files in one undo group. A second implementation accepts the same calls and does nothing.
 */
using System.Collections.Generic;
using BrinoZo;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel
{
    public class ProjectDataSelectionMediator : IProjectDataSelectionMediator
    {
        private readonly MainWindowViewModel _mainWindowViewModel;
        private readonly DataSelectionViewModel _targetWorkflowStep;
        public DelegateCommand<string[]> SwitchToDataSelectionAndLoadCommand
        {
            get;
            private set;
        }

        public ProjectDataSelectionMediator(MainWindowViewModel mainWindowViewModel, DataSelectionViewModel targetWorkflowStep)
        {
            _mainWindowViewModel = mainWindowViewModel;
            _targetWorkflowStep = targetWorkflowStep;
            // The command takes an array of paths and forwards it to SwitchToDataSelectionAndLoad.
            SwitchToDataSelectionAndLoadCommand = new DelegateCommand<string[]>(SwitchToDataSelectionAndLoad);
        }

        public void SwitchToDataSelectionView()
        {
            // The target is always the data selection step passed to the constructor, whatever
            // step is currently shown.
            PropertyUndoableCommand command = PropertyUndoableCommand.CreatePropertyUndoableCommand(_mainWindowViewModel, 
                () => _mainWindowViewModel.CurrentWorkflowStep,
                _targetWorkflowStep, "Changed Workflow Step to DataSelection");
            UndoManager.Instance.AddCommandAndExecute(command);
        }
        public void SwitchToWorkflowStep(IWorkflowViewModel workflowStep)
        {
            PropertyUndoableCommand command = PropertyUndoableCommand.CreatePropertyUndoableCommand(_mainWindowViewModel,
                ()=> _mainWindowViewModel.CurrentWorkflowStep,
                workflowStep, "Changed Workflow Step");
            UndoManager.Instance.AddCommandAndExecute(command);
        }

        private void SwitchToDataSelectionAndLoad(string[] paths)
        {
            // Disposing the group at the end of the using block closes it, so the step switch and
            // the file loading are undone together.
            using (UndoManager.Instance.StartGroupCommand())
            {
                // Switch to data selection
                PropertyUndoableCommand command = PropertyUndoableCommand.CreatePropertyUndoableCommand(_mainWindowViewModel, () => _mainWindowViewModel.CurrentWorkflowStep,
                    _targetWorkflowStep, "Changed Workflow Step to DataSelection and Load");

                UndoManager.Instance.AddCommandAndExecute(command);

                // Load files
                var validPaths = new List<string>();
                // Only paths the data selection step reports it can open are kept. If none
                // qualify, OpenDataFiles still receives an empty list.
                foreach (string path in paths)
                {
                    if (_targetWorkflowStep.CanOpenFile(path))
                        validPaths.Add(path);
                }

                _targetWorkflowStep.OpenDataFiles(validPaths);
            }
        }
    }

    public class FakeProjectDataSelectionMediator : IProjectDataSelectionMediator
    {
        public FakeProjectDataSelectionMediator()
        {
            // The command runs a body that ignores its argument, so binding it to any path array
            // has no effect.
            SwitchToDataSelectionAndLoadCommand = new DelegateCommand<string[]>((stuff) => { });
        }

        public DelegateCommand<string[]> SwitchToDataSelectionAndLoadCommand { get; private set; }

        public void SwitchToDataSelectionView()
        {
        }
        public void SwitchToWorkflowStep(IWorkflowViewModel workflowStep)
        {
        }
    }
}
