/*
 * Base listener that buffers Write fragments until WriteLine. It then passes the joined text to
 * the subclass's CreateAlertWithMessage and adds any non-null result to the ErrorManager's alert
 * collection.
 */
using System.Diagnostics;
using System.Text;

namespace LanbeLix.Alerts
{
    public abstract class WPFAlertsTraceListener : DefaultTraceListener
    {
        private readonly ErrorManager _ErrorManager;

        private readonly StringBuilder _Message = new StringBuilder();

        protected WPFAlertsTraceListener(ErrorManager errorManager)
        {
            _ErrorManager = errorManager;
        }

        public override void Write(string message)
        {
            _Message.Append(message);
        }

        public override void WriteLine(string message)
        {
            _Message.Append(message);
            string fullMessage = _Message.ToString();
            // Clearing the buffer before building the alert keeps the next message from starting
            // with this one's text.
            _Message.Length = 0;

            AlertElement alert = CreateAlertWithMessage(fullMessage);
            if (alert != null)
            {
                _ErrorManager.Alerts.Add(alert);
            }
        }

        protected abstract AlertElement CreateAlertWithMessage(string message);
    }
}
