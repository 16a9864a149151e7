/*
 * Attached behaviour that centres a window whenever its size changes. It centres over the owner
 * window, or over the desktop work area when there is no owner. Setting CenterOnSizeChange to true
 * subscribes to the window's SizeChanged, and false unsubscribes; non-Window targets are ignored.
 * While the handler moves the window, the read-only IsRelocatingWindow is true, so location-change
 * handlers can tell these moves from the user's.
 */
using System.Windows;

namespace LanbeLix.ApplicationUI
{
    public static class CenterOnSizeChangeBehaviour
    {
        public static readonly DependencyProperty CenterOnSizeChangeProperty =
            DependencyProperty.RegisterAttached("CenterOnSizeChange",
                                                typeof(bool),
                                                typeof(CenterOnSizeChangeBehaviour),
                                                new UIPropertyMetadata(false, OnCenterOnSizeChangePropertyChanged));

        public static bool GetCenterOnSizeChange(DependencyObject obj)
        {
            return (bool)obj.GetValue(CenterOnSizeChangeProperty);
        }

        public static void SetCenterOnSizeChange(DependencyObject obj, bool value)
        {
            obj.SetValue(CenterOnSizeChangeProperty, value);
        }

        /// <summary>
        /// Registered read-only, so only this class can set the value, through this private key.
        /// </summary>
        private static readonly DependencyPropertyKey IsRelocatingWindowPropertyKey = DependencyProperty.RegisterAttachedReadOnly("IsRelocatingWindow", typeof(bool), typeof(CenterOnSizeChangeBehaviour), new PropertyMetadata(false));

        public static readonly DependencyProperty IsRelocatingWindowProperty = IsRelocatingWindowPropertyKey.DependencyProperty;

        private static void SetIsRelocatingWindow(DependencyObject element, bool value)
        {
            element.SetValue(IsRelocatingWindowPropertyKey, value);
        }

        public static bool GetIsRelocatingWindow(DependencyObject element)
        {
            return (bool)element.GetValue(IsRelocatingWindowProperty);
        }

        static void OnCenterOnSizeChangePropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
            var window = dpo as Window;
            if (window != null)
            {
                if ((bool)args.NewValue)
                    window.SizeChanged += OnWindowSizeChanged;
                else
                    window.SizeChanged -= OnWindowSizeChanged;
            }
        }

        private static void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var window = (Window)sender;
            SetIsRelocatingWindow(window, true);
            // Switched to Manual so that the Left and Top assigned below decide the position.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            Rect workArea;
            if (window.Owner != null)
            {
                // The owner's outer bounds, from its position and actual size, become the area to
                // centre in.
                workArea = new Rect(new Point(window.Owner.Left, window.Owner.Top), new Size(window.Owner.ActualWidth, window.Owner.ActualHeight));
            }
            else
            {
                workArea = SystemParameters.WorkArea;
            }
            // For a work area 1000 wide at left 100 and a window 400 wide, Left = (1000 - 400) / 2
            // + 100 = 400.
            window.Left = (workArea.Width - window.ActualWidth) / 2 + workArea.Left;
            window.Top = (workArea.Height - window.ActualHeight) / 2 + workArea.Top;
            SetIsRelocatingWindow(window, false);
        }
    }
}
