/*
 * Converts ranges between BrinoZo.Range<T> and SciChart's IRange<T> by copying Min and Max; the
 * RangeFactory result is cast to IRange<T>.
 */
using System;
using BrinoZo;
using SciChart.Data.Model;

namespace LanbeLix.SciChart
{
    public static class SciChartExtensions
    {
        public static IRange<T> ToSciChartRange<T>(this BrinoZo.Range<T> range)
            where T : IComparable
        {
            return (IRange<T>)RangeFactory.NewRange(range.Min, range.Max);
        }

        public static BrinoZo.Range<T> ToCoreRange<T>(this IRange<T> range)
            where T : IComparable
        {
            return new BrinoZo.Range<T>(range.Min, range.Max);
        }
    }
}
