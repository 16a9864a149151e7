/*
 * Holds an inclusive pair of bounds that is fixed at construction and printed as [Min, Max].
 * FromStartAndCount builds an int range from a start and a length.
 */
using System;

namespace BrinoZo
{
    public class Range<T>
    {
        public Range(T min, T max)
        {
            this.Min = min;
            this.Max = max;
        }

        public T Min { get; private set; }
        public T Max { get; private set; }

        public T Single()
        {
            // Only meant for a range that holds a single value; it asserts that Min equals Max.
            AssertionExtensions.AssertTrue(Min.Equals(Max));
            return Min;
        }
        public override string ToString()
        {
            return "[" + Min + ", " + Max + "]";
        }

        public static Range<int> FromStartAndCount(int start, int count)
        {
            AssertionExtensions.AssertTrue(count > 0, "count must be positive");
            // Bounds are inclusive, so start 5 with count 3 gives [5, 7]. A count of zero or less
            // fails the assertion.
            return new Range<int>(start, start + count - 1);
        }
    }
}
