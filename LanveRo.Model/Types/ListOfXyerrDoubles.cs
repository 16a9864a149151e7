/*
 * Keeps X, Y and Err triples as one list of XyerrPoint objects, filled by constructors that
 * forward to Append or AddRange, with column views projected back out of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanveRo.Model.Types
{
    public class ListOfXyerrDoubles : List<XyerrPoint<double, double, double>>
    {
        /// <summary>
        /// All x values in the list
        /// </summary>
        public IEnumerable<double> XValues
        {
            // The projection is lazy, so enumerating it later reflects points added or changed
            // after the property was read.
            get
            {
                return this.Select(p => p.X);
            }
        }

        /// <summary>
        /// All y values in the list
        /// </summary>
        public IEnumerable<double> YValues
        {
            get
            {
                return this.Select(p => p.Y);
            }
        }

        /// <summary>
        /// All errvalues in the list
        /// </summary>
        public IEnumerable<double> ErrValues
        {
            get
            {
                return this.Select(p => p.Err);
            }
        }

        public ListOfXyerrDoubles()
        {
        }

        public ListOfXyerrDoubles(IEnumerable<double> xValues, IEnumerable<double> yValues, IEnumerable<double> errValues)
        {
            Append(xValues, yValues, errValues);
        }

        public ListOfXyerrDoubles(IEnumerable<XyerrPoint<double, double, double>> enumerableOfXyerrdoubles)
        {
            AddRange(enumerableOfXyerrdoubles);
        }

        public void Append(double xValue, double yValue, double errValue)
        {
            // The point's n field is left at its default of zero.
            this.Add(new XyerrPoint<double, double, double> { X = xValue, Y = yValue, Err = errValue });
        }

        public void Append(IEnumerable<double> xValues, IEnumerable<double> yValues, IEnumerable<double> errValues)
        {
            // Pairs values by index up to the count of xValues: a shorter yValues or errValues
            // throws ArgumentOutOfRangeException, and extra trailing values are ignored. Count and
            // ElementAt may re-enumerate non-list sequences on every pass.
            for (int i = 0; i < xValues.Count(); i++)
            {
                Append(xValues.ElementAt(i), yValues.ElementAt(i), errValues.ElementAt(i));
            }
        }

        public void Append(ListOfXyerrDoubles list)
        {
            // Adds the same point object references, so both lists share and see edits to those
            // points.
            AddRange(list);
        }


    }
}
