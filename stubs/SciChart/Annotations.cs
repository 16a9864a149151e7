// Stand-in for SciChart (not served here): box and line annotations. They hold their coordinates and
// settings and draw nothing; a drag is a user action on a drawn annotation, so nothing here moves
// one or raises its drag events.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SciChart.Charting.Visuals.Annotations
{
    public enum AnnotationCoordinateMode
    {
        Absolute,
        RelativeX,
        RelativeY
    }

    public abstract class AnnotationBase : Control, IAnnotation
    {
        public static readonly DependencyProperty X1Property = DependencyProperty.Register(
            nameof(X1), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));
        public static readonly DependencyProperty X2Property = DependencyProperty.Register(
            nameof(X2), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));
        public static readonly DependencyProperty Y1Property = DependencyProperty.Register(
            nameof(Y1), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));
        public static readonly DependencyProperty Y2Property = DependencyProperty.Register(
            nameof(Y2), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));
        public static readonly DependencyProperty CoordinateModeProperty = DependencyProperty.Register(
            nameof(CoordinateMode), typeof(AnnotationCoordinateMode), typeof(AnnotationBase), new PropertyMetadata(AnnotationCoordinateMode.Absolute));
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            nameof(IsEditable), typeof(bool), typeof(AnnotationBase), new PropertyMetadata(false));

        public IComparable X1
        {
            get => (IComparable)GetValue(X1Property);
            set => SetValue(X1Property, value);
        }

        public IComparable X2
        {
            get => (IComparable)GetValue(X2Property);
            set => SetValue(X2Property, value);
        }

        public IComparable Y1
        {
            get => (IComparable)GetValue(Y1Property);
            set => SetValue(Y1Property, value);
        }

        public IComparable Y2
        {
            get => (IComparable)GetValue(Y2Property);
            set => SetValue(Y2Property, value);
        }

        /// <summary>Which coordinates are data values and which run from 0 to 1 across the plot area.</summary>
        public AnnotationCoordinateMode CoordinateMode
        {
            get => (AnnotationCoordinateMode)GetValue(CoordinateModeProperty);
            set => SetValue(CoordinateModeProperty, value);
        }

        /// <summary>Whether the user may drag the annotation.</summary>
        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        /// <summary>Raised when the user starts dragging the annotation, and when the drag ends.</summary>
        public event EventHandler<EventArgs> DragStarted;
        public event EventHandler<EventArgs> DragEnded;
    }

    /// <summary>A rectangle from (X1, Y1) to (X2, Y2), filled with its Background.</summary>
    public class BoxAnnotation : AnnotationBase
    {
    }

    public abstract class LineAnnotationBase : AnnotationBase
    {
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Brush), typeof(LineAnnotationBase), new PropertyMetadata(null));

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }
    }

    /// <summary>A line from (X1, Y1) to (X2, Y2).</summary>
    public class LineAnnotation : LineAnnotationBase
    {
    }

    /// <summary>A line across the plot area at Y1.</summary>
    public class HorizontalLineAnnotation : LineAnnotationBase
    {
    }
}
