/*
 * Synchronous suspender request: raises SuspenderRequested and returns what a handler put in the
 * event args, or an EmptySuspender when there is no subscriber or none was supplied.
 */
using SciChart.Core.Framework;
using AffinityAnalysis.Views.Helpers;

namespace AffinityAnalysis.ViewModel.SciChartHelpers
{
	public class SciChartSurfaceSuspenderRequester : ISciChartSurfaceSuspenderRequester
	{
		public event SuspenderRequestedEventHandler SuspenderRequested;

		public IUpdateSuspender GetSuspender()
		{
			SuspenderRequestedEventHandler handler = SuspenderRequested;
			IUpdateSuspender suspender = null;
			if (handler != null)
			{
				SuspenderRequestedEventArgs args = new SuspenderRequestedEventArgs();
				// All handlers share one args object, so with several subscribers the last one to
				// set UpdateSuspender wins.
				handler(this, args);
				suspender = args.UpdateSuspender;
			}

			if (suspender == null)
				suspender = new EmptySuspender();

			return suspender;
		}
	}
}
