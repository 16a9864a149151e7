/*
 * Extension methods insert a point into several SciChart data series shapes at the index that
 * keeps X values ascending, all using one shared linear search over the series' X values.
 */
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.Framework
{
    public static class DataSeriesHelper
    {
        public static void InsertValueInSortedSeries(this IXyDataSeries<double, double> dataSeries, double x, double y)
        {
            var indexToInsert = FindIndexToInsertSorted(dataSeries.XValues, x);
            dataSeries.Insert(indexToInsert, x, y);
        }

        public static void InsertValueInSortedSeries(this IXyzDataSeries<double, double, double> dataSeries, double x, double y, double z)
        {
            var indexToInsert = FindIndexToInsertSorted(dataSeries.XValues, x);
            dataSeries.Insert(indexToInsert, x, y, z);
        }

        public static void InsertValueInSortedSeries(this HlcDataSeries<double, double> dataSeries, double x, double y, double high, double low)
        {
            var indexToInsert = FindIndexToInsertSorted(dataSeries.XValues, x);
            dataSeries.Insert(indexToInsert, x, y, high, low);
        }

        public static void InsertValueInSortedSeries(this HlczDataSeries dataSeries, double x, double y, double z, double high, double low)
        {
            var indexToInsert = FindIndexToInsertSorted(dataSeries.XValues, x);
            dataSeries.Insert(indexToInsert, x, y, z, high, low);
        }

        /// <summary>
        /// Returns the index of the first value strictly greater than valueToInsert, so equal X
        /// values go after existing ones; an empty list gives 0 and a list with no larger value
        /// gives its count. Example: for [1, 2, 2, 5] and value 2 the scan passes 1, 2, 2 and stops
        /// at 5, returning 3. The list is expected to be sorted ascending already; otherwise the
        /// result is just the position of the first larger value.
        /// </summary>
        public static int FindIndexToInsertSorted(IEnumerable<double> listOfDoubles, double valueToInsert)
        {
            var indexToInsert = 0;
            foreach (var currentValue in listOfDoubles)
            {
                if (valueToInsert < currentValue)
                {
                    return indexToInsert;
                }
                indexToInsert++;
            }
            return indexToInsert;
        }
    }
}
