using System;
using System.Windows;

namespace Custom.Flyout.Placement
{
	/// <summary>
	/// Calculates the placement of a flyout that opens the flyout to the left.
	/// </summary>
	public class LeftPlacement : BasePlacement
	{
		public override void Setup(Flyout flyout, FlyoutItem flyoutItem, FrameworkElement placementTarget, FrameworkElement hostElement, Point pointOfTarget)
		{
			base.Setup(flyout, flyoutItem, placementTarget, hostElement, pointOfTarget);
		}

		public override Boolean IsFitsWidth()
		{
			// Space is measured from the host's left edge to the target's left side;
			// HorizontalOffset is added because it moves the item further left.
			return flyoutItem.ActualWidth + flyout.HorizontalOffset + flyout.PlacementMargin < pointOfTarget.X;
		}

		public override Boolean IsFitsHeight()
		{
			return flyoutItem.ActualHeight + flyout.PlacementMargin < hostElement.ActualHeight;
		}

		public override PlacementAlgorithmResult CalculatePlacement()
		{
			PlacementAlgorithmResult result = new PlacementAlgorithmResult();
			double itemCenter = flyoutItem.ActualHeight / 2.0d;
			double targetCenter = placementTarget.ActualHeight / 2.0d;
			// The item's right edge touches the target's left edge before the offset is applied.
			double itemX = pointOfTarget.X - flyoutItem.ActualWidth;
			double itemY = flyoutItem.ActualHeight > placementTarget.ActualHeight ? pointOfTarget.Y - ( itemCenter - targetCenter ) : pointOfTarget.Y + ( targetCenter - itemCenter );

			// prevent flyout from beeing displayed outside host element
			double itemBottomY = itemY + flyoutItem.ActualHeight;
			// Same vertical clamp as the right placement: bottom overflow is pulled up by the
			// overflow plus margin, top overflow snaps to the margin.
			if (itemBottomY > hostElement.ActualHeight)
			{
				itemY -= itemBottomY - hostElement.ActualHeight + flyout.PlacementMargin;
			}
			else if (itemY < 0.0d)
			{
				itemY = flyout.PlacementMargin;
			}

			// Reads the east part, so the indicator offset depends on EastIndicator being present.
			if (flyoutItem.EastIndicator != null)
			{
				double pointOfTargetCenter = pointOfTarget.Y + targetCenter;
				double itemCenterY = itemY + itemCenter;
				double indicatorOffset = 0.0d;
				if (itemCenterY < pointOfTarget.Y)
				{
					indicatorOffset += pointOfTargetCenter - itemCenterY;
				}
				else
				{
					indicatorOffset -= itemCenterY - pointOfTargetCenter;
				}

				result.IndicatorOffset = new Point(0.0d, indicatorOffset);
			}
			result.FlyoutItemPlacement = new Point(itemX - flyout.HorizontalOffset, itemY);

			return result;
		}
	}
}
