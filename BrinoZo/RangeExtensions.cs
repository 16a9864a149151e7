/*
 * Extension methods for membership tests, counting and listing on Range, with both bounds counted
 * as inside.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoZo
{
    public static class RangeExtensions
    {
        public static bool Contains<T>(this Range<T> range, T x)
            where T : IComparable<T>
        {
            AssertionExtensions.AssertNotNull(x);

            return range.Min.CompareTo(x) <= 0 && x.CompareTo(range.Max) <= 0;
        }

        public static int Count(this Range<int> range)
        {
            // [3, 7] counts 7 - 3 + 1 = 5 values.
            return range.Max - range.Min + 1;
        }

        public static IEnumerable<int> ToArray(this Range<int> range)
        {
            // Uses the same inclusive count as the length, so [3, 7] becomes 3, 4, 5, 6, 7.
            return Enumerable.Range(range.Min, (range.Max - range.Min) + 1).ToArray();
        }

        public static bool Contains(this Range<int> range, int element)
        {
            return range.Min <= element && element <= range.Max;
        }

        public static bool Contains(this Range<int> range, Range<int> subRange)
        {
            // A sub-range is contained when both of its ends are, for example [4, 6] inside [3,
            // 7].
            return Contains(range, subRange.Min) && Contains(range, subRange.Max);
        }
    }
}
