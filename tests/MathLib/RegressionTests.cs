/*
 * Checks that Numeric1.Regression fits the line through (0,1), (1,3) and (2,5), returning
 * intercept 1 in a and slope 2 in s.
 */
using System.Collections.Generic;
using System.Windows;
using MathLib;
using Xunit;

namespace Tests.MathLib
{
    public class RegressionTests
    {
        [Fact]
        public void RegressionFindsSlopeAndIntercept()
        {
            double a = 0, s = 0;
            Numeric1.Regression(new List<Point> { new Point(0, 1), new Point(1, 3), new Point(2, 5) }, ref a, ref s);
            Assert.Equal(2, s, 9);
            Assert.Equal(1, a, 9);
        }
    }
}
