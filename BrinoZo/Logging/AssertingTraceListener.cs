/*
 * A trace listener whose Write and WriteLine throw away every message.
 */
using System.Diagnostics;

namespace BrinoZo.Logging
{
    public class AssertingTraceListener : TraceListener
    {
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }
    }
}
