/*
 * Makes every major label on the axis show the same number of decimal places. After the base axis
 * computes its ticks, the longest fractional part among the rounded labels sets a fixed-point
 * label format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OxyPlot.Axes;

namespace Exporting.OxyPlot
{
    public class LinearAxisWithProperLabels : LinearAxis
    {
        #region Public methods

        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
            if (majorLabelValues.Count == 0)
            {
                return;
            }
            // Rounding to 10 places trims floating noise such as 0.30000000000000004, which would
            // otherwise count 17 digits.
            majorLabelValues = majorLabelValues.Select(value => Math.Round(value, 10)).ToList();
            int maxFractionalDigitsCount = majorLabelValues.Select(FractionalDigits).Max();
            // Labels 0.5, 1 and 1.25 give F2, printed as 0.50, 1.00 and 1.25.
            string format = string.Format("{{0:F{0}}}", maxFractionalDigitsCount);
            LabelFormatter = x => String.Format(CultureInfo.InvariantCulture, format, x);
        }
        #endregion

        #region Private methods

        static int FractionalDigits(double d)
        {
            var split = d.ToString(CultureInfo.InvariantCulture).Split('.');
            // Whole numbers print without a dot, so they count zero digits.
            if (split.Length != 2) return 0;
            return split[1].Length;
        }
        #endregion
    }
}
