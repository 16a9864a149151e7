using SciChart.Drawing.DirectX.Context.D3D10;

namespace LanbeLix.SciChart
{
    public static class DirectXCompatibilityHelper
    {
        /// <summary>
        /// Gets a value indicating whether the current system can use the DirectX 10 context
        /// </summary>
        public static bool IsDirectXCompatible => Direct3D10CompatibilityHelper.SupportsDirectX10;

        /// <summary>
        /// Gets a message describing why DirectX Rendering is not available on this system
        /// </summary>
        public static string ReasonWhyDirectXIncompatible
        {
            get
            {
                // Checks run in this order and only the first failing one is reported; an empty
                // string means all three passed.
                if (!Direct3D10CompatibilityHelper.IsSupportedOperatingSystem)
                {
                    return
                        "DirectX rendering not Available. Supported operating systems include Windows Vista, Windows 7, Windows 8, 8.1 and up. Windows XP, 2000, 2003 are not supported.";
                }

                if (!Direct3D10CompatibilityHelper.HasDirectX10CapableGpu)
                {
                    return "DirectX rendering not Available. Graphic card does not support DirectX10";
                }

                if (!Direct3D10CompatibilityHelper.HasDirectX10RuntimeInstalled)
                {
                    return "DirectX rendering not Available. DirectX10 Runtime not installed.";
                }

                return "";
            }
        }
    }
}
