/*
 * Chart helpers for SciChart: license setup, hit testing across several series with a widening
 * pixel radius, locating the plot area inside a parent element, and a fluent builder that renders
 * a chart off screen into a bitmap. The builder collects series, axes, size, title, theme and
 * style through chained With calls and creates a SciChartSurface only in Build. Build lays the
 * surface out by hand and renders it with RenderTargetBitmap, and SaveBitmap writes any bitmap to
 * a BMP file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SciChart.Charting;
using SciChart.Charting.Common.Extensions;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using SciChart.Drawing.DirectX.Context.D3D10;

namespace LanbeLix.SciChart
{
  public class SciChartHelper
  {
		/// <summary>
		/// Sets the Direct3D10 fill-source flag and registers the runtime license key with
		/// SciChartSurface.
		/// </summary>
		public static void InitSciChartLicense()
	    {
		    Direct3D10RenderSurface.UseAlternativeFillSource = true;

		    SciChartSurface.SetRuntimeLicenseKey("YOUR_SCICHART_LICENSE_KEY");
	    }

	  public static Tuple<HitTestInfo, IRenderableSeries> HitTestWithRange(Point hitTestPoint, IEnumerable<IRenderableSeries> renderableSeries)
    {
      return HitTestWithRange_Internal(hitTestPoint, renderableSeries, null);
    }

    public static Tuple<HitTestInfo, IRenderableSeries> HitTestWithRange(Point hitTestPoint, IEnumerable<IRenderableSeries> renderableSeries, bool interpolate)
    {
      return HitTestWithRange_Internal(hitTestPoint, renderableSeries, interpolate);
    }

    /// <summary>
    /// Hidden series are skipped, and so are series that are UIElements with IsHitTestVisible
    /// false. The radius grows from 0 to 4, and every series is tried at each radius. A series hit
    /// at 1 pixel therefore wins over one that would only be hit at 3 pixels, even if it comes
    /// later in the list. The first hit is returned with its series, and no hit yields
    /// HitTestInfo.Empty and null.
    /// </summary>
    private static Tuple<HitTestInfo, IRenderableSeries> HitTestWithRange_Internal(Point hitTestPoint, IEnumerable<IRenderableSeries> renderableSeries, bool? interpolate)
    {
      var visibleSeries = renderableSeries.Where(renderableSeriesEnumerated => renderableSeriesEnumerated.IsVisible).ToList();

      var nonHitTestableSeries = visibleSeries.OfType<UIElement>().Where(baseSeries => !baseSeries.IsHitTestVisible).Cast<IRenderableSeries>();
      var hitTestableSeries = visibleSeries.Except(nonHitTestableSeries).ToList();

      for (int hitTestRange = 0; hitTestRange < 5; hitTestRange++)
      {
        foreach (var testSeries in hitTestableSeries)
        {
          // Without an explicit choice, scatter and error-bar series are tested at their data
          // points only, while other series interpolate between points.
          var shouldInterpolate = interpolate ?? !(testSeries is XyScatterRenderableSeries || testSeries is FastErrorBarsRenderableSeries);
          var hitInfo = testSeries.HitTest(hitTestPoint, hitTestRange, shouldInterpolate);
          if (hitInfo.IsHit)
            return new Tuple<HitTestInfo, IRenderableSeries>(hitInfo, testSeries);
        }
      }

      return new Tuple<HitTestInfo, IRenderableSeries>(HitTestInfo.Empty, null);
    }

    /// <summary>
    /// Returns the margins between the render surface and the edges of parentElement, in the
    /// parent's coordinates, by mapping the render surface's corners into MainGrid and then into
    /// the parent. Example: an 800×600 parent with the render surface spanning (60,20) to (780,560)
    /// gives left 60, top 20, right 20, bottom 40. A zero Thickness comes back when no MainGrid is
    /// found.
    /// </summary>
    public static Thickness GetRenderSurfaceOffsetFromParent(FrameworkElement parentElement, SciChartSurface surface)
    {
      var mainGrid = surface.FindVisualChild<MainGrid>();

      if (mainGrid == null)
      {
        return new Thickness();
      }

      var renderSurface = surface.RenderSurface;

      var renderSurfaceTopLeft = renderSurface.TranslatePoint(new Point(0, 0), mainGrid);
      var renderSurfaceBottomRight = renderSurface.TranslatePoint(new Point(renderSurface.ActualWidth, renderSurface.ActualHeight), mainGrid);

      var renderSurfaceTopLeftInParent = mainGrid.TranslatePoint(renderSurfaceTopLeft, parentElement);
      var renderSurfaceBottomRightInParent = mainGrid.TranslatePoint(renderSurfaceBottomRight, parentElement);

      double left = renderSurfaceTopLeftInParent.X;
      double top = renderSurfaceTopLeftInParent.Y;
      double right = parentElement.ActualWidth - renderSurfaceBottomRightInParent.X;
      double bottom = parentElement.ActualHeight - renderSurfaceBottomRightInParent.Y;

      return new Thickness(left, top, right, bottom);
    }

    /// <summary>
    /// Collects chart settings through chained calls that each return the same builder, and nothing
    /// is created until Build. It starts with no series or axes, a 400×300 size and the
    /// ExpressionDark theme.
    /// </summary>
    public class SciChartImageBuilder<TX, TY> where TX : IComparable where TY : IComparable
    {
      #region Fields

      private IEnumerable<IDataSeries<TX, TY>> _dataSeries = Enumerable.Empty<IDataSeries<TX, TY>>();

      private IEnumerable<IRenderableSeries> _renderableSeries = Enumerable.Empty<IRenderableSeries>();

      private AxisBase _yAxis;

      private AxisBase _xAxis;

      private Size _size = new Size(400, 300);

      private string _chartTitle;

      private string _theme = "ExpressionDark";

      private Style _stlye;

      #endregion

      #region Methods
      public SciChartImageBuilder<TX, TY> WithSeries(IEnumerable<IDataSeries<TX, TY>> dataSeries, IEnumerable<IRenderableSeries> renderableSeries)
      {
        _dataSeries = dataSeries;
        _renderableSeries = renderableSeries;
        return this;
      }

      public SciChartImageBuilder<TX, TY> WithSize(Size size)
      {
        _size = size;
        return this;
      }

      public SciChartImageBuilder<TX, TY> WithRenderSeries(Size size)
      {
        _size = size;
        return this;
      }

      public SciChartImageBuilder<TX, TY> WithStyle(Style style)
      {
        _stlye = style;
        return this;
      }

      /// <summary>
      /// The title is written onto the passed axis object itself, so the caller's axis changes too.
      /// </summary>
      public SciChartImageBuilder<TX, TY> WithXAxis(string title,AxisBase xAxis)
      {
        _xAxis = xAxis;
        _xAxis.AxisTitle = title;
        return this;
      }

      public SciChartImageBuilder<TX, TY> WithYAxis(string title,AxisBase yAxis)
        {
            _yAxis = yAxis;
            _yAxis.AxisTitle = title;
            return this;
        }

      public SciChartImageBuilder<TX, TY> WithTitle(string title)
      {
        _chartTitle = title;
        return this;
      }

      /// <summary>
      /// The theme is set before ApplyTemplate. Because the surface is not placed in a window,
      /// OnLoad and the layout pass are called directly before rendering. The bitmap size follows
      /// the measured size, which the explicit Width and Height fix at the builder's size.
      /// </summary>
      public BitmapSource Build()
      {
        var surface = new SciChartSurface
        {
          RenderPriority = RenderPriority.Low
        };

        ThemeManager.SetTheme(surface, _theme);
        surface.ApplyTemplate();
        surface.Style = _stlye;
        surface.ChartTitle = _chartTitle;

        surface.Width = _size.Width;
        surface.Height = _size.Height;

        surface.XAxis = _xAxis;
        surface.YAxis = _yAxis;

        foreach (var series in _renderableSeries)
        {
         surface.RenderableSeries.Add(series);
        }
        surface.OnLoad();
        UpdateLayout(surface);

        return RenderToBitmap(surface);

      }
      
      /// <summary>
      /// Builds a 4000×3000 export image modeled on mySurface. Fresh axes of the same runtime
      /// types, each needing a public parameterless constructor, take its axis titles and Y
      /// alignment and replace the builder's axes. Export styles come from application resources,
      /// and series types get implicit styles through surface.Resources keyed by type.
      /// </summary>
      public BitmapSource Build(SciChartSurface mySurface)
      {

        var axisX = (AxisBase) Activator.CreateInstance(mySurface.XAxis.GetType());
        var axisY = (AxisBase)Activator.CreateInstance(mySurface.YAxis.GetType());

        axisY.AxisAlignment = mySurface.YAxis.AxisAlignment;

        WithXAxis(mySurface.XAxis.AxisTitle, axisX);
        WithYAxis(mySurface.YAxis.AxisTitle, axisY);

        var surface = new SciChartSurface
        {
          Width = 4000,
          Height = 3000
        };

        surface.ChartTitle = mySurface.ChartTitle;
        _xAxis.Style = Application.Current.Resources["ExportAxisStyle"] as Style;
        _yAxis.Style = Application.Current.Resources["ExportAxisStyle"] as Style;

        surface.Resources.Add(typeof(FastLineRenderableSeries), Application.Current.Resources["ExportFastLineSeries"]);
        surface.Resources.Add(typeof(FastErrorBarsRenderableSeries), Application.Current.Resources["ExportErrorBarSeries"]);
        surface.Resources.Add(typeof(XyScatterRenderableSeries), Application.Current.Resources["ExportScatterSeries"]);

        surface.XAxis = _xAxis;
        surface.YAxis = _yAxis;

        surface.RenderPriority = RenderPriority.Low;
        surface.Style = mySurface.Style;

        surface.ApplyTemplate();
        surface.OnLoad();
        UpdateLayout(surface);

        return RenderToBitmap(surface);
      }

      /// <summary>
      /// Measuring with infinite space lets the element report its preferred size, which for a
      /// surface with explicit Width and Height is that size. Arranging at exactly that size leaves
      /// a DesiredSize for RenderToBitmap.
      /// </summary>
      private void UpdateLayout(FrameworkElement element)
      {
        element.Measure(new Size { Height = Double.PositiveInfinity, Width = Double.PositiveInfinity });
        element.Arrange(new Rect(0, 0, element.DesiredSize.Width, element.DesiredSize.Height));
        element.UpdateLayout();
      }

      /// <summary>
      /// Renders at 96 DPI, so one pixel equals one device-independent unit. Fractional sizes are
      /// truncated, so a width of 400.7 gives 400 pixels.
      /// </summary>
      public static WriteableBitmap RenderToBitmap(FrameworkElement element)
      {
        var width = (int)element.DesiredSize.Width;
        var height = (int)element.DesiredSize.Height;

        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(element);
        return new WriteableBitmap(rtb);
      }

      public SciChartImageBuilder<TX, TY> WithTheme(string theme)
      {
        _theme = theme;
        return this;
      }

      /// <summary>
      /// FileMode.Create overwrites an existing file of that name, and the using block closes the
      /// stream even if encoding throws.
      /// </summary>
      public static void SaveBitmap(BitmapSource bmp, string filename)
      {
        using (FileStream outStream = new FileStream(filename, FileMode.Create))
        {
          BmpBitmapEncoder enc = new BmpBitmapEncoder();
          enc.Frames.Add(BitmapFrame.Create(bmp));
          enc.Save(outStream);
        }
      }

      #endregion
    }
  }
}
