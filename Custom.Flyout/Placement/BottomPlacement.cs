/*
 * Places a flyout item below its target, centred horizontally on it and kept inside the host. It
 * also reports how far the north indicator must shift to keep pointing at the target.
 */
using System;
using System.Windows;

namespace Custom.Flyout.Placement
{
	/// <summary>
	/// Calculates the placement of a flyout that opens the flyout to the bottom.
	/// </summary>
	public class BottomPlacement : BasePlacement
	{
		/// <summary>
		/// Host-space Y of the target's bottom edge, cached in Setup for the fit test and the
		/// item's top.
		/// </summary>
		private double targetBottomY;

		public override void Setup(Flyout flyout, FlyoutItem flyoutItem, FrameworkElement placementTarget, FrameworkElement hostElement, Point pointOfTarget)
		{
			base.Setup(flyout, flyoutItem, placementTarget, hostElement, pointOfTarget);
			this.targetBottomY = pointOfTarget.Y + placementTarget.ActualHeight;
		}

		public override Boolean IsFitsWidth()
		{
			return flyoutItem.ActualWidth + flyout.PlacementMargin < hostElement.ActualWidth;
		}

		public override Boolean IsFitsHeight()
		{
			// Only the space between the target's bottom and the host's bottom counts here.
			return  flyoutItem.ActualHeight + flyout.VerticalOffset + flyout.PlacementMargin < hostElement.ActualHeight- targetBottomY;
		}

		public override PlacementAlgorithmResult CalculatePlacement()
		{
			PlacementAlgorithmResult result = new PlacementAlgorithmResult();
			double itemCenter = flyoutItem.ActualWidth / 2.0d;
			double targetCenter = placementTarget.ActualWidth / 2.0d;
			double itemY = this.targetBottomY;
			// Both branches equal pointOfTarget.X + targetCenter - itemCenter. For example, a
			// target at X 100 with width 40 and an item of width 120 give 100 + 20 - 60 = 60.
			double itemX = flyoutItem.ActualWidth > placementTarget.ActualWidth ? pointOfTarget.X - ( itemCenter - targetCenter ) : pointOfTarget.X + ( targetCenter - itemCenter );

			// prevent flyout from beeing displayed outside host element
			double itemRightX = itemX + flyoutItem.ActualWidth;
			if (itemRightX > hostElement.ActualWidth)
			{
				// Puts the right edge PlacementMargin inside the host. With host width 150 and
				// margin 5, the item above (right edge 180) moves to X 25.
				itemX -= itemRightX - hostElement.ActualWidth + flyout.PlacementMargin;
			}
			else if (itemX < 0.0d)
			{
				itemX = flyout.PlacementMargin;
			}

			if (flyoutItem.NorthIndicator != null)
			{
				double pointOfTargetCenter = pointOfTarget.X + targetCenter;
				double itemCenterX = itemX + itemCenter;
				double indicatorOffset = 0.0d;
				if (itemCenterX < pointOfTarget.X)
				{
					// Both branches give the target centre minus the item centre. In the example
					// this is 120 - 85 = 35, which moves the indicator 35 right so it stays under
					// the target.
					indicatorOffset += pointOfTargetCenter - itemCenterX;
				}
				else
				{
					indicatorOffset -= itemCenterX - pointOfTargetCenter;
				}

				result.IndicatorOffset = new Point(indicatorOffset, 0.0d);
			}
			result.FlyoutItemPlacement = new Point(itemX, itemY + flyout.VerticalOffset);

			return result;
		}
	}
}
