/*
 * A workflow step with a name, an order index, and done, enabled and visible flags.
 */
namespace AffinityAnalysis.ViewModel
{
    public interface IWorkflowViewModel
    {
        string Name { get; }
        int Index { get; set; }
        bool IsDone { get; set; }
        bool Enabled { get; set; }
        bool Visible { get; set; }
    }
}
