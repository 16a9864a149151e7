using System;

namespace BrinoZo
{
  /// <summary>
  /// Convertible extension methods.
  /// </summary>
  public static class ConvertibleExtensions
  {
    /// <summary>
    /// Rounds a double to a specific number of significant digits. 
    ///  Note that this is different than the built in function Math.Round(Double, Int32), which just rounds the double to a specific number of decimal places, which isn't always what you want.
    /// </summary>
    /// <param name="convertible">The instance of convertible.</param>
    /// <param name="digits">The number of significant digits to round to.</param>
    public static double RoundToSignificantDigits(this IConvertible convertible, int digits)
    {
      // http://stackoverflow.com/questions/374316/round-a-double-to-x-significant-figures

      var val = Convert.ToDouble(convertible);

      // NaN and zero return early, because Log10 of zero is negative infinity and would break the
      // scale.
      if (double.IsNaN(val)) return double.NaN;
      if (val == 0.0) return 0;

      if (digits < 1)
        throw new ArgumentOutOfRangeException("digits", "Cannot round a number to less than one significant digit!");

      // Math.Round on decimal accepts only 0 to 28 decimals, which sets this upper bound.
      if (digits > 28)
        throw new ArgumentOutOfRangeException("digits", "Cannot round a number to more than 28 significant digit!");

      // The scale is the power of ten just above the value. 1234.5 gives 10^4, so 0.12345 is
      // rounded to 3 digits as 0.123, then becomes 123.
      decimal scale = (decimal)System.Math.Pow(10, System.Math.Floor(System.Math.Log10(System.Math.Abs(val))) + 1);
      // Values outside decimal's range throw OverflowException in these casts.
      var result = System.Math.Round((decimal)val / scale, digits);
      var rounded = Convert.ToDouble(scale * result);
      return rounded;
    }
  }
}
