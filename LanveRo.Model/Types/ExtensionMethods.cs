/*
 * Converts between point-list types: sequences of XyPoint or XyerrPoint become list objects, and
 * T/F single pairs are widened to double X/Y or narrowed back. Only the IEnumerable overloads are
 * extension methods; the other two are plain static calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririVik.Renletia.DataModel.Types;

namespace LanveRo.Model.Types
{
    public static class ExtensionMethods
    {
        public static ListOfXyDoubles ToListOfXyDoubles(this IEnumerable<XyPoint<double, double>> enumerableOfXydoubles)
        {
            return new ListOfXyDoubles(enumerableOfXydoubles);
        }

        public static ListOfXyDoubles ToListOfXyDoubles(ListOfTfSingles listOfTfSingles)
        {
            return new ListOfXyDoubles(listOfTfSingles.TValues.Select(Convert.ToDouble), listOfTfSingles.FValues.Select(Convert.ToDouble));
        }

        public static ListOfTfSingles ListOfTfSingles(ListOfXyDoubles listOfXyDoubles)
        {
            // Convert.ToSingle rounds each double to the nearest float, so digits are lost and
            // magnitudes beyond float range become infinity.
            return new ListOfTfSingles(listOfXyDoubles.XValues.Select(Convert.ToSingle), listOfXyDoubles.YValues.Select(Convert.ToSingle));
        }

        public static ListOfXyerrDoubles ToListOfXyerrDoubles(this IEnumerable<XyerrPoint<double, double, double>> enumerableOfXyerrdoubles)
        {
            return new ListOfXyerrDoubles(enumerableOfXyerrdoubles);
        }
    }
}
