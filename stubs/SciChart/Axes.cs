// Stand-in for SciChart (not served here): axes keep their ranges and settings; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals;
using SciChart.Data.Model;

namespace SciChart.Charting.Visuals.Axes
{
    public enum AutoRange
    {
        Once,
        Always,
        Never
    }

    public enum AxisAlignment
    {
        Default,
        Left,
        Right,
        Top,
        Bottom
    }

    public interface IAxisParams
    {
        IRange VisibleRange { get; }
        bool IsXAxis { get; }
        IRange GetMaximumRange();
    }

    public interface IAxis : IAxisParams
    {
        string Id { get; set; }
        new IRange VisibleRange { get; set; }
        string AxisTitle { get; set; }
        AutoRange AutoRange { get; set; }
        IRange<double> GrowBy { get; set; }
        AxisAlignment AxisAlignment { get; set; }
        ISciChartSurface ParentSurface { get; set; }
        bool IsPrimaryAxis { get; set; }
        Rect GetBoundsRelativeTo(UIElement relativeTo);
    }

    public class AxisCollection : ObservableCollection<IAxis>
    {
        public AxisCollection()
        {
        }

        public AxisCollection(IEnumerable<IAxis> axes) : base(axes)
        {
        }
    }

    public abstract class AxisCore : ContentControl
    {
        public const string DefaultAxisId = "DefaultAxisId";

        public static readonly DependencyProperty IdProperty = DependencyProperty.Register(
            nameof(Id), typeof(string), typeof(AxisCore), new PropertyMetadata(DefaultAxisId));
        public static readonly DependencyProperty VisibleRangeProperty = DependencyProperty.Register(
            nameof(VisibleRange), typeof(IRange), typeof(AxisCore), new PropertyMetadata(null));
        /// <summary>Animatable offset (min, max) added to the range start point; setting it moves VisibleRange.</summary>
        public static readonly DependencyProperty VisibleRangePointProperty = DependencyProperty.Register(
            nameof(VisibleRangePoint), typeof(Point), typeof(AxisCore), new PropertyMetadata(default(Point), OnVisibleRangePointChanged));

        // Start (min, max) of an animated range change, in the axis's own (log) space.
        private Point _fromPoint;

        public string Id
        {
            get => (string)GetValue(IdProperty);
            set => SetValue(IdProperty, value);
        }

        public IRange VisibleRange
        {
            get => (IRange)GetValue(VisibleRangeProperty);
            set => SetValue(VisibleRangeProperty, value);
        }

        public Point VisibleRangePoint
        {
            get => (Point)GetValue(VisibleRangePointProperty);
            set => SetValue(VisibleRangePointProperty, value);
        }

        protected abstract IRange RangeFromPoint(Point minMax);

        private static void OnVisibleRangePointChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var axis = (AxisCore)d;
            var offset = (Point)e.NewValue;
            axis.VisibleRange = axis.RangeFromPoint(new Point(axis._fromPoint.X + offset.X, axis._fromPoint.Y + offset.Y));
        }
    }

    public abstract class AxisBase : AxisCore, IAxis
    {
        public static readonly DependencyProperty IsPrimaryAxisProperty = DependencyProperty.Register(
            nameof(IsPrimaryAxis), typeof(bool), typeof(AxisBase), new PropertyMetadata(false));
        public static readonly DependencyProperty AxisTitleProperty = DependencyProperty.Register(
            nameof(AxisTitle), typeof(string), typeof(AxisBase), new PropertyMetadata(null));
        public static readonly DependencyProperty AutoRangeProperty = DependencyProperty.Register(
            nameof(AutoRange), typeof(AutoRange), typeof(AxisBase), new PropertyMetadata(AutoRange.Once));
        public static readonly DependencyProperty GrowByProperty = DependencyProperty.Register(
            nameof(GrowBy), typeof(IRange<double>), typeof(AxisBase), new PropertyMetadata(null));
        public static readonly DependencyProperty AxisAlignmentProperty = DependencyProperty.Register(
            nameof(AxisAlignment), typeof(AxisAlignment), typeof(AxisBase), new PropertyMetadata(AxisAlignment.Default));
        public static readonly DependencyProperty VisibleRangeLimitProperty = DependencyProperty.Register(
            nameof(VisibleRangeLimit), typeof(IRange), typeof(AxisBase), new PropertyMetadata(null));
        public static readonly DependencyProperty VisibleRangeLimitModeProperty = DependencyProperty.Register(
            nameof(VisibleRangeLimitMode), typeof(RangeClipMode), typeof(AxisBase), new PropertyMetadata(RangeClipMode.MinMax));
        public static readonly DependencyProperty TickProviderProperty = DependencyProperty.Register(
            nameof(TickProvider), typeof(ITickProvider), typeof(AxisBase), new PropertyMetadata(null));

        private IRange _dataRange;

        /// <summary>Raised after a render pass in which the data range of the axis changed.</summary>
        public event EventHandler DataRangeChanged;

        public bool IsPrimaryAxis
        {
            get => (bool)GetValue(IsPrimaryAxisProperty);
            set => SetValue(IsPrimaryAxisProperty, value);
        }

        /// <summary>Range of the data of the visible series on this axis, as of the last render pass.</summary>
        public IRange DataRange => _dataRange;

        public string AxisTitle
        {
            get => (string)GetValue(AxisTitleProperty);
            set => SetValue(AxisTitleProperty, value);
        }

        /// <summary>
        /// AutoRange is only stored, and nothing in this stub resets VisibleRange from it. SciChart
        /// recomputes VisibleRange from the data: on every render for Always, and on the first
        /// render for Once.
        /// </summary>
        public AutoRange AutoRange
        {
            get => (AutoRange)GetValue(AutoRangeProperty);
            set => SetValue(AutoRangeProperty, value);
        }

        public IRange<double> GrowBy
        {
            get => (IRange<double>)GetValue(GrowByProperty);
            set => SetValue(GrowByProperty, value);
        }

        public AxisAlignment AxisAlignment
        {
            get => (AxisAlignment)GetValue(AxisAlignmentProperty);
            set => SetValue(AxisAlignmentProperty, value);
        }

        /// <summary>
        /// VisibleRangeLimit and VisibleRangeLimitMode are stored but never applied. SciChart clips
        /// VisibleRange to the limit according to the mode.
        /// </summary>
        public IRange VisibleRangeLimit
        {
            get => (IRange)GetValue(VisibleRangeLimitProperty);
            set => SetValue(VisibleRangeLimitProperty, value);
        }

        public RangeClipMode VisibleRangeLimitMode
        {
            get => (RangeClipMode)GetValue(VisibleRangeLimitModeProperty);
            set => SetValue(VisibleRangeLimitModeProperty, value);
        }

        public ITickProvider TickProvider
        {
            get => (ITickProvider)GetValue(TickProviderProperty);
            set => SetValue(TickProviderProperty, value);
        }

        public ISciChartSurface ParentSurface { get; set; }

        public bool IsXAxis { get; set; }

        public virtual bool IsLogarithmicAxis => false;

        public virtual IRange GetDefaultNonZeroRange() => new DoubleRange(0, 10);

        /// <summary>Bounds of this axis in the coordinates of relativeTo; empty when not laid out together.</summary>
        public Rect GetBoundsRelativeTo(UIElement relativeTo)
        {
            if (relativeTo == null || !IsLoaded || !relativeTo.IsAncestorOf(this)) return Rect.Empty;
            return TransformToAncestor(relativeTo).TransformBounds(new Rect(RenderSize));
        }

        /// <summary>Called on each render pass: recomputes DataRange and raises DataRangeChanged when it moved.</summary>
        public void UpdateDataRange()
        {
            var newRange = DataRangeOfSeries();
            var oldRange = _dataRange?.AsDoubleRange();
            var changed = newRange == null ? oldRange != null
                : oldRange == null || oldRange.Min != newRange.Min || oldRange.Max != newRange.Max;
            _dataRange = newRange;
            if (changed) DataRangeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override IRange RangeFromPoint(Point minMax)
        {
            if (IsLogarithmicAxis)
            {
                var logBase = ((LogarithmicAxis.ILogarithmicAxis)this).LogarithmicBase;
                return new DoubleRange(Math.Pow(logBase, minMax.X), Math.Pow(logBase, minMax.Y));
            }
            return new DoubleRange(minMax.X, minMax.Y);
        }

        private DoubleRange DataRangeOfSeries()
        {
            var ranges = ParentSurface?.RenderableSeries
                .Where(s => s.IsVisible && s.DataSeries != null && (IsXAxis ? s.XAxisId : s.YAxisId) == Id)
                .Select(s => IsXAxis ? s.DataSeries.XRange : s.DataSeries.YRange)
                .Where(r => r != null && r.IsDefined)
                .Select(r => r.AsDoubleRange())
                .ToList();
            if (ranges == null || ranges.Count == 0) return null;
            return new DoubleRange(ranges.Min(r => r.Min), ranges.Max(r => r.Max));
        }

        /// <summary>Union of the data ranges of the visible series on this axis, grown by GrowBy.</summary>
        public virtual IRange GetMaximumRange()
        {
            IRange result = DataRangeOfSeries();
            if (result == null) return GetDefaultNonZeroRange();
            if (GrowBy != null) result = result.GrowBy(GrowBy.Min, GrowBy.Max);
            return result;
        }
    }

    public class NumericAxis : AxisBase
    {
    }

    public class LogarithmicNumericAxis : NumericAxis, LogarithmicAxis.ILogarithmicAxis
    {
        public static readonly DependencyProperty LogarithmicBaseProperty = DependencyProperty.Register(
            nameof(LogarithmicBase), typeof(double), typeof(LogarithmicNumericAxis), new PropertyMetadata(10d));

        public double LogarithmicBase
        {
            get => (double)GetValue(LogarithmicBaseProperty);
            set => SetValue(LogarithmicBaseProperty, value);
        }

        public override bool IsLogarithmicAxis => true;

        public override IRange GetDefaultNonZeroRange() => new DoubleRange(1, 10);
    }

    public abstract class TimeSpanAxisBase : AxisBase
    {
        public override IRange GetDefaultNonZeroRange() => new TimeSpanRange(TimeSpan.Zero, TimeSpan.FromDays(1));

        protected override IRange RangeFromPoint(Point minMax) =>
            new TimeSpanRange(TimeSpan.FromTicks((long)minMax.X), TimeSpan.FromTicks((long)minMax.Y));
    }

    public class TimeSpanAxis : TimeSpanAxisBase
    {
    }
}

namespace SciChart.Charting.Visuals.Axes.LogarithmicAxis
{
    public interface ILogarithmicAxis
    {
        double LogarithmicBase { get; set; }
    }
}

namespace SciChart.Charting.Numerics.TickProviders
{
    using SciChart.Charting.Visuals.Axes;

    public interface ITickProvider
    {
    }

    /// <summary>Ticks at round steps (1, 2, 5 x 10^n) across the visible range, about ten major ticks.</summary>
    public class NumericTickProvider : ITickProvider
    {
        public virtual IList<double> GetMajorTicks(IAxisParams axis) => Ticks(axis, 10);


        public virtual IList<double> GetMinorTicks(IAxisParams axis) => Ticks(axis, 50);

        private static IList<double> Ticks(IAxisParams axis, int count)
        {
            var range = axis.VisibleRange?.AsDoubleRange();
            if (range == null || !range.IsDefined || range.IsZero) return new double[0];
            var raw = (range.Max - range.Min) / count;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            var step = new[] { 1d, 2d, 5d, 10d }.Select(f => f * magnitude).First(s => s >= raw);
            var ticks = new List<double>();
            for (var t = Math.Ceiling(range.Min / step) * step; t <= range.Max; t += step) ticks.Add(t);
            return ticks;
        }
    }

    /// <summary>Ticks at each power of the axis's logarithmic base within the visible range.</summary>
    public class LogarithmicNumericTickProvider : NumericTickProvider
    {
        public override IList<double> GetMajorTicks(IAxisParams axis)
        {
            var range = axis.VisibleRange?.AsDoubleRange();
            var logBase = (axis as SciChart.Charting.Visuals.Axes.LogarithmicAxis.ILogarithmicAxis)?.LogarithmicBase ?? 10d;
            if (range == null || !range.IsDefined || range.Min <= 0) return new double[0];
            var ticks = new List<double>();
            for (var e = Math.Ceiling(Math.Log(range.Min, logBase)); Math.Pow(logBase, e) <= range.Max; e++) ticks.Add(Math.Pow(logBase, e));
            return ticks;
        }

        /// <summary>
        /// This is always empty in this stub. SciChart's logarithmic tick provider also returns
        /// minor ticks between the major powers.
        /// </summary>
        public override IList<double> GetMinorTicks(IAxisParams axis) => new double[0];
    }

    /// <summary>Round-step ticks over a TimeSpan range, in ticks of TimeSpan.</summary>
    public class TimeSpanTickProvider : NumericTickProvider
    {
    }
}
