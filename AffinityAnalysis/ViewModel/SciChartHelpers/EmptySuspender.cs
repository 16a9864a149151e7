/*
 * No-op suspender: it reports not suspended, has no tag, and disposing it does nothing, so it can
 * fill any place that needs a suspender.
 */
using SciChart.Core.Framework;

namespace AffinityAnalysis.ViewModel.SciChartHelpers
{
	public class EmptySuspender : IUpdateSuspender
	{ 
		public void Dispose()
		{

		}

		public bool IsSuspended
		{
			get { return false; }
		}

		public bool ResumeTargetOnDispose { get; set; }

		public object Tag
		{
			get { return null; }
		}
	}
}
