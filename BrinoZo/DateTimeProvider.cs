/*
 * Supplies the current UTC time; assigning UtcNow freezes every later read at the assigned value.
 */
using System;

namespace BrinoZo
{
    public static class DateTimeProvider
    {
        private static Func<DateTime> _nowFunc = () => DateTime.UtcNow;

        public static DateTime UtcNow
        {
            get { return _nowFunc(); }
            set { _nowFunc = () => value; }
        }
    }
}
