using System.Collections.Generic;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Defines methods to support comparisons for remove operations for <see cref="RunDataSelectionViewModel"/> 
    /// collections; that is, methods used to exclude decisions in the data selection.
    /// </summary>
    public class RunDataSelectionEqualityComparer : IEqualityComparer<RunDataSelectionViewModel>
    {
        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <remarks>
        /// Current implemenation is fast for the known use cases, because it concentrates 
        /// on the unique difference within the collection operation:
        /// The new data selection and the old one are likely to have different TimeStamps. 
        /// All other permutations of differences should be covered by the no runs in merge
        /// set check.
        /// </remarks>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(RunDataSelectionViewModel x, RunDataSelectionViewModel y)
        {
            // Two selections count as equal when their models give the same unique content id; the
            // view-model instances themselves may differ.
            return x.Model.GetUniqueContentId() == y.Model.GetUniqueContentId();
        }

        /// <summary>
        /// Returns a hash code for the specified object, based on its unique content id.
        /// </summary>
        /// <param name="obj">The <see cref="RunDataSelectionViewModel"/> for which a hash code is to be returned.</param>
        /// <returns></returns>
        public int GetHashCode(RunDataSelectionViewModel obj)
        {
            // This hash comes from the content id, so two equal selections hash the same and
            // hash-based lookups find them.
            return obj.Model.GetUniqueContentId().GetHashCode();
        }
    }
}
