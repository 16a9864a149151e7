/*
 * Static helpers for drag-and-drop layout decisions: whether an item's host panel stacks
 * vertically, which half of an item a point falls in along that axis, and whether the mouse has
 * moved far enough to count as a drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanbeLix.DragDrop
{
    public static class Utilities
    {
        public static bool HasVerticalOrientation(FrameworkElement itemContainer)
        {
            // Anything other than a horizontal StackPanel or WrapPanel parent counts as vertical,
            // including a null container or any other panel type.
            var hasVerticalOrientation = true;
            if (itemContainer != null)
            {
                var itemHost = VisualTreeHelper.GetParent(itemContainer) as Panel;

                if (itemHost is StackPanel)
                {
                    hasVerticalOrientation = (itemHost as StackPanel).Orientation == Orientation.Vertical;
                }
                else if (itemHost is WrapPanel)
                {
                    hasVerticalOrientation = (itemHost as WrapPanel).Orientation == Orientation.Vertical;
                }
            }

            return hasVerticalOrientation;
        }

        public static bool IsInFirstHalf(FrameworkElement container, Point clickedPoint, bool hasVerticalOrientation)
        {
            if (hasVerticalOrientation)
            {
                // E.g. with ActualHeight 40, Y 19 gives true and Y 20 gives false.
                return clickedPoint.Y < container.ActualHeight / 2;
            }

            return clickedPoint.X < container.ActualWidth / 2;
        }

        public static bool IsMovementBigEnough(Point initialMousePosition, Point currentPosition)
        {
            return Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                   Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }
    }
}
