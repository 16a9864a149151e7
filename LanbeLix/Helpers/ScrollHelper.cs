/*
 * Attached ScrollSpeed property that replaces mouse-wheel scrolling of an element's first
 * descendant ScrollViewer with a scaled vertical scroll. Setting the property subscribes
 * PreviewMouseWheel. Each wheel event moves the offset by Delta times the speed divided by 6,
 * limited to the range 0 to ExtentHeight, and marks the event handled.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanbeLix.Helpers
{
    public class ScrollHelper
    {
        public static readonly DependencyProperty ScrollSpeedProperty = DependencyProperty.RegisterAttached("ScrollSpeed", typeof(double), typeof(ScrollHelper), new FrameworkPropertyMetadata((double)1, FrameworkPropertyMetadataOptions.None, OnScrollSpeedChanged));

        public static double GetScrollSpeed(DependencyObject obj)
        {
            return (double)obj.GetValue(ScrollSpeedProperty);
        }

        public static void SetScrollSpeed(DependencyObject obj, double value)
        {
            obj.SetValue(ScrollSpeedProperty, value);
        }

        private static void OnScrollSpeedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var element = o as UIElement;
            if (element != null)
            {
                // The handler reads the speed when each event arrives, so later value changes take
                // effect. Objects that are not UIElements get no handler.
                element.PreviewMouseWheel += OnPreviewMouseWheelScrolled;
            }
        }

        private static void OnPreviewMouseWheelScrolled(object sender, MouseWheelEventArgs e)
        {
            var element = sender as DependencyObject;
            if (element == null)
            {
                return;
            }

            double scrollSpeed = (double) element.GetValue(ScrollSpeedProperty);

            ScrollViewer scrollViewer = element.FindVisualChildren<ScrollViewer>().FirstOrDefault();
            if (scrollViewer != null)
            {
                // Example: one notch with Delta 120 and speed 1 moves the offset 20 toward the
                // top, because a positive Delta lowers it; speed 0.5 moves it 10.
                double scrollViewerOffset = scrollViewer.VerticalOffset - e.Delta * scrollSpeed / 6;

                if (scrollViewerOffset < 0)
                {
                    scrollViewer.ScrollToVerticalOffset(0);
                }
                else if (scrollViewerOffset > scrollViewer.ExtentHeight)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.ExtentHeight);
                }
                else
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewerOffset);
                }
                // Marking the preview event handled keeps the ScrollViewer's own wheel scrolling
                // from adding to this one.
                e.Handled = true;
            }
            else
            {
                // An element with no ScrollViewer below it throws on its first wheel event, not
                // when the property is set.
                throw new System.NotSupportedException("ScrollSpeed Attached Property is not attached to an element containing a ScrollViewer.");
            }
        }
    }
}
