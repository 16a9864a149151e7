/*
 * A covariant, read-only holder for the output data of a computation node.
 */
namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public interface IComputationNodeDataContainer<out T>
    {
        T OutputData { get; }
    }
}
