/*
 * Adds the MRUProjects list and a BananaMode flag, with its change event, to the DirectX rendering
 * settings.
 */
using LanbeLix;
using LanbeLix.SciChart;

namespace ApplicationFramework
{
    public interface IBaseApplicationOptions : IDirectXRenderingSettings
    {
        MRUManager MRUProjects { get; }

        bool BananaMode { get; set; }
        event System.EventHandler BananaModeChanged;
    }
}
