/*
 * Hosts flyout content in an adorner whose single child is a Border called the dimmer, with the
 * content placed through a ContentPresenter. The frame constructor puts the presenter in a 3x3
 * grid whose middle cell matches the frame rectangle. Four strips surround that cell and are
 * painted through BordersBrush. Left and Top move the whole adorner through GetDesiredTransform,
 * and setting either one asks the parent AdornerLayer to refresh. IsModal decides whether the
 * dimmer stretches over the whole adorner or shrinks to its content at the top-left.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Custom.Flyout
{
	public class FlyoutAdorner : Adorner
	{
		/// <summary>
		/// Holds only the dimmer and backs LogicalChildren, so the dimmer is in the logical tree as
		/// well as being the one visual child.
		/// </summary>
		private List<UIElement> logicalChilds;
		private ContentPresenter contentPresenter;
		private Border dimmer;
		private Grid grid;
		private bool isModal;
		private double left;
		private double top;
		private Border topBorder;
		private Border bottomBorder;
		private Border rightBorder;
		private Border leftBorder;
		private SolidColorBrush bordersBrush;

		public FlyoutAdorner(UIElement adornedElement) : base(adornedElement)
		{
			IsClipEnabled = true;

			// A Transparent background, rather than null, makes the dimmer hit-testable over its
			// whole area, so it takes mouse input wherever it covers.
			dimmer = new Border
			{
				VerticalAlignment = VerticalAlignment.Stretch,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Background = new SolidColorBrush(Colors.Transparent),
			};

			contentPresenter = new ContentPresenter
			{
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Left
			};

			dimmer.Child = contentPresenter;

			logicalChilds = new List<UIElement>(1);
			logicalChilds.Add(dimmer);

			// The dimmer is the only visual child, and VisualChildrenCount and GetVisualChild rely
			// on it having been added here.
			AddVisualChild(dimmer);
			AddLogicalChild(dimmer);

			// Runs the IsModal setter, which replaces the Stretch alignment set above with
			// top-left. A new adorner therefore starts non-modal, with the dimmer shrunk to its
			// content.
			IsModal = false;
		}

		public FlyoutAdorner(UIElement adornedElement, Rect frame) : base(adornedElement)
		{
			IsClipEnabled = true;

			dimmer = new Border
			{
				VerticalAlignment = VerticalAlignment.Stretch,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Background = new SolidColorBrush(Colors.Transparent),
			};

			contentPresenter = new ContentPresenter
			{
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Left
			};

			// Three columns and three rows cut the area around the frame. For example, frame (100,
			// 50, 200, 80) gives columns 100, 200 and the star remainder, and rows 50, 80 and the
			// remainder, so the middle cell spans x 100..300 and y 50..130.
			grid = new Grid();
			ColumnDefinition column1 = new ColumnDefinition(); column1.Width = new GridLength( frame.X );
			ColumnDefinition column2 = new ColumnDefinition(); column2.Width = new GridLength(frame.Width);
			ColumnDefinition column3 = new ColumnDefinition();
			RowDefinition row1 = new RowDefinition(); row1.Height = new GridLength(frame.Y);
			RowDefinition row2 = new RowDefinition(); row2.Height = new GridLength(frame.Height);
			RowDefinition row3 = new RowDefinition();
			grid.ColumnDefinitions.Add(column1);
			grid.ColumnDefinitions.Add(column2);
			grid.ColumnDefinitions.Add(column3);
			grid.RowDefinitions.Add(row1);
			grid.RowDefinitions.Add(row2);
			grid.RowDefinitions.Add(row3);

			dimmer.Child = grid;

			// Null backgrounds keep these strips invisible and not hit-testable until BordersBrush
			// is set.
			topBorder = new Border { Background = null };
			bottomBorder = new Border { Background = null };
			leftBorder = new Border { Background = null };
			rightBorder = new Border { Background = null };

			grid.Children.Add(topBorder);
			grid.Children.Add(bottomBorder);
			grid.Children.Add(leftBorder);
			grid.Children.Add(rightBorder);
			grid.Children.Add(contentPresenter);

			// Top and bottom strips span the full width in rows 0 and 2. Left and right strips sit
			// in row 1, columns 0 and 2, which leaves the frame cell uncovered.
			Grid.SetColumnSpan(topBorder, 3);
			Grid.SetColumnSpan(bottomBorder, 3);
			Grid.SetRow(bottomBorder, 2);
			Grid.SetRow(leftBorder, 1);
			Grid.SetRow(rightBorder, 1);
			Grid.SetColumn(rightBorder, 2);

			// The presenter is added last and spans all nine cells, so it draws above the strips
			// and its content is not confined to the frame cell.
			Grid.SetRow(contentPresenter, 0);
			Grid.SetColumn(contentPresenter, 0);
			Grid.SetColumnSpan(contentPresenter, 3);
			Grid.SetRowSpan(contentPresenter, 3);

			logicalChilds = new List<UIElement>(1);
			logicalChilds.Add(dimmer);

			AddVisualChild(dimmer);
			AddLogicalChild(dimmer);

			IsModal = false;
		}

		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		/// <summary>
		/// Reports the whole constraint as the desired size, whatever the dimmer measured.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			dimmer.Measure(constraint);

			return constraint;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			// The dimmer gets the full area, and its own alignment (set by IsModal) then decides
			// whether it fills that area or shrinks to its content at the top-left.
			dimmer.Arrange(new Rect(finalSize));

			return finalSize;
		}

		protected override Visual GetVisualChild(int index)
		{
			return dimmer;
		}

		/// <summary>
		/// Appends a translation by Left and Top after the layer's transform. For example, Left 10
		/// and Top 20 shift the adorner 10 right and 20 down from where the base transform puts it.
		/// </summary>
		public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
		{
			GeneralTransformGroup transformGroup = new GeneralTransformGroup();
			transformGroup.Children.Add(base.GetDesiredTransform(transform));
			transformGroup.Children.Add(new TranslateTransform(left, top));
			return transformGroup;
		}

		/// <summary>
		/// Before the adorner is in a layer this does nothing. The stored values still apply once
		/// it is added, because GetDesiredTransform reads them.
		/// </summary>
		private void UpdatePosition()
		{
			AdornerLayer parent = this.Parent as AdornerLayer;
			if (parent != null)
			{
				parent.Update(this.AdornedElement);
			}
		}

		protected override IEnumerator LogicalChildren
		{
			get { return logicalChilds.GetEnumerator(); }
		}

		public object Content
		{
			get { return contentPresenter.Content; }
			set { contentPresenter.Content = value; }
		}

		public double Left
		{
			get { return left; }
			set
			{
				left = value;
				UpdatePosition();
			}
		}

		public double Top
		{
			get { return top; }
			set
			{
				top = value;
				UpdatePosition();
			}
		}

		/// <summary>
		/// Modal stretches the hit-testable dimmer over the whole adorner, while non-modal shrinks
		/// it to the top-left content size.
		/// </summary>
		public bool IsModal
		{
			get { return isModal; }
			set
			{
				isModal = value;
				if (isModal)
				{
					dimmer.VerticalAlignment = VerticalAlignment.Stretch;
					dimmer.HorizontalAlignment = HorizontalAlignment.Stretch;
				}
				else
				{
					dimmer.VerticalAlignment = VerticalAlignment.Top;
					dimmer.HorizontalAlignment = HorizontalAlignment.Left;
				}
			}
		}

		protected internal ContentPresenter ContentPresenter
		{
			get { return contentPresenter; }
		}

		protected internal Border Dimmer
		{
			get { return dimmer; }
		}

		/// <summary>
		/// Null when the adorner was built without a frame.
		/// </summary>
		protected internal Grid Grid
		{
			get { return grid; }
		}

		/// <summary>
		/// With the frame-less constructor the strips are null, so only the stored brush changes.
		/// </summary>
		public SolidColorBrush BordersBrush
		{
			get { return bordersBrush; }
			set
			{
				bordersBrush = value;
				if (bottomBorder != null) bottomBorder.Background = value;
				if (topBorder != null) topBorder.Background = value;
				if (rightBorder != null) rightBorder.Background = value;
				if (leftBorder != null) leftBorder.Background = value;
			}
		}
	}
}
