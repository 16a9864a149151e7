/*
 * Picks a style by series view model type: point-marker dot series get
 * DefaultFluorescenceDotStyle, data-storage-run series get DataStorageRunsFluorescenceStyle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AffinityAnalysis.ViewModel.Charts;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    /// <summary>
    /// Style selector for the dots on the scatter chart of raw data inspection "Fluorescence" (Sample Details tab)
    /// </summary>
    public class FluorescenceDotStyleSelector : StyleSelector
    {
        public Style DefaultFluorescenceDotStyle { get; set; }
        public Style DataStorageRunsFluorescenceStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is FluorescenceDotWithPointMarkersViewModel)
            {
                return DefaultFluorescenceDotStyle;
            }
            if (item is InitialFluorescenceFromDataStorageRunSeriesViewModel)
            {
                return DataStorageRunsFluorescenceStyle;
            }
            // Any other item, including null, throws, so a new series view model type needs its
            // own branch and style here.
            throw new NotSupportedException("There is a new type of ViewModel for the RenderableSeries. We need to implement it");
        }
    }
}
