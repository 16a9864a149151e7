/*
 * Wraps another suspender and forwards every member to it, so disposing the proxy disposes the
 * wrapped suspender, and ResumeTargetOnDispose reads and writes go straight through.
 */
using SciChart.Core.Framework;

namespace AffinityAnalysis.ViewModel.SciChartHelpers
{
	public class ProxySuspender : IUpdateSuspender
	{
		private readonly IUpdateSuspender _internalSuspender;

		public ProxySuspender(IUpdateSuspender internalSuspender)
		{
			_internalSuspender = internalSuspender;
		}

		public void Dispose()
		{
			_internalSuspender.Dispose();
		}

		public bool IsSuspended
		{
			get { return _internalSuspender.IsSuspended; }
		}

		public bool ResumeTargetOnDispose
		{
			get { return _internalSuspender.ResumeTargetOnDispose; }
			set { _internalSuspender.ResumeTargetOnDispose = value; }
		}

		public object Tag
		{
			get { return _internalSuspender.Tag; }
		}
	}
}
