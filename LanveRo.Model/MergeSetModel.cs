/*
 * Groups runs into a merge set that is stored as an AffinityAnalysisMergeSet record, and keeps the
 * fit equation models fitted on the runs' combined dose-response data. When loading, the
 * constructor reads runs and fit parameters from the record's storage. Each run enters through
 * TryToAppendRun, which checks compatibility against the runs already present, subscribes to the
 * run's events and adds its dose-response series to MergedDoseResponseSeries. Merging-quality
 * statistics are copied from that series' computation node whenever it reports a change, and many
 * acquisition properties simply read the first run. Save writes the merge set first, then its runs
 * and fit equations, then deletes stored runs and fit parameters that are no longer listed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace LanveRo.Model
{
	/// <summary>
	/// Each bindable property has its own EventHandler event, raised by its setter only when the
	/// new value differs from the stored one; the properties that read from runs raise their events
	/// from the run and MST model handlers at the end of the class.
	/// </summary>
	public class MergeSetModel : IProjectItemModel
	{
		// Private member

		private readonly ReadOnlyObservableCollection<RunModel> _runModelsReadOnly;
		private readonly ReadOnlyObservableCollection<FitEquationBaseModel> _fitEquationModelsReadOnly;

		private string _caption = string.Empty;
		private string _comments = string.Empty;
		private Color _color = Colors.DarkBlue;
		private MarkerShape _markerShape = MarkerShape.MarkerShapes.Cs;


		// "The Bag"

		public readonly MergedDoseResponseSeriesModel MergedDoseResponseSeries;
		/// <summary>
		/// Runs in merge order; a run's position here is the index Save passes to it, and loading
		/// reads runs back sorted by IndexOnParentMergeSet.
		/// </summary>
		private readonly RangeObservableCollection<RunModel> _runModels = new RangeObservableCollection<RunModel>();
		private readonly RangeObservableCollection<FitEquationBaseModel> _fitEquationModels = new RangeObservableCollection<FitEquationBaseModel>();

		/// <summary>
		/// These four values stay at their defaults until UpdateMergingQualityStatistics copies the
		/// first computed result into them.
		/// </summary>
		private int _minimumNumberOfCommonConcentrationValues;
		private int _maximumNumberOfDoseResponsesWithCommonConcentrationValues;
		private double _sumSquaresOfMerging;
		private double _standardErrorOfTheMerging;

		// RENLETIA

		private readonly RENLETIAHandle<AffinityAnalysisMergeSet> _handleMergeSet;


		// Responseevaluator

		private IReadOnlyPropertyWrapper<IResponseEvaluatorModel> _responseEvaluatorSource;


		// Constructors etc


		public MergeSetModel(IReadOnlyPropertyWrapper<IResponseEvaluatorModel> responseEvaluatorSource)
			: this(new AffinityAnalysisMergeSet(), responseEvaluatorSource, false)
		{ }


		/// <summary>
		/// With loading false, nothing is read from the record, so a new merge set starts with
		/// default caption, colour, marker and no runs; the single-argument constructor uses this
		/// path.
		/// </summary>
		public MergeSetModel(AffinityAnalysisMergeSet renletiaMergeSet, IReadOnlyPropertyWrapper<IResponseEvaluatorModel> responseEvaluatorSource, bool loading = true)
		{
			// The read-only wrappers and MergedDoseResponseSeries must exist before any run is
			// loaded, because TryToAppendRun adds each run's series to MergedDoseResponseSeries.
			_runModelsReadOnly = new ReadOnlyObservableCollection<RunModel>(_runModels);
			_fitEquationModelsReadOnly = new ReadOnlyObservableCollection<FitEquationBaseModel>(_fitEquationModels);
			_handleMergeSet = new RENLETIAHandle<AffinityAnalysisMergeSet>(renletiaMergeSet);
			MergedDoseResponseSeries = new MergedDoseResponseSeriesModel();
			// Runs is still empty at this point, so the setter has no runs to update; each loaded
			// run receives the source inside TryToAppendRun.
			ResponseEvaluatorSource = responseEvaluatorSource;

			if (loading)
			{
				// Properties

				Caption = renletiaMergeSet.Caption;
				Comments = renletiaMergeSet.Comments;
				// The record stores colour as a packed ARGB int, and the RenletiaColor setter
				// unpacks it into Color.
				RenletiaColor = renletiaMergeSet.Color;
				MarkerShape = renletiaMergeSet.MarkerShape;

				// Runs

				var renletiaRuns = renletiaMergeSet.OriginDataStorage.GetInstances<AffinityAnalysisRun>("ParentMergeSet='" + renletiaMergeSet.SqlId + "' ORDER BY IndexOnParentMergeSet");
				// Runs are appended in their stored order and go through the normal compatibility
				// check; a run that TryToAppendRun rejects is left out of the model.
				foreach (var renletiaRun in renletiaRuns)
				{
					var runModel = new RunModel(renletiaRun, _responseEvaluatorSource);
					TryToAppendRun(runModel);
				}

				// Fit equations

				var fitEquationModels = renletiaMergeSet.OriginDataStorage.GetInstances<FitParameter>("FittedEntity='" + renletiaMergeSet.SqlId + "'")
					.GroupBy(fp => fp.FitParameterType.FitEquationType).Select(fpg => FitEquationBaseModel.LoadFitEquationModel(fpg.ToList(), ResponseEvaluatorSource, MergedDoseResponseSeries)).Where(fem => fem != null).ToList();
				// Stored fit parameters are grouped by their equation type, one model is built per
				// group, and groups for which LoadFitEquationModel returns null are dropped before
				// the range add.
				_fitEquationModels.Add(fitEquationModels);
			}


			// Merging quality

			MergedDoseResponseSeries.MergingQualityComputationNode.ValueChanged += (sender, args) => this.UpdateMergingQualityStatistics();
			// Computes the statistics once for the loaded runs; the handler above refreshes them
			// later. CaptionChanged is subscribed only after loading, so setting Caption during
			// loading raises no metadata-list event.
			UpdateMergingQualityStatistics();


			// Listen for changes to update list of metadata labels

			CaptionChanged += UpdateListOfMetaDataLabels;
		}


		// Data binding

		public string Caption
		{
			get
			{
				return _caption;
			}
			set
			{
				if (_caption != value)
				{
					_caption = value;
					OnCaptionChanged();
				}
			}
		}

		public event EventHandler CaptionChanged;

		protected virtual void OnCaptionChanged()
		{
			var handler = CaptionChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public string Comments
		{
			get
			{
				return _comments;
			}
			set
			{
				if (_comments != value)
				{
					_comments = value;
					OnCommentsChanged();
				}
			}
		}

		public event EventHandler CommentsChanged;

		protected virtual void OnCommentsChanged()
		{
			var handler = CommentsChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public Color Color
		{
			get
			{
				return _color;
			}
			set
			{
				if (_color != value)
				{
					_color = value;
					OnColorChanged();
				}
			}
		}

		public event EventHandler ColorChanged;

		protected virtual void OnColorChanged()
		{
			var handler = ColorChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Packs Color as A in bits 24–31, R in 16–23, G in 8–15 and B in 0–7. DarkBlue (A=255,
		/// R=0, G=0, B=139) gives 0xFF00008B, which is the negative int -16777077; the setter's
		/// byte casts keep only the low 8 bits of each shift, so the sign does not affect
		/// unpacking.
		/// </summary>
		private int RenletiaColor
		{
			get
			{
				var c = Color;
				return (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
			}
			set
			{
				Color = Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
			}
		}

		public MarkerShape MarkerShape
		{
			get
			{
				return _markerShape;
			}
			set
			{
				// The object casts make this a reference comparison, so a distinct MarkerShape
				// instance counts as a change even if it is equal in value.
				if ((object)_markerShape != (object)value)
				{
					_markerShape = value;
					OnMarkerShapeChanged();
				}
			}
		}

		public event EventHandler MarkerShapeChanged;

		protected virtual void OnMarkerShapeChanged()
		{
			var handler = MarkerShapeChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public ReadOnlyObservableCollection<RunModel> Runs
		{
			get
			{
				return _runModelsReadOnly;
			}
		}

		public ReadOnlyObservableCollection<FitEquationBaseModel> FitEquationModels
		{
			get
			{
				return _fitEquationModelsReadOnly;
			}
		}

		/// <summary>
		/// Returns the existing model of this equation type when there is one; otherwise it creates
		/// one, adds it to FitEquationModels and returns it, so repeated calls with the same type
		/// return the same model.
		/// </summary>
		public FitEquationBaseModel GetOrCreateFitEquationModel(FitEquationType fitEquationType)
		{
			var result = FitEquationModels.FirstOrDefault(fem => fem.FitEquationType.Equals(fitEquationType));

			if (result != null)
			{
				return result;
			}

			result = FitEquationBaseModel.CreateNewFitEquationModel(fitEquationType, ResponseEvaluatorSource, MergedDoseResponseSeries);

			// Override initial guess with the target concentration and fix it
			if (Equals(fitEquationType, (FitEquationType)FitEquationType.FitEquationTypes.kd))
			{
				if (!TargetConcentration.Equals(Concentration.Undefined))
				{
					if (TargetConcentration.IsValid)
					{
						var kd = result.CurveParameters.FirstOrDefault(curveParameter => curveParameter.FitParameterType == (FitParameterType)FitParameterType.FitParameterTypes.kd_ct);
						if (kd != null)
						{
							kd.OverriddenInitialGuess = TargetConcentration.BaseValue;
							kd.IsFixed = true;
						}
					}
				}
			}

			// A null from the factory is returned to the caller without being added.
			if (result != null)
			{
				_fitEquationModels.Add(result);
			}

			return result;
		}

		public int MinimumNumberOfCommonConcentrationValues
		{
			get
			{
				return _minimumNumberOfCommonConcentrationValues;
			}
			set
			{
				if (_minimumNumberOfCommonConcentrationValues != value)
				{
					_minimumNumberOfCommonConcentrationValues = value;
					OnMinimumNumberOfCommonConcentrationValuesChanged();
				}
			}
		}

		public event EventHandler MinimumNumberOfCommonConcentrationValuesChanged;

		protected virtual void OnMinimumNumberOfCommonConcentrationValuesChanged()
		{
			var handler = MinimumNumberOfCommonConcentrationValuesChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public int MaximumNumberOfDoseResponsesWithCommonConcentrationValues
		{
			get
			{
				return _maximumNumberOfDoseResponsesWithCommonConcentrationValues;
			}
			set
			{
				if (_maximumNumberOfDoseResponsesWithCommonConcentrationValues != value)
				{
					_maximumNumberOfDoseResponsesWithCommonConcentrationValues = value;
					OnMaximumNumberOfDoseResponsesWithCommonConcentrationValuesChanged();
				}
			}
		}

		public event EventHandler MaximumNumberOfDoseResponsesWithCommonConcentrationValuesChanged;

		protected virtual void OnMaximumNumberOfDoseResponsesWithCommonConcentrationValuesChanged()
		{
			var handler = MaximumNumberOfDoseResponsesWithCommonConcentrationValuesChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public double SumSquaresOfMerging
		{
			get
			{
				return _sumSquaresOfMerging;
			}
			set
			{
				if (_sumSquaresOfMerging != value)
				{
					_sumSquaresOfMerging = value;
					OnSumSquaresOfMergingChanged();
				}
			}
		}

		public event EventHandler SumSquaresOfMergingChanged;

		protected virtual void OnSumSquaresOfMergingChanged()
		{
			var handler = SumSquaresOfMergingChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public double StandardErrorOfTheMerging
		{
			get
			{
				return _standardErrorOfTheMerging;
			}
			set
			{
				if (_standardErrorOfTheMerging != value)
				{
					_standardErrorOfTheMerging = value;
					OnStandardErrorOfTheMergingChanged();
				}
			}
		}

		public event EventHandler StandardErrorOfTheMergingChanged;

		protected virtual void OnStandardErrorOfTheMergingChanged()
		{
			var handler = StandardErrorOfTheMergingChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Awaits the node's current or newly computed result, then copies the four values through
		/// their setters, so only the values that changed raise events.
		/// </summary>
		private async void UpdateMergingQualityStatistics()
		{
			var result = await MergedDoseResponseSeries.MergingQualityComputationNode.GetOrComputeValueAsync();
			MinimumNumberOfCommonConcentrationValues = result.MinimumNumberOfCommonConcentrationValues;
			MaximumNumberOfDoseResponsesWithCommonConcentrationValues = result.MaximumNumberOfDoseResponsesWithCommonConcentrationValues;
			SumSquaresOfMerging = result.SumSquaresOfMerging;
			StandardErrorOfTheMerging = result.StandardErrorOfTheMerging;	
		}


		// IProjectItemModel

		public string SqlId
		{
			get
			{
				return _handleMergeSet.SqlId;
			}
		}

		/// <summary>
		/// Matches itself only when its own SqlId is not blank, so an empty id never matches;
		/// otherwise it asks each run in order and returns the first non-null match, or null.
		/// </summary>
		public IProjectItemModel LookupProjectItemModel(string sqlId)
		{
			// Self

			var selfSqlId = SqlId;
			if (string.IsNullOrWhiteSpace(selfSqlId)==false && selfSqlId == sqlId)
			{
				return this;
			}


			// Children

			return Runs.Select(runModel => runModel.LookupProjectItemModel(sqlId)).FirstOrDefault(result => result != null);
		}

		// Meta data
		public event EventHandler ListOfMetaDataLabelsAndValuesChanged;

		/// <summary>
		/// The list is rebuilt on every read from the current runs. The target entry leaves out a
		/// blank caption or the caption "target" (any case); otherwise the caption is followed by
		/// "=". A valid target concentration's pretty value and unit are then appended, so a
		/// caption with an invalid concentration gives just the caption and "=".
		/// </summary>
		public List<Tuple<string, string>> ListOfMetaDataLabelsAndValues
		{
			get
			{
				var result = new List<Tuple<string, string>>();

				result.Add(new Tuple<string, string>("Caption", Caption));

				// Target

				string targetBase;

				if (string.IsNullOrWhiteSpace(TargetCaption) || TargetCaption.Equals("target", StringComparison.InvariantCultureIgnoreCase))
				{
					targetBase = string.Empty;
				}
				else
				{
					targetBase = TargetCaption + "=";
				}

				if (TargetConcentration.IsValid)
					targetBase += TargetConcentration.PrettyValueAndUnit;

				result.Add(new Tuple<string, string>("Target", string.Format(CultureInfo.InvariantCulture, "{0}", targetBase)));


				// Ligand

				string ligandBase;

				// A ligand caption that is blank or equal to "ligand" (any case) is likewise left
				// out.
				if (string.IsNullOrWhiteSpace(LigandCaption) || LigandCaption.Equals("ligand", StringComparison.InvariantCultureIgnoreCase))
				{
					ligandBase = string.Empty;
				}
				else
				{
					ligandBase = LigandCaption;
				}

				// Only included MST models with a valid ligand concentration count, sorted from
				// highest to lowest base value.
				var concentrations =
					Runs
					.SelectMany(r => r.MSTModels)
					.Where(mm => (mm.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Included)
								 && mm.LigandConcentration.IsValid)
					.Select(mm => mm.LigandConcentration).OrderByDescending(c => c.BaseValue).ToList();

				// The "=" is added only for a range. With three concentrations and caption L, the
				// value is "L=" plus the highest, " to ", and the lowest. With exactly one
				// concentration, the caption and value are joined with no separator.
				if (concentrations.Count > 1 && ligandBase.Length > 0)
					ligandBase += "=";

				if (concentrations.Count == 1)
					ligandBase += concentrations.First().PrettyValueAndUnit;
				else if (concentrations.Count > 1)
					ligandBase += concentrations.First().PrettyValueAndUnit + " to " +
								  concentrations.Last().PrettyValueAndUnit;

				result.Add(new Tuple<string, string>("Ligand", ligandBase));

					
				// Capillary

				result.Add(new Tuple<string, string>(
					"Capillary type",
					CapillaryType.FullDescription));


				// Others

				result.Add(new Tuple<string, string>(
					"MST power",
					string.Format(CultureInfo.InvariantCulture, "{0:F1}%", MstPower)));

				// The powers use one decimal and a percent sign; with no runs both read NaN, which
				// formats as "NaN%".
				result.Add(new Tuple<string, string>(
					"Excitation power",
					string.Format(CultureInfo.InvariantCulture, "{0:F1}%", ExcitationPower)));

				result.Add(new Tuple<string, string>(
					"Acquisition mode",
					AcquisitionMode.FullDescription));

				// A NaN setpoint is shown as "disabled" and a NaN measured temperature as
				// "unknown", in place of a number.
				result.Add(new Tuple<string, string>(
					"Thermostat setpoint",
					double.IsNaN(TemperatureSetpoint) ?
					"disabled" :
					string.Format(CultureInfo.InvariantCulture, "{0:F0}°C", TemperatureSetpoint)));

				result.Add(new Tuple<string, string>(
					"Temperature of the sample",
					double.IsNaN(TemperatureMeasured) ?
					"unknown" :
					string.Format(CultureInfo.InvariantCulture, "{0:F1}°C", TemperatureMeasured)));

				result.Add(new Tuple<string, string>(
					"Number of runs",
					Runs.Count.ToString(CultureInfo.InvariantCulture)));

				// Devices are compared by SqlId, so a device shared by several runs appears once
				// in each device line.
				var deviceComparer = new RenletiaBase.SqlIdComparer<tDevice>();

				// DeviceType
				var deviceTypes = Runs.Select(run => run.Device).Distinct(deviceComparer).ToList();

				result.Add(new Tuple<string, string>(
					"Measurement Device Type",
					string.Join(" ; ", deviceTypes.Select(device => device.DeviceType.FullDescription))));

				// SerialNumber
				deviceTypes = deviceTypes.Except(new[] { tDevice.UnspecifiedDevice }, deviceComparer).ToList();
				
				// The serial line appears only if at least one device other than the unspecified
				// device has a serial number; all of the remaining devices are then joined, so
				// those without a serial number leave empty entries between the separators.
				if (deviceTypes.Any(device => string.IsNullOrEmpty(device.SerialNumber) == false))
				{
					result.Add(new Tuple<string, string>(
						"Serial Number of Measurement Device",
						string.Join(" ; ", deviceTypes.Select(device => device.SerialNumber))));
				}

				// MAC Address
				if (deviceTypes.Any(device => string.IsNullOrEmpty(device.MacAddress) == false))
				{
					result.Add(new Tuple<string, string>(
						"Unique ID of Measurement Device",
						string.Join(" ; ", deviceTypes.Select(device => device.MacAddress))));
				}

				return result;
			}
		}

		protected virtual void OnListOfMetaDataLabelsAndValuesChanged()
		{
			var handler = ListOfMetaDataLabelsAndValuesChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Adapter that lets CaptionChanged refresh the metadata list.
		/// </summary>
		private void UpdateListOfMetaDataLabels(object sender, EventArgs e)
		{
			OnListOfMetaDataLabelsAndValuesChanged();
		}


		// Saving

		public void Save(TransactionScope transactionScope, AffinityAnalysis parentAnalysis, int idxOnParent)
		{
			// The merge set is saved before its runs and fit equations so they can be given the
			// saved record as their parent.
			var renletiaMergeSet = _handleMergeSet.GetOrCreateObject();
			renletiaMergeSet.Caption = Caption;
			renletiaMergeSet.Comments = Comments;
			renletiaMergeSet.ParentAnalysis = parentAnalysis;
			renletiaMergeSet.IndexOnParentAnalysis = idxOnParent;
			renletiaMergeSet.Color = RenletiaColor;
			renletiaMergeSet.MarkerShape = MarkerShape;
			// The record is passed by ref, so the call can replace renletiaMergeSet, and the
			// children below receive whatever object it holds afterwards.
			_handleMergeSet.SaveObjectTo(ref renletiaMergeSet, transactionScope);

			// The loop index becomes each run's stored position, which the loading constructor
			// uses for ordering.
			for (int n = 0; n < Runs.Count; n++)
			{
				Runs[n].Save(transactionScope, renletiaMergeSet, n);
			}

			foreach (var fitEquationBaseModel in FitEquationModels)
			{
				fitEquationBaseModel.Save(transactionScope, renletiaMergeSet);
			}

			// Delete obsolete renletia run with occasional sqlId
			var renletiaRunSqlIds = Runs.Select(run => run.SqlId);
			// Deletion comes after the saves, so the SqlIds listed here are those of the runs and
			// parameters just written.
			renletiaMergeSet.DeleteReferrers<AffinityAnalysisRun>(transactionScope, renletiaRunSqlIds);

			// Delete obsolete renletia FitParameter
			var renletiaFitParameterSqlIds = FitEquationModels.SelectMany(equation => equation.CurveParameters.Select(parameter => parameter.SqlId));
			renletiaMergeSet.DeleteReferrers<FitParameter>(transactionScope, renletiaFitParameterSqlIds);
		}


		// Redirections to first Run

		public double MstPower
		{
			get
			{
				// Like the other redirections below, this reads the first run only and returns
				// NaN, Unknown or an empty string when there are no runs.
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? double.NaN : firstRun.MstPower;
			}
		}

		public double ExcitationPower
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? double.NaN : firstRun.ExcitationPower;
			}
		}

		public sAcquisitionMode AcquisitionMode
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? sAcquisitionMode.Unknown : firstRun.AcquisitionMode;
			}
		}

		public double TemperatureMeasured
		{
			get
			{
				if (Runs.Any() == false)
					return double.NaN;
				// Averages the measured temperature over every MST model of every run, whether or
				// not the model is included in the analysis.
				return Runs.SelectMany(rm => rm.MSTModels).Average(m => m.TemperatureMeasured);
			}
		}

		public double TemperatureSetpoint
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? double.NaN : firstRun.TemperatureSetpoint;
			}
		}

		public virtual string OpticsModuleSqlId
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? string.Empty : firstRun.OpticsModuleSqlId;
			}
		}

		public string CapillarySqlId
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? string.Empty : firstRun.CapillarySqlId;
			}
		}

		public string TopmostParentContainerSqlId
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? string.Empty : firstRun.TopmostParentContainerSqlId;
			}
		}

		public string DilutionSeriesSqlId
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? string.Empty : firstRun.DilutionSeriesSqlId;
			}
		}

		public string TargetCaption
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? string.Empty : firstRun.TargetCaption;
			}
		}

		public Concentration TargetConcentration
		{
			get
			{
				// Uses the first run whose target concentration is defined, which may not be the
				// first run.
				var firstDefinedRun = Runs.FirstOrDefault(run => !run.TargetConcentration.Equals(Concentration.Undefined));
				return firstDefinedRun == null ? Concentration.Undefined : firstDefinedRun.TargetConcentration;
			}
		}

		public event EventHandler TargetConcentrationChanged;

		protected virtual void OnTargetConcentrationChanged()
		{
			var handler = TargetConcentrationChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public string LigandCaption
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? string.Empty : firstRun.LigandCaption;
			}
		}

		public Concentration HighestLigandConcentration
		{
			get
			{
				// Collects valid ligand concentrations of included MST models in ascending
				// base-value order; the query is deferred and is evaluated once by Any and again
				// by Last.
				var sortedValidConcentrations = Runs.Select(r => r.MSTModels.Where(m => m.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Included)).SelectMany(m => m).Select(m => m.LigandConcentration).Where(c => c.IsValid).OrderBy(c => c.BaseValue);

				if (!sortedValidConcentrations.Any())
				{
					return Concentration.Undefined;
				}

				return sortedValidConcentrations.Last();
			}
		}


		public event EventHandler LowestLigandConcentrationChanged;

		protected virtual void OnLowestLigandConcentrationChanged()
		{
			var handler = LowestLigandConcentrationChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public Concentration LowestLigandConcentration
		{
			get
			{
				// Same query as HighestLigandConcentration, taking the first, lowest value
				// instead; Undefined is returned when no concentration qualifies.
				var sortedValidConcentrations = Runs.Select(r => r.MSTModels.Where(m => m.ItemIncludanceInAnalysisState == ItemIncludanceInAnalysisState.Included)).SelectMany(m => m).Select(m => m.LigandConcentration).Where(c => c.IsValid).OrderBy(c => c.BaseValue);

				if (!sortedValidConcentrations.Any())
				{
					return Concentration.Undefined;
				}

				return sortedValidConcentrations.First();
			}
		}

		public event EventHandler HighestLigandConcentrationChanged;

		protected virtual void OnHighestLigandConcentrationChanged()
		{
			var handler = HighestLigandConcentrationChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public sContainerType CapillaryType
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				return firstRun == null ? sContainerType.Unknown : firstRun.CapillaryType;
			}
		}

		public Concentration.BaseUnits LigandConcentrationBaseUnit
		{
			get
			{
				var firstRun = Runs.FirstOrDefault();
				// The literal 0 converts to the enum type when there are no runs.
				return firstRun == null ? 0 : firstRun.LigandConcentrationBaseUnit;
			}
		}

		public event EventHandler LigandConcentrationBaseUnitChanged;

		protected virtual void OnLigandConcentrationBaseUnitChanged()
		{
			var handler = LigandConcentrationBaseUnitChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}


		// IEvaluatorModel

		public IReadOnlyPropertyWrapper<IResponseEvaluatorModel> ResponseEvaluatorSource
		{
			get
			{
				return _responseEvaluatorSource;
			}
			// A new source is pushed to every current run; runs appended later receive it in
			// TryToAppendRun.
			set
			{
				if (_responseEvaluatorSource != value)
				{
					_responseEvaluatorSource = value;
					foreach (var runModel in Runs)
					{
						runModel.ResponseEvaluatorSource = ResponseEvaluatorSource;
					}
				}
			}
		}


		// Set all curve fits initialized as non binders

		public async void InitializeFitsAsNonBinders(IEnumerable<FitEquationBaseModel> fitEquationBaseModelsToSetAsNonBinder)
		{
			// For each given equation, the merged series is awaited and its included points are
			// averaged over ResponseAverage; points of 800, 810 and 820 set both Unbound and Bound
			// to 810. Every parameter of that equation is then fixed. An equation is left
			// untouched when there are no included points.
			foreach (var fitEquationBaseModel in fitEquationBaseModelsToSetAsNonBinder)
			{
				var innerList = (await MergedDoseResponseSeries.MergedDoseResponseSeriesComputationNode.GetOrComputeValueAsync()).Where(x => x.Includance == ItemIncludanceInAnalysisState.Included).ToList();
					
				if (innerList.Count > 0)
				{
					double avrgResponseUnbound = innerList.Average(x => x.ResponseAverage);

					// The parameter edits happen inside the freeze scope, which ends when the
					// returned object is disposed.
					using (fitEquationBaseModel.RawFitComputationNode.FreezeComputation())
					{
						foreach (var parameter in fitEquationBaseModel.CurveParameters)
						{
							if (parameter.Name.Equals("Unbound") || parameter.Name.Equals("Bound"))
							{
								parameter.InputValue = avrgResponseUnbound;
							}

							parameter.IsFixed = true;
						}
					}
				}
			}
		}


		// Adding Runs

		public bool CanAppendRun(RunModel candidateRun)
		{
			// Stops at the first failed criterion, since only a yes or no is needed.
			return CheckRunCompatibility(candidateRun, false) == RunCompatibility.Compatible;
		}

		/// <summary>
		/// Checks every criterion, so the result can carry several reasons at once.
		/// </summary>
		public RunCompatibility CheckRunCompatibility(RunModel candidateRun)
		{
			return CheckRunCompatibility(candidateRun, true);
		}

		private RunCompatibility CheckRunCompatibility(RunModel candidateRun, bool checkForAllCriteria)
		{
			// An empty merge set accepts any run, and the first run appended sets the acquisition
			// values that later runs are compared with.
			if (Runs.Count == 0)
			{
				return RunCompatibility.Compatible;
			}

			var resultCompatibility = RunCompatibility.Compatible;

			// A run whose unique content id matches one already in the set is rejected first,
			// before any setting is compared.
			if (CheckRunConditionAndVerifyReturn(Runs.Any(run => run.GetUniqueContentId() == candidateRun.GetUniqueContentId()), RunCompatibility.AlreadyContainedInMergeSet, checkForAllCriteria, ref resultCompatibility))
			{
				return resultCompatibility;
			}

			if (CheckRunConditionAndVerifyReturn(!AcquisitionMode.Equals(candidateRun.AcquisitionMode), RunCompatibility.MismatchingAcquisitionMode, checkForAllCriteria, ref resultCompatibility))
			{
				return resultCompatibility;
			}

			if (CheckRunConditionAndVerifyReturn(!CapillaryType.Equals(candidateRun.CapillaryType), RunCompatibility.MismatchingCapillaryType, checkForAllCriteria, ref resultCompatibility))
			{
				return resultCompatibility;
			}

			// Power values are compared through EqualsWithEpsilon_Basic with 0.01, not by exact
			// equality.
			if (CheckRunConditionAndVerifyReturn(!BrinoZo.Math.EqualsWithEpsilon_Basic(ExcitationPower, candidateRun.ExcitationPower, 0.01), RunCompatibility.MismatchingExcitationPower, checkForAllCriteria, ref resultCompatibility))
			{
				return resultCompatibility;
			}

			if (CheckRunConditionAndVerifyReturn(!BrinoZo.Math.EqualsWithEpsilon_Basic(MstPower, candidateRun.MstPower, 0.01), RunCompatibility.MismatchingMstPower, checkForAllCriteria, ref resultCompatibility))
			{
				return resultCompatibility;
			}

			if (CheckRunConditionAndVerifyReturn(!OpticsModuleSqlId.Equals(candidateRun.OpticsModuleSqlId), RunCompatibility.MismatchingOpticsModule, checkForAllCriteria, ref resultCompatibility))
			{
				return resultCompatibility;
			}

			// The return value is not needed here because the method returns the accumulated
			// result next in either mode.
			CheckRunConditionAndVerifyReturn(LigandConcentrationBaseUnit != candidateRun.LigandConcentrationBaseUnit, RunCompatibility.MismatchingLigandConcentrationUnit, checkForAllCriteria, ref resultCompatibility);

			return resultCompatibility;

		}


		/// <summary>
		/// When the first argument is true, the given reason is ORed into resultCompatibility. It
		/// returns true, telling the caller to stop, only in first-failure mode and only once the
		/// result differs from Compatible.
		/// </summary>
		private static bool CheckRunConditionAndVerifyReturn(bool isRunCompatible, RunCompatibility incompatibilityReasonIfFail, bool checkForAllCriteria, ref RunCompatibility resultCompatibility)
		{
			if (isRunCompatible)
			{
				resultCompatibility |= incompatibilityReasonIfFail;
			}

			if (!checkForAllCriteria && resultCompatibility != RunCompatibility.Compatible)
			{
				return true;
			}

			return false;
		}



		/// <summary>
		/// The run is added first, then given the evaluator and subscribed to, and its series is
		/// added to the merged series; only MST models present at this moment are subscribed.
		/// </summary>
		public bool TryToAppendRun(RunModel candidateRun)
		{
			if (!CanAppendRun(candidateRun))
			{
				return false;
			}

			_runModels.Add(candidateRun);

			candidateRun.ResponseEvaluatorSource = ResponseEvaluatorSource;
			candidateRun.LigandConcentrationBaseUnitChanged += Run_LigandConcentrationBaseUnitChanged;
			candidateRun.TargetConcentrationChanged += Run_TargetConcentrationChanged;

			candidateRun.MSTModels.ForEach(
				mm =>
				{
					mm.LigandConcentrationChanged += MstModel_LigandConcentrationChanged;
				});
			MergedDoseResponseSeries.AddDoseResponseSeries(candidateRun.DoseReponseSeries);

			OnListOfMetaDataLabelsAndValuesChanged();

			return true;
		}


		/// <summary>
		/// Undoes TryToAppendRun: removes the series, clears the run's evaluator source and
		/// unsubscribes the same handlers before announcing the metadata change.
		/// </summary>
		public bool RemoveRun(RunModel runModel)
		{
			if (!_runModels.Contains(runModel))
			{
				return false;
			}

			_runModels.Remove(runModel);
			MergedDoseResponseSeries.RemoveDoseResponseSeries(runModel.DoseReponseSeries);

			runModel.ResponseEvaluatorSource = null;
			runModel.LigandConcentrationBaseUnitChanged -= Run_LigandConcentrationBaseUnitChanged;
			runModel.TargetConcentrationChanged -= Run_TargetConcentrationChanged;
			runModel.MSTModels.ForEach(mm => mm.LigandConcentrationChanged -= MstModel_LigandConcentrationChanged);

			OnListOfMetaDataLabelsAndValuesChanged();

			return true;
		}

		private void Run_LigandConcentrationBaseUnitChanged(object sender, EventArgs e)
		{
			OnLigandConcentrationBaseUnitChanged();
		}

		private void Run_TargetConcentrationChanged(object sender, EventArgs e)
		{
			OnTargetConcentrationChanged();
		}

		/// <summary>
		/// A change to one ligand concentration can change the metadata range and both extremes, so
		/// all three events are raised.
		/// </summary>
		private void MstModel_LigandConcentrationChanged(object sender, EventArgs e)
		{
			OnListOfMetaDataLabelsAndValuesChanged();
			OnLowestLigandConcentrationChanged();
			OnHighestLigandConcentrationChanged();
		}
	}
}
