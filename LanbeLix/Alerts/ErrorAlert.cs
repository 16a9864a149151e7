/*
 * Watches trace output for the WPF messages announcing a failure to write to or read from a
 * binding source. It turns the next write after one of them into an exception thrown on the UI
 * dispatcher. Write and WriteLine both feed ParseStringForError. There, a message equal to one of
 * the two prefixes only sets a flag, and the following message is queued as a
 * FailureToUpdateBindingSourceException at Send priority. The flag is never cleared afterwards.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace LanbeLix.Alerts
{
    public class ExceptionDuringBindingAndThrowTraceListener : DefaultTraceListener
    {
        private readonly Dispatcher _dispatcher;
        private bool _crashOnNextWrite;

        private const string FailureToWriteToSourceErrorMessage = "System.Windows.Data Error: 8 : ";
        private const string FailureToReadFromSourceErrorMessage = "System.Windows.Data Error: 17 : ";

        public ExceptionDuringBindingAndThrowTraceListener(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Write(string message)
        {
            ParseStringForError(message);
        }

        public override void WriteLine(string message)
        {
            ParseStringForError(message);
        }

        private void ParseStringForError(string message)
        {
            if (_crashOnNextWrite)
            {
                // BeginInvoke queues the throw, so the exception surfaces on the dispatcher's
                // thread rather than inside the trace call.
                _dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(()
                    => { throw new FailureToUpdateBindingSourceException(message); }));
            }
            // Exact equality, so the prefix arms the flag only when it arrives as a write of its
            // own, separate from the rest of the message.
            if (message == FailureToWriteToSourceErrorMessage || message == FailureToReadFromSourceErrorMessage)
            {
                _crashOnNextWrite = true;
            }
        }
    }

    public class FailureToUpdateBindingSourceException : Exception
    {
        public FailureToUpdateBindingSourceException(string message) : base(message)
        {
        }
    }
}
