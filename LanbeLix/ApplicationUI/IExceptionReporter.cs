/*
 * Contract for passing an exception to some reporting mechanism.
 */
using System;

namespace LanbeLix.ApplicationUI
{
    public interface IExceptionReporter
    {
        void ReportException(Exception exception);
    }
}
