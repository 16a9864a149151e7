using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.Charts
{
    /// <summary>
    /// Class with helper functions etc for the renderable series in the <see cref="DoseResponseChartView"/>.
    /// </summary>
    public static class RenderableSeriesHelper
    {
        /// <summary>
        /// Also used as the first palette entry, so the first run always gets this colour.
        /// </summary>
        public static Color DefaultDortelinRenderableSeriesColor = (Color)ColorConverter.ConvertFromString("#1d9659");
        public static Color OutlierColor = Colors.DarkGray;
        public static Color ErrorColor = Colors.Red;
        public static Color SelectedColor = Colors.Black;
        public static Color ChartBackgroundColor = (Color)ColorConverter.ConvertFromString("#e6e6e6");

        public const float DefaultColorSaturation = 100f;
        public const float DefaultColorBrightness = 153f;
        public const float DefaultSelectedColorBrightness = 255f;

        public static double OutlierOpacity = 0.8;

        /// <summary>
        /// Collection of colors that are not to be used for runs as they are reserved, e.g. for errors.
        /// </summary>
        public static IEnumerable<Color> ReservedColors
        {
            get
            {
                yield return ErrorColor;
                yield return OutlierColor;
                yield return SelectedColor;
                yield return ChartBackgroundColor;
            }
        }

        /// <summary>
        /// Returns all 30 colors plus an id.
        /// </summary>
        public static IEnumerable<Tuple<Color, int>> ColorPalette
        {
            get
            {
                int totalCount = 0;
                yield return new Tuple<Color, int>(DefaultDortelinRenderableSeriesColor, totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("8c0000"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("00a1e6"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("bf8b6d"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("e55400"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("99781d"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("00e6ac"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("5e76a6"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("e6009d"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("593a33"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("e5d62c"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("5ea694"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("3a4899"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("73004e"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("546627"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("040073"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("a65e68"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("b7e683"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("00cbe6"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("422259"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("592233"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("8c4d00"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("00e62e"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("224959"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("b000e6"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("e5001f"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("e5922c"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("007317"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("004ce6"), totalCount++);
                yield return new Tuple<Color, int>(ConvertFromString("a25ea6"), totalCount);
            }
        }

        public static string ToHexString(Color c)
        {
            // Alpha is dropped, so two colours differing only in opacity give the same string.
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        /// <summary>
        /// Adds the new colour to existingColors, so repeated calls with the same list keep
        /// spreading hues apart.
        /// </summary>
        public static Color GetColorWithMostDistantHue(List<Color> existingColors, HSBColor baseColor)
        {
            Color newColor = new HSBColor(HSBColor.GetMostDistantHue(existingColors, baseColor.H), baseColor.S, baseColor.B).Color;
            existingColors.Add(newColor);
            return newColor;
        }

        /// <summary>
        /// Converts a string to a fully opaque color.
        /// </summary>
        /// <param name="colorString">
        /// The string to be parsed.
        /// Must be in the 'rrggbb' format.
        /// </param>
        /// <returns>
        /// Returns the new Color.
        /// </returns>
        private static Color ConvertFromString(string colorString)
        {
            // The "#FF" prefix forces full opacity, so palette colours compare equal only to
            // opaque colours.
            object colorObj = ColorConverter.ConvertFromString("#FF" + colorString);
            if (colorObj == null)
            {
                return Colors.Transparent;
            }
            else
            {
                return (Color)colorObj;
            }
        }

        /// <summary>
        /// Changes the Saturation for a color and returns the changed color.
        /// </summary>
        public static Color ChangeSaturationOnColor(Color color, float saturation)
        {
            HSBColor hsbColor = HSBColor.FromColor(color);
            return HSBColor.FromHSB(new HSBColor(hsbColor.H, saturation, hsbColor.B));
        }

        /// <summary>
        /// Changes the brightness for a color and returns the changed color.
        /// </summary>
        public static Color ChangeBrightnessOnColor(Color color, float brightness)
        {
            HSBColor hsbColor = HSBColor.FromColor(color);
            return HSBColor.FromHSB(new HSBColor(hsbColor.H, hsbColor.S, brightness));
        }

        public static Color ApplyOpacityOnColorAlpha(Color color, double opacity)
        {
            // Opacity is expected in 0..1; for example 0.8 gives alpha 204. Values outside that
            // range wrap when cast to byte.
            return new Color { A = (byte)(255 * opacity), R = color.R, G = color.G, B = color.B };
        }

        /// <summary>
        /// Gets the next color for a runModel that should be added to a fit.
        /// Therefore it takes @existingColors and tries to give back a non-occupied @ColorPalette color.
        /// If there is no such color, it gives back the color that is being used the least times.
        /// </summary>
        public static Color GetNextColor(List<Color> existingColors)
        {
            if (existingColors.Count == 0)
            {
                return ColorPalette.First().Item1;
            }

            // List of possible colors from the color palette
            List<Color> colorListFromColorPalette = ColorPalette.Select(colorTupleFromPalette => colorTupleFromPalette.Item1).ToList();

            // initialize the color usage list
            List<int> colorUsageList = new List<int>(Enumerable.Repeat(0, colorListFromColorPalette.Count));

            // get the usage of the colors
            foreach (var existingColor in existingColors)
            {
                int index = colorListFromColorPalette.FindIndex(colorFromPalette => existingColor.Equals(colorFromPalette));
                if (index >= 0)
                {
                    colorUsageList[index]++;
                }
            }

            int leastUsedColorIndex = -1;
            int leastUsedColorUsageCount = -1;
            int counter = 0;
            foreach (var usage in colorUsageList)
            {
                // The first unused palette colour wins at once, so the palette fills in order
                // before any colour repeats.
                if (usage == 0)
                {
                    return colorListFromColorPalette[counter];
                }
                // Only a strictly lower count replaces the current pick, which keeps the earliest
                // colour on ties.
                if (leastUsedColorIndex == -1 || leastUsedColorUsageCount > colorUsageList[counter])
                {
                    leastUsedColorIndex = counter;
                    leastUsedColorUsageCount = colorUsageList[leastUsedColorIndex];
                }
                counter++;
            }

            return colorListFromColorPalette[leastUsedColorIndex];
        }
    }
}
