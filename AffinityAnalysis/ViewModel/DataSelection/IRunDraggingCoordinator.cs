/*
 * A drag context for runs: a drag starts from either a data storage run or a project tree run, and
 * StopDragging ends it.
 */
using LanveRo.Model;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public interface IRunDraggingCoordinator : IDraggingContext
    {
        //call by RunDataSelectionViewModel
        void DragDataStorageRun(RunDataSelectionViewModel run);
        void DragProjectTreeRun(ProjectTree.RunTreeViewModel run);
        void StopDragging();
    }
}
