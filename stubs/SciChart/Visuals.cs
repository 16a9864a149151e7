// Stand-in for SciChart (not served here): the chart surface, a plain WPF control that renders nothing.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Drawing.Common;

namespace SciChart.Charting.Visuals
{
    /// <summary>
    /// A chart surface that keeps SciChart's properties and collections but draws nothing. A render
    /// pass starts on a series or axis change, on OnLoad, or on a ResumeUpdates that ends
    /// suspension, and it only attaches axes and series, updates each axis's data range and raises
    /// Rendered.
    /// </summary>
    public enum RangeMode
    {
        None,
        ZoomToFit,
        ZoomToFitY
    }

    public enum RenderPriority
    {
        Immediate,
        Normal,
        Low,
        Manual
    }

    public interface ISciChartSurface : ISuspendable
    {
        ObservableCollection<IRenderableSeries> RenderableSeries { get; }
        IAxis XAxis { get; set; }
        IAxis YAxis { get; set; }
        AxisCollection XAxes { get; }
        AxisCollection YAxes { get; }
        AnnotationCollection Annotations { get; }
        void InvalidateElement();
        void ZoomExtents();
    }

    public class MainGrid : Grid
    {
    }

    public class SciChartSurface : Control, ISciChartSurface
    {
        public static readonly DependencyProperty RenderableSeriesProperty = DependencyProperty.Register(
            nameof(RenderableSeries), typeof(ObservableCollection<IRenderableSeries>), typeof(SciChartSurface), new PropertyMetadata(null, OnCollectionChanged));
        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            nameof(XAxis), typeof(IAxis), typeof(SciChartSurface), new PropertyMetadata(null, OnAxisChanged));
        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register(
            nameof(YAxis), typeof(IAxis), typeof(SciChartSurface), new PropertyMetadata(null, OnAxisChanged));
        public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
            nameof(XAxes), typeof(AxisCollection), typeof(SciChartSurface), new PropertyMetadata(null, OnCollectionChanged));
        public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
            nameof(YAxes), typeof(AxisCollection), typeof(SciChartSurface), new PropertyMetadata(null, OnCollectionChanged));
        public static readonly DependencyProperty AnnotationsProperty = DependencyProperty.Register(
            nameof(Annotations), typeof(AnnotationCollection), typeof(SciChartSurface), new PropertyMetadata(null, OnAnnotationsChanged));
        public static readonly DependencyProperty ChartModifierProperty = DependencyProperty.Register(
            nameof(ChartModifier), typeof(IChartModifier), typeof(SciChartSurface), new PropertyMetadata(null, OnChartModifierChanged));
        /// <summary>
        /// Null unless set in this stub, whereas SciChart's surface supplies a
        /// HighSpeedRenderSurface by default.
        /// </summary>
        public static readonly DependencyProperty RenderSurfaceProperty = DependencyProperty.Register(
            nameof(RenderSurface), typeof(RenderSurfaceBase), typeof(SciChartSurface), new PropertyMetadata(null));
        public static readonly DependencyProperty ChartTitleProperty = DependencyProperty.Register(
            nameof(ChartTitle), typeof(string), typeof(SciChartSurface), new PropertyMetadata(null));
        public static readonly DependencyProperty RenderPriorityProperty = DependencyProperty.Register(
            nameof(RenderPriority), typeof(RenderPriority), typeof(SciChartSurface), new PropertyMetadata(RenderPriority.Normal));

        private static string _runtimeLicenseKey;
        private readonly SuspendCounter _suspendCounter = new SuspendCounter();

        public SciChartSurface()
        {
            RenderableSeries = new ObservableCollection<IRenderableSeries>();
            XAxes = new AxisCollection();
            YAxes = new AxisCollection();
            Annotations = new AnnotationCollection();
            GridLinesPanel = new Grid();
            RootGrid = new MainGrid();
        }

        /// <summary>Raised after each (empty) render pass.</summary>
        public event EventHandler<EventArgs> Rendered;

        /// <summary>
        /// Stores the key handed over at start-up. This stand-in draws nothing and has no licensed
        /// features, so it validates nothing.
        /// </summary>
        public static void SetRuntimeLicenseKey(string key)
        {
            _runtimeLicenseKey = key;
        }

        public ObservableCollection<IRenderableSeries> RenderableSeries
        {
            get => (ObservableCollection<IRenderableSeries>)GetValue(RenderableSeriesProperty);
            set => SetValue(RenderableSeriesProperty, value);
        }

        public IAxis XAxis
        {
            get => (IAxis)GetValue(XAxisProperty);
            set => SetValue(XAxisProperty, value);
        }

        public IAxis YAxis
        {
            get => (IAxis)GetValue(YAxisProperty);
            set => SetValue(YAxisProperty, value);
        }

        public AxisCollection XAxes
        {
            get => (AxisCollection)GetValue(XAxesProperty);
            set => SetValue(XAxesProperty, value);
        }

        public AxisCollection YAxes
        {
            get => (AxisCollection)GetValue(YAxesProperty);
            set => SetValue(YAxesProperty, value);
        }

        public AnnotationCollection Annotations
        {
            get => (AnnotationCollection)GetValue(AnnotationsProperty);
            set => SetValue(AnnotationsProperty, value);
        }

        public IChartModifier ChartModifier
        {
            get => (IChartModifier)GetValue(ChartModifierProperty);
            set => SetValue(ChartModifierProperty, value);
        }

        public RenderSurfaceBase RenderSurface
        {
            get => (RenderSurfaceBase)GetValue(RenderSurfaceProperty);
            set => SetValue(RenderSurfaceProperty, value);
        }

        public string ChartTitle
        {
            get => (string)GetValue(ChartTitleProperty);
            set => SetValue(ChartTitleProperty, value);
        }

        public RenderPriority RenderPriority
        {
            get => (RenderPriority)GetValue(RenderPriorityProperty);
            set => SetValue(RenderPriorityProperty, value);
        }

        /// <summary>The plot area; positions taken relative to it are in plot coordinates.</summary>
        public Grid GridLinesPanel { get; }

        public MainGrid RootGrid { get; }

        public bool IsDisposed { get; private set; }

        public bool IsSuspended => _suspendCounter.Count > 0;

        public IUpdateSuspender SuspendUpdates() => new UpdateSuspender(this, _suspendCounter);

        public void ResumeUpdates(IUpdateSuspender suspender)
        {
            DecrementSuspend();
            if (!IsSuspended) InvalidateElement();
        }

        public void DecrementSuspend()
        {
            if (_suspendCounter.Count > 0) _suspendCounter.Count--;
        }

        /// <summary>A render pass: nothing is drawn, Rendered is raised.</summary>
        public void InvalidateElement()
        {
            if (IsSuspended || IsDisposed) return;
            AttachAll();
            foreach (var axis in AllAxes()) (axis as AxisBase)?.UpdateDataRange();
            Rendered?.Invoke(this, EventArgs.Empty);
        }

        public void OnLoad()
        {
            InvalidateElement();
        }

        /// <summary>Sets each axis to the full range of its data.</summary>
        public void ZoomExtents()
        {
            foreach (var axis in AllAxes())
            {
                if (axis is AxisBase axisBase) axisBase.VisibleRange = axisBase.GetMaximumRange();
            }
        }

        public void Dispose()
        {
            IsDisposed = true;
        }

        private System.Collections.Generic.IEnumerable<IAxis> AllAxes()
        {
            if (XAxis != null) yield return XAxis;
            if (YAxis != null) yield return YAxis;
            foreach (var a in XAxes) if (a != XAxis) yield return a;
            foreach (var a in YAxes) if (a != YAxis) yield return a;
        }

        /// <summary>Joins series, their data series and the axes to this surface; series get their axes by id.</summary>
        private void AttachAll()
        {
            foreach (var axis in XAxes ?? new AxisCollection()) AttachAxis(axis, true);
            foreach (var axis in YAxes ?? new AxisCollection()) AttachAxis(axis, false);
            var axes = AllAxes().ToList();
            foreach (var series in RenderableSeries ?? new ObservableCollection<IRenderableSeries>())
            {
                if (series is BaseRenderableSeries baseSeries) baseSeries.ParentSurface = this;
                if (series.DataSeries != null) series.DataSeries.ParentSurface = this;
                series.XAxis = axes.FirstOrDefault(a => a.IsXAxis && a.Id == series.XAxisId);
                series.YAxis = axes.FirstOrDefault(a => !a.IsXAxis && a.Id == series.YAxisId);
            }
        }

        private void AttachAxis(IAxis axis, bool isXAxis)
        {
            axis.ParentSurface = this;
            if (axis is AxisBase axisBase) axisBase.IsXAxis = isXAxis;
        }

        private static void OnCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= surface.OnItemsChanged;
            if (e.NewValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += surface.OnItemsChanged;
            surface.InvalidateElement();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => InvalidateElement();

        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            bool isX = e.Property == XAxisProperty;
            if (e.OldValue is AxisBase oldAxis)
            {
                oldAxis.ParentSurface = null;
                if (oldAxis.Parent == surface) surface.RemoveLogicalChild(oldAxis);
            }
            if (e.NewValue is IAxis newAxis) surface.AttachAxis(newAxis, isX);
            // An axis set here joins the surface's logical tree, so its bindings see the surface's DataContext.
            if (e.NewValue is AxisBase axisElement && axisElement.Parent == null) surface.AddLogicalChild(axisElement);
            surface.InvalidateElement();
        }

        private static void OnAnnotationsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is AnnotationCollection oldAnnotations)
            {
                oldAnnotations.CollectionChanged -= surface.OnAnnotationItemsChanged;
                foreach (var annotation in oldAnnotations) surface.RemoveAnnotationChild(annotation);
            }
            if (e.NewValue is AnnotationCollection newAnnotations)
            {
                newAnnotations.CollectionChanged += surface.OnAnnotationItemsChanged;
                foreach (var annotation in newAnnotations) surface.AddAnnotationChild(annotation);
            }
        }

        private void OnAnnotationItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var annotation in e.OldItems?.Cast<IAnnotation>() ?? Enumerable.Empty<IAnnotation>()) RemoveAnnotationChild(annotation);
            foreach (var annotation in e.NewItems?.Cast<IAnnotation>() ?? Enumerable.Empty<IAnnotation>()) AddAnnotationChild(annotation);
        }

        /// <summary>An annotation joins the surface's logical tree, so its bindings see the surface's DataContext.</summary>
        private void AddAnnotationChild(IAnnotation annotation)
        {
            if (annotation is FrameworkElement element && element.Parent == null) AddLogicalChild(element);
        }

        private void RemoveAnnotationChild(IAnnotation annotation)
        {
            if (annotation is FrameworkElement element && element.Parent == this) RemoveLogicalChild(element);
        }

        private static void OnChartModifierChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = (SciChartSurface)d;
            if (e.OldValue is IChartModifier oldModifier)
            {
                oldModifier.OnDetached();
                oldModifier.ParentSurface = null;
            }
            if (e.NewValue is IChartModifier newModifier)
            {
                newModifier.ParentSurface = surface;
                newModifier.OnAttached();
            }
        }
    }
}

namespace SciChart.Charting
{
    public enum XyDirection
    {
        XDirection,
        YDirection,
        XYDirection
    }

    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(string), typeof(ThemeManager), new PropertyMetadata(null));

        /// <summary>
        /// This stub only stores the theme name, whereas SciChart's ThemeManager also applies the
        /// named theme's brushes and styles to the element.
        /// </summary>
        public static void SetTheme(DependencyObject element, string value) => element.SetValue(ThemeProperty, value);
        public static string GetTheme(DependencyObject element) => (string)element.GetValue(ThemeProperty);
    }
}

namespace SciChart.Drawing.Common
{
    /// <summary>Where a renderer would draw; a plain element here.</summary>
    public abstract class RenderSurfaceBase : ContentControl
    {
    }
}

namespace SciChart.Drawing.HighSpeedRasterizer
{
    public class HighSpeedRenderSurface : RenderSurfaceBase
    {
    }
}

namespace SciChart.Drawing.HighQualityRasterizer
{
    public class HighQualityRenderSurface : RenderSurfaceBase
    {
    }
}

namespace SciChart.Drawing.DirectX.Context.D3D10
{
    /// <summary>No DirectX on this stand-in: every check answers false.</summary>
    public static class Direct3D10CompatibilityHelper
    {
        /// <summary>
        /// SciChart's version inspects the operating system, the graphics card and the installed
        /// DirectX runtime, so on a capable machine it answers true where this one cannot.
        /// </summary>
        public static bool SupportsDirectX10 => IsSupportedOperatingSystem && HasDirectX10CapableGpu && HasDirectX10RuntimeInstalled;
        public static bool IsSupportedOperatingSystem => false;
        public static bool HasDirectX10CapableGpu => false;
        public static bool HasDirectX10RuntimeInstalled => false;
    }

    public class Direct3D10RenderSurface : RenderSurfaceBase
    {
        public static bool UseAlternativeFillSource { get; set; }

        /// <summary>
        /// Declared but never raised in this stub, whereas SciChart's surface raises these when the
        /// DirectX renderer fails to start or to draw.
        /// </summary>
        public event EventHandler RenderingFailed;
        public event EventHandler InitializationFailed;
    }
}
