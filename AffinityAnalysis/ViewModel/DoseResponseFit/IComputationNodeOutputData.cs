namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    /// <summary>
    /// Output data a computation node fills, as ComputationNodesAndOutputDataManager keeps it.
    /// </summary>
    public interface IComputationNodeOutputData
    {
    }
}
