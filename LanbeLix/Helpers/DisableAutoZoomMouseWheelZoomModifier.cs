/*
 * Turns off automatic axis zooming as soon as the user turns the mouse wheel on a chart, then lets
 * the inherited wheel zoom or pan handling run. The auto-zoom flag is written to
 * AutoZoomPropertyContainer when that is set, and otherwise to the parent surface itself.
 */
using System;
using System.Windows;
using LanbeLix.SciChart;
using SciChart.Charting.Visuals;
using SciChart.Core.Utility.Mouse;

namespace LanbeLix.Helpers
{
    public class DisableAutoZoomMouseWheelZoomModifier : CustomMouseWheelZoomPanModifier
    {
        public static readonly DependencyProperty AutoZoomPropertyContainerProperty =
            DependencyProperty.Register("AutoZoomPropertyContainer", typeof(DependencyObject),
                typeof(DisableAutoZoomMouseWheelZoomModifier), new PropertyMetadata());

        public DependencyObject AutoZoomPropertyContainer
        {
            get { return (DependencyObject) GetValue(AutoZoomPropertyContainerProperty); }
            set { SetValue(AutoZoomPropertyContainerProperty, value); }
        }

        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            var surfaceBase = ParentSurface as SciChartSurface;
            // A parent that is missing or is not a SciChartSurface throws instead of silently
            // skipping the flag.
            if (surfaceBase == null)
            {
                throw new InvalidOperationException("Modifier's Surface should be a SciChartSurfaceBase");
            }
            (AutoZoomPropertyContainer ?? surfaceBase).SetValue(SurfaceAutoZoomHelper.AutoZoomAxisProperty, false);
            base.OnModifierMouseWheel(e);
        }
    }
}
