/*
 * Picks the chart style for MST trace series: a DoseResponseMSTTraceViewModel gets
 * DoseResponseMSTStyle, and any other item type raises an exception rather than falling back to a
 * default style.
 */
namespace AffinityAnalysis.ViewModel
{
    using AffinityAnalysis.ViewModel.Charts;
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class DoseResponseMSTTracesStyleSelector : StyleSelector
    {
        #region P U B L I C   P R O P E R T I E S

        public Style DoseResponseMSTStyle { get; set; }
        
        #endregion
        
        #region M E T H O D S

        public override Style SelectStyle(object item, DependencyObject container)
        {
            Style result;

            if (item is DoseResponseMSTTraceViewModel)
            {
                result = DoseResponseMSTStyle;
            }
            else
            {
                // There is no fallback style, so each new series view model type needs its own
                // branch here before it can be shown.
                throw new NotSupportedException("There is a new type of ViewModel for the RenderableSeries. We need to implement it");
            }

            return result;
            
        }
        
        #endregion
    }
}
