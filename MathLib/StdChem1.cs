/*
 * Fits a straight line y = a + s·x to the points by least squares, returning intercept a and slope
 * s through the ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Windows;
namespace MathLib {
    public class Thermophoresis : System.Object { 
    }

    public class Numeric1 {
        public static void Regression(List<Point> px, ref double a, ref double s) {
            double sqrSumx = 0, Sumy = 0, Sumx = 0;
            double y = 0, x = 0, xy = 0;
            double n;
            for (int i = 0; i < px.Count; i++) {
                x = px[i].X;
                y = px[i].Y;
                Sumx += x;
                Sumy += y;
                sqrSumx += x * x;
                xy += x * y;
            }
            n = px.Count;
            Sumx /= n; Sumy /= n; sqrSumx /= n; xy /= n;
            // Slope is covariance over the variance of x. For (0,1) and (1,3) it is
            // (1.5−1)/(0.5−0.25) = 2, so a = 2−2·0.5 = 1. An empty list or all-equal x gives zero
            // denominators.
            s = (xy - Sumx * Sumy) / (sqrSumx - Sumx * Sumx);
            a = Sumy - s * Sumx;
        }
    } // class Numeric1
} // namespace MathLib
