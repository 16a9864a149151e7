using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrinoZo;
using Math = System.Math;
using BrinoZo.PropertyWrapper;
using PririVik.Renletia.DataModel;
using LanveRo.Model;

namespace LanveRo.Model.PipelineModel
{
    /// <summary>
    /// <para>Determines cold and hot region either by configured parameters or by automatic computation</para>
    /// <para>Also provides a method to get a dose response curve computation node, that integrates over hot and cold region</para>
    /// </summary>
    public class HotColdRegionModel : IResponseEvaluatorModel, IKnowEvaluationStrategyDetails
    {
        private readonly ComputationNode<HotColdRegionValues> _hotColdRegionComputationNode;
        private readonly ComputationNode<Range<double>> _coldestAndHotestRangeOfMSTTracesComputationNode;
        private HotColdRegionValues _lastManualRegionValues;
        private double _hotStart;
        private double _hotEnd;
        private double _coldStart;
        private double _coldEnd;
        private HotColdRegionState? _hotColdRegionMode;
        private readonly object _lockListOfMstModels = new object();

        private readonly RangeObservableCollection<MSTModel> _mstModels = new RangeObservableCollection<MSTModel>();
        private readonly PropertyChangedEventWrapper _anyRegionChangedWrapper;
        private bool _hasManualModeValues = false;

        protected HotColdRegionModel()
        {
            var mstModelCountChangedWrapper = new NotifyPropertyChangedEventWrapper<int>(_mstModels, "Count");
            var hotColdValueChanged = new IValueChangedTrigger[]
            {
                PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(this, () => HotColdRegionMode),
                mstModelCountChangedWrapper
            };
            _hotColdRegionComputationNode =
                new ComputationNode<HotColdRegionValues>(ComputeHotColdRegions, hotColdValueChanged,
                    new HotColdRegionValues(ColdStart, ColdEnd, HotStart, HotEnd));

            _coldestAndHotestRangeOfMSTTracesComputationNode = 
                new ComputationNode<Range<double>>(ComputeColdestAndHotestRangeOfMSTTraces, 
                    new IValueChangedTrigger[]{mstModelCountChangedWrapper }, Task.FromResult<Range<double>>(null)); 
           

            _anyRegionChangedWrapper = PropertyChangedEventWrapper.CreateChangedEventWrapperForEvent(this, "AnyRegionParameterChanged");
            HotColdRegionMode = HotColdRegionState.DefaultOnTime;
        }

        private HotColdRegionModel(double coldStart, double coldEnd, double hotStart, double hotEnd, HotColdRegionState hotColdRegionMode, out IDisposable hotColdRegionModelLoader) : this ()
        {
            var mstModelCountChangedWrapper = new NotifyPropertyChangedEventWrapper<int>(_mstModels, "Count");
            var hotColdValueChanged = new IValueChangedTrigger[]
            {
                PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(this, () => HotColdRegionMode),
                mstModelCountChangedWrapper
            };
            var frozenNodeProxy = ComputationNode<HotColdRegionValues>.CreateFrozenComputationNode(ComputeHotColdRegions, hotColdValueChanged,
                    new HotColdRegionValues(coldStart, coldEnd, hotStart, hotEnd));
            // The caller owns this handle. The region node stays frozen until it is disposed.
            hotColdRegionModelLoader = frozenNodeProxy;
            _hotColdRegionComputationNode = frozenNodeProxy.ChildObject;
            _coldestAndHotestRangeOfMSTTracesComputationNode = new ComputationNode<Range<double>>(ComputeColdestAndHotestRangeOfMSTTraces,
                new IValueChangedTrigger[] { mstModelCountChangedWrapper }, Task.FromResult<Range<double>>(null));

            _anyRegionChangedWrapper = PropertyChangedEventWrapper.CreateChangedEventWrapperForEvent(
                this, "AnyRegionParameterChanged"); 

            // Values are set before the mode, so switching into manual mode afterwards restores
            // these same values as the last manual ones.
            SetHotColdRegionValues(coldStart, coldEnd, hotStart, hotEnd);
            HotColdRegionMode = hotColdRegionMode;
        }

        public static HotColdRegionModel CreateUnfrozen()
        {
            return new HotColdRegionModel();
        }

        /// <summary>
        /// Creates a disposable proxy of the new model instance. Keeps all Computation Nodes frozen and updates them as soon
        /// as they are unfrozen again.
        /// </summary>
        /// <returns>New HotColdRegionModel instance with Compuation Nodes frozen.</returns>
        public static DisposableProxy<HotColdRegionModel> CreateFrozenRegion()
        {
            var model = new HotColdRegionModel();
            // Freezing is done after construction, so the mode set in the constructor is already
            // in place when the node is frozen.
            return new DisposableProxy<HotColdRegionModel>(model, model.HotColdRegionComputationNode.FreezeComputation());            
        }

        /// <summary>
        /// Creates an instance of HotColdRegionModel with the specified parameters.
        /// </summary>
        /// <param name="coldStart">Time at start of cold start.</param>
        /// <param name="coldEnd">Time at end of cold region.</param>
        /// <param name="hotStart">Time at start of hot region.</param>
        /// <param name="hotEnd">Time at end of hot region.</param>
        /// <param name="hotColdRegionMode"> The region mode that should be set in addition to the hot and cold start/end time.</param>
        /// <returns>A HotColdRegionModel instance with the specified parameters.</returns>
        public static DisposableProxy<HotColdRegionModel> Load(double coldStart, double coldEnd, double hotStart, double hotEnd, HotColdRegionState hotColdRegionMode)
        {
            IDisposable hotColdRegionModelLoader;
            return new DisposableProxy<HotColdRegionModel>(new HotColdRegionModel(coldStart, coldEnd, hotStart, hotEnd, hotColdRegionMode, out hotColdRegionModelLoader), hotColdRegionModelLoader);
        }

        #region Properties

        /// <summary>
        /// Raised when the HotStart property changes.
        /// </summary>
        public event EventHandler HotStartChanged;
        /// <summary>
        /// Gets the time value at the start of the hot range
        /// </summary>
        public double HotStart
        {
            get { return _hotStart; }
        }
        /// <summary>
        /// Raises the HotStartChanged event.
        /// </summary>
        protected virtual void OnHotStartChanged()
        {
            EventHandler handler = HotStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised when the HotEnd property changes.
        /// </summary>
        public event EventHandler HotEndChanged;
        /// <summary>
        /// Gets the time value at the end of the hot range.
        /// </summary>
        public double HotEnd
        {
            get { return _hotEnd; }
        }
        /// <summary>
        /// Raises the HotEndChanged event.
        /// </summary>
        protected virtual void OnHotEndChanged()
        {
            EventHandler handler = HotEndChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised when the ColdStart property changes.
        /// </summary>
        public event EventHandler ColdStartChanged;

        /// <summary>
        /// Gets the time value defining the start of the cold range.
        /// </summary>
        public double ColdStart
        {
            get { return _coldStart; }
        }
        /// <summary>
        /// Raises the ColdStartChanged event.
        /// </summary>
        protected virtual void OnColdStartChanged()
        {
            EventHandler handler = ColdStartChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised when the ColdEnd property changes.
        /// </summary>
        public event EventHandler ColdEndChanged;
        /// <summary>
        /// Gets the time value defining the end of the cold range.
        /// </summary>
        public double ColdEnd
        {
            get { return _coldEnd; }
        }
        /// <summary>
        /// Raises the ColdEndChanged event.
        /// </summary>
        protected virtual void OnColdEndChanged()
        {
            EventHandler handler = ColdEndChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised when the HotColdRegionMode property changes.
        /// </summary>
        public event EventHandler HotColdRegionModeChanged;
        /// <summary>
        /// Gets or sets how the hot and cold regions are determined.
        /// </summary>
        public HotColdRegionState HotColdRegionMode
        {
            // A null backing field reads as DefaultOnTime. Because the field starts null,
            // assigning DefaultOnTime in the constructor still counts as a change and raises the
            // mode event.
            get { return _hotColdRegionMode ?? HotColdRegionState.DefaultOnTime; }
            set
            {
                if (_hotColdRegionMode != value)
                {
                    // The node listens to manual edits only in manual mode. Automatic results
                    // written back through SetHotColdRegionValues must not retrigger the node, so
                    // the dependency is removed before the mode changes.
                    if (_hotColdRegionMode == HotColdRegionState.Manual)
                    {
                        // we are leaving manual mode, so we should remove dependency to manual
                        _hotColdRegionComputationNode.RemoveDependency(_anyRegionChangedWrapper);
                    }

                    _hotColdRegionMode = value;
                    OnHotColdRegionModeChanged();

                    if (_hotColdRegionMode == HotColdRegionState.Manual)
                    {
                        // only set dependency, if we are in manual mode
                        _hotColdRegionComputationNode.AddDependency(_anyRegionChangedWrapper);
                        // also update _hotColdRegionComputationNode values to the last manual values
                        SetHotColdRegionValues(_lastManualRegionValues);
                        // From here on, values set outside manual mode no longer overwrite the
                        // remembered manual values.
                        _hasManualModeValues = true;
                    }
                }
            }
        }
        /// <summary>
        /// Raises the HotColdRegionModeChanged event.
        /// </summary>
        protected virtual void OnHotColdRegionModeChanged()
        {
            EventHandler handler = HotColdRegionModeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised when any have been changed.
        /// These are hot and cold start end end times and the mode.
        /// For example useful when the model is contained in a CurveAnalysisOptions
        /// and you want to be notified that it has changed.
        /// </summary>
        public event EventHandler AnyRegionParameterChanged;
        /// <summary>
        /// Raises the AnyRegionParameterChanged event.
        /// </summary>
        protected virtual void OnAnyRegionParameterChanged()
        {
            EventHandler handler = AnyRegionParameterChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Gets if this model can generate negative response values or not.
        /// This is dependent on the current state.
        /// </summary>
        public bool CanGenerateNegativeResponseValues
        {
            get { return false; }
        }

        /// <summary>
        /// Raises the CanGenerateNegativeResponseValuesChanged event.
        /// </summary>
        protected virtual void OnCanGenerateNegativeResponseValuesChanged()
        {
            EventHandler handler = CanGenerateNegativeResponseValuesChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised when the CanGenerateNegativeResponseValues property changes.
        /// </summary>
        public event EventHandler CanGenerateNegativeResponseValuesChanged;

        /// <summary>
        /// The unit of the computed response values.
        /// </summary>
        public ResponseUnitType ResponseUnitType
        {
            get { return ResponseUnitType.Response; }
        }

        #endregion

        #region Methods
        public ComputationNode<Range<double>> ColdestAndHotestRangeOfMSTTracesComputationNode
        {
            get { return _coldestAndHotestRangeOfMSTTracesComputationNode; }
        }

        public ComputationNode<HotColdRegionValues> HotColdRegionComputationNode { get { return _hotColdRegionComputationNode; } }

        public override string ToString()
        {
            return FullDescription();
        }

        /// <summary>
        /// The full, verbose string description of ... this instance.
        /// </summary>
        public virtual string FullDescription()
        {
            return DoseResponseRegionTypeToString(HotColdRegionMode);
        }

        /// <summary>
        /// Used when loading Model
        /// </summary>
        public void SetHotColdRegionValues(HotColdRegionValues regionValues)
        {
            SetHotColdRegionValues(regionValues.ColdStart, regionValues.ColdEnd, regionValues.HotStart, regionValues.HotEnd);
        }


        /// <summary>
        /// Overrides the computation of the region values until unfrozen.
        /// </summary>
        public void SetHotColdRegionValues(double newColdStart, double newColdEnd, double newHotStart, double newHotEnd)
        {
            // Each window is normalized to start <= end, so callers may pass its edges in either
            // order.
            if (newColdStart > newColdEnd)
            {
                // swap cold start and cold end
                double swap = newColdStart;
                newColdStart = newColdEnd;
                newColdEnd = swap;
            }
            if (newHotStart > newHotEnd)
            {
                // swap hot start and hot end
                double swap = newHotStart;
                newHotStart = newHotEnd;
                newHotEnd = swap;
            }

            bool coldStartChanged = _coldStart != newColdStart;
            bool coldEndChanged = _coldEnd != newColdEnd;
            bool hotStartChanged = _hotStart != newHotStart;
            bool hotEndChanged = _hotEnd != newHotEnd;
            // Nothing is stored and no event is raised when the normalized values equal the
            // current ones.
            if (!(coldStartChanged || coldEndChanged || hotStartChanged || hotEndChanged))
                return;

            _coldStart = newColdStart;
            _coldEnd = newColdEnd;
            _hotStart = newHotStart;
            _hotEnd = newHotEnd;
            // Values are stored as the manual fallback only while in manual mode, or before manual
            // mode was ever entered. Automatic values set later therefore never overwrite the
            // manual ones restored on return to manual mode.
            if (!_hasManualModeValues || HotColdRegionMode == HotColdRegionState.Manual)
            {
                _lastManualRegionValues = new HotColdRegionValues(_coldStart, _coldEnd, _hotStart, _hotEnd);  
            }

            if (coldStartChanged)
                OnColdStartChanged();
            if (coldEndChanged)
                OnColdEndChanged();
            if (hotStartChanged)
                OnHotStartChanged();
            if (hotEndChanged)
                OnHotEndChanged();
            // Raised after the individual events and only when something changed. In manual mode
            // the region node depends on this event, so this is what recomputes manual regions.
            OnAnyRegionParameterChanged();
        }

        /// <summary>
        /// <para>Creates a new computation node that computes a dose response series</para>
        /// <para>New computation nodes evaluates the current state of the model. 
        /// So changing properties of the models wont trigger a recompuation</para>
        /// </summary>
        public IComputationNode<List<DoseResponsePointValue>> CreateDoseResponseSeriesComputationNode(IEnumerable<MSTModel> mstModels)
        {
            // The sequence is copied so later changes to the caller's collection neither change
            // the samples computed nor the triggers wired up below.
            var mstModelsCopy = mstModels.ToList();

            // The series recomputes when the regions change or when a sample's inclusion state or
            // either concentration changes. Other sample properties do not trigger it.
            var propertyArray = new List<IValueChangedTrigger> { _hotColdRegionComputationNode};
            foreach (var mstModel in mstModelsCopy)
            {
                var mstModelLocal = mstModel;
                propertyArray.Add(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(mstModel, () => mstModelLocal.ItemIncludanceInAnalysisState));
                propertyArray.Add(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(mstModel, () => mstModelLocal.LigandConcentration));
                propertyArray.Add(PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(mstModel, () => mstModelLocal.TargetConcentration));
            }

            return new ComputationNode<List<DoseResponsePointValue>>(() =>ComputeDoseResponsePointValues(mstModelsCopy), propertyArray);
        }

        private async Task<List<DoseResponsePointValue>> ComputeDoseResponsePointValues(IEnumerable<MSTModel> mstModels)
        {
            // The regions are read once per computation, and every sample in one series is
            // averaged over the same windows.
            var regionValues = await _hotColdRegionComputationNode.GetOrComputeValueAsync().ConfigureAwait(false);

            var doseResponseCurve = new List<DoseResponsePointValue>();
            // Points are ordered by ascending ligand concentration, so the series runs low to high
            // dose whatever the input order.
            foreach (var mstModel in mstModels.OrderBy(mstModel => mstModel.LigandConcentration.BaseValue))
            {
                var mstTrace = await mstModel.GetRawMstTraceAsync().ConfigureAwait(false);

                // compute cold region responses: 
                var hotStartResponses =
                    mstTrace.Where(x => x.T > regionValues.ColdStart && x.T < regionValues.ColdEnd).Select(pt => pt.F)
                        .ToList();

                // compute hot region responses: 
                var hotEndResponses = mstTrace
                    .Where(x => (x.T > regionValues.HotStart && x.T < regionValues.HotEnd))
                    .Select(pt => pt.F)
                    .ToList();

                // A sample is dropped from the series, not reported as missing, when either window
                // holds no trace points. The returned list can therefore be shorter than the
                // input, or empty.
                if (hotStartResponses.Any() && hotEndResponses.Any())
                {
                    var hotStartAverage = hotStartResponses.Average();
                    var hotEndAverage = hotEndResponses.Average();

                    // Normalized response in per mille of the cold average: cold average 200 and
                    // hot average 180 give 1000 * 180 / 200 = 900. A cold average of zero yields
                    // infinity or NaN, since no guard exists here.
                    var fNorm = 1000.0 * hotEndAverage / hotStartAverage;

                    var doseResponsePointValue = new DoseResponsePointValue(mstModel.LigandConcentration.BaseValue, fNorm,
                        mstModel.ItemIncludanceInAnalysisState, mstModel);
                    doseResponseCurve.Add(doseResponsePointValue);
                }
            }
            return doseResponseCurve;
        }

        #region Model Handling

        public void RegisterMstModels(IEnumerable<MSTModel> mstModels)
        {
            // Freezing around the edit means the node sees the count change and the new
            // dependencies as a single update.
            using (_hotColdRegionComputationNode.FreezeComputation())
                lock (_lockListOfMstModels)
                {
                    // Models already registered are skipped, so registering the same model twice
                    // adds no second dependency.
                    List<MSTModel> modelsTobeRegistered = mstModels.Except(_mstModels).ToList();
                    _mstModels.Add(modelsTobeRegistered);
                    _hotColdRegionComputationNode.AddDependencies(
                        modelsTobeRegistered.Select(
                            mstModel => PropertyChangedEventWrapper.CreateChangedEventWrapperForProperty(mstModel,
                                () => mstModel.ItemIncludanceInAnalysisState)));
                }
        }

        public void UnregisterMstModels(IEnumerable<MSTModel> mstModels)
        {
            using (_hotColdRegionComputationNode.FreezeComputation())
                lock (_lockListOfMstModels)
                {
                    var dependenciesToRemove = new List<IValueChangedTrigger>();
                    foreach (MSTModel mstModelLocal in mstModels.Intersect(_mstModels))
                    {
                        _mstModels.Remove(mstModelLocal);
                        // Only the first property wrapper owned by the model is removed.
                        // Registration adds exactly one wrapper per model.
                        var dependencyToRemove = _hotColdRegionComputationNode.Dependencies.OfType<PropertyChangedEventWrapper>().FirstOrDefault(
                                propertyWrapper => ReferenceEquals(propertyWrapper.EventOwner, mstModelLocal));
                        if (dependencyToRemove != null)
                            dependenciesToRemove.Add(dependencyToRemove);
                    }
                    _hotColdRegionComputationNode.RemoveDependencies(dependenciesToRemove);
                }
        }

        #endregion
        #region compute hot and cold region
        protected virtual Task<HotColdRegionValues> ComputeHotColdRegions()
        {
            switch (HotColdRegionMode)
            {
                case HotColdRegionState.Manual:
                    // Manual mode returns the stored values as they are.
                    return Task.FromResult(new HotColdRegionValues(ColdStart, ColdEnd, HotStart, HotEnd));
                case HotColdRegionState.DefaultOnTime:
                    return ComputeHotColdRegion();
                default:
                    // Modes other than Manual and DefaultOnTime cannot be computed here, although
                    // they have display names below.
                    throw new NotSupportedException();
            }
        }

        private Task<HotColdRegionValues> ComputeHotColdRegion()
        {
            return Task.Run(() =>
            {
                List<MSTModel> filteredMSTModels = FilterValidMSTModels();

                // With no valid samples the current stored values are returned unchanged, so the
                // regions keep whatever was last set or loaded.
                if (!filteredMSTModels.Any())
                    return new HotColdRegionValues(ColdStart, ColdEnd, HotStart, HotEnd);

                // calculate cold start time:
                var maxTimeValueOfFirstPoint = filteredMSTModels.Max(m => m.TimeValueOfFirstPointInTrace);
                // The cold window starts no earlier than -1. It starts at the latest first-point
                // time across samples so every trace has data there. First times of -5 and -2 give
                // -2; first times of -5 and -3 give -1.
                var coldStart = Math.Max(-1, maxTimeValueOfFirstPoint);

                // find hotest, non-saturated region:
                double mstPower = filteredMSTModels.Max(m => m.MstPower);
                double latestOnTime = LatestOnTimeForMstPower(mstPower);
                // Hot end is capped both by the shortest phase 2 among valid samples and by the
                // power-dependent limit, so the window fits every trace.
                double hotEnd = Math.Min(filteredMSTModels.Min(m => m.TrueDurationOfPhase2), latestOnTime);
                double hotStart = hotEnd - 1.0;
                // The cold window always ends at 0 and the hot window is exactly 1 time unit wide.
                // With power 50 and a shortest phase 2 of 10, hotEnd = min(10, 2.5) = 2.5 and the
                // hot window is 1.5..2.5.
                var hotColdRegionValues = new HotColdRegionValues(coldStart, 0, hotStart, hotEnd);
                return hotColdRegionValues;
            });
        }

        private List<MSTModel> FilterValidMSTModels()
        {
            var validMSTModels = (IEnumerable<MSTModel>)_mstModels;
            // Only traces with data before 0, reaching at least 3, and with a defined phase 2 of
            // at least 3 take part. This keeps coldStart below 0 and hotEnd at least 1.5, so both
            // windows are nonempty in time.
            validMSTModels = validMSTModels.Where(m => m.NumberOfPointsInTrace > 1);
            validMSTModels = validMSTModels.Where(m => m.TimeValueOfFirstPointInTrace < 0.0);
            validMSTModels = validMSTModels.Where(m => m.TimeValueOfLastPointInTrace >= 3.0);
            validMSTModels = validMSTModels.Where(m => !double.IsNaN(m.TrueDurationOfPhase2));
            validMSTModels = validMSTModels.Where(m => m.TrueDurationOfPhase2 >= 3.0);
            List<MSTModel> filteredMSTModels;
            // Only the materialization is locked, because the Where chain is lazy and enumerates
            // the shared collection at this point. Register and unregister modify it under the
            // same lock.
            lock (_lockListOfMstModels)
            {
                filteredMSTModels = validMSTModels.ToList();
            }
            return filteredMSTModels;
        }

        /// <summary>
        /// Retrieve default hotEnd time dependent on the MST-power
        /// </summary>
        /// <param name="mstPower">MSTPower</param>
        /// <returns>Latest time for the hot-end</returns>
        public static double LatestOnTimeForMstPower(double mstPower)
        {
            // Higher power gives an earlier hot end. Boundaries are inclusive, so power 20 gives
            // 20, power 40 gives 5 and power 60 gives 2.5.
            if (mstPower <= 20.0)
                return 20.0;
            if (mstPower <= 40.0)
                return 5.0;
            if (mstPower <= 60.0)
                return 2.5;
            return 1.5;
        }

        /// <summary>
        /// String-representation of DoseResponseRegionType
        /// </summary>
        public static string DoseResponseRegionTypeToString(HotColdRegionState regionType)
        {
            switch (regionType)
            {
                case HotColdRegionState.Thermophoresis:
                    return "Thermophoresis";
                case HotColdRegionState.TJump:
                    return "T Jump";
                case HotColdRegionState.ThermophoresisAndTJump:
                    return "Thermophoresis with T Jump";
                case HotColdRegionState.DefaultOnTime:
                    return "On Time";
                case HotColdRegionState.Manual:
                    return "Manual";
                default:
                    throw new ArgumentOutOfRangeException("regionType");
            }
        }

        #endregion

        /// <summary>
        /// Computes the coldest and hotest (max start, min end) time range of all traces registered in the model
        /// </summary>
        private Task<Range<double>> ComputeColdestAndHotestRangeOfMSTTraces()
        {
            return Task.Run(() =>
            {
                var filteredMSTModels = FilterValidMSTModels();
                // Null signals that no trace is valid. This matches the node's initial value.
                if (!filteredMSTModels.Any())
                    return null;

                // calculate cold start time:
                var maxTimeValueOfFirstPoint = filteredMSTModels.Max(m => m.TimeValueOfFirstPointInTrace);
                var coldStart = Math.Max(-1, maxTimeValueOfFirstPoint);

                // Unlike the automatic region, this end uses the shortest phase 2 without the
                // power cap.
                var hotEnd = filteredMSTModels.Min(m => m.TrueDurationOfPhase2);
                var range = new Range<double>(coldStart, hotEnd);
                return range;
            });
        }

        #endregion

        #region To Be Deleted

        /// <summary>
        /// Raised when the ResponseUnitType property changes.
        /// </summary>
        public event EventHandler ResponseUnitTypeChanged;
        /// <summary>
        /// Raises the ResponseUnitTypeChanged event.
        /// </summary>
        protected virtual void OnResponseUnitTypeChanged()
        {
            EventHandler handler = ResponseUnitTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
            // The handler runs before this throw, so subscribers are notified and the caller then
            // gets an exception.
            throw new InvalidOperationException("That doesn't make sense! The ResponseUnitType can never change. Don't raise that");
        }

        #endregion
    }

    /// <summary>
    /// Holds both windows as time values. Fields are stored as given, and only
    /// SetHotColdRegionValues orders start before end.
    /// </summary>
    public struct HotColdRegionValues
    {
        public readonly double ColdStart;
        public readonly double ColdEnd;
        public readonly double HotStart;
        public readonly double HotEnd;

        public HotColdRegionValues(double coldStart, double coldEnd, double hotStart, double hotEnd)
        {
            ColdStart = coldStart;
            ColdEnd = coldEnd;
            HotStart = hotStart;
            HotEnd = hotEnd;
        }
    }
}
