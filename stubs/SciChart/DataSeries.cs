// Stand-in for SciChart (not served here): data series that keep the values appended to them, so the
// program can read them back and export them. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using SciChart.Data.Numerics;
using SciChart.Data.Numerics.PointResamplers;
using SciChart.Data.Numerics.SearchUtil;

namespace SciChart.Charting.Model.DataSeries
{
    public interface IPointMetadata
    {
    }

    public enum DataSeriesType
    {
        Xy,
        Xyz,
        Hlc
    }

    public class DataSeriesChangedEventArgs : EventArgs
    {
    }

    public interface IDataSeries : ISuspendable
    {
        IList XValues { get; }
        IList YValues { get; }
        Type XType { get; }
        Type YType { get; }
        ISciChartSurface ParentSurface { get; set; }
        IRange XRange { get; }
        IRange YRange { get; }
        DataSeriesType DataSeriesType { get; }
        string SeriesName { get; set; }
        IComparable XMin { get; }
        IComparable XMax { get; }
        IComparable YMin { get; }
        IComparable YMax { get; }
        IComparable LatestYValue { get; }
        bool IsFifo { get; }
        int? FifoCapacity { get; set; }
        bool HasValues { get; }
        int Count { get; }
        bool IsSorted { get; }
        object SyncRoot { get; }
        bool AcceptsUnsortedData { get; set; }
        void Clear();
        void RemoveAt(int index);
        void RemoveRange(int startIndex, int count);
        IndexRange GetIndicesRange(IRange visibleRange);
        IRange GetWindowedYRange(IRange xRange);
        IRange GetWindowedYRange(IndexRange xIndexRange);
        int FindIndex(IComparable x, SearchMode searchMode = SearchMode.Exact);
        int FindClosestPoint(IComparable x, IComparable y, double xyScaleRatio, double maxXDistance);
        int FindClosestLine(IComparable x, IComparable y, double xyScaleRatio, double maxXDistance, LineDrawMode drawNanAs);
        HitTestInfo ToHitTestInfo(int index);
        void InvalidateParentSurface(RangeMode rangeMode);
        event EventHandler<DataSeriesChangedEventArgs> DataSeriesChanged;
    }

    public interface IDataSeries<TX, TY> : IDataSeries where TX : IComparable where TY : IComparable
    {
        new IList<TX> XValues { get; }
        new IList<TY> YValues { get; }
        IList<IPointMetadata> Metadata { get; }
        bool HasMetadata { get; }
        void Append(TX x, params TY[] yValues);
        void Append(IEnumerable<TX> x, params IEnumerable<TY>[] yValues);
        void Remove(TX x);
        IDataSeries<TX, TY> Clone();
    }

    public interface IXyDataSeries : IDataSeries
    {
    }

    public interface IXyDataSeries<TX, TY> : IDataSeries<TX, TY>, IXyDataSeries where TX : IComparable where TY : IComparable
    {
        void Append(TX x, TY y);
        void Append(TX x, TY y, IPointMetadata metadata);
        void Append(IEnumerable<TX> x, IEnumerable<TY> y);
        void Update(int index, TY y);
        void Insert(int index, TX x, TY y);
    }

    public interface IXyzDataSeries : IDataSeries
    {
        IList ZValues { get; }
    }

    public interface IXyzDataSeries<TX, TY, TZ> : IDataSeries<TX, TY>, IXyzDataSeries
        where TX : IComparable where TY : IComparable where TZ : IComparable
    {
        new IList<TZ> ZValues { get; }
        void Append(TX x, TY y, TZ z);
        void Append(IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TZ> z);
        void Insert(int index, TX x, TY y, TZ z);
    }

    public interface IHlcDataSeries : IDataSeries
    {
        IList HighValues { get; }
        IList LowValues { get; }
    }

    public interface IHlcDataSeries<TX, TY> : IDataSeries<TX, TY>, IHlcDataSeries where TX : IComparable where TY : IComparable
    {
        new IList<TY> HighValues { get; }
        new IList<TY> LowValues { get; }
        void Append(TX x, TY y, TY high, TY low);
        void Append(IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TY> high, IEnumerable<TY> low);
    }

    /// <summary>
    /// Keeps x, y and per-point metadata in lists; subclasses keep their further columns (z, high,
    /// low) aligned by index through the Extra* hooks.
    /// </summary>
    public abstract class DataSeries<TX, TY> : BindableObject, IDataSeries<TX, TY>
        where TX : IComparable where TY : IComparable
    {
        protected readonly List<TX> XList = new List<TX>();
        protected readonly List<TY> YList = new List<TY>();
        private readonly List<IPointMetadata> _metadata = new List<IPointMetadata>();
        private readonly SuspendCounter _suspendCounter = new SuspendCounter();
        private string _seriesName;
        private int? _fifoCapacity;

        public event EventHandler<DataSeriesChangedEventArgs> DataSeriesChanged;

        public IList<TX> XValues => XList;
        public IList<TY> YValues => YList;
        IList IDataSeries.XValues => XList;
        IList IDataSeries.YValues => YList;
        public IList<IPointMetadata> Metadata => _metadata;
        public bool HasMetadata => _metadata.Any(m => m != null);
        public Type XType => typeof(TX);
        public Type YType => typeof(TY);
        public ISciChartSurface ParentSurface { get; set; }

        [Obsolete("Kept for callers of the old API")]
        public bool IsAttached => ParentSurface != null;

        public abstract DataSeriesType DataSeriesType { get; }

        public string SeriesName
        {
            get => _seriesName;
            set
            {
                _seriesName = value;
                OnPropertyChanged(nameof(SeriesName));
            }
        }

        public int Count => XList.Count;
        public bool HasValues => XList.Count > 0;
        public object SyncRoot { get; } = new object();
        /// <summary>
        /// AcceptsUnsortedData is kept but never checked in this stub, so appending an x below the
        /// last one just stores it. SciChart throws an InvalidOperationException on unsorted
        /// appends unless this flag is true.
        /// </summary>
        public bool AcceptsUnsortedData { get; set; }
        public bool HasDataChanges { get; set; }
        public bool IsFifo => _fifoCapacity.HasValue;

        public int? FifoCapacity
        {
            get => _fifoCapacity;
            set
            {
                _fifoCapacity = value;
                TrimFifo();
            }
        }

        public bool IsSorted
        {
            get
            {
                for (int i = 1; i < XList.Count; i++)
                {
                    if (XList[i - 1].CompareTo(XList[i]) > 0) return false;
                }
                return true;
            }
        }

        public IComparable XMin => XList.Count == 0 ? null : (IComparable)XList.Min();
        public IComparable XMax => XList.Count == 0 ? null : (IComparable)XList.Max();
        public IComparable YMin => YRange.IsDefined ? YRange.Min : null;
        public IComparable YMax => YRange.IsDefined ? YRange.Max : null;
        public IComparable LatestYValue => YList.Count == 0 ? null : (IComparable)YList[YList.Count - 1];

        public IRange XRange => XList.Count == 0 ? Undefined() : RangeFactory.NewRange(XMin, XMax);
        public IRange YRange => GetWindowedYRange(new IndexRange(0, Count - 1));

        // ---- suspending ----
        public bool IsSuspended => _suspendCounter.Count > 0;

        public IUpdateSuspender SuspendUpdates() => new UpdateSuspender(this, _suspendCounter);

        public void ResumeUpdates(IUpdateSuspender suspender)
        {
            DecrementSuspend();
            if (!IsSuspended && HasDataChanges) RaiseChanged();
        }

        public void DecrementSuspend()
        {
            if (_suspendCounter.Count > 0) _suspendCounter.Count--;
        }

        // ---- writing ----
        public void Append(TX x, params TY[] yValues)
        {
            AddPoint(XList.Count, x, yValues, null);
            Changed();
        }

        public void Append(IEnumerable<TX> x, params IEnumerable<TY>[] yValues)
        {
            var columns = yValues.Select(c => c.ToList()).ToList();
            int i = 0;
            foreach (var xv in x)
            {
                AddPoint(XList.Count, xv, columns.Select(c => c[i]).ToArray(), null);
                i++;
            }
            Changed();
        }

        public void Remove(TX x)
        {
            var index = XList.IndexOf(x);
            if (index >= 0) RemoveAt(index);
        }

        public void RemoveAt(int index)
        {
            XList.RemoveAt(index);
            YList.RemoveAt(index);
            _metadata.RemoveAt(index);
            ExtraRemoveRange(index, 1);
            Changed();
        }

        public void RemoveRange(int startIndex, int count)
        {
            XList.RemoveRange(startIndex, count);
            YList.RemoveRange(startIndex, count);
            _metadata.RemoveRange(startIndex, count);
            ExtraRemoveRange(startIndex, count);
            Changed();
        }

        public void Clear()
        {
            XList.Clear();
            YList.Clear();
            _metadata.Clear();
            ExtraRemoveRange(0, -1);
            HasDataChanges = true;
            if (!IsSuspended) RaiseChanged();
        }

        public IDataSeries<TX, TY> Clone()
        {
            var clone = (DataSeries<TX, TY>)Activator.CreateInstance(GetType());
            for (int i = 0; i < Count; i++)
            {
                clone.AddPoint(i, XList[i], RowValues(i), _metadata[i]);
            }
            clone.SeriesName = SeriesName;
            return clone;
        }

        /// <summary>Inserts one point with its y columns (y first, then the subclass's own columns).</summary>
        protected void AddPoint(int index, TX x, TY[] yValues, IPointMetadata metadata)
        {
            XList.Insert(index, x);
            YList.Insert(index, yValues[0]);
            _metadata.Insert(index, metadata);
            ExtraInsert(index, yValues);
        }

        protected void Changed()
        {
            TrimFifo();
            HasDataChanges = true;
            if (!IsSuspended) RaiseChanged();
        }

        protected virtual void ExtraInsert(int index, TY[] yValues)
        {
        }

        protected virtual void ExtraRemoveRange(int index, int count)
        {
        }

        protected virtual TY[] RowValues(int index) => new[] { YList[index] };

        /// <summary>The y-like values at an index that a y range spans (y, high, low).</summary>
        protected virtual IEnumerable<TY> YSpanAt(int index)
        {
            yield return YList[index];
        }

        private void TrimFifo()
        {
            if (_fifoCapacity.HasValue && Count > _fifoCapacity.Value)
            {
                int excess = Count - _fifoCapacity.Value;
                XList.RemoveRange(0, excess);
                YList.RemoveRange(0, excess);
                _metadata.RemoveRange(0, excess);
                ExtraRemoveRange(0, excess);
            }
        }

        private void RaiseChanged()
        {
            HasDataChanges = false;
            DataSeriesChanged?.Invoke(this, new DataSeriesChangedEventArgs());
            ParentSurface?.InvalidateElement();
        }

        // ---- reading ----
        public virtual TY GetYMinAt(int index, TY existingYMin)
        {
            var min = YSpanAt(index).Min();
            return min.CompareTo(existingYMin) < 0 ? min : existingYMin;
        }

        public virtual TY GetYMaxAt(int index, TY existingYMax)
        {
            var max = YSpanAt(index).Max();
            return max.CompareTo(existingYMax) > 0 ? max : existingYMax;
        }

        public IndexRange GetIndicesRange(IRange visibleRange)
        {
            var range = visibleRange.AsDoubleRange();
            int first = -1, last = -1;
            for (int i = 0; i < Count; i++)
            {
                var x = ValueConvert.ToDouble(XList[i]);
                if (x < range.Min || x > range.Max) continue;
                if (first < 0) first = i;
                last = i;
            }
            return new IndexRange(first, last);
        }

        public IRange GetWindowedYRange(IRange xRange) => GetWindowedYRange(xRange, false);

        public IRange GetWindowedYRange(IRange xRange, bool getPositiveRange) =>
            GetWindowedYRange(GetIndicesRange(xRange), getPositiveRange);

        public IRange GetWindowedYRange(IndexRange xIndexRange) => GetWindowedYRange(xIndexRange, false);

        public IRange GetWindowedYRange(IndexRange xIndexRange, bool getPositiveRange)
        {
            double min = double.MaxValue, max = double.MinValue;
            for (int i = Math.Max(0, xIndexRange.Min); i <= xIndexRange.Max && i < Count; i++)
            {
                foreach (var y in YSpanAt(i).Select(v => ValueConvert.ToDouble(v)))
                {
                    if (double.IsNaN(y) || (getPositiveRange && y <= 0)) continue;
                    min = Math.Min(min, y);
                    max = Math.Max(max, y);
                }
            }
            if (min > max) return Undefined();
            return typeof(TY) == typeof(double) || typeof(TY) == typeof(float) || typeof(TY) == typeof(int)
                ? new DoubleRange(min, max)
                : RangeFactory.NewRange(ValueConvert.FromDouble<TY>(min), ValueConvert.FromDouble<TY>(max));
        }

        public int FindIndex(IComparable x, SearchMode searchMode = SearchMode.Exact)
        {
            var target = ValueConvert.ToDouble(x);
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                var value = ValueConvert.ToDouble(XList[i]);
                var distance = Math.Abs(value - target);
                bool candidate;
                switch (searchMode)
                {
                    case SearchMode.Exact: candidate = distance == 0; break;
                    case SearchMode.RoundDown: candidate = value <= target; break;
                    case SearchMode.RoundUp: candidate = value >= target; break;
                    default: candidate = true; break;
                }
                if (candidate && distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Index of the nearest point within maxXDistance along x, y scaled by xyScaleRatio; -1 if none.</summary>
        public int FindClosestPoint(IComparable x, IComparable y, double xyScaleRatio, double maxXDistance)
        {
            var tx = ValueConvert.ToDouble(x);
            var ty = ValueConvert.ToDouble(y);
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                var dx = ValueConvert.ToDouble(XList[i]) - tx;
                if (Math.Abs(dx) > maxXDistance) continue;
                var dy = (ValueConvert.ToDouble(YList[i]) - ty) * xyScaleRatio;
                var distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// drawNanAs is ignored here and the nearest point is returned. SciChart's FindClosestLine
        /// measures the distance to the line segments between points.
        /// </summary>
        public int FindClosestLine(IComparable x, IComparable y, double xyScaleRatio, double maxXDistance, LineDrawMode drawNanAs)
        {
            return FindClosestPoint(x, y, xyScaleRatio, maxXDistance);
        }

        public HitTestInfo ToHitTestInfo(int index)
        {
            if (index < 0 || index >= Count) return HitTestInfo.Empty;
            return new HitTestInfo
            {
                DataSeriesIndex = index,
                XValue = XList[index],
                YValue = YList[index],
                Metadata = _metadata[index]
            };
        }

        /// <summary>
        /// Every point in pointRange is copied with no resampling, and resamplingMode,
        /// viewportWidth, isCategoryAxis, visibleXRange and factory are ignored. SciChart reduces
        /// the points according to the resampling mode and the viewport width.
        /// </summary>
        public IPointSeries ToPointSeries(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isCategoryAxis, IRange visibleXRange, IPointResamplerFactory factory)
        {
            var points = new PointSeries();
            for (int i = Math.Max(0, pointRange.Min); i <= pointRange.Max && i < Count; i++)
            {
                points.Add(ValueConvert.ToDouble(XList[i]), ValueConvert.ToDouble(YList[i]));
            }
            return points;
        }

        public void InvalidateParentSurface(RangeMode rangeMode) => InvalidateParentSurface(rangeMode, true);

        /// <summary>
        /// rangeMode and hasDataChanged are ignored in this stub. SciChart uses rangeMode to decide
        /// whether the surface also zooms its axes to the data.
        /// </summary>
        public void InvalidateParentSurface(RangeMode rangeMode, bool hasDataChanged)
        {
            ParentSurface?.InvalidateElement();
        }

        private static IRange Undefined() => new DoubleRange(double.NaN, double.NaN);
    }

    public class XyDataSeries<TX, TY> : DataSeries<TX, TY>, IXyDataSeries<TX, TY>
        where TX : IComparable where TY : IComparable
    {
        public XyDataSeries()
        {
        }

        public XyDataSeries(int capacity)
        {
            XList.Capacity = capacity;
            YList.Capacity = capacity;
        }

        public override DataSeriesType DataSeriesType => DataSeriesType.Xy;

        public void Append(TX x, TY y) => Append(x, y, null);

        public void Append(TX x, TY y, IPointMetadata metadata)
        {
            AddPoint(Count, x, new[] { y }, metadata);
            Changed();
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y) => Append(x, new[] { y });

        public void Update(int index, TY y)
        {
            YList[index] = y;
            Changed();
        }

        public void Insert(int index, TX x, TY y)
        {
            AddPoint(index, x, new[] { y }, null);
            Changed();
        }
    }

    public class XyzDataSeries<TX, TY, TZ> : DataSeries<TX, TY>, IXyzDataSeries<TX, TY, TZ>
        where TX : IComparable where TY : IComparable where TZ : IComparable
    {
        private readonly List<TZ> _z = new List<TZ>();

        public override DataSeriesType DataSeriesType => DataSeriesType.Xyz;

        public IList<TZ> ZValues => _z;
        IList IXyzDataSeries.ZValues => _z;

        public void Append(TX x, TY y, TZ z)
        {
            AddPoint(Count, x, new[] { y }, null);
            _z.Insert(Count - 1, z);
            Changed();
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TZ> z)
        {
            var xs = x.ToList();
            var ys = y.ToList();
            var zs = z.ToList();
            for (int i = 0; i < xs.Count; i++)
            {
                AddPoint(Count, xs[i], new[] { ys[i] }, null);
                _z.Insert(Count - 1, zs[i]);
            }
            Changed();
        }

        public void Insert(int index, TX x, TY y, TZ z)
        {
            AddPoint(index, x, new[] { y }, null);
            _z.Insert(index, z);
            Changed();
        }

        /// <summary>The params overloads carry z as the second y value.</summary>
        protected override void ExtraInsert(int index, TY[] yValues)
        {
            if (yValues.Length > 1) _z.Insert(index, (TZ)Convert.ChangeType(yValues[1], typeof(TZ)));
        }

        protected override void ExtraRemoveRange(int index, int count)
        {
            if (count < 0) _z.Clear();
            else _z.RemoveRange(index, count);
        }

        protected override TY[] RowValues(int index) =>
            new[] { YList[index], (TY)Convert.ChangeType(_z[index], typeof(TY)) };
    }

    public class HlcDataSeries<TX, TY> : DataSeries<TX, TY>, IHlcDataSeries<TX, TY>
        where TX : IComparable where TY : IComparable
    {
        private readonly List<TY> _high = new List<TY>();
        private readonly List<TY> _low = new List<TY>();

        public override DataSeriesType DataSeriesType => DataSeriesType.Hlc;

        public IList<TY> HighValues => _high;
        public IList<TY> LowValues => _low;
        IList IHlcDataSeries.HighValues => _high;
        IList IHlcDataSeries.LowValues => _low;

        public void Append(TX x, TY y, TY high, TY low) => Append(x, y, high, low, null);

        public void Append(TX x, TY y, TY high, TY low, IPointMetadata metadata)
        {
            AddPoint(Count, x, new[] { y, high, low }, metadata);
            Changed();
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TY> high, IEnumerable<TY> low) =>
            Append(x, new[] { y, high, low });

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TY> high, IEnumerable<TY> low, IEnumerable<IPointMetadata> metadata)
        {
            var xs = x.ToList();
            var ys = y.ToList();
            var hs = high.ToList();
            var ls = low.ToList();
            var ms = metadata.ToList();
            for (int i = 0; i < xs.Count; i++)
            {
                AddPoint(Count, xs[i], new[] { ys[i], hs[i], ls[i] }, ms[i]);
            }
            Changed();
        }

        public void Update(int index, TY y, TY high, TY low) => Update(index, y, high, low, Metadata[index]);

        public void Update(int index, TY y, TY high, TY low, IPointMetadata metadata)
        {
            YList[index] = y;
            _high[index] = high;
            _low[index] = low;
            Metadata[index] = metadata;
            Changed();
        }

        /// <summary>Updates the point at x; an x not in the series is ignored.</summary>
        public void Update(TX x, TY y, TY high, TY low)
        {
            var index = XList.IndexOf(x);
            if (index >= 0) Update(index, y, high, low);
        }

        public void Insert(int index, TX x, TY y, TY high, TY low) => Insert(index, x, y, high, low, null);

        public void Insert(int index, TX x, TY y, TY high, TY low, IPointMetadata metadata)
        {
            AddPoint(index, x, new[] { y, high, low }, metadata);
            Changed();
        }

        public void InsertRange(int startIndex, IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TY> high, IEnumerable<TY> low) =>
            InsertRange(startIndex, x, y, high, low, null);

        public void InsertRange(int startIndex, IEnumerable<TX> x, IEnumerable<TY> y, IEnumerable<TY> high, IEnumerable<TY> low, IEnumerable<IPointMetadata> metadata)
        {
            var xs = x.ToList();
            var ys = y.ToList();
            var hs = high.ToList();
            var ls = low.ToList();
            var ms = metadata?.ToList();
            for (int i = 0; i < xs.Count; i++)
            {
                AddPoint(startIndex + i, xs[i], new[] { ys[i], hs[i], ls[i] }, ms?[i]);
            }
            Changed();
        }

        /// <summary>The params overloads carry y, high, low in that order; missing high/low take y.</summary>
        protected override void ExtraInsert(int index, TY[] yValues)
        {
            _high.Insert(index, yValues.Length > 1 ? yValues[1] : yValues[0]);
            _low.Insert(index, yValues.Length > 2 ? yValues[2] : yValues[0]);
        }

        protected override void ExtraRemoveRange(int index, int count)
        {
            if (count < 0)
            {
                _high.Clear();
                _low.Clear();
                return;
            }
            _high.RemoveRange(index, count);
            _low.RemoveRange(index, count);
        }

        protected override TY[] RowValues(int index) => new[] { YList[index], _high[index], _low[index] };

        protected override IEnumerable<TY> YSpanAt(int index)
        {
            yield return YList[index];
            yield return _high[index];
            yield return _low[index];
        }
    }

    /// <summary>Converts axis values (numbers, TimeSpan, DateTime) to and from double.</summary>
    internal static class ValueConvert
    {
        public static double ToDouble(object value)
        {
            switch (value)
            {
                case null: return double.NaN;
                case TimeSpan t: return t.Ticks;
                case DateTime d: return d.Ticks;
                default: return Convert.ToDouble(value);
            }
        }

        public static T FromDouble<T>(double value)
        {
            if (typeof(T) == typeof(TimeSpan)) return (T)(object)TimeSpan.FromTicks((long)value);
            if (typeof(T) == typeof(DateTime)) return (T)(object)new DateTime((long)value);
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

namespace SciChart.Data.Numerics
{
    public enum ResamplingMode
    {
        None,
        MinMax,
        Auto
    }
}

namespace SciChart.Data.Numerics.SearchUtil
{
    public enum SearchMode
    {
        Exact,
        Nearest,
        RoundDown,
        RoundUp
    }
}

namespace SciChart.Data.Numerics.PointResamplers
{
    public interface IPointResamplerFactory
    {
    }

    public interface IPointSeries
    {
        int Count { get; }
    }

    /// <summary>The points of a series as doubles.</summary>
    public class PointSeries : IPointSeries
    {
        public List<double> XValues { get; } = new List<double>();
        public List<double> YValues { get; } = new List<double>();
        public int Count => XValues.Count;

        public void Add(double x, double y)
        {
            XValues.Add(x);
            YValues.Add(y);
        }
    }
}
