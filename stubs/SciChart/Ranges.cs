// Stand-in for SciChart (not served here): value ranges (min/max pairs) with the arithmetic the code uses.
using System;

namespace SciChart.Data.Model
{
    public enum RangeClipMode
    {
        MinMax,
        Min,
        Max
    }

    public interface IRange
    {
        IComparable Min { get; set; }
        IComparable Max { get; set; }
        IComparable Diff { get; }
        bool IsDefined { get; }
        bool IsZero { get; }
        DoubleRange AsDoubleRange();
        IRange GrowBy(double minFraction, double maxFraction);
        IRange ClipTo(IRange maximumRange, RangeClipMode clipMode);
        IRange SetMinMax(double min, double max);
        object Clone();
    }

    public interface IRange<T> : IRange where T : IComparable
    {
        new T Min { get; set; }
        new T Max { get; set; }
        new T Diff { get; }
        new IRange<T> GrowBy(double minFraction, double maxFraction);
    }

    /// <summary>A min/max pair; arithmetic goes through double.</summary>
    public abstract class Range<T> : IRange<T> where T : IComparable
    {
        protected Range()
        {
        }

        protected Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; set; }
        public T Max { get; set; }
        public T Diff => FromDouble(ToDouble(Max) - ToDouble(Min));

        public virtual bool IsDefined
        {
            get
            {
                var min = ToDouble(Min);
                var max = ToDouble(Max);
                return !double.IsNaN(min) && !double.IsNaN(max) && !double.IsInfinity(min) && !double.IsInfinity(max) && min <= max;
            }
        }

        public bool IsZero => Math.Abs(ToDouble(Max) - ToDouble(Min)) <= double.Epsilon;

        IComparable IRange.Min { get => Min; set => Min = (T)Convert.ChangeType(value, typeof(T)); }
        IComparable IRange.Max { get => Max; set => Max = (T)Convert.ChangeType(value, typeof(T)); }
        IComparable IRange.Diff => Diff;

        protected abstract double ToDouble(T value);
        protected abstract T FromDouble(double value);
        protected abstract Range<T> Create(T min, T max);

        public DoubleRange AsDoubleRange() => new DoubleRange(ToDouble(Min), ToDouble(Max));

        public IRange<T> GrowBy(double minFraction, double maxFraction)
        {
            var min = ToDouble(Min);
            var max = ToDouble(Max);
            var diff = max - min;
            return Create(FromDouble(min - diff * minFraction), FromDouble(max + diff * maxFraction));
        }

        IRange IRange.GrowBy(double minFraction, double maxFraction) => GrowBy(minFraction, maxFraction);

        public IRange ClipTo(IRange maximumRange, RangeClipMode clipMode)
        {
            var limit = maximumRange.AsDoubleRange();
            var min = ToDouble(Min);
            var max = ToDouble(Max);
            if (clipMode != RangeClipMode.Max && min < limit.Min) min = limit.Min;
            if (clipMode != RangeClipMode.Min && max > limit.Max) max = limit.Max;
            Min = FromDouble(min);
            Max = FromDouble(max);
            return this;
        }

        public IRange SetMinMax(double min, double max)
        {
            Min = FromDouble(min);
            Max = FromDouble(max);
            return this;
        }

        public IRange<T> Union(IRange other)
        {
            var o = other.AsDoubleRange();
            return Create(FromDouble(Math.Min(ToDouble(Min), o.Min)), FromDouble(Math.Max(ToDouble(Max), o.Max)));
        }

        public object Clone() => Create(Min, Max);

        public override string ToString() => $"{GetType().Name}: Min={Min}, Max={Max}";
    }

    public class DoubleRange : Range<double>
    {
        public DoubleRange()
        {
        }

        public DoubleRange(double min, double max) : base(min, max)
        {
        }

        protected override double ToDouble(double value) => value;
        protected override double FromDouble(double value) => value;
        protected override Range<double> Create(double min, double max) => new DoubleRange(min, max);
    }

    public class IndexRange : Range<int>
    {
        public IndexRange()
        {
        }

        public IndexRange(int min, int max) : base(min, max)
        {
        }

        protected override double ToDouble(int value) => value;
        protected override int FromDouble(double value) => (int)Math.Round(value);
        protected override Range<int> Create(int min, int max) => new IndexRange(min, max);
    }

    public class TimeSpanRange : Range<TimeSpan>
    {
        public TimeSpanRange()
        {
        }

        public TimeSpanRange(TimeSpan min, TimeSpan max) : base(min, max)
        {
        }

        protected override double ToDouble(TimeSpan value) => value.Ticks;
        protected override TimeSpan FromDouble(double value) => TimeSpan.FromTicks((long)value);
        protected override Range<TimeSpan> Create(TimeSpan min, TimeSpan max) => new TimeSpanRange(min, max);
    }

    public static class RangeFactory
    {
        /// <summary>A range of the type matching min and max.</summary>
        public static IRange NewRange(IComparable min, IComparable max)
        {
            switch (min)
            {
                case int i: return new IndexRange(i, (int)max);
                case TimeSpan t: return new TimeSpanRange(t, (TimeSpan)max);
                default: return new DoubleRange(Convert.ToDouble(min), Convert.ToDouble(max));
            }
        }

        /// <summary>A new range of the prototype's type with the given bounds.</summary>
        public static IRange NewWithMinMax(IRange prototype, double min, double max)
        {
            return ((IRange)prototype.Clone()).SetMinMax(min, max);
        }
    }
}
