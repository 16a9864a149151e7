/*
 * Static helpers that return random strings, numbers, booleans, dates and colours. All of them
 * draw from one shared Random that is seeded once from the clock.
 */
using System;
using System.Text;
using System.Windows.Media;

namespace BrinoZo
{
    public static class RandomValue
    {
        private const string HexChars = "ABCDEF0123456789";
        public static string String(int size)
        {
            var builder = new StringBuilder();
            int i;
            for (i = 0; i < size; i++)
            {
                // Scales NextDouble's [0, 1) to [65, 91) and floors it, giving a character code
                // from 'A' to 'Z'. For example, 0.5 gives 13 + 65 = 78, which is 'N'.
                var ch = Convert.ToChar(Convert.ToInt32(System.Math.Floor(26F * (double)Rnd.NextDouble() + 65F)));
                builder.Append(ch);
            }
            return builder.ToString();
        }

        public static string HexString(int size)
        {
            var buffer = new char[size];
            int i;
            for (i = 0; i < size; i++)
            {
                // Each character is picked independently and uniformly from the sixteen entries of
                // HexChars.
                buffer[i] = HexChars[(int)(Rnd.Next(HexChars.Length))];
            }
            return new string(buffer);
        }

        public static double Double()
        {
            return (double)Rnd.NextDouble();
        }

        public static double Double(double minimum, double maximum)
        {
            // Maps [0, 1) linearly onto [minimum, maximum). For example, 0.25 with minimum 2 and
            // maximum 6 gives 0.25 * 4 + 2 = 3.
            return ((double)Rnd.NextDouble() * (maximum - minimum)) + minimum;
        }

        public static int Int(int min, int max)
        {
            // As with Random.Next, min is inclusive and max is exclusive.
            return Rnd.Next(min, max);
        }

        public static double Double(int min, int max, int digits)
        {
            return System.Math.Round(Rnd.Next(min, max - 1) + Rnd.NextDouble(), digits);
        }

        public static bool Bool()
        {
            return (Rnd.NextDouble() > 0.5F);
        }

        public static DateTime DateTime()
        {
            // Picks a moment between a fixed early date and the current local time.
            return DateTime(new DateTime(1900, 1, 1), System.DateTime.Now);
        }

        public static DateTime DateTime(DateTime min, DateTime max)
        {
            var diff = new TimeSpan(max.Ticks - min.Ticks);
            // Scales the tick difference by a value in [0, 1), so the result is at or after min
            // and before max.
            return min + new TimeSpan((long)(diff.Ticks * Rnd.NextDouble()));
        }

        public static Color RandomColor()
        {
            return Color.FromRgb((byte)Rnd.Next(255), (byte)Rnd.Next(255), (byte)Rnd.Next(255));
        }

        /// <summary>
        /// Shared by every method. Static field initializers run before any member is first used,
        /// so declaring it after the methods is fine.
        /// </summary>
        private static readonly Random Rnd = new Random((int)System.DateTime.Now.Ticks);
    }
}
