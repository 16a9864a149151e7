using System.Collections.Generic;
using MO.AffinityAnalysis.Framework.KDA;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    /// <summary>
    /// Analysis node. ProjectTreeBindableSelectedItemBehavior treats it as the parent of merge set,
    /// run and MST nodes when locating a selection.
    /// </summary>
    public partial interface IAnalysisTreeViewModel : IProjectTreeViewModel
    {
        /// <summary>
        /// Gets or sets the current target value definition.
        /// </summary>
        /// <value>
        /// The current target value definition.
        /// </value>
        TargetKdValueDefinition CurrentTargetValueDefinition { get; set; }

        /// <summary>
        /// Gets the available target value definitions.
        /// </summary>
        /// <value>
        /// The available target value definitions.
        /// </value>
        IList<TargetKdValueDefinition> AvailableTargetValueDefinitions { get; }
    }
}
