/*
 * Formats a TimeSpan as readable text such as "2 days, 3 hours" from a chosen set of units,
 * largest first. GetFlags turns the flags into single units. Each unit is paired with its
 * component value and its name before the loop picks which ones to print.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanbeLix.Helpers
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Each unit is its own bit so callers can combine them; the bit order, with Day lowest,
        /// fixes the printing order.
        /// </summary>
        [Flags]
        public enum TimeSpanSignificantUnits
        {
            Day = 1,
            Hour = 2,
            Minute = 4,
            Second = 8
        }

        public static String ToSignificantString(this TimeSpan timespan)
        {
            // Selects all four units, but the output still holds at most two of them.
            return timespan.ToSignificantString(TimeSpanSignificantUnits.Day | TimeSpanSignificantUnits.Hour | TimeSpanSignificantUnits.Minute | TimeSpanSignificantUnits.Second);
        }

        public static String ToSignificantString(this TimeSpan timespan, TimeSpanSignificantUnits unitsToShow)
        {
            var significantUnits = GetFlags(unitsToShow).Select(unit => new { UnitValue = GetTimeSpanUnitValue(timespan, unit), UnitDescription = GetTimeSpanUnitDescription(unit) });

            bool valueAdded = false;
            string output = String.Empty;
            // Writes the first nonzero unit, then looks only at the next selected unit: that unit
            // is appended if nonzero, and the loop stops either way. So 1 day 0 hours 5 minutes
            // gives "1 day", and 1 hour 30 minutes 10 seconds gives "1 hour, 30 minutes". A zero
            // or negative span gives an empty string.
            foreach (var significantUnit in significantUnits)
            {
                bool previousValueAdded = valueAdded;
                if (significantUnit.UnitValue > 0)
                {
                    if (previousValueAdded)
                        output = output + ", ";
                    output = output + significantUnit.UnitValue + " " + significantUnit.UnitDescription;
                    if (significantUnit.UnitValue > 1)
                        output = output + "s";
                    valueAdded = true;
                }

                if (previousValueAdded)
                    break;
            }

            return output;
        }

        private static IEnumerable<TimeSpanSignificantUnits> GetFlags(TimeSpanSignificantUnits input)
        {
            // Enum.GetValues returns the values sorted, giving Day, Hour, Minute, Second. A zero
            // input yields no units and so an empty string.
            return Enum.GetValues(typeof(TimeSpanSignificantUnits)).Cast<Enum>().Where(input.HasFlag).Cast<TimeSpanSignificantUnits>();
        }

        private static int GetTimeSpanUnitValue(TimeSpan timeSpan, TimeSpanSignificantUnits unit)
        {
            switch (unit)
            {
                case TimeSpanSignificantUnits.Day:
                    // These are components, not totals: 25 hours with only Hour selected reads
                    // Hours as 1 and prints "1 hour".
                    return timeSpan.Days;
                case TimeSpanSignificantUnits.Hour:
                    return timeSpan.Hours;
                case TimeSpanSignificantUnits.Minute:
                    return timeSpan.Minutes;
                case TimeSpanSignificantUnits.Second:
                    return timeSpan.Seconds;
            }
            throw new ArgumentOutOfRangeException("unit");
        }

        private static string GetTimeSpanUnitDescription(TimeSpanSignificantUnits unit)
        {
            switch (unit)
            {
                case TimeSpanSignificantUnits.Day:
                    return "day";
                case TimeSpanSignificantUnits.Hour:
                    return "hour";
                case TimeSpanSignificantUnits.Minute:
                    return "minute";
                case TimeSpanSignificantUnits.Second:
                    return "second";
            }
            throw new ArgumentOutOfRangeException("unit");
        }
    }
}
