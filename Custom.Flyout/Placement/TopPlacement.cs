/*
 * Places a flyout item above its target, using pointOfTarget as the target's top-left corner in
 * host coordinates. It centres the item horizontally over the target, keeps it inside the host's
 * width, and shifts the south indicator to point at the target's centre.
 */
using System.Windows;

namespace Custom.Flyout.Placement
{
    /// <summary>
    /// Placement on the Top
    /// </summary>
    public class TopPlacement : BasePlacement
    {
        public override void Setup(Flyout flyout, FlyoutItem flyoutItem, FrameworkElement placementTarget, FrameworkElement hostElement, Point pointOfTarget)
        {
            base.Setup(flyout, flyoutItem, placementTarget, hostElement, pointOfTarget);
        }

        public override bool IsFitsWidth()
        {
            return flyoutItem.ActualWidth + flyout.PlacementMargin < hostElement.ActualWidth;
        }
        public override bool IsFitsHeight()
        {
            // Compares the space above the target's top edge with the panel height, plus the
            // vertical offset, plus one margin.
            return flyoutItem.ActualHeight + flyout.VerticalOffset + flyout.PlacementMargin < pointOfTarget.Y;
        }

        public override PlacementAlgorithmResult CalculatePlacement()
        {
            PlacementAlgorithmResult result = new PlacementAlgorithmResult();

            var halfFlyoutItemWidth = flyoutItem.ActualWidth / 2;
            var halfPlacementTargetWidth = placementTarget.ActualWidth / 2;

            double top = pointOfTarget.Y - flyoutItem.ActualHeight;

            // Both branches give X + halfTarget - halfItem, centring the item over the target;
            // e.g. X=50, target 100, item 200 gives left 0.
            double left = flyoutItem.ActualWidth > placementTarget.ActualWidth ?
                        pointOfTarget.X - (halfFlyoutItemWidth - halfPlacementTargetWidth) :
                        pointOfTarget.X + (halfPlacementTargetWidth - halfFlyoutItemWidth);

            if (left + flyoutItem.ActualWidth > hostElement.ActualWidth)
            {
                // Moves the right edge one margin inside the host; e.g. host 300, left 150, width
                // 200 gives 100 - margin.
                left = left - (left + flyoutItem.ActualWidth - hostElement.ActualWidth) - flyout.PlacementMargin;
            }
            else if (left < 0)
            {
                // Reached only when the right edge fits, so a left overflow snaps to one margin.
                left = flyout.PlacementMargin;
            }

            if (flyoutItem.SouthIndicator != null)
            {
                // This is the target's horizontal centre, not its right edge.
                var rightTargetPoint = pointOfTarget.X + halfPlacementTargetWidth;
                var centerFlyoutItemPoint = left + halfFlyoutItemWidth;
                double indicatorOffset = 0;
                // Both branches give target centre minus item centre; e.g. 100 - 80 = 20, shifting
                // the indicator right.
                if (centerFlyoutItemPoint < pointOfTarget.X)
                {
                    indicatorOffset += rightTargetPoint - centerFlyoutItemPoint;
                }
                else
                {
                    indicatorOffset -= centerFlyoutItemPoint - rightTargetPoint;
                }

                result.IndicatorOffset = new Point(indicatorOffset, 0);
            }

            // VerticalOffset lifts the item further above the target.
            result.FlyoutItemPlacement = new Point(left, top - flyout.VerticalOffset);

            return result;
        }
    }
}
