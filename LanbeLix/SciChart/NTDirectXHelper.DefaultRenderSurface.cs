using System;
using SciChart.Charting.Visuals;
using SciChart.Drawing.Common;

namespace LanbeLix.SciChart
{
    public partial class NTDirectXHelper
    {
        /// <summary>
        /// Puts a new render surface of the surface's FallbackType on it (HighSpeedRenderSurface
        /// unless set otherwise), keeping any binding on RenderSurface in place.
        /// </summary>
        private static void SetDefaultRenderSurface(SciChartSurface surface)
        {
            var renderSurface = (RenderSurfaceBase)Activator.CreateInstance(GetFallbackType(surface));
            surface.SetCurrentValue(SciChartSurface.RenderSurfaceProperty, renderSurface);
        }
    }
}
