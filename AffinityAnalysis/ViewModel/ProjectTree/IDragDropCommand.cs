using BrinoZo;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    /// <summary>
    /// A reorder by drag and drop, executed with where the dragged item comes from and where it is
    /// dropped.
    /// </summary>
    public interface IDragDropCommand : ICommand<DragDropCommandParameters>
    {
    }

    /// <summary>
    /// The list and index the dragged item leaves, and the list and index it is dropped at.
    /// </summary>
    public class DragDropCommandParameters
    {
        public object SourceList { get; set; }
        public int SourceIndex { get; set; }
        public object TargetList { get; set; }
        public int TargetIndex { get; set; }
    }
}
