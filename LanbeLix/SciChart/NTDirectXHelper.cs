/*
 * Attached properties that switch a SciChartSurface to a Direct3D10 render surface when it is
 * requested and supported, and otherwise pass the surface to SetDefaultRenderSurface. Changing
 * either TryApplyDirectXRenderer or FallbackType runs the same callback, which rejects anything
 * but a SciChartSurface and then updates the surface. A surface that is not yet loaded is updated
 * later from its Loaded event, whose handler unsubscribes itself before retrying.
 */
using System;
using System.Windows;
using SciChart.Charting.Visuals;
using SciChart.Drawing.DirectX.Context.D3D10;
using SciChart.Drawing.HighSpeedRasterizer;

namespace LanbeLix.SciChart
{
    public partial class NTDirectXHelper
    {
        /// <summary>TryApplyDirectXRenderer Attached DependencyProperty</summary>
        public static readonly DependencyProperty TryApplyDirectXRendererProperty = DependencyProperty.RegisterAttached(
          "TryApplyDirectXRenderer",
          typeof(bool),
          typeof(NTDirectXHelper),
          new PropertyMetadata(false, OnTryApplyDirectXRendererChanged));

        /// <summary>FallBackType Attached DependencyProperty</summary>
        public static readonly DependencyProperty FallbackTypeProperty = DependencyProperty.RegisterAttached(
          "FallbackType",
          typeof(Type),
          typeof(NTDirectXHelper),
          new PropertyMetadata(typeof(HighSpeedRenderSurface), OnTryApplyDirectXRendererChanged));

        /// <summary>
        /// Sets TryApplyDirectXRenderer to specified SciChartSurface
        /// </summary>
        public static void SetTryApplyDirectXRenderer(SciChartSurface element, bool value)
        {
            element.SetValue(TryApplyDirectXRendererProperty, value);
        }

        /// <summary>
        /// Gets TryApplyDirectXRenderer from specified SciChartSurface
        /// </summary>
        public static bool GetTryApplyDirectXRenderer(SciChartSurface element)
        {
            return (bool)element.GetValue(TryApplyDirectXRendererProperty);
        }

        /// <summary>
        /// Sets FallbackType to specified SciChartSurface
        /// </summary>
        public static void SetFallbackType(DependencyObject element, Type value)
        {
            element.SetValue(FallbackTypeProperty, value);
        }

        /// <summary>
        /// Gets FallbackType from specified SciChartSurface
        /// </summary>
        public static Type GetFallbackType(DependencyObject element)
        {
            return (Type)element.GetValue(FallbackTypeProperty);
        }

        private static void OnTryApplyDirectXRendererChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            var surface = d as SciChartSurface;
            // FallbackType shares this callback, so setting it on any other DependencyObject also
            // throws, even though its accessors accept any DependencyObject.
            if (!(d is SciChartSurface))
            {
                throw new InvalidOperationException("TryApplyDirectXRenderer property can only be set on SciChartSurface object");
            }

            UpdateSurfaceRelatedToDirectX(surface);
        }

        private static void UpdateSurfaceRelatedToDirectX(SciChartSurface surface)
        {
            if (surface.IsDisposed)
                return;

            // Before load the update is postponed, and SurfaceOnLoaded rereads the current
            // property values, so changes made in between are still picked up.
            if (!surface.IsLoaded)
            {
                surface.Loaded += SurfaceOnLoaded;
                return;
            }

            if (GetTryApplyDirectXRenderer(surface))
            {
                // Without DirectX 10 support no Direct3D10RenderSurface is created.
                if (!Direct3D10CompatibilityHelper.SupportsDirectX10)
                {
                    SetDefaultRenderSurface(surface);
                    return;
                }

                var dx10RenderSurface = new Direct3D10RenderSurface();
                // A failure during either rendering or initialization of the DirectX surface falls
                // back through SetDefaultRenderSurface for the same surface.
                dx10RenderSurface.RenderingFailed += (s, arg) =>
                {
                    SetDefaultRenderSurface(surface);
                };
                dx10RenderSurface.InitializationFailed += (s, arg) =>
                {
                    SetDefaultRenderSurface(surface);
                };

                // SetCurrentValue replaces the render surface without overwriting a local value or
                // binding on RenderSurfaceProperty.
                surface.SetCurrentValue(SciChartSurface.RenderSurfaceProperty, dx10RenderSurface);
            }
            else
            {
                SetDefaultRenderSurface(surface);
            }
        }

        private static void SurfaceOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var surface = (SciChartSurface)sender;
            // Unsubscribing first keeps the handler from running again on later Loaded events.
            surface.Loaded -= SurfaceOnLoaded;

            UpdateSurfaceRelatedToDirectX(surface);
        }
    }
}
