/*
 * Keeps the editable settings of one affinity analysis, either loaded from a stored
 * AffinityAnalysis record or created fresh, and mediates between user input and the math/graph
 * layer. Each setting raises its own change event, and many of them also raise
 * ListOfMetaDataLabelsAndValuesChanged so a summary table can rebuild itself. AnalysisSetMode
 * chooses which of two permanently held response evaluators is current. Merge sets reach that
 * evaluator through a shared read-only wrapper attached when they are added. Save writes every
 * setting back to the record, saves the record, then saves the merge sets under it and removes
 * merge-set rows that are no longer present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.Helper.SQLManagement;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using Math = System.Math;
using BrinoZo.PropertyWrapper;

namespace LanveRo.Model
{
    /// <summary>
    /// Models an affinity analysis; can be a persisted (saved) object from an Project, or a new one.
    /// <para>Modelisation as a mediator between User Input and Math/Graph layer</para>
    /// </summary>
    public class AnalysisModel : IProjectItemModel
    {
        /// <summary>
        /// Wraps the stored record; SqlId is read through it, and Save obtains or creates the
        /// record through it before writing.
        /// </summary>
        private readonly RENLETIAHandle<AffinityAnalysis> _handleAnalysis;

        // const
        public readonly HotColdRegionModel HotColdRegionModel;
        /// <summary>
        /// Both evaluator models exist for the whole lifetime of the object, whatever the mode, so
        /// switching AnalysisSetMode only swaps which one ResponseEvaluatorModel refers to and
        /// keeps the other's settings.
        /// </summary>
        public readonly InitialFluorescenceResponseEvaluatorModel InitialFluorescenceResponseEvaluatorModel;

        /// <summary>
        /// Assigned exactly once in the constructor: the record's CreatedOn when loading, otherwise
        /// the current UTC time.
        /// </summary>
        public readonly DateTime UtcTimestamp;
        /// <summary>
        /// Built from a lambda that reads ResponseEvaluatorModel rather than from its current
        /// value, and the same instance is handed to every merge set.
        /// </summary>
        private readonly IReadOnlyPropertyWrapper<IResponseEvaluatorModel> _responseEvaluatorPropertyWrapper;
        private string _unit;

        /// <summary>
        /// Delegates with a new empty record and loading false, which with no evaluator passed
        /// first selects MST, and then applies the requested mode.
        /// </summary>
        public AnalysisModel(AnalysisSetMode analysisSetMode)
            : this(new AffinityAnalysis(), false)
        {
            // If the requested mode is MST, the setter returns early because an evaluator is
            // already set and the mode is unchanged.
            AnalysisSetMode = analysisSetMode;
        }

        /// <summary>
        /// With loading true every setting and all merge sets are read from the record; with false
        /// the record is only used as the handle for a later save. A HotColdRegionModel passed in
        /// is reused as the hot/cold model, and an InitialFluorescenceResponseEvaluatorModel passed
        /// in is reused as that evaluator and also selects Initial Fluorescence mode for a new
        /// analysis.
        /// </summary>
        public AnalysisModel(AffinityAnalysis renletiaAnalysis, bool loading = true, IResponseEvaluatorModel createResponseEvaluatorModel = null)
        {
            MergeSets = new RangeObservableCollection<MergeSetModel>();
            // Registered before any merge set is added, so the merge sets loaded below also go
            // through MergeSetGotAdded and receive the evaluator source and normalization mode.
            NotifyCollectionChangedHelper<MergeSetModel>.Create(MergeSets, MergeSetGotAdded, MergeSetGotRemoved);
            _responseEvaluatorPropertyWrapper = ReadOnlyPropertyWrapper.Create(() => ResponseEvaluatorModel);

            // Created before any loading, because adding the stored fit types below already fires
            // CollectionChanged and revalidates the comparison equation.
            _enabledFitEquationTypes = new RangeObservableCollection<FitEquationType>();
            _enabledFitEquationTypes.CollectionChanged += (o, args) => ValidateFitEquationForComparison();
            _enabledFitEquationTypesReadOnly = new ReadOnlyObservableCollection<FitEquationType>(_enabledFitEquationTypes);

            _handleAnalysis = new RENLETIAHandle<AffinityAnalysis>(renletiaAnalysis);
            // The proxy is disposed when this block ends, after all settings are applied. When a
            // hot/cold model is passed in, the disposable is the result of FreezeComputation, so
            // its region computation stays frozen while the constructor runs.
            using (var hotColdRegionProxy = CreateOrLoadHotColdRegion(renletiaAnalysis, loading, createResponseEvaluatorModel))
            {
                HotColdRegionModel = hotColdRegionProxy.ChildObject;
                // When no initial-fluorescence evaluator is passed in, a new one starts with the
                // IniFluoOfPhase1 strategy. When loading, that strategy is replaced a few lines
                // below.
                InitialFluorescenceResponseEvaluatorModel = createResponseEvaluatorModel as InitialFluorescenceResponseEvaluatorModel
                                                            ?? new InitialFluorescenceResponseEvaluatorModel{EvaluationStrategy = IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1};

                // Event handlers are only subscribed after this block, so assigning the loaded
                // values here raises no metadata-changed notifications through those
                // subscriptions.
                if (loading)
                {
                    // load analysis
                    Caption = renletiaAnalysis.Caption;
                    // UtcTimestamp is readonly, so both branches must assign it here.
                    UtcTimestamp = renletiaAnalysis.CreatedOn;
                    Comments = renletiaAnalysis.Comments;

                    // RESPONSE EVALUATOR -------------------------
                    InitialFluorescenceResponseEvaluatorModel.SetRegionValues(renletiaAnalysis.IniFluoRegionStart, renletiaAnalysis.IniFluoRegionEnd);

                    // An unknown stored strategy aborts the whole load with an exception instead
                    // of keeping the default strategy.
                    if (!renletiaAnalysis.IniFluoEvaluationStrategy.IsKnown)
                        throw new ArgumentOutOfRangeException("Unable to load data: Unknown IniFluoEvaluationStrategyType!",
                                                              new RenletiaException("Unknown IniFluoEvaluationStrategyType with SqlId=" + renletiaAnalysis.IniFluoEvaluationStrategy.SqlId));

                    InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy = renletiaAnalysis.IniFluoEvaluationStrategy;

                    // ANALYSIS TYPE-----------------------------
                    switch ((AffinityAnalysisType.AffinityAnalysisTypes)renletiaAnalysis.AffinityAnalysisType)
                    {
                        case AffinityAnalysisType.AffinityAnalysisTypes.mst:
                            // Even if the field already holds this value, the setter does not
                            // return early here, because ResponseEvaluatorModel is still null;
                            // that guarantees the evaluator reference is set on the first
                            // assignment.
                            AnalysisSetMode = AnalysisSetMode.MST;
                            break;
                        case AffinityAnalysisType.AffinityAnalysisTypes.iniFluo:
                            AnalysisSetMode = AnalysisSetMode.InitialFluorescence;
                            break;
                        // An unrecognised analysis type aborts the load, unlike the chart type
                        // below, which falls back to a default.
                        default:
                            throw new ArgumentOutOfRangeException("Unable to load data: Unknown AffinityAnalysisType!",
                                                                  new RenletiaException("Unknown AffinityAnalysisType with SqlId=" + renletiaAnalysis.AffinityAnalysisType.SqlId));
                    }

                    // Adding the stored types fires CollectionChanged, which can set the
                    // comparison equation to the first enabled type; the next line then overwrites
                    // it with the stored value, which is checked again by the setter.
                    _enabledFitEquationTypes.Add(renletiaAnalysis.EnabledFitEquationTypes);
                    // If the stored comparison equation is not among the enabled types, the
                    // setter's validation replaces it with the first enabled type, or with null
                    // when none are enabled.
                    FitEquationForComparison = renletiaAnalysis.FitEquationForComparison;
                    IsInExpertMode = renletiaAnalysis.IsInExpertMode;

                    switch ((ChartType.ChartTypes)renletiaAnalysis.ChartTypeForComparison)
                    {
                        case ChartType.ChartTypes.DRraw:
                            // MergeSets is still empty here, so the setter pushes the mode to no
                            // fit models; the merge sets loaded below receive it in
                            // MergeSetGotAdded.
                            NormalizationMode = NormalizationModes.Fnorm;
                            break;
                        case ChartType.ChartTypes.DRdelta:
                            NormalizationMode = NormalizationModes.DeltaFNorm;
                            break;
                        case ChartType.ChartTypes.DRfraction:
                            NormalizationMode = NormalizationModes.FractionBound;
                            break;
                        // Any unrecognised stored chart type loads as Fnorm, and Save maps
                        // unrecognised modes back to DRraw in the same way.
                        default:
                            NormalizationMode = NormalizationModes.Fnorm;
                            break;
                    }

                    // MERGE-SET --------------------------------
                    var mergeSetList = renletiaAnalysis.OriginDataStorage.GetInstances<AffinityAnalysisMergeSet>("ParentAnalysis='" + renletiaAnalysis.SqlId + "' ORDER BY IndexOnParentAnalysis");
                    // The rows are filtered on the analysis SqlId and ordered by
                    // IndexOnParentAnalysis, which is the position index Save passes to each merge
                    // set, so the saved order is restored.
                    MergeSets.Add(mergeSetList.Select(renletiaMergeSet => new MergeSetModel(renletiaMergeSet, _responseEvaluatorPropertyWrapper, loading: true)));
                }
                else
                {
                    // For a new analysis the mode follows the type of the evaluator passed in: an
                    // initial-fluorescence model gives Initial Fluorescence; null or a hot/cold
                    // model gives MST.
                    AnalysisSetMode = createResponseEvaluatorModel is InitialFluorescenceResponseEvaluatorModel
                                          ? AnalysisSetMode.InitialFluorescence
                                          : AnalysisSetMode.MST;
                    UtcTimestamp = DateTime.UtcNow;
                }
            }

            // Any change to the region bounds, the initial-fluorescence strategy or region, the
            // caption or the mode is forwarded as a single metadata-changed notification.
            HotColdRegionModel.HotEndChanged += UpdateMetaDataLabelsAndValues;
            HotColdRegionModel.HotStartChanged += UpdateMetaDataLabelsAndValues;
            HotColdRegionModel.ColdEndChanged += UpdateMetaDataLabelsAndValues;
            HotColdRegionModel.ColdStartChanged += UpdateMetaDataLabelsAndValues;
            InitialFluorescenceResponseEvaluatorModel.EvaluationStrategyChanged += UpdateMetaDataLabelsAndValues;
            InitialFluorescenceResponseEvaluatorModel.RegionStartChanged += UpdateMetaDataLabelsAndValues;
            InitialFluorescenceResponseEvaluatorModel.RegionEndChanged += UpdateMetaDataLabelsAndValues;

            CaptionChanged += UpdateMetaDataLabelsAndValues;
            AnalysisSetModeChanged += UpdateMetaDataLabelsAndValues;
        }

        /// <summary>
        /// Adapts the various change events to the one argument-free metadata notification.
        /// </summary>
        private void UpdateMetaDataLabelsAndValues(object sender, EventArgs e)
        {
            OnListOfMetaDataLabelsAndValuesChanged();
        }

        public string SqlId { get { return _handleAnalysis.SqlId; } }

        /// <summary>
        /// Returns this analysis when its own SqlId is non-blank and equal; otherwise returns the
        /// first non-null match from the merge sets in collection order, or null when none match.
        /// An unsaved analysis with a blank SqlId never matches itself.
        /// </summary>
        public IProjectItemModel LookupProjectItemModel(string sqlId)
        {
            var mySqlId = SqlId;
            if (!string.IsNullOrWhiteSpace(mySqlId) && mySqlId == sqlId)
                return this;

            return MergeSets.Select(mergesetModel => mergesetModel.LookupProjectItemModel(sqlId))
                            .FirstOrDefault(result => result != null);
        }

        #region Unit

        /// <summary>
        /// Raises UnitChanged only when the new string differs; assigning the same value is silent.
        /// </summary>
        public string Unit
        {
            get { return _unit; }
            set
            {
                if (_unit != value)
                {
                    _unit = value;
                    OnUnitChanged();
                }
            }
        }

        public event EventHandler UnitChanged;

        protected virtual void OnUnitChanged()
        {
            EventHandler handler = UnitChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region List of MetaData label and value

        /// <summary>
        /// Gets the list of meta data labels and values.
        /// <para>This data is mainly used for graphical representation like describing analysis info table.</para>
        /// </summary>
        /// <value>
        /// The list of meta data labels and values.
        /// </value>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public List<Tuple<string, string>> ListOfMetaDataLabelsAndValues
        {
            // A new list is built on every read, in this order: caption, merge-set count, creation
            // time, the mode-specific rows, active fit models, then the device rows.
            get
            {
                var list = new List<Tuple<string, string>>();

                list.Add(new Tuple<string, string>("Caption", Caption));
                // The count is formatted with the invariant culture, so it is always plain digits
                // whatever the user's locale.
                list.Add(new Tuple<string, string>("Number of merge-sets", MergeSets.Count.ToString(CultureInfo.InvariantCulture)));
                // The timestamp is stored in UTC and shown in local time using an RFC1123-style
                // pattern with the local UTC offset.
                list.Add(new Tuple<string, string>("Created", UtcTimestamp.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture)));

                // Any mode other than the two handled ones makes reading this property throw.
                switch (AnalysisSetMode)
                {
                    case AnalysisSetMode.MST:
                        list.Add(new Tuple<string, string>("Analysis-Set mode", "MST"));
                        list.Add(new Tuple<string, string>("Evaluation strategy", HotColdRegionModel.HotColdRegionMode.ToString()));
                        // Math.Abs makes the duration independent of bound order; for example
                        // ColdStart -1 and ColdEnd 0 give "-1.0 -> 0.0  (1.0s)".
                        list.Add(new Tuple<string, string>("Cold Region", string.Format(CultureInfo.InvariantCulture, "{0:F1} -> {1:F1}  ({2:F1}s)",
                                                                                        HotColdRegionModel.ColdStart, HotColdRegionModel.ColdEnd,
                                                                                        Math.Abs(HotColdRegionModel.ColdStart - HotColdRegionModel.ColdEnd))));
                        list.Add(new Tuple<string, string>("Hot Region", string.Format(CultureInfo.InvariantCulture, "{0:F1} -> {1:F1}  ({2:F1}s)",
                                                                                      HotColdRegionModel.HotStart, HotColdRegionModel.HotEnd,
                                                                                      Math.Abs(HotColdRegionModel.HotStart - HotColdRegionModel.HotEnd))));
                        break;
                    case AnalysisSetMode.InitialFluorescence:
                        list.Add(new Tuple<string, string>("Analysis-Set mode", "Initial Fluorescence"));
                        list.Add(new Tuple<string, string>("Evaluation strategy", InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy.ToString()));
                        // The region row is only added for strategies that need a user-defined
                        // region; other strategies show just their name.
                        if (InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy.RequiresUserDefinedRegion)
                            list.Add(new Tuple<string, string>("Region", string.Format(CultureInfo.InvariantCulture, "{0:F1} -> {1:F1}  ({2:F1}s)",
                                                                                      InitialFluorescenceResponseEvaluatorModel.RegionStart, InitialFluorescenceResponseEvaluatorModel.RegionEnd,
                                                                                      Math.Abs(InitialFluorescenceResponseEvaluatorModel.RegionStart - InitialFluorescenceResponseEvaluatorModel.RegionEnd))));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // An empty set of enabled fit types is shown as "None" rather than as an empty
                // value.
                if (_enabledFitEquationTypes.Count > 0)
                    list.Add(new Tuple<string, string>("Active Fit Models", string.Join(", ", _enabledFitEquationTypes.Select(x => x.Caption))));
                else
                    list.Add(new Tuple<string, string>("Active Fit Models", "None"));

                // get device info
                var deviceComparer = new RenletiaBase.SqlIdComparer<tDevice>();
                // Collects the devices of every run in every merge set, deduplicated by SqlId;
                // Distinct keeps them in order of first appearance.
                var deviceList = MergeSets.SelectMany(mergeSet => mergeSet.Runs).Select(run => run.Device).Distinct(deviceComparer).ToList();
                // Model Description of Device
                list.Add(new Tuple<string, string>("Measurement Device Type", string.Join(" ; ", deviceList.Select(device => device.DeviceType.FullDescription))));

                // serial number and machine address are only meaningful if a real device was used -> remove all unspecified devices
                deviceList = deviceList.Except(new[] {tDevice.UnspecifiedDevice}, deviceComparer).ToList();

                // entry only has meaning if at least one device used has this information filled out
                if (deviceList.Any(device => !String.IsNullOrEmpty(device.SerialNumber)))
                    list.Add(new Tuple<string, string>("Serial Number of Measurement Device", string.Join(" ; ", deviceList.Select(device => device.SerialNumber))));
                // entry only has meaning if at least one device used has this information filled out
                if (deviceList.Any(device => !String.IsNullOrEmpty(device.MacAddress)))
                    list.Add(new Tuple<string, string>("Unique ID of Measurement Device", string.Join(" ; ", deviceList.Select(device => device.MacAddress))));

                // The unspecified device is left out only of the serial number and unique ID rows;
                // it still appears in the device type row.
                return list;
            }
        }

        public event EventHandler ListOfMetaDataLabelsAndValuesChanged;

        /// <summary>
        /// Also called from the fit-equation setters and the merge-set add and remove handlers, so
        /// any change that alters the table notifies its listeners.
        /// </summary>
        protected virtual void OnListOfMetaDataLabelsAndValuesChanged()
        {
            EventHandler handler = ListOfMetaDataLabelsAndValuesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion // List of MetaData label and value

        #region Caption

        public event EventHandler CaptionChanged;

        // user customized caption (viewModel behaviour can be override if this value is set ; see description of Caption property of VM)
        private string _caption;

        /// <summary>
        /// Through a subscription made in the constructor, a changed caption also raises the
        /// metadata notification, because the caption is the table's first row.
        /// </summary>
        public string Caption
        {
            get { return _caption; }
            set
            {
                if (_caption != value)
                {
                    _caption = value;
                    OnCaptionChanged();
                }
            }
        }

        protected virtual void OnCaptionChanged()
        {
            EventHandler handler = CaptionChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region Comments

        public event EventHandler CommentsChanged;

        private string _comments = string.Empty;
        /// <summary>
        /// Starts as an empty string rather than null, and is not part of the metadata table, so
        /// changing it raises only CommentsChanged.
        /// </summary>
        public string Comments
        {
            get { return _comments; }
            set
            {
                if (_comments != value)
                {
                    _comments = value;
                    OnCommentsChanged();
                }
            }
        }

        protected virtual void OnCommentsChanged()
        {
            EventHandler handler = CommentsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region FitEquations

        /// <summary>
        /// Is only modified through this class; outsiders see the read-only wrapper, and every
        /// change revalidates FitEquationForComparison.
        /// </summary>
        private readonly RangeObservableCollection<FitEquationType> _enabledFitEquationTypes;
        private readonly ReadOnlyObservableCollection<FitEquationType> _enabledFitEquationTypesReadOnly;

        public ReadOnlyObservableCollection<FitEquationType> EnabledFitEquationTypes
        {
            get { return _enabledFitEquationTypesReadOnly; }
        }

        public event EventHandler UseKdFitEquationChanged;
        /// <summary>
        /// When enabling, each merge set first gets a kd fit model set to the current normalization
        /// mode, and only then is the type added, so listeners to the collection already find the
        /// models in place. When disabling, every kd entry is removed. Assigning the current value
        /// does nothing and raises no events.
        /// </summary>
        public bool UseKdFitEquation
        {
            get { return _enabledFitEquationTypes.Contains(FitEquationType.FitEquationTypes.kd); }
            set
            {
                if (value == UseKdFitEquation) return;
                if (value)
                {
                    MergeSets.ForEach(ms => ms.GetOrCreateFitEquationModel(FitEquationType.FitEquationTypes.kd).CurrentNormalizationMode = _normalizationMode);
                    _enabledFitEquationTypes.Add(FitEquationType.FitEquationTypes.kd);
                }
                else
                {
                    // If kd was the comparison equation, the removal triggers validation, which
                    // moves the comparison to the first remaining enabled type or to null.
                    _enabledFitEquationTypes.Remove(_enabledFitEquationTypes.Where(fet => fet.Equals(FitEquationType.FitEquationTypes.kd)).ToList());
                }
                OnUseKdFitModelChanged();
                OnListOfMetaDataLabelsAndValuesChanged();
            }
        }

        protected virtual void OnUseKdFitModelChanged()
        {
            EventHandler handler = UseKdFitEquationChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler UseHillFitEquationChanged;
        /// <summary>
        /// Follows the same steps as UseKdFitEquation, but for the hill type.
        /// </summary>
        public bool UseHillFitEquation
        {
            get { return _enabledFitEquationTypes.Contains(FitEquationType.FitEquationTypes.hill); }
            set
            {
                if (value == UseHillFitEquation) return;
                if (value)
                {
                    MergeSets.ForEach(ms => ms.GetOrCreateFitEquationModel(FitEquationType.FitEquationTypes.hill).CurrentNormalizationMode = _normalizationMode);
                    _enabledFitEquationTypes.Add(FitEquationType.FitEquationTypes.hill);
                }
                else
                {
                    _enabledFitEquationTypes.Remove(_enabledFitEquationTypes.Where(fet => fet.Equals(FitEquationType.FitEquationTypes.hill)).ToList());
                }
                OnUseHillFitModelChanged();
                OnListOfMetaDataLabelsAndValuesChanged();
            }
        }

        protected virtual void OnUseHillFitModelChanged()
        {
            EventHandler handler = UseHillFitEquationChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler NormalizationModeChanged;
        private NormalizationModes _normalizationMode;
        /// <summary>
        /// A new mode is pushed into every fit equation model of every merge set; merge sets added
        /// later receive it in MergeSetGotAdded.
        /// </summary>
        public NormalizationModes NormalizationMode
        {
            get { return _normalizationMode; }
            set
            {
                if (_normalizationMode != value)
                {
                    _normalizationMode = value;
                    MergeSets.ForEach(msM => msM.FitEquationModels.ForEach
                        (fem => fem.CurrentNormalizationMode = _normalizationMode));
                    OnNormalizationModeChanged();
                }
            }
        }
        protected virtual void OnNormalizationModeChanged()
        {
            var handler = NormalizationModeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler FitEquationForComparisonChanged;
        private FitEquationType _fitEquationForComparison;
        /// <summary>
        /// Validation runs after the assignment and can assign again. For example, with only kd
        /// enabled, assigning hill first sets null and then kd, so the value ends as kd and
        /// FitEquationForComparisonChanged is raised more than once by the nested assignments.
        /// </summary>
        public FitEquationType FitEquationForComparison
        {
            get { return _fitEquationForComparison; }
            set
            {
                if (this._fitEquationForComparison != value)
                {
                    _fitEquationForComparison = value;
                    ValidateFitEquationForComparison();
                    OnFitEquationForComparisonChanged();
                }
            }
        }

        protected virtual void OnFitEquationForComparisonChanged()
        {
            EventHandler handler = FitEquationForComparisonChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the rule that the comparison equation is either an enabled type or null, and that
        /// it is null only when no type is enabled.
        /// </summary>
        private void ValidateFitEquationForComparison()
        {
            if (!_enabledFitEquationTypes.Contains(FitEquationForComparison))
                FitEquationForComparison = null;
            if (FitEquationForComparison == null && _enabledFitEquationTypes.Any())
                FitEquationForComparison = _enabledFitEquationTypes.FirstOrDefault();
        }

        #endregion FitEquations

        #region Expert mode

        public event EventHandler IsInExpertModeChanged;

        private bool _IsInExpertMode = false;
        /// <summary>
        /// Stored and reloaded with the record, and its change raises only IsInExpertModeChanged.
        /// </summary>
        public bool IsInExpertMode
        {
            get { return _IsInExpertMode; }
            set
            {
                if (_IsInExpertMode != value)
                {
                    _IsInExpertMode = value;
                    OnIsInExpertModeChanged();
                }
            }
        }

        protected virtual void OnIsInExpertModeChanged()
        {
            EventHandler handler = IsInExpertModeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion Expert mode

        #region Analysis-Set mode

        public event EventHandler AnalysisSetModeChanged;

        /// <summary>
        /// Gets the analysis mode.
        /// </summary>
        /// <value>
        /// The analysis mode.
        /// </value>
        public AnalysisSetMode AnalysisSetMode
        {
            get { return _AnalysisSetMode; }
            set
            {
                // The null check ensures the first assignment always sets an evaluator, even when
                // the value equals the field's initial value. After that, assigning the same mode
                // does nothing.
                if (_AnalysisSetMode == value && ResponseEvaluatorModel != null)
                     return;
                _AnalysisSetMode = value;
                switch (_AnalysisSetMode)
                {
                    // Switching only changes which existing evaluator is current; merge sets see
                    // the new one through the shared wrapper.
                    case AnalysisSetMode.MST: ResponseEvaluatorModel = HotColdRegionModel; break;
                    case AnalysisSetMode.InitialFluorescence: ResponseEvaluatorModel = InitialFluorescenceResponseEvaluatorModel; break;
                    default: throw new ArgumentOutOfRangeException();
                }

                // The event is raised after ResponseEvaluatorModelChanged, so its listeners
                // already see the new evaluator.
                OnAnalysisSetModeChanged();
            }
        }

        protected virtual void OnAnalysisSetModeChanged()
        {
            EventHandler handler = AnalysisSetModeChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private AnalysisSetMode _AnalysisSetMode;

        /// <summary>
        /// Only AnalysisSetMode assigns this property, and the change event fires only when the
        /// reference actually changes.
        /// </summary>
        public IResponseEvaluatorModel ResponseEvaluatorModel
        {
            get { return _responseEvaluatorModel; }
            private set
            {
                if (value == _responseEvaluatorModel)
                    return;
                _responseEvaluatorModel = value;
                var handler = ResponseEvaluatorModelChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        private IResponseEvaluatorModel _responseEvaluatorModel;

        public event EventHandler ResponseEvaluatorModelChanged;

        #endregion // Analysis-Set mode

        /// <summary>
        /// Writes all settings into the record and saves it through the handle before saving the
        /// merge sets. SaveObjectTo takes the record by ref, and the merge sets are then saved with
        /// the record as their parent and their collection index as their position.
        /// </summary>
        public void Save(TransactionScope transactionScope, Project parentProject, int idxOnParent)
        {
            // Returns the record from the handle, or creates one when none exists yet.
            AffinityAnalysis renletiaAnalysis = _handleAnalysis.GetOrCreateObject();

            // Save CreatedOn for legacy data in DB
            if (renletiaAnalysis.OriginDataStorage == null)
                renletiaAnalysis.OverrideCreatedOn(UtcTimestamp);

            // save caption
            renletiaAnalysis.Caption = Caption;
            renletiaAnalysis.Comments = Comments;

            // save project and idx
            renletiaAnalysis.ParentProject = parentProject;
            // Stores this analysis's position within the parent project, as passed in by the
            // caller.
            renletiaAnalysis.IndexOnParentProject = idxOnParent;

            // save HotColdRegion and MstTraceEvaluationStrategy settings
            switch (HotColdRegionModel.HotColdRegionMode)
            {
                // Every region mode is written as a strategy code. Loading maps m, jt, t and j
                // back to Manual and only o to DefaultOnTime, so after a round trip the three
                // thermophoresis/T-jump modes come back as Manual while keeping the saved bounds.
                case HotColdRegionState.Manual:
                    renletiaAnalysis.MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.m;
                    break;
                case HotColdRegionState.ThermophoresisAndTJump:
                    renletiaAnalysis.MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.jt;
                    break;
                case HotColdRegionState.Thermophoresis:
                    renletiaAnalysis.MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.t;
                    break;
                case HotColdRegionState.TJump:
                    renletiaAnalysis.MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.j;
                    break;
                case HotColdRegionState.DefaultOnTime:
                    renletiaAnalysis.MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.o;
                    break;
                default:
                    renletiaAnalysis.MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.m;
                    break;
            }
            // The bounds are taken from the computation node's computed value, so what is stored
            // matches the region the automatic modes actually produce.
            var hotColdRegion = HotColdRegionModel.HotColdRegionComputationNode.GetOrComputeValue();
            renletiaAnalysis.ColdRegionStart = hotColdRegion.ColdStart;
            renletiaAnalysis.ColdRegionEnd = hotColdRegion.ColdEnd;
            renletiaAnalysis.HotRegionStart = hotColdRegion.HotStart;
            renletiaAnalysis.HotRegionEnd = hotColdRegion.HotEnd;

            // save Response evaluator model settings
            renletiaAnalysis.IniFluoRegionStart = InitialFluorescenceResponseEvaluatorModel.RegionStart;
            renletiaAnalysis.IniFluoRegionEnd = InitialFluorescenceResponseEvaluatorModel.RegionEnd;
            // The initial-fluorescence settings are saved in both modes, so they survive a reload
            // after switching back from MST.
            renletiaAnalysis.IniFluoEvaluationStrategy = InitialFluorescenceResponseEvaluatorModel.EvaluationStrategy;

            // Unknown modes throw before the record is saved, so nothing is written in that case.
            switch (AnalysisSetMode)
            {
                case AnalysisSetMode.MST:
                    renletiaAnalysis.AffinityAnalysisType = AffinityAnalysisType.AffinityAnalysisTypes.mst;
                    break;
                case AnalysisSetMode.InitialFluorescence:
                    renletiaAnalysis.AffinityAnalysisType = AffinityAnalysisType.AffinityAnalysisTypes.iniFluo;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
             }

            // save FitEquation model settings
            renletiaAnalysis.EnabledFitEquationTypes = _enabledFitEquationTypes;
            // Written after the enabled types so that the stored comparison value is one the
            // validation rule produced.
            renletiaAnalysis.FitEquationForComparison = FitEquationForComparison;

            // Mirrors the chart-type mapping used when loading; unknown modes are stored as DRraw.
            switch (NormalizationMode)
            {
                case NormalizationModes.Fnorm:
                    renletiaAnalysis.ChartTypeForComparison = ChartType.ChartTypes.DRraw;
                    break;
                case NormalizationModes.DeltaFNorm:
                    renletiaAnalysis.ChartTypeForComparison = ChartType.ChartTypes.DRdelta;
                    break;
                case NormalizationModes.FractionBound:
                    renletiaAnalysis.ChartTypeForComparison = ChartType.ChartTypes.DRfraction;
                    break;
                default:
                    renletiaAnalysis.ChartTypeForComparison = ChartType.ChartTypes.DRraw;
                    break;
            }

            // This is the last field written before the record itself is saved.
            renletiaAnalysis.IsInExpertMode = IsInExpertMode;
            // actual save
            _handleAnalysis.SaveObjectTo(ref renletiaAnalysis, transactionScope);

            // save merge sets
            for (var i = 0; i < MergeSets.Count; i++)
                MergeSets[i].Save(transactionScope, renletiaAnalysis, i);
            // Receives the SqlIds of the merge sets just saved, so that rows belonging to merge
            // sets removed from the collection can be deleted.
            renletiaAnalysis.DeleteReferrers<AffinityAnalysisMergeSet>(transactionScope, MergeSets.Select(m=>m.SqlId));
        }

        /// <summary>
        /// A run can be appended only when it is compatible with all runs of all merge sets.
        /// </summary>
        public bool CanAppendRun(RunModel candidateRun)
        {
            return CheckRunCompatibility(candidateRun) == RunCompatibility.Compatible;
        }

        /// <summary>
        /// This is a lazy iterator, so the existing runs are captured only when enumeration starts.
        /// Each accepted candidate joins the comparison list, so duplicates inside the batch are
        /// also rejected; for example, with run A present, candidates B, B, A yield only the first
        /// B.
        /// </summary>
        public IEnumerable<RunModel> CanAppendRuns(IEnumerable<RunModel> candidateRuns)
        {
            var allRuns = MergeSets.SelectMany(mergeSet => mergeSet.Runs).ToList();
            foreach (var candidateRun in candidateRuns)
                if (CheckRunCompatibility(allRuns, candidateRun) == RunCompatibility.Compatible)
                {
                    allRuns.Add(candidateRun);
                    yield return candidateRun;
                }
        }

        /// <summary>
        /// Checks against the runs of every merge set, read at the moment of the call.
        /// </summary>
        public RunCompatibility CheckRunCompatibility(RunModel candidateRun)
        {
            return CheckRunCompatibility(MergeSets.SelectMany(mergeSet => mergeSet.Runs), candidateRun);
        }

        /// <summary>
        /// Compatibility depends only on the unique content id: a run whose id already occurs among
        /// the existing runs is reported as already contained, and any other run is compatible.
        /// </summary>
        private static RunCompatibility CheckRunCompatibility(IEnumerable<RunModel> existingRuns, RunModel candidateRun)
        {
            if (existingRuns.Any(run => run.GetUniqueContentId() == candidateRun.GetUniqueContentId()))
                return RunCompatibility.AlreadyContainedInAnalysis;

            return RunCompatibility.Compatible;
        }

        #region Merge-Sets

        /// <summary>
        /// The add and remove handlers are attached in the constructor, so every merge set added to
        /// this collection is wired to the analysis.
        /// </summary>
        public RangeObservableCollection<MergeSetModel> MergeSets { get; private set; }

        /// <summary>
        /// Gives the added merge set the shared evaluator wrapper and aligns its existing fit
        /// models with the analysis normalization mode.
        /// </summary>
        public void MergeSetGotAdded(MergeSetModel msM)
        {
            msM.ResponseEvaluatorSource = _responseEvaluatorPropertyWrapper;
            msM.FitEquationModels.ForEach(fem=>fem.CurrentNormalizationMode=_normalizationMode);
            OnListOfMetaDataLabelsAndValuesChanged();
        }

        /// <summary>
        /// Detaches the evaluator source so a removed merge set no longer reads this analysis's
        /// evaluator.
        /// </summary>
        public void MergeSetGotRemoved(MergeSetModel msM)
        {
            msM.ResponseEvaluatorSource = null;
            OnListOfMetaDataLabelsAndValuesChanged();
        }

        #endregion // Merge-Sets

        /// <summary>
        /// A hot/cold model passed in takes precedence even when loading, so in that case the
        /// stored region bounds and strategy are not read. Otherwise a loaded analysis builds the
        /// model from the stored bounds, and a new one gets a frozen region proxy.
        /// </summary>
        private static DisposableProxy<HotColdRegionModel> CreateOrLoadHotColdRegion(AffinityAnalysis renletiaAnalysis, bool loading, IResponseEvaluatorModel createResponseEvaluatorModel)
        {
            if (createResponseEvaluatorModel is HotColdRegionModel)
            {
                var hotColdRegionModel = (HotColdRegionModel) createResponseEvaluatorModel;
                return new DisposableProxy<HotColdRegionModel>(hotColdRegionModel, hotColdRegionModel.HotColdRegionComputationNode.FreezeComputation());
            }
            
            if (loading)
            {
                HotColdRegionState hotColdRegionState;
                switch ((MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes)renletiaAnalysis.MstTraceEvaluationStrategy)
                {
                    case MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.m:
                    case MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.jt:
                    case MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.t:
                    case MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.j:
                        // Every stored code other than o, including unknown ones, loads as Manual
                        // with the stored bounds, so those bounds are kept as they are instead of
                        // being derived again.
                        hotColdRegionState = HotColdRegionState.Manual;
                        break;
                    case MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.o:
                        hotColdRegionState = HotColdRegionState.DefaultOnTime;
                        break;
                    default: // unknown
                        hotColdRegionState = HotColdRegionState.Manual;
                        break;
                }
                // The four stored bounds are passed in cold-start, cold-end, hot-start, hot-end
                // order, together with the state chosen above.
                return HotColdRegionModel.Load(renletiaAnalysis.ColdRegionStart, renletiaAnalysis.ColdRegionEnd, renletiaAnalysis.HotRegionStart, renletiaAnalysis.HotRegionEnd, hotColdRegionState);
                
            }
            // A new analysis starts in DefaultOnTime mode; the proxy is returned so the
            // constructor disposes it once setup is done.
            var proxy = HotColdRegionModel.CreateFrozenRegion();
            proxy.ChildObject.HotColdRegionMode = HotColdRegionState.DefaultOnTime;
            return proxy;
        }
    }
}
