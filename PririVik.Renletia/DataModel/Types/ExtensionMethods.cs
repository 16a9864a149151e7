/*
 * Provides LINQ-style ToList-like helpers that wrap a sequence of points in the matching list
 * type, so query results can be materialised directly into these collections.
 */
using System.Collections.Generic;

namespace PririVik.Renletia.DataModel.Types
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The points are added by reference, so the new list and the source share the same point
        /// objects.
        /// </summary>
        public static ListOfTimeTemperatureFluorescencePoints ToListOfTimeTemperatureFluorescencePoints(this IEnumerable<TimeTemperatureFluorescencePoint> enumerableOfFluoTimeTempPoints)
        {
            return new ListOfTimeTemperatureFluorescencePoints(enumerableOfFluoTimeTempPoints);
        }

        public static ListOfTfSingles ToListOfTfSingles(this IEnumerable<TfPoint<float, float>> enumerableOfTfsingles)
        {
            return new ListOfTfSingles(enumerableOfTfsingles);
        }

        public static ListOfXyzfSingles ToListOfXyzfSingles(this IEnumerable<XyzfPoint<float, float, float, float>> enumerableOfXyzfSingles)
        {
            return new ListOfXyzfSingles(enumerableOfXyzfSingles);
        }
    }
}
