/*
 * Shared logic for Thickness converters. It builds a Thickness in which the sides chosen by a
 * ThicknessSide flag combination take the bound double and the other sides take the converter
 * parameter. It also reads a single side back out.
 */
using System;
using System.Windows;


namespace LanbeLix.Converters
{
    public class ThicknessConverterHelper
    {
        public static Thickness CreateThicknessFromConverterValues(object value, object parameter, ThicknessSide thicknessSides)
        {
            // Input that fails ConverterHelper's check for double gives an all-zero Thickness
            // instead of throwing.
            if (!ConverterHelper.IsValidValueForConverter<double>(value))
            {
                return new Thickness();
            }

            double parameterValue = 0;
            IConvertible convertibleParameter = parameter as IConvertible;
            if (convertibleParameter != null)
            {
                parameterValue = convertibleParameter.ToDouble(null);
            }

            double thicknessValue = (double)value;
            // Example: value 10, parameter 4 and sides Left|Right give Thickness(10, 4, 10, 4).
            // Unselected sides use the parameter, which is 0 when it is absent or not
            // IConvertible.
            double left = (thicknessSides & ThicknessSide.Left) == ThicknessSide.Left ? thicknessValue : parameterValue;
            double top = (thicknessSides & ThicknessSide.Top) == ThicknessSide.Top ? thicknessValue : parameterValue;
            double right = (thicknessSides & ThicknessSide.Right) == ThicknessSide.Right ? thicknessValue : parameterValue;
            double bottom = (thicknessSides & ThicknessSide.Bottom) == ThicknessSide.Bottom ? thicknessValue : parameterValue;
            return new Thickness(left, top, right, bottom);
        }

        /// <summary>
        /// When several flags are set, the first match in the order Left, Top, Right, Bottom wins,
        /// so Left|Right reads Left. No matching flag, or input that fails the Thickness check,
        /// gives 0.
        /// </summary>
        public static double GetThicknessValue(object value, ThicknessSide thicknessSides)
        {
            if (!ConverterHelper.IsValidValueForConverter<Thickness>(value))
            {
                return 0;
            }

            Thickness thickness = (Thickness)value;
            if ((thicknessSides & ThicknessSide.Left) == ThicknessSide.Left)
            {
                return thickness.Left;
            }

            if ((thicknessSides & ThicknessSide.Top) == ThicknessSide.Top)
            {
                return thickness.Top;
            }

            if ((thicknessSides & ThicknessSide.Right) == ThicknessSide.Right)
            {
                return thickness.Right;
            }

            if ((thicknessSides & ThicknessSide.Bottom) == ThicknessSide.Bottom)
            {
                return thickness.Bottom;
            }

            return 0;
        }
    }
}
