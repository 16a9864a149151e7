using System;
using System.Collections.Generic;

namespace BrinoZo
{
  /// <summary>
  /// Math utilities methods.
  /// </summary>
  public static class Math
  {
    #region Private Fields

    /// <summary>
    /// 2^-126 is the smallest normal float. Differences below it are judged absolutely rather than
    /// relatively.
    /// </summary>
    private static readonly float JavaMinNormal = (float)System.Math.Pow(2, -126);

    #endregion

    #region Public Fields

    /// <summary>
    /// Used with IsEqualWithEpsilon when it wasn't specified.
    /// </summary>
    public const float DefaultEpsilon = 1E-05f;

    #endregion

    #region Public Methods and Operators

    /// <summary>
    /// Clamps a numeric value to a given range.
    /// </summary>
    /// <typeparam name="T">
    /// The numeric type.
    /// </typeparam>
    /// <param name="val">
    /// The value to check.
    /// </param>
    /// <param name="min">
    /// The lowest accepted number.
    /// </param>
    /// <param name="max">
    /// The highest accepted number.
    /// </param>
    /// <returns>
    /// The clamped value.
    /// </returns>
    public static T Clamp<T>(T val, T min, T max) where T : IComparable
    {
      if (min.CompareTo(max) > 0) throw new ArgumentException("Min can't be bigger than max.");
      if (val.CompareTo(max) > 0) return max;
      return val.CompareTo(min) < 0 ? min : val;
    }

    /// <summary>
    /// Compares two floats with the specified precision.
    /// </summary>
    /// <param name="val1">
    /// The first float to compare.
    /// </param>
    /// <param name="val2">
    /// The second float to compare.
    /// </param>
    /// <param name="epsilon">
    /// The precision.
    /// </param>
    /// <returns>
    /// True if both floats are equal.
    /// </returns>
    public static bool EqualsWithEpsilon_Basic(float val1, float val2, float epsilon)
    {
      // NaN never compares equal, so two NaNs are accepted here explicitly. A single NaN gives
      // false.
      if (float.IsNaN(val1) && float.IsNaN(val2)) return true;
      return System.Math.Abs(val1 - val2) < epsilon;
    }

    public static bool EqualsWithEpsilon_Basic(double val1, double val2, double epsilon)
    {
      if (double.IsNaN(val1) && double.IsNaN(val2)) return true;
      return System.Math.Abs(val1 - val2) < epsilon;
    }

    public static bool EqualsWithEpsilon(float a, float b, float epsilon)
    {
      var absA = System.Math.Abs(a);
      var absB = System.Math.Abs(b);
      var diff = System.Math.Abs(a - b);

      if (a == b)
      {
        // shortcut, handles infinites
        return true;
      }
      // Near zero a relative error is meaningless, so the difference is measured against epsilon
      // scaled down to the minimum normal.
      if (a == 0 || b == 0 || diff < JavaMinNormal)
      {
        return diff < epsilon * JavaMinNormal;
      }
      // This is a relative test. With a=100 and b=100.0005, 0.0005 / 200.0005 is about 2.5e-6,
      // which is under the default 1e-5.
      return diff / (absA + absB) < epsilon;
    }

    public static bool EqualsWithEpsilon(double a, double b, double epsilon)
    {
      // The comparison runs at float precision, so doubles that round to the same float count as
      // equal whatever the epsilon.
      return EqualsWithEpsilon((float) a, (float) b, (float) epsilon);
    }

    public static bool IsGreaterOrEqualWithEpsilon(float a, float b, float epsilon)
    {
      // Being within tolerance wins over strict order, so a value slightly below b still passes.
      return EqualsWithEpsilon(a, b, epsilon) || a > b;
    }

    public static bool IsGreaterWithEpsilon(float a, float b, float epsilon)
    {
      return !EqualsWithEpsilon(a, b, epsilon) && a > b;
    }

    public static bool IsGreaterWithEpsilon(double a, double b, double epsilon)
    {
      // The tolerance is checked at float precision, but the order is checked on the full doubles.
      return !EqualsWithEpsilon((float)a, (float)b, (float)epsilon) && a > b;
    }

    public static bool IsSmallerOrEqualWithEpsilon(float a, float b, float epsilon)
    {
      return EqualsWithEpsilon(a, b, epsilon) || a < b;
    }

    public static bool IsSmallerOrEqualWithEpsilon(double a, double b, double epsilon = 1e-15)
    {
      return EqualsWithEpsilon(a, b, epsilon) || a < b;
    }

    public static bool IsSmallerWithEpsilon(float a, float b, float epsilon)
    {
      return !EqualsWithEpsilon(a, b, epsilon) && a < b;
    }

    public static bool IsSmallerWithEpsilon(double left, double right, double epsilon = 1E-15)
    {
      return !EqualsWithEpsilon(left, right, epsilon) && left < right;
    }

    public static T Max<T>(T x, T y)
    {
      // On a tie y is returned, and the same holds in Min.
      return Comparer<T>.Default.Compare(x, y) > 0 ? x : y;
    }

    public static T Min<T>(T x, T y)
    {
      return Comparer<T>.Default.Compare(x, y) < 0 ? x : y;
    }

    public static int CompareTo(double a, double b, double epsilon)
    {
      // Returns -1, 1 or 0. Values within epsilon of each other give 0.
      if (IsSmallerWithEpsilon((float)a, (float)b, (float)epsilon) == true)
        return -1;
      if (IsGreaterWithEpsilon((float)a, (float)b, (float)epsilon) == true)
        return 1;
      return 0;
    }
    #endregion
  }
}
