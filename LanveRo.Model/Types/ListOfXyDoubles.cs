/*
 * Stores a sequence of x/y double pairs as a plain list, with helpers to append single points,
 * paired value sequences or another list, and to read the x or y values separately.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace LanveRo.Model.Types
{
    public class ListOfXyDoubles : List<XyPoint<double, double>>
    {
        public IEnumerable<double> XValues
        {
            get
            {
                // Lazily evaluated, so enumeration sees the list's current contents.
                return from p in this select p.X;
            }
        }

        public IEnumerable<double> YValues
        {
            get { return from p in this select p.Y; }
        }

        public void Append(double xValue, double yValue)
        {
            Add(new XyPoint<double, double>(xValue, yValue));
        }

        public void Append(IEnumerable<double> xValues, IEnumerable<double> yValues)
        {
            var xVals = xValues.ToArray();
            var yVals = yValues.ToArray();
            // The x count drives the loop, so yValues needs at least as many items as xValues;
            // extra y values are ignored.
            for (var i = 0; i < xVals.Length; i++)
                Append(xVals[i], yVals[i]);
        }

        public void Append(ListOfXyDoubles list)
        {
            AddRange(list);
        }

        public ListOfXyDoubles()
        {
        }

        public ListOfXyDoubles(IEnumerable<double> xValues, IEnumerable<double> yValues)
        {
            Append(xValues, yValues);
        }

        public ListOfXyDoubles(IEnumerable<XyPoint<double, double>> enumerableOfXydoubles)
        {
            AddRange(enumerableOfXydoubles);
        }

        // Copy Constructor
        public ListOfXyDoubles(ListOfXyDoubles other)
        {
            // Builds a new point from each source point's coordinates instead of adding the source
            // points themselves.
            AddRange(other.Select(i => new XyPoint<double, double>(i.X, i.Y)));
        }
    }
}
