/*
 * Wraps one stored affinity analysis run and the MST traces that belong to it, exposing run-level
 * settings and a label/value metadata table for display. Traces enter either from storage in the
 * constructor or through TryToAppendRawMst, which takes the first trace unconditionally and later
 * ones only when their acquisition settings match the run, so most run-level properties just read
 * the first trace. Trace change events are forwarded as run events; only the first trace drives
 * the target-concentration and ligand-unit events. Save writes the model's caption, origin, colour
 * and marker into the stored object before saving each trace under it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using JetBrains.Annotations;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using MarkerShape = PririVik.Renletia.DataModel.Types.MarkerShape;

namespace LanveRo.Model
{
    public class RunModel : IProjectItemModel
    {
        /// <summary>
        /// Held so its ValueChanged subscription can be removed when the source is replaced; the
        /// evaluator itself is always read through it.
        /// </summary>
        [CanBeNull] private IReadOnlyPropertyWrapper<IResponseEvaluatorModel> _responseEvaluatorSource;

        [CanBeNull]
        public IResponseEvaluatorModel ResponseEvaluatorModel
        {
            get
            {
                return _responseEvaluatorSource?.Value;
            }
        }

        /// <summary>
        /// Owns the run's traces; MSTModels returns its list, so adding a trace anywhere else
        /// bypasses the checks and event wiring in TryToAppendRawMst.
        /// </summary>
        public readonly DoseResponseSeriesModel DoseReponseSeries = new DoseResponseSeriesModel();

        private readonly RENLETIAHandle<AffinityAnalysisRun> _runHandle;

        /// <summary>
        /// Cached result of GetUniqueContentId; TryToAppendRawMst resets it to null whenever a
        /// trace is added.
        /// </summary>
        [CanBeNull] private string _cacheedUniqueContentId;

        public RunModel(
            [NotNull] AffinityAnalysisRun renletiaAffinityAnalysisRun,
            [CanBeNull] IReadOnlyPropertyWrapper<IResponseEvaluatorModel> responseEvaluatorSource
        )
        {
            if (renletiaAffinityAnalysisRun == null)
                throw new ArgumentNullException();
            // RENLETIARun and Save reach the stored run only through this handle.
            _runHandle = new RENLETIAHandle<AffinityAnalysisRun>(renletiaAffinityAnalysisRun);
            // When responseEvaluatorSource is null the setter sees no reference change, so no
            // event fires and the series keeps its own evaluator.
            ResponseEvaluatorSource = responseEvaluatorSource;

            //
            // Non stored properties deducted from RENLETIA model
            //
            Caption = renletiaAffinityAnalysisRun.Caption;
            RawDataOrigin = renletiaAffinityAnalysisRun.RawDataOrigin;
            // Goes through the packed-integer setter, which decodes the stored colour and raises
            // ColorChanged.
            RenletiaColor = renletiaAffinityAnalysisRun.Color;
            MarkerShape = renletiaAffinityAnalysisRun.MarkerShape;

            //
            // Append child MST's
            //
            if (renletiaAffinityAnalysisRun.OriginDataStorage != null)
            {
                // Loads the stored traces whose ParentRun column equals this run's SqlId and wraps
                // each in an MSTModel; runs only when the object has backing storage.
                var xyMsts = from childMst in
                                 renletiaAffinityAnalysisRun.OriginDataStorage.GetInstances<AffinityAnalysisMstTrace>(
                                     "ParentRun='" + renletiaAffinityAnalysisRun.SqlId + "'")
                             select new MSTModel(childMst);
                DoseReponseSeries.AddMSTToSeries(xyMsts);
            }

            // Any trace's ligand concentration change can alter the ligand range shown in the
            // metadata table, so every trace forwards it.
            MSTModels.ForEach(
                mm => { mm.LigandConcentrationChanged += (sender, args) => { OnListOfMetaDataLabelsAndValuesChanged(); }; });
            var firstMstModel = MSTModels.FirstOrDefault();
            // Run-level target concentration and ligand unit are read from the first trace, so
            // only its changes are forwarded as those run events.
            if (firstMstModel != null)
            {
                firstMstModel.TargetConcentrationChanged += (sender, args) => { OnTargetConcentrationChanged(); };

                firstMstModel.LigandConcentrationChanged += (sender, args) => { OnLigandConcentrationBaseUnitChanged(); };
            }
            // A target concentration change also changes the "Target" metadata entry, so it is
            // relayed as a metadata change.
            TargetConcentrationChanged += (sender, args) => { OnListOfMetaDataLabelsAndValuesChanged(); };
        }

        [CanBeNull]
        public IReadOnlyPropertyWrapper<IResponseEvaluatorModel> ResponseEvaluatorSource
        {
            get
            {
                return _responseEvaluatorSource;
            }
            set
            {
                // Only a different instance triggers resubscription and the event; assigning the
                // same wrapper again does nothing.
                if (!ReferenceEquals(_responseEvaluatorSource, value))
                {
                    if (_responseEvaluatorSource != null)
                        _responseEvaluatorSource.ValueChanged -= ResponseEvaluatorSourceOnValueChanged;
                    _responseEvaluatorSource = value;
                    if (_responseEvaluatorSource != null)
                        _responseEvaluatorSource.ValueChanged += ResponseEvaluatorSourceOnValueChanged;
                    // Pushes the new source's current value (null when the source is null) into
                    // the series before listeners are told.
                    DoseReponseSeries.ResponseEvaluatorModel = ResponseEvaluatorModel;
                    OnResponseEvaluatorSourceChanged();
                }
            }
        }

        public event EventHandler ResponseEvaluatorSourceChanged;

        protected virtual void OnResponseEvaluatorSourceChanged()
        {
            ResponseEvaluatorSourceChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds an unsaved run around a fresh stored object; the trace is accepted because an
        /// empty run takes any trace, and blank or whitespace caption and origin are stored as
        /// empty strings.
        /// </summary>
        public static RunModel CreateFromMSTModel(MSTModel mstModel, string rawDataOrigin, string runCaption)
        {
            if (mstModel == null)
                throw new ArgumentNullException();
            var runModel = new RunModel(new AffinityAnalysisRun(),null);
            runModel.TryToAppendRawMst(mstModel);
            if (string.IsNullOrWhiteSpace(rawDataOrigin))
                runModel.RawDataOrigin = string.Empty;
            else
                runModel.RawDataOrigin = rawDataOrigin;
            if (string.IsNullOrWhiteSpace(runCaption))
                runModel.Caption = string.Empty;
            else
                runModel.Caption = runCaption;
            return runModel;
        }

        /// <summary>
        /// This method is of key importance for several usecases:
        /// - In the GUI we allow the user to run "what if" scenarios by changing the properties of the imported MST
        ///   traces. If the changes are shall be aggregated for the Report view we cant apply them to the original
        ///   model. Instead we first clone the underlying imported Run RENLETIA object and the underlying MST traces and
        ///   allow the user to modify the clone. The modified clone objects are then used to generate the Report.
        /// - we apply this method in MSTModel to bypass the fact that the system will attempt to delete the MSTModels
        ///   RENLETIA object if it is not already attached to a RunModel after a clone has been imported to a merge set.
        /// </summary>
        public RunModel CloneUnderlyingRenletiaObject()
        {
            // Starts from a full copy of the stored run, detached from any merge set with index 0,
            // so the clone can be edited without touching the original.
            var newRenletiaRun = (AffinityAnalysisRun)_runHandle.GetOrCreateObject().CreateFullCopy();
            newRenletiaRun.ParentMergeSet = null;
            newRenletiaRun.IndexOnParentMergeSet = 0;
            var modelRun = new RunModel(newRenletiaRun,null);
            // Display properties come from this model rather than the copied object; the clone
            // starts with no response evaluator source.
            modelRun.Caption = Caption;
            modelRun.RawDataOrigin = RawDataOrigin;
            modelRun.Color = Color;
            modelRun.MarkerShape = MarkerShape;
            foreach (var mstModel in MSTModels)
            {
                // Each trace is cloned and appended through the normal checks; the return value of
                // TryToAppendRawMst is not inspected.
                var mstModelClone = mstModel.Clone();
                modelRun.TryToAppendRawMst(mstModelClone);
            }
            return modelRun;
        }

        public IReadOnlyList<MSTModel> MSTModels
        {
            get
            {
                return DoseReponseSeries.MSTModels;
            }
        }

        public AffinityAnalysisRun RENLETIARun
        {
            get
            {
                return _runHandle.GetOrCreateObject();
            }
        }

        public virtual string GetUniqueContentId()
        {
            // Blank results are not cached, so an empty run recomputes each call.
            if (_cacheedUniqueContentId != null)
                return _cacheedUniqueContentId;
            List<string> runUniqueContentId = null;
            if (MSTModels != null)
                runUniqueContentId = MSTModels.Select(mm => mm.RawMstSqlId).ToList();

            if (runUniqueContentId != null && runUniqueContentId.Any(string.IsNullOrWhiteSpace))
                runUniqueContentId = runUniqueContentId.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();

            runUniqueContentId = runUniqueContentId != null ? runUniqueContentId.OrderBy(i => i).ToList() : null;

            if (runUniqueContentId == null || runUniqueContentId.Count == 0)
                return string.Empty;

            // For example, ids "b" and "a" become "a,b" before hashing.
            var mergedIds = string.Join(",", runUniqueContentId);

            var md5 = MD5.Create();
            var inputBytes = Encoding.UTF8.GetBytes(mergedIds);
            var hash = md5.ComputeHash(inputBytes);
            // The 16-byte MD5 digest encodes to a 24-character Base64 string.
            _cacheedUniqueContentId = Convert.ToBase64String(hash);
            return _cacheedUniqueContentId;
        }

        public string Caption { get; private set; }

        public string RawDataOrigin { get; private set; }

        public event EventHandler ColorChanged;

        /// <summary>
        /// Raises ColorChanged only when the new value differs from the current one.
        /// </summary>
        public Color Color
        {
            get { return _color; }
            set
            {
                if (_color != value)
                {
                    _color = value;
                    OnColorChanged();
                }
            }
        }

        protected virtual void OnColorChanged()
        {
            ColorChanged?.Invoke(this, EventArgs.Empty);
        }

        private int RenletiaColor
        {
            get
            {
                var col = Color;
                // Packs the colour as ARGB into one int; opaque DarkBlue (A=255, R=0, G=0, B=139)
                // becomes 0xFF00008B, which is negative as an int because the alpha byte fills the
                // sign bit.
                return (col.A << 24) | (col.R << 16) | (col.G << 8) | (col.B);
            }
            set
            {
                // Each shift moves one channel into the low byte and the byte cast drops the
                // higher bits, reversing the packing in the getter.
                Color = Color.FromArgb(
                    (byte)(value >> 24),
                    (byte)(value >> 16),
                    (byte)(value >> 8),
                    (byte)(value)
                    );
            }
        }

        public event EventHandler MarkerShapeChanged;

        public MarkerShape MarkerShape
        {
            get
            {
                return _markerShape;
            }
            set
            {
                // Compared by reference, so assigning an equal but distinct MarkerShape instance
                // still raises MarkerShapeChanged.
                if (!ReferenceEquals(_markerShape, value))
                {
                    _markerShape = value;
                    OnMarkerShapeChanged();
                }
            }
        }

        protected virtual void OnMarkerShapeChanged()
        {
            MarkerShapeChanged?.Invoke(this, EventArgs.Empty);
        }

        public virtual double MstPower
        {
            get
            {
                // Traces in one run share this value by the append checks, so the first trace
                // stands for the run; First throws InvalidOperationException when the run has no
                // traces, as do the other first-trace properties.
                return MSTModels.First().MstPower;
            }
        }

        public virtual double ExcitationPower
        {
            get
            {
                return MSTModels.First().ExcitationPower;
            }
        }

        public virtual sAcquisitionMode AcquisitionMode
        {
            get
            {
                return MSTModels.First().AcquisitionMode;
            }
        }

        public double TemperatureMeasured
        {
            get
            {
                // Averaged over all traces rather than taken from the first; Average throws on an
                // empty run, and one NaN makes the result NaN.
                return MSTModels.Average(m => m.TemperatureMeasured);
            }
        }

        public virtual double TemperatureSetpoint
        {
            get
            {
                return MSTModels.First().TemperatureSetpoint;
            }
        }

        public virtual string OpticsModuleSqlId
        {
            get
            {
                return MSTModels.First().OpticsModuleSqlId;
            }
        }

        public virtual tDevice Device
        {
            get
            {
                return MSTModels.First().Device;
            }
        }

        public string CapillarySqlId
        {
            get
            {
                return MSTModels.First().CapillarySqlId;
            }
        }

        public virtual sContainerType CapillaryType
        {
            get
            {
                return MSTModels.First().CapillaryType;
            }
        }

        public string TopmostParentContainerSqlId
        {
            get
            {
                return MSTModels.First().TopmostParentContainerSqlId;
            }
        }

        public string DilutionSeriesSqlId
        {
            get
            {
                return MSTModels.First().DilutionSeriesSqlId;
            }
        }

        public string TargetCaption
        {
            get
            {
                // Returns the caption only when every trace agrees on it; mixed captions or no
                // traces give an empty string.
                var distinctTargetCaption = MSTModels.Select(mstM => mstM.TargetCaption).Distinct().ToList();
                if (distinctTargetCaption.Count == 1)
                    return distinctTargetCaption.First();
                return string.Empty;
            }
        }

        public virtual Concentration TargetConcentration
        {
            get
            {
                return MSTModels.First().TargetConcentration;
            }
        }

        public event EventHandler TargetConcentrationChanged;

        public virtual void OnTargetConcentrationChanged()
        {
            TargetConcentrationChanged?.Invoke(this, EventArgs.Empty);
        }

        public string LigandCaption
        {
            get
            {
                var distinctLigandCaption = MSTModels.Select(mstM => mstM.LigandCaption).Distinct().ToList();
                if (distinctLigandCaption.Count == 1)
                    return distinctLigandCaption.First();
                return string.Empty;
            }
        }

        public virtual Concentration.BaseUnits LigandConcentrationBaseUnit
        {
            get
            {
                return MSTModels.First().LigandConcentration.BaseUnit;
            }
        }

        public event EventHandler LigandConcentrationBaseUnitChanged;

        protected virtual void OnLigandConcentrationBaseUnitChanged()
        {
            LigandConcentrationBaseUnitChanged?.Invoke(this, EventArgs.Empty);
        }

        private Color _color = Colors.DarkBlue;

        private MarkerShape _markerShape = MarkerShape.MarkerShapes.Cs;

        public DateTime UtcStarted
        {
            get
            {
                // Earliest start over all traces; like UtcFinished this throws on an empty run.
                return MSTModels.Min(mstModel => mstModel.UtcStarted);
            }
        }

        public DateTime UtcFinished
        {
            get
            {
                return MSTModels.Max(mstModel => mstModel.UtcFinished);
            }
        }

        public bool CanAppendMSTToRun(MSTModel candidateMSTModel)
        {
            // The first trace fixes the settings every later trace must match, so it is accepted
            // without checks.
            if (MSTModels.Count == 0)
                return true;

            if (MSTModels.Contains(candidateMSTModel))
                return false;

            // Later checks compare against the run's first-trace values; doubles use Equals, so a
            // setpoint of 25.0 against 25.01 is rejected, while two NaN setpoints count as equal.
            if (!CapillaryType.Equals(candidateMSTModel.CapillaryType))
                return false;

            if (!AcquisitionMode.Equals(candidateMSTModel.AcquisitionMode))
                return false;

            if (!ExcitationPower.Equals(candidateMSTModel.ExcitationPower))
                return false;

            if (!MstPower.Equals(candidateMSTModel.MstPower))
                return false;

            if (!TemperatureSetpoint.Equals(candidateMSTModel.TemperatureSetpoint))
                return false;

            if (!OpticsModuleSqlId.Equals(candidateMSTModel.OpticsModuleSqlId))
                return false;

            if (!DilutionSeriesSqlId.Equals(candidateMSTModel.DilutionSeriesSqlId))
                return false;

            if (!TargetConcentration.Equals(candidateMSTModel.TargetConcentration))
                return false;

            if (LigandConcentrationBaseUnit != candidateMSTModel.LigandConcentration.BaseUnit)
                return false;

            // Never allow to add MSTs to a run if that has same capillary SQLID to one of the
            // traces already in run : guaranteed to be unconsistent due to multiple registrations.
            if (MSTModels.Any((mm) => (mm.CapillarySqlId.Equals(candidateMSTModel.CapillarySqlId))))
                return false;
            return true;
        }

        /// <summary>
        /// Returns true if <paramref name="candidateMSTModel"/> was appended
        /// successfully. If one of the mandatory conditions below is violated, the
        /// <paramref name="candidateMSTModel"/> will be ignored and the function will
        /// return false.
        /// </summary>
        /// <param name="candidateMSTModel"></param>
        /// <returns>bool</returns>
        public bool TryToAppendRawMst(MSTModel candidateMSTModel)
        {
            // Clears the cache only once the trace is known to be accepted.
            if (!CanAppendMSTToRun(candidateMSTModel))
                return false;
            _cacheedUniqueContentId = null;
            // Mirrors the constructor's wiring: when the run is empty this trace becomes the first
            // trace, whose changes drive the run's target and ligand-unit events.
            if (MSTModels.Count == 0)
            {
                candidateMSTModel.TargetConcentrationChanged += (sender, args) => { OnTargetConcentrationChanged(); };
                candidateMSTModel.LigandConcentrationChanged += (sender, args) => { OnLigandConcentrationBaseUnitChanged(); };
            }
            candidateMSTModel.LigandConcentrationChanged += (sender, args) => { OnListOfMetaDataLabelsAndValuesChanged(); };
            // Added last, after the event wiring, so the trace is in MSTModels only once fully
            // wired.
            DoseReponseSeries.AddMSTToSeries(candidateMSTModel);
            return true;
        }

        public void Save(TransactionScope transactionScope, AffinityAnalysisMergeSet parentMergeSet, int idxOnParent)
        {
            // Copies the model's in-memory values onto the stored object before saving it; parent
            // and index come from the caller.
            var run = _runHandle.GetOrCreateObject();
            run.Caption = Caption;
            run.RawDataOrigin = RawDataOrigin;
            run.ParentMergeSet = parentMergeSet;
            run.IndexOnParentMergeSet = idxOnParent;
            run.Color = RenletiaColor;
            run.MarkerShape = MarkerShape;
            // Passed by ref, so the handle may replace the run instance, and that instance is then
            // given to each trace as its parent.
            _runHandle.SaveObjectTo(ref run, transactionScope);
            foreach (var mstModel in MSTModels)
                mstModel.Save(transactionScope, run);
            // Runs after every trace is saved, so the SqlIds passed are those the traces hold
            // after saving.
            run.DeleteReferrers<AffinityAnalysisMstTrace>(transactionScope, MSTModels.Select(m => (m.SqlId)));
        }

        public string SqlId
        {
            get
            {
                return _runHandle.SqlId;
            }
        }

        [CanBeNull]
        public IProjectItemModel LookupProjectItemModel(string sqlId)
        {
            var runSqlId = SqlId;
            // A blank run SqlId never matches, so the search falls through to the traces.
            if (!string.IsNullOrWhiteSpace(runSqlId) && (runSqlId == sqlId))
                return this;
            // Select is lazy, so traces are searched in order and the search stops at the first
            // non-null result.
            return MSTModels.Select(mstModel => mstModel.LookupProjectItemModel(sqlId)).FirstOrDefault(result => result != null);
        }

        public event EventHandler ListOfMetaDataLabelsAndValuesChanged;

        public List<Tuple<string, string>> ListOfMetaDataLabelsAndValues
        {
            get
            {
                // Builds a fresh list each call; most entries read the first trace, so this throws
                // when the run has no traces.
                var ret = new List<Tuple<string, string>>();

                ret.Add(new Tuple<string, string>("Caption", Caption));
                ret.Add(new Tuple<string, string>("RawDataOrigin", RawDataOrigin));
                // The caption is omitted when blank or just "target" in any case; for caption
                // "BSA" with a valid concentration the entry reads like "BSA=50 nM", and with an
                // invalid one just "BSA=".
                var targetMoniker = string.IsNullOrWhiteSpace(TargetCaption) || TargetCaption.Equals("target", StringComparison.InvariantCultureIgnoreCase)
                    ? string.Empty
                    : TargetCaption + "=";
                if (TargetConcentration.IsValid)
                    targetMoniker += TargetConcentration.PrettyValueAndUnit;
                ret.Add(new Tuple<string, string>("Target", string.Format(CultureInfo.InvariantCulture, "{0}", targetMoniker)));

                var ligandMoniker = string.IsNullOrWhiteSpace(LigandCaption) || LigandCaption.Equals("ligand", StringComparison.InvariantCultureIgnoreCase)
                    ? string.Empty
                    : LigandCaption;
                // Only included traces with valid concentrations count, sorted highest first by
                // base value, so the range below reads from highest to lowest.
                List<Concentration> listOfLigandConcentrations =
                (from mm in MSTModels
                 where mm.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Included &&
                       mm.LigandConcentration.IsValid
                 select mm.LigandConcentration).OrderByDescending(c => c.BaseValue).ToList();
                // The "=" is added only when both a caption and at least one concentration exist,
                // so a caption-less entry is just the value or range, e.g. "10 µM to 1 nM".
                if (listOfLigandConcentrations.Count > 0 && ligandMoniker.Length > 0)
                    ligandMoniker += "=";
                if (listOfLigandConcentrations.Count == 1)
                    ligandMoniker += listOfLigandConcentrations.First().PrettyValueAndUnit;
                else if (listOfLigandConcentrations.Count > 1)
                    ligandMoniker += listOfLigandConcentrations.First().PrettyValueAndUnit + " to " +
                                     listOfLigandConcentrations.Last().PrettyValueAndUnit;
                ret.Add(new Tuple<string, string>("Ligand", ligandMoniker));

                ret.Add(new Tuple<string, string>("Capillary type", CapillaryType.FullDescription));
                // Positions are sorted and zero-padded to two digits; positions 3, 1 and 12 give
                // "01 ; 03 ; 12".
                var orderedCapillaryPositions =
                    MSTModels.Select(mm => mm.CapillaryPositionIndex).OrderBy(i => i).Select(
                        i => string.Format(CultureInfo.InvariantCulture, "{0:D2}", i));
                var capillaryPositionString = string.Join(" ; ", orderedCapillaryPositions);
                ret.Add(new Tuple<string, string>("Capillary positions", capillaryPositionString));
                ret.Add(new Tuple<string, string>("MST power", string.Format(CultureInfo.InvariantCulture, "{0:F1}%", MstPower)));
                ret.Add(new Tuple<string, string>("Excitation power", string.Format(CultureInfo.InvariantCulture, "{0:F1}%", ExcitationPower)));
                ret.Add(new Tuple<string, string>("Acquisition mode", AcquisitionMode.FullDescription));
                // "R" formats as RFC 1123 text.
                ret.Add(new Tuple<string, string>("Started", UtcStarted.ToString("R")));
                ret.Add(new Tuple<string, string>("Finished", UtcFinished.ToString("R")));
                // A NaN setpoint is shown as "disabled"; otherwise it is rounded to whole degrees.
                ret.Add(new Tuple<string, string>("Thermostat setpoint",
                    double.IsNaN(TemperatureSetpoint) ? "disabled" : (string.Format(CultureInfo.InvariantCulture, "{0:F0}°C", TemperatureSetpoint))));
                ret.Add(new Tuple<string, string>("Temperature of the sample",
                    double.IsNaN(TemperatureMeasured) ? "unknown" : string.Format(CultureInfo.InvariantCulture, "{0:F1}°C", TemperatureMeasured)));
                ret.Add(new Tuple<string, string>("Number of MST traces", MSTModels.Count.ToString(CultureInfo.InvariantCulture)));
                ret.Add(new Tuple<string, string>("Measurement Device Type", Device.DeviceType.FullDescription));
                // The serial number and the device ID below are listed only when set and different
                // from the unspecified device's value.
                if (!Device.SerialNumber.Equals(tDevice.UnspecifiedDevice.SerialNumber) &&
                    !string.IsNullOrEmpty(Device.SerialNumber))
                {
                    ret.Add(new Tuple<string, string>("Serial Number of Measurement Device", Device.SerialNumber));
                }
                if (!Device.MacAddress.Equals(tDevice.UnspecifiedDevice.MacAddress) &&
                    !string.IsNullOrEmpty(Device.MacAddress))
                {
                    ret.Add(new Tuple<string, string>("Unique ID of Measurement Device", Device.MacAddress));
                }
                return ret;
            }
        }

        protected virtual void OnListOfMetaDataLabelsAndValuesChanged()
        {
            ListOfMetaDataLabelsAndValuesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ResponseEvaluatorSourceOnValueChanged([NotNull] object o, EventArgs eventArgs)
        {
            // Only the series is updated here; ResponseEvaluatorSourceChanged is raised only when
            // the source itself is replaced.
            DoseReponseSeries.ResponseEvaluatorModel = ResponseEvaluatorModel;
        }
    }
}
