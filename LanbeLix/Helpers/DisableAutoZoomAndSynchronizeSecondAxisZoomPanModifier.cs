/*
 * Pan modifier that keeps a second X axis in step with the primary one. The axis under the drag's
 * start point is the source, and its visible range is copied to the other axis before the base
 * modifier pans.
 */
using System.Linq;
using System.Windows;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Framework;

namespace LanbeLix.Helpers
{
    public class DisableAutoZoomAndSynchronizeSecondAxisZoomPanModifier : DisableAutoZoomZoomPanModifier
    {
        public override void Pan(Point currentPoint, Point lastPoint, Point startPoint)
        {
            IAxis primaryXAxis = this.XAxis;
            IAxis secondAxis = this.XAxes.FirstOrDefault(a => a != primaryXAxis);
            if (secondAxis != null)
            {
                Rect primaryXAxisBounds = primaryXAxis.GetBoundsRelativeTo(RootGrid);
                Rect secondAxisBounds = secondAxis.GetBoundsRelativeTo(RootGrid);

                // The start point, not the current point, decides the source, so a drag keeps the
                // same source for its whole length. A start outside both axes copies nothing, and
                // the second axis wins where the bounds overlap.
                var isSecondAxisInitated = startPoint.X > secondAxisBounds.Left && startPoint.X < secondAxisBounds.Right;
                var isPrimaryXAxisInitiated = startPoint.X > primaryXAxisBounds.Left && startPoint.X < primaryXAxisBounds.Right;

                if (isSecondAxisInitated)
                {
                    primaryXAxis.VisibleRange = secondAxis.VisibleRange;
                }
                else if (isPrimaryXAxisInitiated)
                {
                    secondAxis.VisibleRange = primaryXAxis.VisibleRange;
                }
            }

            base.Pan(currentPoint, lastPoint, startPoint);
        }
    }
}
