namespace AffinityAnalysis.ViewModel.ProjectTree
{
    /// <summary>
    /// A node of the project tree.
    /// </summary>
    public interface IProjectTreeViewModel
    {
    }
}
