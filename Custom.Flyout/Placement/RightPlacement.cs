/*
 * Places a flyout item to the right of its target, centred vertically on it and kept within the
 * host's height. It also reports how far the west indicator must shift to keep pointing at the
 * target.
 */
using System;
using System.Windows;

namespace Custom.Flyout.Placement
{
	/// <summary>
	/// Calculates the placement of a flyout that opens the flyout to the right.
	/// </summary>
	public class RightPlacement : BasePlacement
	{
		/// <summary>
		/// Host-space X of the target's right edge, cached in Setup.
		/// </summary>
		private double targetRightX;

		public override void Setup(Flyout flyout, FlyoutItem flyoutItem, FrameworkElement placementTarget, FrameworkElement hostElement, Point pointOfTarget)
		{
			base.Setup(flyout, flyoutItem, placementTarget, hostElement, pointOfTarget);
			targetRightX = pointOfTarget.X + placementTarget.ActualWidth;
		}

		public override Boolean IsFitsWidth()
		{
			// Free space is what lies to the right of the target; HorizontalOffset counts because
			// it pushes the item further right.
			return flyoutItem.ActualWidth + flyout.HorizontalOffset + flyout.PlacementMargin < hostElement.ActualWidth - targetRightX;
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
			double itemX = targetRightX;
			// Both branches give the same value: target Y plus half the height difference. For
			// example, target Y 200, target height 30 and item height 90 give 200 + 15 - 45 = 170.
			double itemY = flyoutItem.ActualHeight > placementTarget.ActualHeight ? pointOfTarget.Y - ( itemCenter - targetCenter ) : pointOfTarget.Y + ( targetCenter - itemCenter );

			// prevent flyout from beeing displayed outside host element
			double itemBottomY = itemY + flyoutItem.ActualHeight;
			if (itemBottomY > hostElement.ActualHeight)
			{
				// With host height 240 and margin 5, the example's bottom edge at 260 moves the
				// item up 25, to Y 145.
				itemY -= itemBottomY - hostElement.ActualHeight + flyout.PlacementMargin;
			}
			else if (itemY < 0.0d)
			{
				itemY = flyout.PlacementMargin;
			}

			if (flyoutItem.WestIndicator != null)
			{
				double pointOfTargetCenter = pointOfTarget.Y + targetCenter;
				double itemCenterY = itemY + itemCenter;
				double indicatorOffset = 0.0d;
				if (itemCenterY < pointOfTarget.Y)
				{
					// Both branches give the target centre minus the item centre. In the example,
					// 215 - 190 = 25 moves the indicator 25 down.
					indicatorOffset += pointOfTargetCenter - itemCenterY;
				}
				else
				{
					indicatorOffset -= itemCenterY - pointOfTargetCenter;
				}

				result.IndicatorOffset = new Point(0.0d, indicatorOffset);
			}
			result.FlyoutItemPlacement = new Point(itemX + flyout.HorizontalOffset, itemY);

			return result;
		}
	}
}
