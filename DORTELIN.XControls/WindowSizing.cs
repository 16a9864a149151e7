/*
 * Hooks a WPF window's native message handling so that a maximized window fills the work area of
 * the monitor it is on, and so that moves that also propose a size smaller than MinWidth or
 * MinHeight are raised to those limits. WindowInitialized adds WindowProc to the window's
 * HwndSource. WindowProc passes WM_GETMINMAXINFO to WmGetMinMaxInfo and WM_WINDOWPOSCHANGING to
 * DragHook, and each edits the native structure behind lParam in place. WmGetMinMaxInfo takes the
 * maximized position and size from the monitor's work area. AdjustWorkingAreaForAutoHide then
 * trims them when an auto-hidden taskbar is on that same monitor.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DORTELIN.XControls
{
    /// <summary>
    ///     Manages WindowSizing
    /// </summary>
    public static class WindowSizing
    {
        /// <summary>
        /// Passed to MonitorFromWindow so that a window lying on no monitor still gets the nearest
        /// monitor handle instead of none.
        /// </summary>
        private const int MonitorDefaultToNearest = 2;
        private static Window _window;

        /// <summary>
        /// Used here twice: once to read the taskbar rectangle into APPBARDATA.rc, and once to read
        /// the taskbar's state bits, which come back as the return value.
        /// </summary>
        [DllImport("shell32", CallingConvention = CallingConvention.StdCall)]
        public static extern int SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        [DllImport("user32", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32")]
        internal static extern bool GetMonitorInfo(
            IntPtr hMonitor,
            MONITORINFO lpmi);

        [DllImport("user32")]
        internal static extern IntPtr MonitorFromWindow(
            IntPtr handle,
            int flags);

        #region Structs

        /// <summary>
        /// cbSize starts as the marshalled size of this class, because GetMonitorInfo expects the
        /// size field to be set before it fills rcMonitor and rcWork.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO
        {
            public int cbSize = Marshal.SizeOf(typeof (MONITORINFO));
            public RECT rcMonitor = new RECT();
            public RECT rcWork = new RECT();
            public int dwFlags = 0;
        }

        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        public enum ABEdge : int
        {
            ABE_LEFT = 0,
            ABE_TOP = 1,
            ABE_RIGHT = 2,
            ABE_BOTTOM = 3
        }

        /// <summary>
        /// Values follow implicit numbering from zero, so ABM_GETSTATE is 4 and ABM_GETTASKBARPOS
        /// is 5; inserting or reordering members changes the numbers sent to SHAppBarMessage.
        /// </summary>
        public enum ABMsg : int
        {
            ABM_NEW = 0,
            ABM_REMOVE,
            ABM_QUERYPOS,
            ABM_SETPOS,
            ABM_GETSTATE,
            ABM_GETTASKBARPOS,
            ABM_ACTIVATE,
            ABM_GETAUTOHIDEBAR,
            ABM_SETAUTOHIDEBAR,
            ABM_WINDOWPOSCHANGED,
            ABM_SETSTATE
        }

        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public bool lParam;
        }

        /// <summary>
        /// Mirrors the native layout field by field, since WmGetMinMaxInfo reads and writes it
        /// through the raw lParam pointer; the field order must not change.
        /// </summary>
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        #endregion

        /// <summary>
        /// Returns mmi unchanged unless the taskbar is on the window's monitor and set to
        /// auto-hide. In that case it removes 2 pixels from the maximized and maximum-track size
        /// along the taskbar's axis, and for a left or top taskbar it also shifts the maximized
        /// position by 2, so a 2-pixel strip on that edge stays uncovered. Example: a bottom
        /// taskbar with ptMaxSize.y 1080 gives 1078, and the position does not move.
        /// </summary>
        private static MINMAXINFO AdjustWorkingAreaForAutoHide(IntPtr monitorContainingApplication, MINMAXINFO mmi)
        {
            // Shell_TrayWnd is the taskbar's window class; its monitor handle is compared with the
            // monitor that holds the application window.
            IntPtr hwnd = FindWindow("Shell_TrayWnd", null);
            IntPtr monitorWithTaskbarOnIt = MonitorFromWindow(hwnd, MonitorDefaultToNearest);

            if (!monitorContainingApplication.Equals(monitorWithTaskbarOnIt))
                return mmi;

            APPBARDATA abd = new APPBARDATA();
            abd.cbSize = Marshal.SizeOf(abd);
            abd.hWnd = hwnd;

            // Fills abd.rc with the taskbar rectangle, and GetEdge infers the edge from that
            // rectangle's shape.
            SHAppBarMessage((int) ABMsg.ABM_GETTASKBARPOS, ref abd);
            int uEdge = GetEdge(abd.rc);

            // ABM_GETSTATE returns a bit mask. Only the auto-hide bit (ABS_AUTOHIDE, 0x1)
            // counts as true here; always-on-top is ignored.
            bool autoHide = (SHAppBarMessage((int) ABMsg.ABM_GETSTATE, ref abd) & 0x1) != 0;
            if (!autoHide)
                return mmi;
            switch (uEdge)
            {
                case (int) ABEdge.ABE_LEFT:
                    mmi.ptMaxPosition.x += 2;
                    mmi.ptMaxTrackSize.x -= 2;
                    mmi.ptMaxSize.x -= 2;
                    break;
                case (int) ABEdge.ABE_RIGHT:
                    mmi.ptMaxSize.x -= 2;
                    mmi.ptMaxTrackSize.x -= 2;
                    break;
                case (int) ABEdge.ABE_TOP:
                    mmi.ptMaxPosition.y += 2;
                    mmi.ptMaxTrackSize.y -= 2;
                    mmi.ptMaxSize.y -= 2;
                    break;
                case (int) ABEdge.ABE_BOTTOM:
                    mmi.ptMaxSize.y -= 2;
                    mmi.ptMaxTrackSize.y -= 2;
                    break;
                default:
                    return mmi;
            }

            return mmi;
        }

        /// <summary>
        /// Infers the edge from the rectangle (left, top, right, bottom) alone. (0,0,40,1080) has
        /// top equal to left and is taller than wide, giving LEFT. (0,0,1920,40) is wider than
        /// tall, giving TOP. (0,1040,1920,1080) has top greater than left, giving BOTTOM.
        /// (1880,0,1920,1080) matches none of these and falls through to RIGHT.
        /// </summary>
        private static int GetEdge(RECT rc)
        {
            int uEdge = -1;
            if (rc.top == rc.left && rc.bottom > rc.right)
            {
                uEdge = (int) ABEdge.ABE_LEFT;
            }
            else if (rc.top == rc.left && rc.bottom < rc.right)
            {
                uEdge = (int) ABEdge.ABE_TOP;
            }
            else if (rc.top > rc.left)
            {
                uEdge = (int) ABEdge.ABE_BOTTOM;
            }
            else
            {
                uEdge = (int) ABEdge.ABE_RIGHT;
            }
            return uEdge;
        }

        /// <summary>
        /// If no HwndSource is found for the window's handle, no hook is added and the window keeps
        /// the default sizing behaviour, so this must be called once the handle exists.
        /// </summary>
        public static void WindowInitialized(Window window)
        {
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            if (source == null)
                return;
            source.AddHook(new HwndSourceHook(WindowProc));
            _window = window;
        }

        /// <summary>
        /// Both handled messages are marked handled so WPF does no further processing of them, and
        /// zero is returned for every message.
        /// </summary>
        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch ((WM) msg)
            {
                case WM.GETMINMAXINFO:
                    WmGetMinMaxInfo(hwnd, lParam);
                    handled = true;
                    break;
                case WM.WINDOWPOSCHANGING:
                    DragHook(hwnd, lParam);
                    handled = true;
                    break;
            }

            return new IntPtr(0);
        }

        private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            // Works on a managed copy of the structure; the StructureToPtr call at the end is what
            // makes the edits reach Windows.
            MINMAXINFO mmi = (MINMAXINFO) Marshal.PtrToStructure(lParam, typeof (MINMAXINFO));

            // Adjust the maximized size and position to fit the work area of the correct monitor
            IntPtr monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);

            // When no monitor is found, the structure is written back exactly as it was read.
            if (monitor != IntPtr.Zero)
            {
                MONITORINFO monitorInfo = new MONITORINFO();
                GetMonitorInfo(monitor, monitorInfo);
                RECT rcWorkArea = monitorInfo.rcWork;
                RECT rcMonitorArea = monitorInfo.rcMonitor;
                // The position is relative to the monitor's origin. Example: a monitor starting at
                // left 1920 with a 40-pixel left taskbar has a work area starting at 1960, so x
                // becomes 40 and ptMaxSize.x is the work-area width.
                mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);

                mmi = AdjustWorkingAreaForAutoHide(monitor, mmi);
            }

            Marshal.StructureToPtr(mmi, lParam, true);
        }

        internal struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public int flags;
        }

        internal enum WM
        {
            WINDOWPOSCHANGING = 0x0046,
            GETMINMAXINFO = 0x0024
        }

        private enum SWP : uint
        {
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            NOREDRAW = 0x0008,
            NOACTIVATE = 0x0010,
            FRAMECHANGED = 0x0020,
            SHOWWINDOW = 0x0040,
            HIDEWINDOW = 0x0080,
            NOCOPYBITS = 0x0100,
            NOOWNERZORDER = 0x0200,
            NOSENDCHANGING = 0x0400
        }

        /// <summary>
        /// Skips the check entirely when NOMOVE is set, so pure resizes are not clamped here.
        /// Otherwise cx and cy are raised to MinWidth and MinHeight, truncated to int, and the
        /// structure is written back only when one of them changed. Example: MinWidth 300 with a
        /// proposed cx of 250 sends 300.
        /// </summary>
        private static void DragHook(IntPtr hwnd, IntPtr lParam)
        {
            WINDOWPOS wp = (WINDOWPOS) Marshal.PtrToStructure(lParam, typeof (WINDOWPOS));

            if ((wp.flags & (int) SWP.NOMOVE) != 0)
                return;

            HwndSource source = HwndSource.FromHwnd(hwnd);
            if (source == null)
                return;

            Window window = (Window) source.RootVisual;
            if (window == null)
                return;

            // Make sure the proposed size is larger than the minimum size
            bool changedPos = false;

            if (wp.cx < window.MinWidth)
            {
                wp.cx = (int) window.MinWidth;
                changedPos = true;
            }

            if (wp.cy < window.MinHeight)
            {
                wp.cy = (int) window.MinHeight;
                changedPos = true;
            }

            if (!changedPos)
                return;

            Marshal.StructureToPtr(wp, lParam, true);
        }
    }
}
