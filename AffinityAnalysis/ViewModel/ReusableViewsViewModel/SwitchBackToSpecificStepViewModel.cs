/*
 * Offers a command that moves the main window back to a fixed workflow step through the undo
 * manager.
 */
using BrinoZo;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.ReusableViewsViewModel
{
	public class SwitchBackToSpecificStepViewModel
	{
		public DelegateCommand SwitchBackToWorkflowStepCommand { get; private set; }

		private readonly MainWindowViewModel _mainWindowViewModel;
		private readonly BaseWorkflowStepViewModel _targetWorkflowStep;

		public SwitchBackToSpecificStepViewModel(MainWindowViewModel mainWindowViewModel, BaseWorkflowStepViewModel targetWorkflowStep)
		{
			_mainWindowViewModel = mainWindowViewModel;
			_targetWorkflowStep = targetWorkflowStep;

			SwitchBackToWorkflowStepCommand = new DelegateCommand(SwitchToBackToTargetStep);
		}

		private void SwitchToBackToTargetStep()
		{
			// Wrapping the step change in a property undoable command lets undo restore the
			// previous CurrentWorkflowStep; AddCommandAndExecute both records the command and
			// applies it.
			PropertyUndoableCommand undoableCommand = PropertyUndoableCommand.CreatePropertyUndoableCommand(_mainWindowViewModel,
					() => _mainWindowViewModel.CurrentWorkflowStep, _targetWorkflowStep, "Changed Workflow Step");
				UndoManager.Instance.AddCommandAndExecute(undoableCommand);
		}
	}
}
