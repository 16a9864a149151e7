/*
 * Converts between WPF colors, packed ARGB integers and hex strings, and picks series colors from
 * a fixed palette. GetNextColor counts how often each palette entry already appears and returns
 * the least-used one. GetColorWithMostDistantHue asks HSBColor for a hue away from those in the
 * list and appends its result to that list. Saturation and brightness changes round-trip through
 * HSBColor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace BrinoZo
{
    public class ColorHelper
    {

        public static Color IntToColor(int colorValue)
        {
            // Each shift moves one channel into the low byte, and the byte cast keeps only those 8
            // bits; for example, 0x80FF0000 read as an int gives A=0x80, R=0xFF, G=0, B=0.
            return Color.FromArgb((byte)(colorValue >> 24), (byte)(colorValue >> 16), (byte)(colorValue >> 8), (byte)colorValue);
        }

        public static int ColorToInt(Color color)
        {
            // This is the inverse of IntToColor. Any alpha of 128 or more sets the sign bit, so
            // opaque colors become negative ints; for example, opaque white gives -1.
            return color.A << 24 | color.R << 16 | color.G << 8 | color.B;
        }

        /// <summary>
        /// Parsed once at type initialization; ColorConverter reads a six-digit hex string with a
        /// leading '#' as a fully opaque color.
        /// </summary>
        public static Color DefaultDortelinRenderableSeriesColor = (Color)ColorConverter.ConvertFromString("#1d9659");
        public static Color OutlierColor = Colors.DarkGray;
        public static Color ErrorColor = Colors.Red;
        public static Color SelectedColor = Colors.Black;
        public static Color ChartBackgroundColor = (Color)ColorConverter.ConvertFromString("#e6e6e6");
        public static Color _unassignableColor = Colors.Gray;
        /// <summary>
        /// An alpha fraction; when passed to ApplyOpacityOnColorAlpha, 0.8 gives alpha 204.
        /// </summary>
        public static double OutlierOpacity = 0.8;
        public const Single DefaultColorSaturation = 100;
        public const Single DefaultColorBrightness = 153;
        public const Single DefaultSelectedColorBrightness = 255;

        /// <summary>
        /// Yields four colors on each enumeration, in the order error, outlier, selected,
        /// background.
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
        /// Holds thirty entries, starting with the default series color. Every enumeration parses
        /// the strings again, which is why GetNextColor and GetFollowingColorInPalette copy it to a
        /// list before indexing.
        /// </summary>
        public static IEnumerable<Color> ColorPalette
        {
            get
            {
                yield return DefaultDortelinRenderableSeriesColor;
                yield return ConvertFromString("8c0000");
                yield return ConvertFromString("00a1e6");
                yield return ConvertFromString("bf8b6d");
                yield return ConvertFromString("e55400");
                yield return ConvertFromString("99781d");
                yield return ConvertFromString("00e6ac");
                yield return ConvertFromString("5e76a6");
                yield return ConvertFromString("e6009d");
                yield return ConvertFromString("593a33");
                yield return ConvertFromString("e5d62c");
                yield return ConvertFromString("5ea694");
                yield return ConvertFromString("3a4899");
                yield return ConvertFromString("73004e");
                yield return ConvertFromString("546627");
                yield return ConvertFromString("040073");
                yield return ConvertFromString("a65e68");
                yield return ConvertFromString("b7e683");
                yield return ConvertFromString("00cbe6");
                yield return ConvertFromString("422259");
                yield return ConvertFromString("592233");
                yield return ConvertFromString("8c4d00");
                yield return ConvertFromString("00e62e");
                yield return ConvertFromString("224959");
                yield return ConvertFromString("b000e6");
                yield return ConvertFromString("e5001f");
                yield return ConvertFromString("e5922c");
                yield return ConvertFromString("007317");
                yield return ConvertFromString("004ce6");
                yield return ConvertFromString("a25ea6");
            }
        }

        public static string ToHexString(Color c)
        {
            // Alpha is dropped, so a half-transparent color and its opaque version give the same
            // #RRGGBB string.
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        public static Color GetColorWithMostDistantHue(List<Color> existingColors, HSBColor baseColor)
        {
            // The new color is appended to the caller's list, so the next call with that same list
            // passes it to GetMostDistantHue as well.
            var color = new HSBColor(HSBColor.GetMostDistantHue(existingColors, baseColor.H), baseColor.S, baseColor.B).Color;
            existingColors.Add(color);
            return color;
        }

        private static Color ConvertFromString(String colorString)
        {
            // The '#FF' prefix forces full opacity; a null conversion result falls back to
            // Transparent.
            var convertedObject = ColorConverter.ConvertFromString("#FF" + colorString);
            return (convertedObject != null) ? (Color)convertedObject : Colors.Transparent;
        }

        public static Color ChangeSaturationOnColor(Color color, Single saturation)
        {
            var hsb = HSBColor.FromColor(color);
            // Only saturation is replaced. Hue and brightness come from the original color, and
            // its alpha is not passed to the new HSB value.
            return HSBColor.FromHSB(new HSBColor(hsb.H, saturation, hsb.B));
        }

        public static Color ChangeBrightnessOnColor(Color color, Single brightness)
        {
            var hsb = HSBColor.FromColor(color);
            return HSBColor.FromHSB(new HSBColor(hsb.H, hsb.S, brightness));
        }

        public static Color ApplyOpacityOnColorAlpha(Color color, Double opacity)
        {
            // Opacity is expected in 0..1, and the product is truncated; for example, 0.8 gives
            // 204 and 0.5 gives 127.
            return new Color { A = (Byte)(255 * opacity), R = color.R, G = color.G, B = color.B };
        }

        public static Color GetNextColor(List<Color> existingColors)
        {
            // With nothing in use, the palette's first color is chosen.
            if (existingColors.Count == 0)
            {
                return ColorPalette.First();
            }
            // copy the palette and keep a counter with the number of occurrences for each of its colors
            var availableColors = ColorPalette.Select(colorTupleFromPalette => colorTupleFromPalette).ToList();
            var colorCounters = new List<int>(Enumerable.Repeat(0, availableColors.Count));
            // increment counter for each occurrence of a particular color
            foreach (var existingColor in existingColors)
            {
                // Colors not in the palette are ignored. Only equal colors count, so a palette
                // color with changed alpha is not counted.
                var indexOfExistingColor = availableColors.FindIndex(colorFromPalette => existingColor.Equals(colorFromPalette));
                if (indexOfExistingColor >= 0)
                {
                    colorCounters[indexOfExistingColor]++;
                }
            }

            // now find the occurrence of the color with the least number of occurrences
            var indexToBeReturned = -1;
            var valueToBeReturned = -1;

            var currentIndex = 0;
            foreach (var colorCounter in colorCounters)
            {
                // The first palette entry that is not used at all wins immediately, in palette
                // order.
                if (colorCounter == 0)
                {
                    return availableColors[currentIndex];
                }
                // Strict greater-than keeps the earliest index on ties; for example, counts [2, 1,
                // 1, 3, ...] with no zeros return the entry at index 1.
                if (indexToBeReturned == -1 || valueToBeReturned > colorCounters[currentIndex])
                {
                    indexToBeReturned = currentIndex;
                    valueToBeReturned = colorCounters[indexToBeReturned];
                }
                currentIndex++;
            }

            return availableColors[indexToBeReturned];
        }
        /// <summary>
        /// Returns the following color in a list of colors created from the Color Palette.
        /// </summary>
        /// <param name="currentColor">Defines the returned color if no more colors are available in the palette.</param>
        public static Color GetFollowingColorInPalette(Color currentColor)
        {
            List<Color> colorList = ColorPalette.ToList();
            if (colorList.Count == 0)
            {
                return currentColor;
            }
            int index = colorList.IndexOf(currentColor);
            // A color outside the palette restarts the sequence at the first entry.
            if (index < 0)
            {
                return colorList.First();
            }
            // The last entry wraps around to the first.
            if (index == colorList.Count - 1)
            {
                return colorList.First();
            }
            return colorList[index + 1];
        }
    }
}
