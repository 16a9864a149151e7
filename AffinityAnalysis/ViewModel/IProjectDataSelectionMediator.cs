using BrinoZo;

namespace AffinityAnalysis.ViewModel
{
    public interface IProjectDataSelectionMediator
    {
        /// <summary>
        /// used when UC2 is loaded and should include selected folders/files
        /// </summary>
        DelegateCommand<string[]> SwitchToDataSelectionAndLoadCommand { get; }
        /// <summary>
        /// Switches to data selection without loading anything.
        /// </summary>
        void SwitchToDataSelectionView();
        void SwitchToWorkflowStep(IWorkflowViewModel workflowStep);
    }
}
