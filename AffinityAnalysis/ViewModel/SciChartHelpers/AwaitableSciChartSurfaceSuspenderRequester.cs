/*
 * Hands out update suspenders supplied by whoever subscribes to SuspenderRequested, and lets
 * callers ask before any subscriber exists. GetSuspenderAsync completes at once when a handler is
 * attached; otherwise it queues a TaskCompletionSource that the event's add accessor completes as
 * soon as a handler subscribes. The shared lock makes queuing and flushing atomic, so a request
 * cannot slip in between a subscription and its flush.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SciChart.Core.Framework;
using AffinityAnalysis.Views.Helpers;

namespace AffinityAnalysis.ViewModel.SciChartHelpers
{
	public class AwaitableSciChartSurfaceSuspenderRequester : ISciChartSurfaceSuspenderRequester
	{
		public event SuspenderRequestedEventHandler SuspenderRequested
		{
			add
			{
				lock(_taskSourceLock)
				{
					_SuspenderRequested += value;
					// Each pending request gets its own suspender from GetSuspender, which
					// substitutes an EmptySuspender if the new handler supplies none.
					_taskToGetSuspenderList.ForEach(task => task.SetResult(GetSuspender()));
					_taskToGetSuspenderList.Clear();
				}
			}
			remove {
				_SuspenderRequested -= value;
			}

		}

		private event SuspenderRequestedEventHandler _SuspenderRequested;

		public IUpdateSuspender GetSuspender()
		{
			SuspenderRequestedEventHandler handler = _SuspenderRequested;
			IUpdateSuspender suspender = null;
			if (handler != null)
			{
				SuspenderRequestedEventArgs args = new SuspenderRequestedEventArgs();
				handler(this, args);
				suspender = args.UpdateSuspender;
			}

			// Callers can dispose the result without a null check.
			if (suspender == null)
				suspender = new EmptySuspender();

			return suspender;
		}

		readonly object _taskSourceLock = new object();
		private readonly List<TaskCompletionSource<IUpdateSuspender>> _taskToGetSuspenderList = new List<TaskCompletionSource<IUpdateSuspender>>();
		public Task<IUpdateSuspender> GetSuspenderAsync()
		{
			lock (_taskSourceLock)
			{
				SuspenderRequestedEventHandler handler = _SuspenderRequested;
				if (handler != null)
				{
					SuspenderRequestedEventArgs args = new SuspenderRequestedEventArgs();
					handler(this, args);
					// The handler's value is returned as is, without the EmptySuspender
					// substitution that GetSuspender applies.
					return Task.FromResult(args.UpdateSuspender);
				}
				else
				{
					TaskCompletionSource<IUpdateSuspender> taskSource = new TaskCompletionSource<IUpdateSuspender>();
					_taskToGetSuspenderList.Add(taskSource);
					return taskSource.Task;
				}
			}
		}
	}
}
