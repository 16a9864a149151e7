/*
 * Converts between a WPF Color and hue, saturation and brightness, with hue in degrees and the
 * other two scaled to 0 to 255, so the Color property round-trips through FromHSB.
 * GetMostDistantHue uses FromColor to place a new hue as far as possible from the hues already in
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace BrinoZo
{
    /// <summary>
    /// A colour as hue (degrees, 0 to 360), saturation and brightness (0 to 255).
    /// </summary>
    public struct HSBColor
    {
        public HSBColor(float h, float s, float b)
        {
            H = h;
            S = s;
            B = b;
        }

        public float H { get; }
        public float S { get; }
        public float B { get; }

        public Color Color => FromHSB(this);

        public static HSBColor FromColor(Color color)
        {
            float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
            float max = System.Math.Max(r, System.Math.Max(g, b)), min = System.Math.Min(r, System.Math.Min(g, b)), delta = max - min;
            float h = 0;
            if (delta > 0)
            {
                if (max == r) h = 60 * ((g - b) / delta);
                else if (max == g) h = 60 * ((b - r) / delta + 2);
                else h = 60 * ((r - g) / delta + 4);
                // Hue comes out negative when red is largest and blue exceeds green; for RGB 255,
                // 0, 128 it is 60 × (0 − 0.502) ≈ −30.1, shifted to 329.9.
                if (h < 0) h += 360;
            }
            float s = max == 0 ? 0 : delta / max;
            return new HSBColor(h, s * 255, max * 255);
        }

        public static Color FromHSB(HSBColor hsb)
        {
            // Hue is wrapped into 0 to 360 even when negative, then divided into six 60-degree
            // sectors: −30 gives 330 and h = 5.5, which the switch sends to its default case.
            double h = ((hsb.H % 360) + 360) % 360 / 60, s = hsb.S / 255.0, v = hsb.B / 255.0;
            double c = v * s, x = c * (1 - System.Math.Abs(h % 2 - 1)), m = v - c;
            double r, g, b;
            switch ((int)h)
            {
                case 0: r = c; g = x; b = 0; break;
                case 1: r = x; g = c; b = 0; break;
                case 2: r = 0; g = c; b = x; break;
                case 3: r = 0; g = x; b = c; break;
                case 4: r = x; g = 0; b = c; break;
                default: r = c; g = 0; b = x; break;
            }
            return Color.FromRgb(ToByte(r + m), ToByte(g + m), ToByte(b + m));
        }

        /// <summary>
        /// The hue in the middle of the widest gap between the hues of the given colours; the base hue when there are none.
        /// </summary>
        public static float GetMostDistantHue(IEnumerable<Color> existingColors, float baseHue)
        {
            var hues = existingColors.Select(c => FromColor(c).H).OrderBy(h => h).ToList();
            if (hues.Count == 0)
            {
                return baseHue;
            }
            // The wrap-around gap from the last hue back to the first is the starting candidate;
            // for hues 0 and 120 it is 240 from 120, the 120 gap does not beat it, and 240 is
            // returned. A single hue yields its opposite.
            float bestStart = hues[hues.Count - 1], bestGap = hues[0] + 360 - bestStart;
            for (int i = 1; i < hues.Count; i++)
            {
                if (hues[i] - hues[i - 1] > bestGap)
                {
                    bestGap = hues[i] - hues[i - 1];
                    bestStart = hues[i - 1];
                }
            }
            return (bestStart + bestGap / 2) % 360;
        }

        private static byte ToByte(double value)
        {
            return (byte)System.Math.Round(System.Math.Max(0, System.Math.Min(1, value)) * 255);
        }
    }
}
