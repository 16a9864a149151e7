using System;
using System.Windows;
using System.Windows.Controls;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Selects a style for a view model to display
    /// </summary>
    public class DataSelectionThumbnailStyleSelector : StyleSelector
    {
        /// <summary>
        /// Gets or sets the MST or cap scan trace style.
        /// </summary>
        public Style MSTOrCapScanTraceStyle { get; set; }

        /// <summary>
        /// Gets or sets the dose response style.
        /// </summary>
        public Style DoseResponseStyle { get; set; }

        /// <summary>
        /// Gets or sets the initial fluorescence style.
        /// </summary>
        public Style InitialFluorescenceStyle { get; set; }

        /// <summary>
        /// Gets or sets the invisible initial fluorescence style.
        /// </summary>
        public Style InvisibleInitialFluorescenceStyle { get; set; }

        /// <summary>
        /// Selects the style.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="container">The container.</param>
        /// <returns></returns>
        /// <exception cref="System.NotSupportedException">There is a new type of ViewModel for the RenderableSeries. We need to implement it</exception>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            // The checks use exact view-model types, so each series type maps to exactly one style
            // property, and any of those styles may be null if it was not set.
            if (item is DataSelectionMSTTraceViewModel)
            {
                return MSTOrCapScanTraceStyle;
            }
            if (item is DataSelectionDoseResponseViewModel)
            {
                return DoseResponseStyle;
            }
            if (item is DataSelectionIniFluoViewModel)
            {
                return InitialFluorescenceStyle;
            }
            if (item is DataSelectionInvisIniFluoViewModel)
            {
                return InvisibleInitialFluorescenceStyle;
            }

            // Any other series view model throws here, so each new series type needs its own
            // branch before it can appear in the thumbnail.
            throw new NotSupportedException("There is a new type of ViewModel for the RenderableSeries. We need to implement it");
        }
    }
}
