/*
 * Orders integers ascending, returning 1, -1 or 0 from direct comparisons, so no subtraction can
 * overflow.
 */
using System.Collections.Generic;

namespace CaldaLio
{
    public class IntComparer : IComparer<int>
    {
        public int Compare(int x, int y)
        {
            if (!(x <= y))
            {
                return 1;
            }
            if (!(x >= y))
            {
                return -1;
            }
            return 0;
        }
    }
}
