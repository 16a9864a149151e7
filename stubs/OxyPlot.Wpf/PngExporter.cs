// Stand-in for OxyPlot.Wpf's PngExporter (not served here; OxyPlot's served PNG renderer needs a newer
// OxyPlot.Core than the one with Reporting): a renderer, so a plain stand-in. It writes a PNG of the
// asked size and resolution filled with the background colour; the plot itself is not drawn.
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    public class PngExporter
    {
        public static void Export(IPlotModel model, Stream stream, int width, int height, OxyColor background, int resolution = 96)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ExportToBitmap(model, width, height, background, resolution)));
            encoder.Save(stream);
        }

        public static BitmapSource ExportToBitmap(IPlotModel model, int width, int height, OxyColor background, int resolution = 96)
        {
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = background.B;
                pixels[i + 1] = background.G;
                pixels[i + 2] = background.R;
                pixels[i + 3] = background.A;
            }
            return BitmapSource.Create(width, height, resolution, resolution, PixelFormats.Bgra32, null, pixels, width * 4);
        }
    }
}
