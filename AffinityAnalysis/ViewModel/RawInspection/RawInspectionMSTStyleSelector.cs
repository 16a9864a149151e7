/*
 * Picks the chart style for a raw-inspection series view model by its runtime type: the default
 * MST trace style, or the data-storage style for out-of-context curves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AffinityAnalysis.ViewModel.Charts;

namespace AffinityAnalysis.ViewModel.RawInspection
{
	public class RawInspectionMSTStyleSelector : StyleSelector
	{
		public Style DefaultMSTTraceStyle { get; set; }
		public Style DataStorageMSTTraceStyle { get; set; }


		public override Style SelectStyle(object item, DependencyObject container)
		{
			if (item is DoseResponseMSTTraceViewModel)
			{
				return DefaultMSTTraceStyle;
			}

			if (item is OutOfContextMSTCurveViewModel)
			{
				return DataStorageMSTTraceStyle;
			}

			// Any other series view model type throws, so a new type needs its own branch here.
			throw new NotSupportedException("There is a new type of ViewModel for the RenderableSeries. We need to implement it");
		}
	}
}
