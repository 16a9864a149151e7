/*
 * Wraps an HlcDataSeries of doubles and keeps a parallel list of z values, one per point, so that
 * one object serves as both an HLC and an XYZ series. Reads, ranges, hit tests, suspension and
 * change events go straight to the inner series. Each mutation that adds or removes points does
 * the same at the same indices in the z list, so z value i belongs to point i. Appends without a z
 * store NaN, while the plain-XY overloads and the XYZ overloads that take z without high and low
 * throw InvalidOperationException. After each append and after a FIFO capacity change, the z list
 * is trimmed from its start down to the inner series' count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.Common.Extensions;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Framework;
using SciChart.Data.Model;
using SciChart.Data.Numerics;
using SciChart.Data.Numerics.PointResamplers;
using SciChart.Data.Numerics.SearchUtil;

namespace AffinityAnalysis.Framework {
    /// <summary>
    /// The rule kept here is one z entry per point of _realSeries, in the same order, and only
    /// mutations made through this class maintain it.
    /// </summary>
    public class HlczDataSeries : BindableObject, IHlcDataSeries<double, double>, IXyzDataSeries<double, double, double> {
        public IUpdateSuspender SuspendUpdates() {
            return _realSeries.SuspendUpdates();
        }

        public void ResumeUpdates(IUpdateSuspender suspender) {
            _realSeries.ResumeUpdates(suspender);
        }

        public void DecrementSuspend() {
            _realSeries.DecrementSuspend();
        }

        public bool IsSuspended {
            get { return _realSeries.IsSuspended; }
        }

        public IndexRange GetIndicesRange(IRange visibleRange) {
            return _realSeries.GetIndicesRange(visibleRange);
        }

        public IPointSeries ToPointSeries(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isCategoryAxis, IRange visibleXRange, IPointResamplerFactory factory) {
            return _realSeries.ToPointSeries(resamplingMode, pointRange, viewportWidth, isCategoryAxis, visibleXRange, factory);
        }

        public IRange GetWindowedYRange(IRange xRange) {
            return _realSeries.GetWindowedYRange(xRange);
        }

        public IRange GetWindowedYRange(IndexRange xIndexRange) {
            return _realSeries.GetWindowedYRange(xIndexRange);
        }

        public IRange GetWindowedYRange(IndexRange xIndexRange, bool getPositiveRange) {
            return _realSeries.GetWindowedYRange(xIndexRange, getPositiveRange);
        }

        public IRange GetWindowedYRange(IRange xRange, bool getPositiveRange) {
            return _realSeries.GetWindowedYRange(xRange, getPositiveRange);
        }

        public int FindIndex(IComparable x, SearchMode searchMode = SearchMode.Exact) {
            return _realSeries.FindIndex(x, searchMode);
        }

        /// <summary>
        /// The inner series fills in x, y and the rest, and the z is then read at the same index;
        /// an index outside the z list makes the List indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public HitTestInfo ToHitTestInfo(int index) {
            var hitTestInfo = _realSeries.ToHitTestInfo(index);
            hitTestInfo.ZValue = _zValues[index];
            return hitTestInfo;
        }

        public void InvalidateParentSurface(RangeMode rangeMode, bool hasDataChanged = true) {
            _realSeries.InvalidateParentSurface(rangeMode, hasDataChanged);
        }

        /// <summary>
        /// Same as the two-argument overload with hasDataChanged left at true.
        /// </summary>
        public void InvalidateParentSurface(RangeMode rangeMode) {
            _realSeries.InvalidateParentSurface(rangeMode, true);
        }

        public int FindClosestPoint(IComparable x, IComparable y, double xyScaleRatio, double maxXDistance) {
            return ((IDataSeries)_realSeries).FindClosestPoint(x, y, xyScaleRatio, maxXDistance);
        }

        public int FindClosestLine(IComparable x, IComparable y, double xyScaleRatio, double maxXDistance, LineDrawMode drawNanAs) {
            return ((IDataSeries)_realSeries).FindClosestLine(x, y, xyScaleRatio, maxXDistance, drawNanAs);
        }

        public Type XType {
            get { return _realSeries.XType; }
        }

        public Type YType {
            get { return _realSeries.YType; }
        }

        public ISciChartSurface ParentSurface {
            get { return _realSeries.ParentSurface; }
            set { _realSeries.ParentSurface = value; }
        }

        [Obsolete]
        public bool IsAttached {
            get { return _realSeries.IsAttached; }
        }

        public IRange XRange {
            get { return _realSeries.XRange; }
        }

        public IRange YRange {
            get { return _realSeries.YRange; }
        }

        public DataSeriesType DataSeriesType {
            get { return _realSeries.DataSeriesType; }
        }

        /// <summary>
        /// Throws on every call, so points can only enter through the overloads that also take high
        /// and low.
        /// </summary>
        public void Append(double x, params double[] yValues) {
            throw new InvalidOperationException();
        }

        public void Append(IEnumerable<double> x, params IEnumerable<double>[] yValues) {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The index is looked up first, so the z at the same index is removed with the point.
        /// </summary>
        public void Remove(double x) {
            var index = _realSeries.FindIndex(x);
            _realSeries.Remove(x);
            // A negative index means no exact match for x, so the z list is left as it is.
            if (index >= 0) {
                _zValues.RemoveAt(index);
            }
        }

        public void RemoveAt(int index) {
            // The inner series changes first, so if it throws, the z list is not touched either.
            _realSeries.RemoveAt(index);
            _zValues.RemoveAt(index);
        }

        public void RemoveRange(int startIndex, int count) {
            _realSeries.RemoveRange(startIndex, count);
            _zValues.RemoveRange(startIndex, count);
        }

        public void Clear() {
            _realSeries.Clear();
            _zValues.Clear();
        }

        /// <summary>
        /// Copies x, y, z, high and low through the five-list Append, whose argument order is y, z,
        /// high, low; no other setting of this series is copied to the clone.
        /// </summary>
        public IDataSeries<double, double> Clone() {
            var cloned = new HlczDataSeries();
            cloned.Append(_realSeries.XValues, _realSeries.YValues, _zValues, _realSeries.HighValues, _realSeries.LowValues);
            return cloned;
        }

        public double GetYMinAt(int index, double existingYMin) {
            return _realSeries.GetYMinAt(index, existingYMin);
        }

        public double GetYMaxAt(int index, double existingYMax) {
            return _realSeries.GetYMaxAt(index, existingYMax);
        }

        public IList<double> XValues {
            get { return _realSeries.XValues; }
        }
        public IList<double> YValues {
            get { return _realSeries.YValues; }
        }

        public IList<IPointMetadata> Metadata {
            get { return _realSeries.Metadata; }
        }

        IList IDataSeries.XValues {
            get { return ((IDataSeries)_realSeries).XValues; }
        }

        IList IDataSeries.YValues {
            get { return ((IDataSeries)_realSeries).YValues; }
        }

        public IComparable LatestYValue {
            get { return _realSeries.LatestYValue; }
        }

        public string SeriesName {
            get { return _realSeries.SeriesName; }
            set { _realSeries.SeriesName = value; }
        }

        public IComparable YMin {
            get { return _realSeries.YMin; }
        }

        public IComparable YMax {
            get { return _realSeries.YMax; }
        }

        public IComparable XMin {
            get { return _realSeries.XMin; }
        }

        public IComparable XMax {
            get { return _realSeries.XMax; }
        }


        public bool IsFifo {
            get { return _realSeries.IsFifo; }
        }

        /// <summary>
        /// If setting the capacity leaves the inner series with fewer points, the trim drops the
        /// same number of z values from the start.
        /// </summary>
        public int? FifoCapacity {
            get { return _realSeries.FifoCapacity; }
            set {
                _realSeries.FifoCapacity = value;
                TrimFifoZValues();
            }
        }

        public bool HasValues {
            get { return _realSeries.HasValues; }
        }

        public bool HasMetadata {
            get { return _realSeries.HasMetadata; }
        }

        public int Count {
            get { return _realSeries.Count; }
        }

        public bool IsSorted {
            get { return _realSeries.IsSorted; }
        }

        public object SyncRoot {
            get { return _realSeries.SyncRoot; }
        }

        public bool AcceptsUnsortedData {
            get { return _realSeries.AcceptsUnsortedData; }
            set { _realSeries.AcceptsUnsortedData = value; }
        }

        public bool HasDataChanges {
            get { return _realSeries.HasDataChanges; }
            set { _realSeries.HasDataChanges = value; }
        }

        public event EventHandler<DataSeriesChangedEventArgs> DataSeriesChanged {
            add { _realSeries.DataSeriesChanged += value; }
            remove { _realSeries.DataSeriesChanged -= value; }
        }

        /// <summary>
        /// Holds x, y, high, low and metadata; _zValues holds only z and is kept parallel to it by
        /// index.
        /// </summary>
        private readonly HlcDataSeries<double, double> _realSeries = new HlcDataSeries<double, double>();
        private readonly List<double> _zValues = new List<double>();

        /// <summary>
        /// This overload and every other XYZ-only Append, Update, Insert and InsertRange throw, so
        /// a z always has to come with high and low through the five-value overloads.
        /// </summary>
        public void Append(double x, double y, double z) {
            throw new InvalidOperationException();
        }

        public void Append(double x, double y, double z, IPointMetadata metadata) {
            throw new InvalidOperationException();
        }

        public void Append(IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> z) {
            throw new InvalidOperationException();
        }

        public void Append(IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> z, IEnumerable<IPointMetadata> metadata) {
            throw new InvalidOperationException();
        }

        public void Update(int index, double y, double z) {
            throw new InvalidOperationException();
        }

        public void Update(int index, double y, double z, IPointMetadata metadata) {
            throw new InvalidOperationException();
        }

        public void Update(double x, double y, double z) {
            throw new InvalidOperationException();
        }

        public void Insert(int index, double x, double y, double z) {
            throw new InvalidOperationException();
        }

        public void Insert(int index, double x, double y, double z, IPointMetadata metadata) {
            throw new InvalidOperationException();
        }

        public void InsertRange(int startIndex, IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> z) {
            throw new InvalidOperationException();
        }

        public void InsertRange(int startIndex, IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> z, IEnumerable<IPointMetadata> metadata) {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns the list itself, so changes through it bypass the check against the inner count.
        /// </summary>
        public IList<double> ZValues {
            get { return _zValues; }
        }

        IList IXyzDataSeries.ZValues {
            get { return _zValues; }
        }

        /// <summary>
        /// These four-value overloads have no z, so each new point gets NaN as its z.
        /// </summary>
        public void Append(double x, double y, double high, double low) {
            _realSeries.Append(x, y, high, low);
            _zValues.Add(double.NaN);
            TrimFifoZValues();
        }

        public void Append(double x, double y, double high, double low, IPointMetadata metadata) {
            _realSeries.Append(x, y, high, low, metadata);
            _zValues.Add(double.NaN);
            TrimFifoZValues();
        }

        public void Append(IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> high, IEnumerable<double> low) {
            _realSeries.Append(x, y, high, low);
            // Adds one NaN per x element: three x values give three NaNs. The x sequence is
            // enumerated a second time here.
            _zValues.AddRange(x.Select(value => double.NaN));
            TrimFifoZValues();
        }

        public void Append(IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> high, IEnumerable<double> low, IEnumerable<IPointMetadata> metadata) {
            _realSeries.Append(x, y, high, low, metadata);
            _zValues.AddRange(x.Select(value => double.NaN));
            TrimFifoZValues();
        }

        /// <summary>
        /// The number and order of points do not change, so the z at this index keeps its previous
        /// value.
        /// </summary>
        public void Update(int index, double y, double high, double low) {
            _realSeries.Update(index, y, high, low);
        }

        public void Update(int index, double y, double high, double low, IPointMetadata metadata) {
            _realSeries.Update(index, y, high, low, metadata);
        }

        public void Insert(int index, double x, double y, double high, double low) {
            _realSeries.Insert(index, x, y, high, low);
            // The NaN goes in at the same index as the point, so the z values after it shift along
            // with their points.
            _zValues.Insert(index, double.NaN);
        }

        public void Insert(int index, double x, double y, double high, double low, IPointMetadata metadata) {
            _realSeries.Insert(index, x, y, high, low, metadata);
            _zValues.Insert(index, double.NaN);
        }

        public void InsertRange(int startIndex, IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> high, IEnumerable<double> low) {
            _realSeries.InsertRange(startIndex, x, y, high, low);
            _zValues.InsertRange(startIndex, x.Select(value => double.NaN));
        }

        public void InsertRange(int startIndex, IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> high, IEnumerable<double> low, IEnumerable<IPointMetadata> metadata) {
            _realSeries.InsertRange(startIndex, x, y, high, low, metadata);
            _zValues.InsertRange(startIndex, x.Select(value => double.NaN));
        }

        public IList<double> HighValues {
            get { return _realSeries.HighValues; }
        }

        IList IHlcDataSeries.LowValues {
            get { return ((IHlcDataSeries)_realSeries).LowValues; }
        }

        IList IHlcDataSeries.HighValues {
            get { return ((IHlcDataSeries)_realSeries).HighValues; }
        }

        public IList<double> LowValues {
            get { return _realSeries.LowValues; }
        }

        /// <summary>
        /// The z value comes before the y values; the y values go unchanged to the inner params
        /// Append, and the z is stored on its own.
        /// </summary>
        public void Append(double x, double z, params double[] yValues) {
            _realSeries.Append(x, yValues);
            _zValues.Add(z);
            TrimFifoZValues();
        }

        public void Append(IEnumerable<double> x, IEnumerable<double> z, params IEnumerable<double>[] yValues) {
            _realSeries.Append(x, yValues);
            // AddRange takes z as given, so it needs exactly one value per x for the lists to stay
            // aligned.
            _zValues.AddRange(z);
            TrimFifoZValues();
        }

        public void Append(IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> z, IEnumerable<double> high, IEnumerable<double> low) {
            _realSeries.Append(x, y, high, low);
            _zValues.AddRange(z);
            TrimFifoZValues();
        }

        public void Append(double x, double y, double z, double high, double low) {
            _realSeries.Append(x, y, high, low);
            _zValues.Add(z);
            TrimFifoZValues();
        }

        public void Update(double x, double y, double z, double high, double low) {
            // The index is found before the inner update, and the z is written only when x has an
            // exact match; the inner Update is still called either way.
            var index = _realSeries.FindIndex(x);
            if (index >= 0) {
                _zValues[index] = z;
            }

            _realSeries.Update(x, y, high, low);
        }

        public void Insert(int index, double x, double y, double z, double high, double low) {
            _realSeries.Insert(index, x, y, high, low);
            _zValues.Insert(index, z);
        }

        public void InsertRange(int startIndex, IEnumerable<double> x, IEnumerable<double> y, IEnumerable<double> z, IEnumerable<double> high, IEnumerable<double> low) {
            _realSeries.InsertRange(startIndex, x, y, high, low);
            _zValues.InsertRange(startIndex, z);
        }

        /// <summary>
        /// A FIFO series drops its oldest points past the capacity; the z list drops as many from
        /// its start.
        /// </summary>
        private void TrimFifoZValues() {
            // Example: with capacity 5 and five points, appending two leaves the inner count at 5
            // and the z list at 7, so the first two z values are removed; the z list is only ever
            // shortened here, never lengthened.
            if (_zValues.Count > _realSeries.Count) {
                _zValues.RemoveRange(0, _zValues.Count - _realSeries.Count);
            }
        }
    }
}
