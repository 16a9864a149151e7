using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper;
using PririVik.Renletia.Helper.SQLManagement;
using PririVik.SignalProcessing;
using BrinoZo;

namespace LanveRo.Model
{
	/// <summary>
	/// Ergänzt die RENLETIA Klasse <see cref="AffinityAnalysisMstTrace"/> um Eigenschaften, die im UI benötigt werden, jedoch in der RENLETIA-Klasse nicht vorkommen.
	/// </summary>
	public class MSTModel : IProjectItemModel
	{
		/// <summary>
		/// Das zugehörige Objekt in der Datenbank
		/// </summary>
		readonly RENLETIAHandle<AffinityAnalysisMstTrace> _handleAffinityAnalysisMstTrace;

		#region Properties, die vom Betrachter aus raw-renletia-Objekten gezogen werden

		/// <summary>
		/// Der zu diesem MST gehörige CapillaryScan, oder <c>null</c>, wenn keiner gefunden wurde
		/// </summary>
		public readonly CapScanModel CapScan;

		/// <summary>
		/// MST laser power in [pct]
		/// </summary>
		public readonly double MstPower;

		/// <summary>
		/// UV-LED-Power in [pct]
		/// </summary>
		public readonly double ExcitationPower;

		/// <summary>
		/// Normal, Enhanced, Premium
		/// </summary>
		public readonly sAcquisitionMode AcquisitionMode;

		/// <summary>
		/// Im Unterschied zu mMst.DurationOfPhase2 steht in diesem Wert die wirlich gemessene Gesamtlänge des Traces
		/// </summary>
		public readonly double TrueDurationOfPhase2;

		/// <summary>
		/// wie many Punkte hat dieser Trace
		/// </summary>
		public readonly uint NumberOfPointsInTrace;

		/// <summary>
		/// Zeitwert des ersten Punkts im Trace, NaN bei leerem Trace
		/// </summary>
		public readonly double TimeValueOfFirstPointInTrace;

		/// <summary>
		/// Zeitwert des letzten Punkts im Trace, NaN bei leerem Trace
		/// </summary>
		public readonly double TimeValueOfLastPointInTrace;

		/// <summary>
		/// intensity at t=0
		/// </summary>
		public readonly double InitialFluorescence;

		/// <summary>
		/// geschätzter "linearer Verlauf"
		/// </summary>
		public readonly double BleachingRate;

		/// <summary>
		/// Zeitpunkt, wann der MST-Laser eingeschaltet worden ist, in UTC
		/// </summary>
		public readonly DateTime UtcStarted;

		/// <summary>
		/// Zeitpunkt, wann die Messung beendet worden ist, in UTC
		/// </summary>
		public readonly DateTime UtcFinished;

		/// <summary>
		/// in °C
		/// </summary>
		public readonly double TemperatureMeasured;

		/// <summary>
		/// in °C
		/// </summary>
		public readonly double TemperatureSetpoint;

		/// <summary>
		/// Proteinname
		/// </summary>
		public readonly string TargetCaption;

		public readonly string LigandCaption;

		public readonly tDevice Device;

		/// <summary>
		/// match to mOpics.SqlId - short String for easier database queries
		/// </summary>
		public readonly string OpticsModuleSqlId;

		/// <summary>
		/// match to tCapillary.SqlId - matching Capillary Object 
		/// </summary>
		public readonly string CapillarySqlId;

		/// <summary>
		/// Capillary or BlockCapillary 
		/// </summary>
		public readonly sContainerType CapillaryType;

		/// <summary>
		/// Array or Well or (Block-)Capillary 
		/// optional for MSTs inside a dilutionSeries
		/// </summary>
		public readonly string TopmostParentContainerSqlId;

		/// <summary>
		/// optional for MSTs inside a dilutionSeries
		/// </summary>
		public readonly string DilutionSeriesSqlId;

		/// <summary>
		/// raw MST referenced in AffinityAnalysisMstTrace
		/// match to mMst.SqlId - short String for easier database queries
		/// </summary>
		public readonly string RawMstSqlId;

		/// <summary>
		/// the one-based position of a Caillary/BlockCapillary within its parent container.
		/// For easier database queries
		/// </summary>
		public readonly Int32 CapillaryPositionIndex;

		#endregion Properties, die vom Betrachter aus raw-renletia-Objekten gezogen werden

		/// <summary>
		/// ItemIncludanceInAnalysisState Handling
		/// </summary>
		ItemIncludanceInAnalysisState _itemIncludanceInAnalysisState;

		/// <summary>
		/// caption of this MST
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// SqlId of this data set in the current database
		/// </summary>
		public string SqlId
		{
			get { return _handleAffinityAnalysisMstTrace.SqlId; }
		}

		/// <summary>
		/// Search function to find model via SqlId.
		/// </summary>
		public IProjectItemModel LookupProjectItemModel(string sqlId)
		{
			string thisSqlId = this.SqlId;

			// A blank SqlId never matches, so unsaved items cannot be found by an empty id.
			return !String.IsNullOrWhiteSpace(thisSqlId) && thisSqlId == sqlId ? this : null;
		}


		/// <summary>
		/// This event is raised when the metadata labels and values change
		/// </summary>
		public event EventHandler ListOfMetaDataLabelsAndValuesChanged;

		/// <summary>
		/// a list of tuples containing (label, value as it might be logged or viewed in metadata panel)
		/// </summary>
		public List<Tuple<string, string>> ListOfMetaDataLabelsAndValues
		{
			get
			{
				var returnValue = new List<Tuple<string, string>>();

				string targetRelatedString;

				// A caption that is blank or just "target" is left out, so the entry shows only
				// the concentration.
				if (String.IsNullOrWhiteSpace(this.TargetCaption) || this.TargetCaption.Equals("target", StringComparison.InvariantCultureIgnoreCase))
				{
					targetRelatedString = String.Empty;
				}
				else
				{
					targetRelatedString = this.TargetCaption + "=";
				}

				if (this.TargetConcentration.IsValid)
				{
					targetRelatedString += this.TargetConcentration.PrettyValueAndUnit;
				}

				returnValue.Add(new Tuple<string, string>("Target", String.Format(CultureInfo.InvariantCulture, "{0}", targetRelatedString)));

				string ligandRelatedString;

				// A caption that is blank or just "ligand" is left out, in the same way as for the
				// target.
				if (String.IsNullOrWhiteSpace(this.LigandCaption) || this.LigandCaption.Equals("ligand", StringComparison.InvariantCultureIgnoreCase))
				{
					ligandRelatedString = String.Empty;
				}
				else
				{
					ligandRelatedString = this.LigandCaption + "=";
				}

				if (this.LigandConcentration.IsValid)
				{
					ligandRelatedString += this.LigandConcentration.PrettyValueAndUnit;
				}
				returnValue.Add(new Tuple<string, string>("Ligand", String.Format(CultureInfo.InvariantCulture, "{0}", ligandRelatedString)));

				// metadata about CapillaryPosition


				returnValue.Add(new Tuple<string, string>("Capillary position", String.Format(CultureInfo.InvariantCulture, "{0:D2}", this.CapillaryPositionIndex)));


				// metadata about CapillaryType

				returnValue.Add(new Tuple<string, string>("Capillary type", CapillaryType.FullDescription));




				// metadata about MST

				// MST laser power in [pct]
				returnValue.Add(new Tuple<string, string>("MST power", String.Format(CultureInfo.InvariantCulture, "{0:F1}%", MstPower)));

				// UV-LED-Power in [pct]
				returnValue.Add(new Tuple<string, string>("Excitation power", String.Format(CultureInfo.InvariantCulture, "{0:F1}%", ExcitationPower)));

				// Normal, Enhanced, Premium
				returnValue.Add(new Tuple<string, string>("Acquisition mode", AcquisitionMode.FullDescription));

				// in °C
				returnValue.Add(new Tuple<string, string>("Thermostat setpoint", Double.IsNaN(TemperatureSetpoint) ? "disabled" : String.Format(CultureInfo.InvariantCulture, "{0:F0}°C", TemperatureSetpoint)));

				// in °C
				returnValue.Add(new Tuple<string, string>("Temperature of the sample", Double.IsNaN(TemperatureMeasured) ? "unknown" : String.Format(CultureInfo.InvariantCulture, "{0:F1}°C", TemperatureMeasured)));

				// Start and finish times here are read again from the stored raw MST, not from the
				// cached UtcStarted and UtcFinished fields.
				var rawMst = _handleAffinityAnalysisMstTrace.GetOrCreateObject().RawMst;

				// "R" formats the time in RFC1123 style.
				returnValue.Add(new Tuple<string, string>("Started", rawMst.UtcStarted.ToString("R")));
				returnValue.Add(new Tuple<string, string>("Finished", rawMst.UtcFinished.ToString("R")));

				var capillaryScanText = string.Empty;
				if (CapScan == null)
				{
					capillaryScanText = "None";
				}
				else
				{
					capillaryScanText += String.Format(CultureInfo.InvariantCulture, "Peaks at {0:F3}mm and was measured on {1}", CapScan.PeakCenterPosition, CapScan.UtcStarted.ToString("R"));
				}
				returnValue.Add(new Tuple<string, string>("Capillary-Scan", capillaryScanText));

				returnValue.Add(new Tuple<string, string>("Device type", rawMst.Device.DeviceType.FullDescription));
				returnValue.Add(new Tuple<string, string>("Device serial-number", rawMst.Device.SerialNumber));

				returnValue.Add(new Tuple<string, string>("Nominal duration of MST phase-1", String.Format(CultureInfo.InvariantCulture, "{0:F1}s", rawMst.NominalDurationOfPhase1)));
				returnValue.Add(new Tuple<string, string>("Nominal duration of MST phase-2", String.Format(CultureInfo.InvariantCulture, "{0:F1}s", rawMst.NominalDurationOfPhase2)));
				returnValue.Add(new Tuple<string, string>("Nominal duration of MST phase-3", String.Format(CultureInfo.InvariantCulture, "{0:F1}s", rawMst.NominalDurationOfPhase3)));

				returnValue.Add(new Tuple<string, string>("True duration of MST phase-2", String.Format(CultureInfo.InvariantCulture, "{0:F1}s", TrueDurationOfPhase2)));

				returnValue.Add(new Tuple<string, string>("Number of points in trace", NumberOfPointsInTrace.ToString(CultureInfo.InvariantCulture)));

				// Positions that were not recorded are NaN and are left out of the list.
				if (!double.IsNaN(rawMst.PositionX))
				{
					returnValue.Add(new Tuple<string, string>("Measurement position X", String.Format(CultureInfo.InvariantCulture, "{0:F3}mm", rawMst.PositionX)));
				}
				if (!double.IsNaN(rawMst.PositionY))
				{
					returnValue.Add(new Tuple<string, string>("Measurement position Y", String.Format(CultureInfo.InvariantCulture, "{0:F3}mm", rawMst.PositionY)));
				}
				if (!double.IsNaN(rawMst.PositionZ))
				{
					returnValue.Add(new Tuple<string, string>("Measurement position Z", String.Format(CultureInfo.InvariantCulture, "{0:F3}mm", rawMst.PositionZ)));
				}

				returnValue.Add(new Tuple<string, string>("Measurement Device Type", Device.DeviceType.FullDescription));

				// The serial number and MAC address are shown only when set and different from the
				// unspecified device placeholder.
				if (!Device.SerialNumber.Equals(tDevice.UnspecifiedDevice.SerialNumber) && !string.IsNullOrEmpty(Device.SerialNumber))
				{
					returnValue.Add(new Tuple<string, string>("Serial Number of Measurement Device", Device.SerialNumber));
				}

				if (!Device.MacAddress.Equals(tDevice.UnspecifiedDevice.MacAddress) && !string.IsNullOrEmpty(Device.MacAddress))
				{
					returnValue.Add(new Tuple<string, string>("Unique ID of Measurement Device", Device.MacAddress));
				}

				return returnValue;
			}
		}
		/// <summary>
		/// Event propagator to send the  <see cref="ListOfMetaDataLabelsAndValuesChanged"/>  event
		/// </summary>
		protected virtual void OnListOfMetaDataLabelsAndValuesChanged()
		{
			// The handler is copied first so a subscriber leaving between the null check and the
			// call cannot cause a null invocation.
			EventHandler handler = ListOfMetaDataLabelsAndValuesChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// target concentration
		/// </summary>
		Concentration _targetConcentration = Concentration.Undefined;

		/// <summary>
		///  target concentration for MST fitting on Models
		/// </summary>
		public Concentration TargetConcentration
		{
			get { return _targetConcentration; }
			set
			{
				// Uses operator inequality. The ligand setter below compares only the values, so
				// the two setters may treat the same change differently.
				if (_targetConcentration != value)
				{
					_targetConcentration = value;
					OnTargetConcentrationChanged();
				}
			}
		}

		/// <summary>
		/// This event is raised when the target concentration is changed
		/// </summary>
		public event EventHandler TargetConcentrationChanged;

		/// <summary>
		/// Event propagator to send the <see cref="TargetConcentrationChanged"/> event
		/// </summary>
		protected virtual void OnTargetConcentrationChanged()
		{
			EventHandler handler = TargetConcentrationChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// ligand concentration
		/// </summary>
		Concentration _ligandConcentration = Concentration.Undefined;

		/// <summary>
		/// ligand concentration, can be Concentration.Undefined
		/// </summary>
		public Concentration LigandConcentration
		{
			get { return _ligandConcentration; }
			set
			{
				// Only a change in value raises LigandConcentrationChanged; other differences are
				// stored silently.
				if (!_ligandConcentration.Equals(value, ConcentrationComparison.BaseValueOnly))
				{
					_ligandConcentration = value;
					OnLigandConcentrationChanged();
				}
			}
		}

		/// <summary>
		/// This event is raised when the ligand concentration is changed
		/// </summary>
		public event EventHandler LigandConcentrationChanged;

		/// <summary>
		/// Event propagator to send the <see cref="LigandConcentrationChanged"/> event
		/// </summary>
		protected virtual void OnLigandConcentrationChanged()
		{
			EventHandler handler = LigandConcentrationChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Erzeugt aus einem beliebivem MST-Objekt ein Analyse-MST-Objekt
		/// </summary>
		/// <param name="rawMst">Mst direkt von der RENLETIA</param>
		/// <returns>Analyse-MST-Objekt. Im Fehlerfall wird <c>null</c> zurück gegeben</returns>
		public static MSTModel CreateFromRawMst(mMst rawMst)
		{
			// Invalid MSTs give null rather than an exception. The constructor would otherwise
			// fail on missing annotations.
			if (!IsValidMstForAffinityAnalysis(rawMst)) return null;

			// create a new affinity analysisMst
			var affinityMst = new MSTModel(new AffinityAnalysisMstTrace { RawMst = rawMst });

			// read the MST ligand concentration to be able to automatically generate a proper name (rather than "MST1" and so on)
			var ligandCaption = affinityMst.LigandCaption;
			if (string.IsNullOrWhiteSpace(ligandCaption)) ligandCaption = "Ligand";
			affinityMst.Caption = String.Format(CultureInfo.InvariantCulture, "{0}={1}", ligandCaption, affinityMst.LigandConcentration.PrettyValueAndUnit);

			return affinityMst;
		}

		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="renletiaAffinityAnalysisMstTrace">(vorzugsweise ein von der RENLETIA gezogener) AffinityAnalysisMstTrace</param>
		public MSTModel(AffinityAnalysisMstTrace renletiaAffinityAnalysisMstTrace)
		{
			if (renletiaAffinityAnalysisMstTrace == null) throw new ArgumentNullException();
			if (renletiaAffinityAnalysisMstTrace.RawMst == null) throw new ArgumentNullException();

			_handleAffinityAnalysisMstTrace = new RENLETIAHandle<AffinityAnalysisMstTrace>(renletiaAffinityAnalysisMstTrace);

			Caption = renletiaAffinityAnalysisMstTrace.Caption;

			ItemIncludanceInAnalysisState = renletiaAffinityAnalysisMstTrace.MSTIncludance;

			var rawMst = renletiaAffinityAnalysisMstTrace.RawMst;

			MstPower = rawMst.MstPower;
			ExcitationPower = rawMst.ExcitationPower;

			TrueDurationOfPhase2 = rawMst.TrueDurationOfPhase2;

			// LongCount is narrowed to uint; Convert throws OverflowException if the count does
			// not fit.
			NumberOfPointsInTrace = Convert.ToUInt32(rawMst.MstTrace.LongCount());

			// An empty trace has no first or last point and cannot be analysed. All four derived
			// values become NaN instead.
			if (NumberOfPointsInTrace > 0)
			{
				TimeValueOfFirstPointInTrace = rawMst.MstTrace.First().T;
				TimeValueOfLastPointInTrace = rawMst.MstTrace.Last().T;

				var initialFluorescenceAndBleachingRateAnalysis = new InitialFluorescenceAndBleachingRateAnalysis(rawMst.MstTrace);
				InitialFluorescence = initialFluorescenceAndBleachingRateAnalysis.InitialFluorescence;
				BleachingRate = initialFluorescenceAndBleachingRateAnalysis.BleachingRate;
			}
			else
			{
				TimeValueOfFirstPointInTrace = Double.NaN;
				TimeValueOfLastPointInTrace = Double.NaN;

				InitialFluorescence = Double.NaN;
				BleachingRate = Double.NaN;
			}

			AcquisitionMode = rawMst.AcquisitionMode;

			UtcStarted = rawMst.UtcStarted;
			UtcFinished = rawMst.UtcFinished;

			TemperatureMeasured = rawMst.Tm;
			TemperatureSetpoint = rawMst.Tsp;

			OpticsModuleSqlId = rawMst.Optics.SqlId;

			RawMstSqlId = rawMst.SqlId;

			Device = rawMst.Device;

			// The container is read as a tCapillary and used without a null check, so the raw MST
			// must sit in a capillary.
			var rawMstCapillary = rawMst.Container as tCapillary;

			CapillarySqlId = rawMstCapillary.SqlId;

			CapillaryType = rawMstCapillary.ContainerType;

			TopmostParentContainerSqlId = rawMstCapillary.GetTopmostParentContainer().SqlId;

			// IndexOnParentContainer is zero-based; this field is one-based. For example, index 0
			// is stored as 1 and shown as "01" in the metadata list.
			CapillaryPositionIndex = rawMstCapillary.IndexOnParentContainer + 1;


			// These lookups take the first annotation of each role and read it without a null
			// check. They therefore expect a capillary that has passed
			// IsValidMstForAffinityAnalysis, which requires exactly one annotation per role.
			var dilutionSeries = rawMstCapillary.Annotations.FirstOrDefault(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.dilutionseries));
			DilutionSeriesSqlId = dilutionSeries.SqlId;

			var annotationConcentrationTarget = rawMstCapillary.Annotations.FirstOrDefault(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.target));
			TargetCaption = annotationConcentrationTarget.Caption;
			TargetConcentration = ConcentrationHelper.FromRenletiaAnnotation(annotationConcentrationTarget);

			var annotationConcentrationLigand = rawMstCapillary.Annotations.FirstOrDefault(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand));
			LigandCaption = annotationConcentrationLigand.Caption;
			LigandConcentration = ConcentrationHelper.FromRenletiaAnnotation(annotationConcentrationLigand);

			// get the acquisition mode that is or may be assocated with a CaillarScan
			var capScanAcquisitionMode = sAcquisitionMode.ReduceToSimplifiedAcquisitionMode((sAcquisitionMode.AcquisitionModes)AcquisitionMode);
			// Fall back to the MST's own mode so the query always has a mode to match.
			if (!capScanAcquisitionMode.IsKnown)
			{
				// if the simplified acquisition mode is unknown, use the MST's acquisition mode
				capScanAcquisitionMode = AcquisitionMode;
			}


			// Look for the latest earlier capillary scan of the same capillary: valid state, along
			// X, started before this MST, same acquisition mode, with a trace longer than 15.
			// Single quotes are doubled so the ids stay inside their SQL string literals. Without
			// an origin data storage the list is empty and CapScan stays null.
			var possibleCapScanKeysInQuestion =
				rawMstCapillary.OriginDataStorage != null ?
				rawMstCapillary.OriginDataStorage.GetGuidAndTypeOfMatchingInstances<mCapScan>
					(string.Format("Container='{0}' AND State=0 AND AlongAxis='X' AND strftime('%Y-%m-%d %H:%M:%f',UtcStarted) < strftime('%Y-%m-%d %H:%M:%f','{1}') AND AcquisitionMode='{2}' AND Length(CapScanTrace)>15 ORDER BY UtcStarted DESC LIMIT 1",
				(rawMstCapillary.SqlId ?? string.Empty).Replace("'", "''"), UtcStarted.ToString("o"), (capScanAcquisitionMode.SqlId ?? string.Empty).Replace("'", "''"))) :
				new List<Tuple<Type, string>>();

			// The query is limited to one row, so last and first are the same key here. Null means
			// no matching scan was found.
			var capScanKeyToPickMst = possibleCapScanKeysInQuestion.LastOrDefault();

			if (capScanKeyToPickMst != null && rawMstCapillary.OriginDataStorage != null)
			{
				var rawCapScanOrNull = rawMstCapillary.OriginDataStorage.Load<mCapScan>(capScanKeyToPickMst.Item2, capScanKeyToPickMst.Item1);
				CapScan = new CapScanModel(rawCapScanOrNull);
			}
			else
			{
				CapScan = null;
			}

			// Subscribed only after the concentrations are set above, so the constructor itself
			// raises no metadata change. From now on, any concentration change also announces a
			// metadata change.
			TargetConcentrationChanged += (sender, args) => OnListOfMetaDataLabelsAndValuesChanged();
			LigandConcentrationChanged += (sender, args) => OnListOfMetaDataLabelsAndValuesChanged();

		}

		/// <summary>
		/// gib eine Kopie aus dem aktuellen AffinityAnalysisMstTrace zurück
		/// </summary>
		/// <returns>Kopie</returns>
		public MSTModel Clone()
		{
			var currentAffinityMstStored = _handleAffinityAnalysisMstTrace.GetOrCreateObject();
			// The full copy is detached from its run, so saving the clone does not link it to the
			// original run until Save assigns a parent.
			var affinityMstStoredCopy = (AffinityAnalysisMstTrace)currentAffinityMstStored.CreateFullCopy();
			affinityMstStoredCopy.ParentRun = null;
			
			return new MSTModel(affinityMstStoredCopy);
		}

		/// <summary>
		/// This event is raised when <see cref="ItemIncludanceInAnalysisState"/> changes.
		/// </summary>
		public event EventHandler ItemIncludanceInAnalysisStateChanged;

		/// <summary>
		/// Der aktuelle <see cref="AffinityAnalysisMstTrace.MSTIncludance"/>  
		/// </summary>
		public ItemIncludanceInAnalysisState ItemIncludanceInAnalysisState
		{
			get { return _itemIncludanceInAnalysisState; }
			set
			{
				// The event fires only on a real change; the constructor sets the initial value
				// before anyone can subscribe.
				if (_itemIncludanceInAnalysisState != value)
				{
					_itemIncludanceInAnalysisState = value;
					OnItemIncludanceInAnalysisStateChanged();
				}
			}
		}

		/// <summary>
		/// raise <see cref="ItemIncludanceInAnalysisStateChanged"/> event
		/// </summary>
		protected virtual void OnItemIncludanceInAnalysisStateChanged()
		{
			EventHandler handler = ItemIncludanceInAnalysisStateChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Update AffinityAnalysisMstTrace value and stores them
		/// The updated Entity is return and handle.
		/// </summary>
		public void Save(TransactionScope transactionScope, AffinityAnalysisRun parentRun)
		{
			// Caption, parent run and inclusion state live only in this model until Save copies
			// them onto the stored object. The capillary scan is saved in the same transaction.
			var affinityMst = _handleAffinityAnalysisMstTrace.GetOrCreateObject();

			affinityMst.Caption = Caption;
			affinityMst.ParentRun = parentRun;
			affinityMst.MSTIncludance = ItemIncludanceInAnalysisState;

			// Passed by ref because the handle may replace the object with the stored entity.
			_handleAffinityAnalysisMstTrace.SaveObjectTo(ref affinityMst, transactionScope);

			if (CapScan != null)
			{
				CapScan.Save(transactionScope);
			}
		}

		/// <summary>
		/// tells whether or not an MST is the right thing for an "AffinityAnalysis" with various optional capillary titration containers and annotations etc.
		/// </summary>
		public static bool IsValidMstForAffinityAnalysis(mMst candidateMst)
		{
			#region fundamentals
			// return false if this MST is not in a valid state
			if (candidateMst.State != aBase.States.Completed)
			{
				return false;
			}

			// return false if MSTTrace is null
			if (candidateMst.MstTrace == null)
			{
				return false;
			}


			// return false if t < 0 is not an available data point in the MST
			if (!candidateMst.MstTrace.Any(pt => pt.T < 0))
			{
				return false;
			}

			// return false if t > 0  is not an available data point in the MST
			if (!candidateMst.MstTrace.Any(pt => pt.T > 0))
			{
				return false;
			}

			// return false if no acquisition mode is present at all
			if (candidateMst.AcquisitionMode == null)
			{
				return false;
			}
			#endregion










			#region capillary-basics
			// return false if Capillar is not there
			var capillaryItself = candidateMst.Container;
			if (capillaryItself == null)
			{
				return false;
			}


			// return false if this capillary is not annotated excatly once with a DilutionSeries annotation 
			if (capillaryItself.Annotations.Count(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.dilutionseries)) != 1)
			{
				return false;
			}
			#endregion




			// return false if this capillary is not annotated excatly once with a ConcentrationsTarget annotation
			if (capillaryItself.Annotations.Count(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.target)) != 1)
			{
				return false;
			}

			// return false if this capillary is not annotated excatly once with a ConcentrationsLigand annotation
			if (capillaryItself.Annotations.Count(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand)) != 1)
			{
				return false;
			}

			// mehrere und entgegengesetzte Annotations im Kapillarenbehaelter ausschliessen
			var annotationTypeDescriptions =
				capillaryItself.Annotations
					.Where(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.target) || a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand))
					.Select(a => a.AnnotationType.ToString()).Distinct().ToArray();

			if (annotationTypeDescriptions.Length != 1)
			{
				return false;
			}

			var allowedAnnotationTypes = new[]{
					AnnotationType.AnnotationTypes.mM.ToString(),
					AnnotationType.AnnotationTypes.gL.ToString(),
					AnnotationType.AnnotationTypes.dimless.ToString()
				};

			// Only mol, pct or None are accepted as that shared type.
			if (!allowedAnnotationTypes.Contains(annotationTypeDescriptions[0]))
			{
				return false;
			}

			// Liganden-Konzentration muss eine Zahl enthalten
			if (Double.IsNaN(candidateMst.Container.Annotations.First(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand)).NumericValue))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The raw MST trace without any processing
		/// </summary>
		/// <returns></returns>
		public ListOfTfSingles GetRawMstTrace()
		{
			return _handleAffinityAnalysisMstTrace.GetOrCreateObject().RawMst.MstTrace;
		}

		/// <summary>
		/// The raw MST trace without any processing, provided as a <see cref="Task"/>
		/// </summary>
		/// <returns>Task to create <see cref="ListOfTfSingles"/> </returns>

		public Task<ListOfTfSingles> GetRawMstTraceAsync()
		{
			// Runs the database read on a thread-pool thread. Each call reads the trace again.
			return Task.Run(() => GetRawMstTrace());
		}

		/// <summary>
		/// Creates a normalized MstTrace
		/// </summary>
		/// <param name="rawTrace">Trace to normalize</param>
		/// <param name="mstInitialFluorescence">Initial fluorescence used for the normalization</param>
		/// <returns>Normalized Trace</returns>
		public static ListOfTfSingles NormalizeMstTrace(ListOfTfSingles rawTrace, double mstInitialFluorescence)
		{
			// Each intensity is divided by the initial fluorescence. For example, F=900 with
			// F0=1000 gives 0.9. A NaN initial fluorescence makes every point NaN, and F0=0 gives
			// infinities.
			var returnValue = rawTrace.Select(pt => new TfPoint<float, float>(pt.T, Convert.ToSingle(pt.F / mstInitialFluorescence))).ToListOfTfSingles();
			return returnValue;
		}

		/// <summary>
		/// The normalized MST trace: F(t)/F(0)
		/// </summary>
		/// <returns></returns>
		public ListOfTfSingles GetNormalizedMstTrace()
		{
			return NormalizeMstTrace(GetRawMstTrace(), InitialFluorescence);
		}

		/// <summary>
		/// The normalized MST trace: F(t)/F(0) provided as a <see cref="Task"/>
		/// </summary>
		/// <returns>Task to create <see cref="ListOfTfSingles"/> </returns>
		public Task<ListOfTfSingles> GetNormalizedMstTraceAsync()
		{
			return Task.Run(() => GetNormalizedMstTrace());
		}
	}
}
