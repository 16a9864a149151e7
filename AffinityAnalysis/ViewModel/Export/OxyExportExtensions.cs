using OxyPlot;
using System.Windows.Media;

namespace AffinityAnalysis.ViewModel.Export
{
    public static class OxyExportExtensions
    {
        /// <summary>
        /// Converts a desktop color to an Oxyplot one.
        /// </summary>
        public static OxyColor ToOxyColor(this Color color)
        {
            // Channels are copied one to one, so alpha is kept and a transparent WPF colour stays
            // transparent in the exported plot.
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
