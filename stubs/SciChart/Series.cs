// Stand-in for SciChart (not served here): renderable series, point markers and hit-test results.
// Series hold their data series, axis ids, style settings and point marker; they draw nothing, so
// nothing is ever hit.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    public enum LineDrawMode
    {
        Gaps,
        ClosedLines
    }

    public struct HitTestInfo
    {
        public static readonly HitTestInfo Empty = new HitTestInfo { DataSeriesIndex = -1 };

        public bool IsHit { get; set; }
        public int DataSeriesIndex { get; set; }
        public IComparable XValue { get; set; }
        public IComparable YValue { get; set; }
        public IComparable ZValue { get; set; }
        public IPointMetadata Metadata { get; set; }
    }

    public interface IRenderPassData
    {
    }

    public interface IRenderableSeries
    {
        IDataSeries DataSeries { get; set; }
        string XAxisId { get; set; }
        string YAxisId { get; set; }
        bool IsVisible { get; set; }
        event EventHandler IsVisibleChanged;
        IAxis XAxis { get; set; }
        IAxis YAxis { get; set; }
        HitTestInfo HitTest(Point rawPoint, double hitTestRadius, bool interpolate = false);
        IRange GetXRange();
    }

    public abstract class BaseRenderableSeries : Control, IRenderableSeries
    {
        public static readonly DependencyProperty DataSeriesProperty = DependencyProperty.Register(
            nameof(DataSeries), typeof(IDataSeries), typeof(BaseRenderableSeries), new PropertyMetadata(null, OnDataSeriesChanged));
        public static readonly DependencyProperty XAxisIdProperty = DependencyProperty.Register(
            nameof(XAxisId), typeof(string), typeof(BaseRenderableSeries), new PropertyMetadata(AxisBase.DefaultAxisId));
        public static readonly DependencyProperty YAxisIdProperty = DependencyProperty.Register(
            nameof(YAxisId), typeof(string), typeof(BaseRenderableSeries), new PropertyMetadata(AxisBase.DefaultAxisId));
        public static new readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
            nameof(IsVisible), typeof(bool), typeof(BaseRenderableSeries), new PropertyMetadata(true, OnIsVisibleChanged));
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Color), typeof(BaseRenderableSeries), new PropertyMetadata(Colors.White));
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            nameof(StrokeThickness), typeof(int), typeof(BaseRenderableSeries), new PropertyMetadata(1));
        public static readonly DependencyProperty PointMarkerProperty = DependencyProperty.Register(
            nameof(PointMarker), typeof(BasePointMarker), typeof(BaseRenderableSeries), new PropertyMetadata(null, OnPointMarkerChanged));
        public static readonly DependencyProperty PointMarkerTemplateProperty = DependencyProperty.Register(
            nameof(PointMarkerTemplate), typeof(ControlTemplate), typeof(BaseRenderableSeries), new PropertyMetadata(null, OnPointMarkerTemplateChanged));

        public IDataSeries DataSeries
        {
            get => (IDataSeries)GetValue(DataSeriesProperty);
            set => SetValue(DataSeriesProperty, value);
        }

        public string XAxisId
        {
            get => (string)GetValue(XAxisIdProperty);
            set => SetValue(XAxisIdProperty, value);
        }

        public string YAxisId
        {
            get => (string)GetValue(YAxisIdProperty);
            set => SetValue(YAxisIdProperty, value);
        }

        public new bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public Color Stroke
        {
            get => (Color)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public int StrokeThickness
        {
            get => (int)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public new event EventHandler IsVisibleChanged;

        public BasePointMarker PointMarker
        {
            get => (BasePointMarker)GetValue(PointMarkerProperty);
            set => SetValue(PointMarkerProperty, value);
        }

        /// <summary>Each series makes its own PointMarker from this template, so a style can give every series a marker.</summary>
        public ControlTemplate PointMarkerTemplate
        {
            get => (ControlTemplate)GetValue(PointMarkerTemplateProperty);
            set => SetValue(PointMarkerTemplateProperty, value);
        }

        public ISciChartSurface ParentSurface { get; set; }
        public IAxis XAxis { get; set; }
        public IAxis YAxis { get; set; }
        public IRenderPassData CurrentRenderPassData { get; set; }

        /// <summary>Nothing is drawn, so no point is under any pixel.</summary>
        public virtual HitTestInfo HitTest(Point rawPoint, double hitTestRadius, bool interpolate = false) => HitTestInfo.Empty;

        public virtual IRange GetXRange() => DataSeries?.XRange;

        private static void OnDataSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var surface = ((BaseRenderableSeries)d).ParentSurface;
            if (e.NewValue is IDataSeries dataSeries && surface != null) dataSeries.ParentSurface = surface;
            surface?.InvalidateElement();
        }

        private static void OnPointMarkerTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BaseRenderableSeries)d).PointMarker = (e.NewValue as ControlTemplate)?.LoadContent() as BasePointMarker;
        }

        /// <summary>The marker joins the series' logical tree, so its bindings see the series' DataContext.</summary>
        private static void OnPointMarkerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (BaseRenderableSeries)d;
            if (e.OldValue is BasePointMarker oldMarker && oldMarker.Parent == series) series.RemoveLogicalChild(oldMarker);
            if (e.NewValue is BasePointMarker newMarker && newMarker.Parent == null) series.AddLogicalChild(newMarker);
        }

        private static void OnIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (BaseRenderableSeries)d;
            series.IsVisibleChanged?.Invoke(series, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Adds nothing to the base, so no line is drawn. SciChart's FastLineRenderableSeries draws a
    /// line through the data points.
    /// </summary>
    public class FastLineRenderableSeries : BaseRenderableSeries
    {
    }

    /// <summary>
    /// Adds nothing to the base, so no points are drawn. SciChart's XyScatterRenderableSeries draws
    /// the point marker at each data point.
    /// </summary>
    public class XyScatterRenderableSeries : BaseRenderableSeries
    {
    }

    /// <summary>
    /// Adds nothing to the base, so no error bars are drawn. SciChart's
    /// FastErrorBarsRenderableSeries draws a bar for each point's error range.
    /// </summary>
    public class FastErrorBarsRenderableSeries : BaseRenderableSeries
    {
    }

    /// <summary>
    /// Adds nothing to the base, so no band is drawn. SciChart's FastBandRenderableSeries draws two
    /// lines and fills the area between them.
    /// </summary>
    public class FastBandRenderableSeries : BaseRenderableSeries
    {
    }
}

namespace SciChart.Charting.Visuals.PointMarkers
{
    public abstract class BasePointMarker : ContentControl
    {
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Color), typeof(BasePointMarker), new PropertyMetadata(Colors.Transparent));

        /// <summary>The colour each point is filled with; the marker's Width and Height give its size.</summary>
        public Color Fill
        {
            get => (Color)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }
    }

    /// <summary>
    /// Adds nothing to the base, so no ellipse is drawn. SciChart's EllipsePointMarker draws an
    /// ellipse of the marker's Width, Height and Fill at each data point.
    /// </summary>
    public class EllipsePointMarker : BasePointMarker
    {
    }
}
