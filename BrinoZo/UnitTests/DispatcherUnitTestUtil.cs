/*
 * Runs the current thread's dispatcher queue until the work queued ahead of a Background-priority
 * callback is done. That callback ends a nested frame, and PushFrame blocks until it does.
 */
using System.Security.Permissions;
using System.Windows.Threading;

namespace BrinoZo.UnitTests
{
    public static class DispatcherUnitTestUtil
    {
        [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            // Queued at Background priority, so items of higher priority already waiting run
            // before the frame is ended.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Setting Continue to false makes PushFrame return. The null return only satisfies the
        /// callback's signature.
        /// </summary>
        private static object ExitFrame(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;
            return null;
        }
    }
}
