/*
 * Runs an action synchronously on the current WPF application's dispatcher, and throws
 * InvalidOperationException first when no application exists or it has no dispatcher.
 */
using System;
using System.Windows;

namespace BrinoZo
{
	public class ApplicationDispatcher : IDispatcher
	{
		public void Invoke(Action action)
		{
			if (Application.Current == null)
			{
				throw new InvalidOperationException("You must call this method from within a running WPF application!");
			}

			if (Application.Current.Dispatcher == null)
			{
				throw new InvalidOperationException("You must call this method from within a running WPF application with an active dispatcher!");
			}

			Application.Current.Dispatcher.Invoke(action);
		}
	}
}
