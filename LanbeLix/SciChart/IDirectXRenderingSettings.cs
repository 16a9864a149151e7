/*
 * Exposes the default software renderer type and a DirectX preference, each paired with its own
 * change event.
 */
using System;

namespace LanbeLix.SciChart
{
    public interface IDirectXRenderingSettings
    {
        System.Type DefaultSoftwareRendererType { get; }
        event EventHandler DefaultSoftwareRendererTypeChanged;
        bool TryToUseDirectX { get; set; }
        event EventHandler TryToUseDirectXChanged;
    }
}
