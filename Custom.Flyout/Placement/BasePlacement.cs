/*
 * Holds the inputs that every placement strategy shares and gives default answers: no fit in
 * either direction and a null result. Setup must run before the other methods because they read
 * the stored fields, and Release drops the references.
 */
using System;
using System.Windows;

namespace Custom.Flyout.Placement
{
	/// <summary>
	/// Base placement just defines general members.
	/// </summary>
	public abstract class BasePlacement : IPlacementAlgorithm
	{
		protected Flyout flyout;
		protected FlyoutItem flyoutItem;
		protected FrameworkElement placementTarget;
		protected FrameworkElement hostElement;
		protected Point pointOfTarget;

		public virtual void Setup(Flyout flyout, FlyoutItem flyoutItem, FrameworkElement placementTarget, FrameworkElement hostElement, Point pointOfTarget)
		{
			this.flyout = flyout;
			this.flyoutItem = flyoutItem;
			this.placementTarget = placementTarget;
			this.hostElement = hostElement;
			this.pointOfTarget = pointOfTarget;
		}

		public virtual Boolean IsFitsWidth()
		{
			return false;
		}

		public virtual Boolean IsFitsHeight()
		{
			return false;
		}

		public virtual PlacementAlgorithmResult CalculatePlacement()
		{
			return null;
		}

		public virtual void Release()
		{
			flyout = null;
			flyoutItem = null;
			placementTarget = null;
			hostElement = null;
		}
	}
}
