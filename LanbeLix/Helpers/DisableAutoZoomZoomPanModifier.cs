/*
 * Turns off automatic axis zooming whenever a drag pan moves the chart, then lets the inherited
 * pan run. The auto-zoom flag goes to AutoZoomPropertyContainer if that is set, otherwise to the
 * parent surface, and a parent that is not a SciChartSurface throws.
 */
using System;
using System.Windows;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals;

namespace LanbeLix.Helpers
{
    public class DisableAutoZoomZoomPanModifier : ZoomPanModifier
    {
        public static readonly DependencyProperty AutoZoomPropertyContainerProperty =
            DependencyProperty.Register("AutoZoomPropertyContainer", typeof(DependencyObject),
                typeof(DisableAutoZoomZoomPanModifier), new PropertyMetadata());

        public DependencyObject AutoZoomPropertyContainer
        {
            get { return (DependencyObject)GetValue(AutoZoomPropertyContainerProperty); }
            set { SetValue(AutoZoomPropertyContainerProperty, value); }
        }

        public override void Pan(Point currentPoint, Point lastPoint, Point startPoint)
        {
            var surfaceBase = ParentSurface as SciChartSurface;
            if (surfaceBase == null)
            {
                throw new InvalidOperationException("Modifier's Surface should be a SciChartSurfaceBase");
            }
            (AutoZoomPropertyContainer ?? surfaceBase).SetValue(SurfaceAutoZoomHelper.AutoZoomAxisProperty, false);
            base.Pan(currentPoint, lastPoint, startPoint);
        }
    }
}
