// Stand-in for SciChart (not served here): chart modifiers, mouse arguments and annotations.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace SciChart.Core.Utility.Mouse
{
    public enum MouseModifier
    {
        None,
        Shift,
        Ctrl,
        Alt
    }

    public class ModifierMouseArgs
    {
        public Point MousePoint { get; set; }
        public MouseModifier Modifier { get; set; }
        public int Delta { get; set; }
        public bool Handled { get; set; }
    }
}

namespace SciChart.Charting.ChartModifiers
{
    public interface IChartModifier
    {
        ISciChartSurface ParentSurface { get; set; }
        void OnAttached();
        void OnDetached();
    }

    public abstract class ChartModifierBase : ContentControl, IChartModifier
    {
        public ISciChartSurface ParentSurface { get; set; }

        public IAxis XAxis => ParentSurface?.XAxis;
        public IAxis YAxis => ParentSurface?.YAxis;
        public AxisCollection XAxes => ParentSurface?.XAxes;
        public AxisCollection YAxes => ParentSurface?.YAxes;

        /// <summary>The surface's root grid, in whose coordinates mouse points are given.</summary>
        public UIElement RootGrid => (ParentSurface as SciChartSurface)?.RootGrid;

        public virtual void OnAttached()
        {
        }

        public virtual void OnDetached()
        {
        }

        public virtual void OnModifierMouseDown(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseMove(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseUp(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseWheel(ModifierMouseArgs e)
        {
        }
    }

    /// <summary>
    /// Overrides none of the mouse handlers, so dragging never reaches Pan and the ranges stay as
    /// they are. SciChart's ZoomPanModifier pans the chart as the mouse drags.
    /// </summary>
    public class ZoomPanModifier : ChartModifierBase
    {
        public static readonly DependencyProperty XyDirectionProperty = DependencyProperty.Register(
            nameof(XyDirection), typeof(XyDirection), typeof(ZoomPanModifier), new PropertyMetadata(XyDirection.XYDirection));

        public XyDirection XyDirection
        {
            get => (XyDirection)GetValue(XyDirectionProperty);
            set => SetValue(XyDirectionProperty, value);
        }

        /// <summary>
        /// Would shift the visible ranges by the dragged pixels; this stand-in lays out no plot, so
        /// there is no pixel-to-data mapping and the ranges stay as they are.
        /// </summary>
        public virtual void Pan(Point currentPoint, Point lastPoint, Point startPoint)
        {
        }
    }

    /// <summary>Zooms the visible ranges in or out by ZoomFactor per wheel step, about their centre.</summary>
    public class MouseWheelZoomModifier : ChartModifierBase
    {
        public static readonly DependencyProperty XyDirectionProperty = DependencyProperty.Register(
            nameof(XyDirection), typeof(XyDirection), typeof(MouseWheelZoomModifier), new PropertyMetadata(XyDirection.XYDirection));

        public XyDirection XyDirection
        {
            get => (XyDirection)GetValue(XyDirectionProperty);
            set => SetValue(XyDirectionProperty, value);
        }

        public double ZoomFactor { get; set; } = 0.1;

        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            if (ParentSurface == null || e.Delta == 0) return;
            var fraction = e.Delta > 0 ? -ZoomFactor : ZoomFactor;
            if (XyDirection != XyDirection.YDirection) Zoom(XAxis, fraction);
            if (XyDirection != XyDirection.XDirection) Zoom(YAxis, fraction);
            e.Handled = true;
        }

        private static void Zoom(IAxis axis, double fraction)
        {
            if (axis?.VisibleRange == null || !axis.VisibleRange.IsDefined) return;
            axis.VisibleRange = axis.VisibleRange.GrowBy(fraction / 2, fraction / 2);
        }
    }
}

namespace SciChart.Charting.Visuals.Annotations
{
    /// <summary>
    /// Declares no members here, whereas SciChart's IAnnotation declares an annotation's positions
    /// and axis bindings. Code written against this stub can only hold annotations in a collection
    /// and cannot move or edit them.
    /// </summary>
    public interface IAnnotation
    {
    }

    public class AnnotationCollection : ObservableCollection<IAnnotation>
    {
    }
}
