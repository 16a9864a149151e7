/*
 * Mouse-wheel zoom modifier for charts with a second X axis. A wheel event over that axis is
 * mapped to the matching point on the primary X axis. The second axis then gets the primary's
 * visible range before the base modifier zooms.
 */
using System.Linq;
using System.Windows;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;

namespace LanbeLix.Helpers
{
    public class DisableAutoZoomAndSynchronizeSecondAxisMouseWheelZoomModifier : DisableAutoZoomMouseWheelZoomModifier
    {
        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            IAxis primaryXAxis = this.XAxis;
            IAxis secondAxis = this.XAxes.FirstOrDefault(a => a != primaryXAxis);
            if (secondAxis != null)
            {
                Rect primaryXAxisBounds = primaryXAxis.GetBoundsRelativeTo(RootGrid);
                Rect secondAxisBounds = secondAxis.GetBoundsRelativeTo(RootGrid);

                if (e.MousePoint.X > secondAxisBounds.Left && e.MousePoint.X < secondAxisBounds.Right)
                {
                    // The mapping is linear by relative position. With the second axis spanning
                    // 100–300 and the primary 0–800, a mouse X of 200 (halfway) becomes 0 + 100 ×
                    // 800 / 200 = 400.
                    double xPoint =  primaryXAxisBounds.Left + (e.MousePoint.X - secondAxisBounds.Left)*(primaryXAxisBounds.Right - primaryXAxisBounds.Left)/(secondAxisBounds.Right - secondAxisBounds.Left);
                    e.MousePoint = new Point(xPoint, e.MousePoint.Y);
                }

                // The range is copied before the base zoom runs, so the second axis gets the
                // primary's range from before this event.
                secondAxis.VisibleRange = primaryXAxis.VisibleRange;
            }

            base.OnModifierMouseWheel(e);
        }
    }
}
