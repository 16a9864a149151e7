/*
 * Reference-counting busy flag. Enter increments the count and returns the monitor itself, so
 * disposing it in a using block decrements the count again. BusyChanged fires only when the count
 * moves between 0 and 1.
 */
using System;
using System.Threading;

namespace BrinoZo
{
	public class SimpleMonitor : IDisposable
	{
		private int _busyCount;

		public bool Busy { get { return _busyCount > 0; } }

		public event MonitorBusyEventHandler BusyChanged;

		protected virtual void OnBusyChanged(bool busyState)
		{
			MonitorBusyEventHandler handler = BusyChanged;
			if (handler != null) handler(this, new MonitorBusyStateEventArgs(busyState));
		}

		// called to set busy to true
		public IDisposable Enter()
		{
			// Only the first of nested Enter calls raises the event. For example, two Enters
			// followed by one Dispose leave Busy true and raise nothing further.
			if (Interlocked.Increment(ref _busyCount) == 1)
				OnBusyChanged(true);
			return this;
		}

		public void Dispose()
		{
			// called when busy is finished
			if (Interlocked.Decrement(ref _busyCount) == 0)
				OnBusyChanged(false);
		}
	}

	public class MonitorBusyStateEventArgs : EventArgs
	{
		public MonitorBusyStateEventArgs(bool busyState)
		{
			BusyState = busyState;
		}

		public bool BusyState { get; private set; }
	}
}
