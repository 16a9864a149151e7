/*
 * An extension that lets callers write using (source.ActivityScope(name)) to open a correlation
 * activity.
 */
using System.Diagnostics;

namespace BrinoZo.Logging
{
    public static class TraceSourceExtensions
    {
        public static ActivityScope ActivityScope(this TraceSource traceSource, string activityName)
        {
            return new ActivityScope(traceSource, activityName);
        }
    }
}
