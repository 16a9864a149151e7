/*
 * Provides two exception reporters: one that ignores exceptions, and one that shows a dialog and
 * then sends the exception to Rollbar. The Rollbar path first pings the Rollbar API host and
 * returns silently if it does not answer within a second. It then configures the Rollbar logger
 * and shows ExceptionUnhandledWindow over the main window. It sends a critical event when the user
 * agrees or the user's domain matches a fixed name, and waits up to two seconds for a successful
 * response. A failure during configuring, showing or sending is traced and rethrown together with
 * the original exception.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Rollbar;
using Rollbar.DTOs;
using Exception = System.Exception;

namespace LanbeLix.ApplicationUI
{
    /// <summary>
    /// Discards every exception it is given.
    /// </summary>
    public class NoopExceptionReporter : IExceptionReporter
    {
        public void ReportException(Exception exception)
        {
        }
    }

    public class RollbarExceptionReporter : IExceptionReporter
    {
        private readonly string _rollbarProjectToken;
        private readonly Window _mainWindow;
        private readonly string _applicationName;

        public RollbarExceptionReporter(string rollbarProjectToken, Window mainWindow, string applicationName)
        {
            _rollbarProjectToken = rollbarProjectToken;
            _mainWindow = mainWindow;
            _applicationName = applicationName;
        }

        public void ReportException(Exception exception)
        {
            ReportExceptionToRollbar(_rollbarProjectToken, _mainWindow, _applicationName, exception);
        }

        /// <summary>
        /// Returns the previous mode, which the caller below discards.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ErrorModes SetErrorMode(ErrorModes uMode);

        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        /// <summary>
        /// Print exception to message window. Use, for example, if application crashes before UI is loaded.
        /// </summary>
        private static void ReportExceptionToRollbar(
            string rollbarProjectToken,
            Window mainWindow,
            string applicationName,
            Exception exception)
        {
            // Stays false on a PingException or a null reply, so an unreachable host skips the
            // whole report, including the dialog.
            bool isRollbarUp = false;

            using (var pingSender = new Ping())
            {
                try
                {
                    PingReply reply = pingSender.Send("api.rollbar.com", 1000);
                    if (reply != null)
                    {
                        isRollbarUp = reply.Status == IPStatus.Success;
                    }
                }
                catch (PingException)
                {
                }
            }

            if (isRollbarUp == false)
            {
                return;
            }

            try
            {
                // The machine name is kept only for users in the fixed domain. Otherwise it stays
                // null, which leaves the person out of the payload, enables the don't-send choice
                // and makes sending depend on the dialog result.
                string pririVikMachineName = Environment.UserDomainName.ToUpperInvariant() == "PRIRIVIK"
                                                   ? Environment.MachineName
                                                   : null;

                var rollbarConfig = new RollbarLoggerConfig(rollbarProjectToken, "production");
                rollbarConfig.RollbarPayloadManipulationOptions.Reconfigure(new RollbarPayloadManipulationOptions(OnTransformRollbarEvent));
                rollbarConfig.RollbarPayloadAdditionOptions.Reconfigure(new RollbarPayloadAdditionOptions(pririVikMachineName != null ? new Person(pririVikMachineName) : null));
                // The shared infrastructure is initialised once per process; later reports reuse
                // it and only reconfigure the logger.
                if (!RollbarInfrastructure.Instance.IsInitialized)
                    RollbarInfrastructure.Instance.Init(new RollbarInfrastructureConfig(rollbarProjectToken, "production"));
                RollbarLocator.RollbarInstance
                              .Configure(rollbarConfig);

                // Show error message window:
                bool? wantsToSend = new ExceptionUnhandledWindow
                {
                    Owner = mainWindow,
                    ExceptionObject = exception,
                    ApplicationName = applicationName,
                    MachineName = pririVikMachineName,
                    DontSendIsEnabled = string.IsNullOrEmpty(pririVikMachineName),
                    DontSendTooltip = string.IsNullOrEmpty(pririVikMachineName)
                        ? null
                        : "Disabled for users of this domain"
                }.ShowDialog();
                
                // Send exception to rollbar:
                bool shouldSendExceptionReport = (wantsToSend == true) || (pririVikMachineName != null);
                // This is needed to avoid Windows Error Reporting dialog in Release mode.
                SetErrorMode(ErrorModes.SEM_NOGPFAULTERRORBOX);
                if (shouldSendExceptionReport)
                {
                    // Signalled from the queue's internal event once a communication event reports
                    // a response error code of 0.
                    ManualResetEvent eventSent = new ManualResetEvent(false);

                    RollbarInfrastructure.Instance.QueueController.InternalEvent += (o, args) =>
                    {
                        var communicationArgs = args as CommunicationEventArgs;

                        if (communicationArgs != null && communicationArgs.Response.Error == 0)
                        {
                            eventSent.Set();
                        }
                    };

                    RollbarLocator.RollbarInstance.Critical(exception);

                    // Waits at most two seconds; on timeout the failure is only traced and the
                    // method returns normally.
                    if (!eventSent.WaitOne(TimeSpan.FromSeconds(2)))
                    {
                        var traceSource = LanbeLixModule.Resolve<TraceSource>();
                        traceSource.TraceEvent(TraceEventType.Error, 0, "Could not send Rollback event! Timeout reached");
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is traced as critical, then rethrown together with the
                // reporting failure in one AggregateException.
                LanbeLixModule.Resolve<TraceSource>().TraceData(TraceEventType.Critical, 0, exception);
                throw new AggregateException(exception, ex);
            }
        }

        /// <summary>
        /// Stamps each outgoing payload with the application's formatted version.
        /// </summary>
        private static void OnTransformRollbarEvent(Payload payload)
        {
            payload.Data.CodeVersion = BrinoZo.PrettyVersion.GetPrettyVersion();
        }
    }
}
