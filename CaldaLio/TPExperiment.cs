/*
 * Holds one measured sample of a project: its timestamp, info text lines, setup values such as
 * wavelengths and laser and LED settings, fit parameters, and its time traces, optionally grouped
 * into runs. The three ntp binary readers fill a flat trace list. ReadFromXL reads only header
 * fields and info lines. ToRuns or ToRuns2 then group the flat list into TPRun objects. Several
 * getters check the parent project's file-format version, so ParentProject must be set before they
 * are read. Output goes to XL binary through the project's writer, or to XML in a flat-trace
 * layout or a run-based layout.
 */
namespace CaldaLio
{
	using MathLib;

	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Xml;

	#region --- class TPExperimant ---

	/// <summary>
	/// Instances are linked both ways with TPRun: AddTPRun, ToRuns and ToRuns2 create runs that
	/// point back here, and the version-gated getters reach up through ParentProject.
	/// </summary>
	public class TPExperiment
	{
		#region[Enums]

		/// <summary>
		/// Member values match the raw integers stored in the files; DetectorType casts the raw
		/// value only when it is one of these members.
		/// </summary>
		public enum eDetectorType
		{
			Ese         = 0,
			SensTech    = 1,
			HamamatsuVis= 2,
			HamamatsuUV = 3,
			Unknown	    = Int32.MaxValue
		}

		public enum eLedType
		{
			Ese			= 0,
			Fibotec		= 1,
			NTT         = 2,
			Unknown		= Int32.MaxValue
		}

		/// <summary>
		/// Never read from a file; LedColor derives it from the excitation wavelength.
		/// </summary>
		public enum LEDColor
		{
			Red    = 1,
            Blue   = 2,
            Green  = 3,
            UV     = 4,
            Unknown= Int32.MaxValue
        }

		public enum eHardwareNumber
		{
			NT115			= 0,
			Labelfree		= 1,
			NT115Pico		= 2,
			/// <summary>
			/// HardwareNumber_raw returns Int32.MaxValue when the HwNumber entry is missing, and
			/// Enum.IsDefined accepts that value, so a missing entry also ends up here.
			/// </summary>
			Unknown			= Int32.MaxValue
		}


		#endregion

		#region --- members ---

		//private
		private System.DateTime MyTimeStamp = System.DateTime.Now;

		//'Informationstext: verbose enthält alle Informationen zur Messung, sie braucht aber
		//                   nicht unbedingt wieder im Speicher vorhanden zu sein, d.h. nur das
		//                   Wichtigste wird gespeichert und wieder ausgelesen. Der Rest dient
		//                   nur als Information für den Benutzer.               

		private List<string> MyInfoText = new List<string>();

		//
		//'Bezeichnung der Probe
		private string MyName = "unknown";
		//
		//'Rohwert des Detektors
		private int MyDetectorType_raw;

		//'Rohwert der Led
		private int MyLedType_raw;
		/// <summary>
		/// Set only by ReadFromXL and written only by WriteToXL and WriteXml5; the ntp readers
		/// leave it at 0.
		/// </summary>
		private ushort MyCapScanID = 0;

		/// <summary>
		/// Stays 20 until a reader overwrites it; the ConcentrationOne getter may report NaN
		/// instead of the stored value.
		/// </summary>
		private double MyConcentrationOne = 20;
		//
		private string MyProjectsOldName = "unknown";
		//
		//'Projekttyp                                                    
		private ushort MyProjectType = 100;
		//
		///'Wellenlänge Anregungslicht                                   
		private ushort MyWaveLengthExcitation = 1011;
		//
		///'Wellenlänge der Fluoreszenz                                   
		private ushort MyWaveLengthFlourescence = 699;
		//
		///'Wellenlänge des IR Lasers                                     
		private ushort MyWavelengthIRLaser = 1480;

		/// <summary>
		/// The three laser timings are read only by ReadFrom_NtpFormatVersion001; ToRuns and
		/// ToRuns2 fall back to them when a trace carries no first off time.
		/// </summary>
		private int MyLaserFirstSwitchedOffTime = 5000;

		private int MyLaserSwitchedOffTime = 5000;

		private int MyLaserSwitchedOnTime = 5000;

		//'Warm-Up-Zeit NT.115
		private int MyWarmUp = -1;

		//
		private int MyLaserPower = -1;

		//            '0..100,  -1 == unbekannt
		//
		private int MyLedPower = -1;

		//            '0..100,  -1 == unbekannt
		//
		//'Namen der zusätzlichen Parameter
		private List<string> MyAdditionalParameterNames
			= new List<string>();

		//'sind zu jedem Namen auch ein Wert
		private List<string> MyAdditionalParameterValues
			= new List<string>();

		//
		////'FittingParameter
		private Dictionary<string, double> MyFitParameter
			= new Dictionary<string, double>();

		//
		////'This Beinhaltet die einzelnen Heatings
		private List<TPTimeTrace> MyTPTimeTraces
			= new List<TPTimeTrace>();

		//'This Beinhaltet die einzelnen Heatings
		private List<TPTimeTrace> MyTPTimeTraces2
			= new List<TPTimeTrace>();

		//'This Beinhaltet die einzelnen Roboterrounds
		private List<TPRun> MyTPRuns
			= new List<TPRun>();

		//'hilfsvariablen
		private TPProject MyParentProject;

		//
		//            '--- file pointer---
		private BinaryReader MyBinaryReader;

		/// <summary>
		/// Like MyBinaryReader, this is taken from the caller or the parent project on each call;
		/// it is neither opened nor closed in this class.
		/// </summary>
		private BinaryWriter MyBinaryWriter;
		/// <summary>
		/// Set only by AddTPTimeTrace, so traces that the second loop of each ntp reader adds
		/// straight into MyTPTimeTraces do not move it.
		/// </summary>
		private TPTimeTrace TheLastTimeTrace;

		//
		//'used for temporary storage of a run
		//'
		private TPRun TheLastRun;
		//
		private bool XmlVerbose;

		//'NumberDecimalSeparator ist normalerweise ','
		//        'das passt aber nicht zum XML schema
		private NumberFormatInfo ConvertToDoubleInfo = new NumberFormatInfo();
		#endregion

		#region --- methods ---


		//        'In den ntp Dateien werden die vor Doubles immer in US Schreibweise
		//        'codiert. Wenn mann auf einem deutschen Rechner liest erhält man falsche
		//        'Werte. Daher wird hier definiert, dass der Dezimalseparator in US und
		//        'nicht wie unter deutschen Einstellungen in Deutsch gesetzt werden soll.
		public TPExperiment()
		{
			// With '.' as separator, doubles written through ToString(ConvertToDoubleInfo) look
			// the same whatever the machine culture, e.g. 20.5 and never 20,5.
			ConvertToDoubleInfo.NumberDecimalSeparator = ".";
			ConvertToDoubleInfo.NumberDecimalDigits = 6;
		}

		public int DetectorType_raw
		{
			get { return (MyDetectorType_raw); }
			set { MyDetectorType_raw = value; }
		}

		public int LedType_raw
		{
			get { return (MyLedType_raw); }
			set { MyLedType_raw = value; }
		}

		/// <summary>
		/// Returns null for any index outside 0..NumberOfRuns-1 instead of throwing, so callers
		/// must check the result.
		/// </summary>
		public TPRun this[int index]
		{
			get
			{
				if (index > -1 && index < MyTPRuns.Count)
				{
					return MyTPRuns[index];
				}
				else
				{
					return null;
				}
			}
		}

		public ushort CapScanID
		{
			get { return (MyCapScanID); }
			set { MyCapScanID = value; }
		}

		public double ConcentrationOne
		{
			get
			{
				
				// For a file version that compares below 0.1.5, a stored 1000000.0 is reported as
				// NaN; any other value, or a newer file, is returned unchanged.
				if( (MyConcentrationOne == 1000000.0) && (TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[3] { 0, 1, 5 }) < 0) )
				{
					return (double.NaN);
				}//if
				return (MyConcentrationOne);
			}
			set { MyConcentrationOne = value; }
		}

		public System.DateTime TimeStamp
		{
			get { return (MyTimeStamp); }
			set { MyTimeStamp = value; }
		}

        public eDetectorType DetectorType
        {
            get
            {
                // Before format 0.1.5 the getter returns Unknown without looking at the raw value.
                if( TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[3] { 0, 1, 5 })  < 0 )
                {
                    return eDetectorType.Unknown;
                }
				// Raw values that are not enum members, e.g. 7, map to Unknown rather than being
				// cast.
				if (Enum.IsDefined(typeof(eDetectorType), (int)MyDetectorType_raw))
				{
					return (eDetectorType)MyDetectorType_raw;
				}
				else
				{
					return (eDetectorType.Unknown);
				}
			}
		}

		public eLedType LedType
		{
			get
			{
				// Applies the same version gate and fallback as DetectorType, here to the raw LED
				// value.
				if (TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[3] { 0, 1, 5 }) < 0)
				{
					return eLedType.Unknown;
				}
				if (Enum.IsDefined(typeof(eLedType), (int)MyLedType_raw))
				{
					return (eLedType)MyLedType_raw;
				}
				else
				{
					return (eLedType.Unknown);
				}
			}
		}


		// 'is Integer 32
		public eHardwareNumber HardwareNumber
		{
			get
			{
				Int32 hwn;
				if (TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[3] { 0, 1, 5 }) < 0)
				{
					return (eHardwareNumber.Unknown);
				}
				// Reads through HardwareNumber_raw. A missing HwNumber entry arrives as
				// Int32.MaxValue, which equals Unknown's value, so IsDefined passes and Unknown is
				// returned.
				hwn = this.HardwareNumber_raw;

				if (Enum.IsDefined(typeof(eHardwareNumber), (int)hwn))
				{
					return (eHardwareNumber)hwn;
				}
				else
				{
					return (eHardwareNumber.Unknown);
				}
			}
		}
		/// <summary>
		/// Stored as a HwNumber entry in the info text lines through TPProject's helpers, not in a
		/// field. It therefore travels with MyInfoText and is replaced whenever a reader clears and
		/// refills those lines.
		/// </summary>
		public int HardwareNumber_raw
		{
			get
			{
				Int32? result;
				result = TPProject.GetInfoTextValue_Int32("HwNumber", MyInfoText);
				if (result == null)
				{
					// Int32.MaxValue marks a missing entry here, not a real hardware number.
					return (System.Int32.MaxValue);
				}//if
				return result.GetValueOrDefault();
			}
			set
			{
				TPProject.SetInfoTextValue_Int32("HwNumber", value, MyInfoText);
			}
		}

		// 'is String
		public string UniqueIdOfMeasurementDevice
		{
			get
			{
				if (TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[3] { 0, 1, 5 }) < 0)
				{
					return (null);
				}
				return (TPProject.GetInfoTextValue_String("DeviceUID", MyInfoText));
			}
			set
			{
				System.Net.NetworkInformation.PhysicalAddress physicalAdress;

				try
				{
					// The text is normalised through PhysicalAddress.Parse; a six-byte address
					// such as 00-1A-2B-3C-4D-5E is stored as its 12 hex digits, 001A2B3C4D5E.
					physicalAdress = System.Net.NetworkInformation.PhysicalAddress.Parse(value);
				}
				catch (Exception)
				{
					// Text that Parse rejects becomes PhysicalAddress.None, so the setter itself
					// does not throw on bad input.
					physicalAdress = System.Net.NetworkInformation.PhysicalAddress.None;
				}
				string temp = physicalAdress.ToString();
				// Text shorter than 12 hex digits, which includes None and any address under six
				// bytes, is stored as null.
				if (temp.Length < 12)
				{
					temp = null;
				}//if
				TPProject.SetInfoTextValue_String("DeviceUID", temp, MyInfoText);
			}
		}

		// 'is Boolean
		public bool? ColdRoomOption
		{
			get
			{
				// Null means not known: before format 0.1.5 it is always returned; otherwise the
				// value comes from the ColdRoom info-text lookup.
				if (TPProject.CompareVersion(ParentProject.VersionOfNtpFileFormat, new ushort[3] { 0, 1, 5 }) < 0)
				{
					return (null);
				}
				return (TPProject.GetInfoTextValue_bool("ColdRoom", MyInfoText));
			}
			set { TPProject.SetInfoTextValue_bool("ColdRoom", value, MyInfoText); }
		}

		public LEDColor LedColor
		{

			get
			{
				// Matches the exact wavelength only. The default 1011, or a near value such as
				// 630, gives Unknown.
				switch (WaveLengthExcitation)
				{
					case 625:
						return LEDColor.Red;

					case 520:
						return LEDColor.Green;

					case 470:
						return LEDColor.Blue;

					case 285:
						return LEDColor.UV;

					default:
						return LEDColor.Unknown;
				}
			}
		}

		public int LaserFirstSwitchedOffTime
		{
			get { return (MyLaserFirstSwitchedOffTime); }
			set { MyLaserFirstSwitchedOffTime = value; }
		}

		public int LaserPower
		{
			get { return (MyLaserPower); }
			set { MyLaserPower = value; }
		}

		public int LaserSwitchedOffTime
		{
			get { return (MyLaserSwitchedOffTime); }
			set { MyLaserSwitchedOffTime = value; }
		}

		public int LaserSwitchedOnTime
		{
			get { return (MyLaserSwitchedOnTime); }
			set { MyLaserSwitchedOnTime = value; }
		}
		public TPTimeTrace LastTimeTrace
		{
			get { return (TheLastTimeTrace); }
		}

		public TPRun LastRun
		{
			get { return (TheLastRun); }
		}

		public int LedPower
		{
			get { return (MyLedPower); }
			set { MyLedPower = value; }
		}

		public string Name
		{
			get { return (MyName); }
			set { MyName = value; }
		}

		public int NumberOfRuns
		{
			get { return (MyTPRuns.Count); }
		}

		public int NumberOfTimeTraces
		{
			get
			{
				// Only the third component of the format version is checked. If it is 3 or less,
				// the flat trace list is counted. Otherwise the traces of all runs are summed,
				// e.g. runs holding 4, 4 and 2 traces give 10.
				if (this.MyParentProject.VersionOfNtpFileFormat[2] <= 3)
				{
					return (MyTPTimeTraces.Count);
				}
				else
				{
					Int32 counter = 0;

					for (int i = 0; (i < MyTPRuns.Count); i++)
					{
						counter = counter + MyTPRuns[i].NumberOfTimeTraces;
					}//for
					return (counter);
				}
			}
		}

		public int NumberOfFitParameter
		{
			get { return (MyFitParameter.Count); }
		}

		public TPProject ParentProject
		{
			get { return (MyParentProject); }
			set { MyParentProject = value; }
		}

		public string ProjectsOldName
		{
			get { return (MyProjectsOldName); }
			set { MyProjectsOldName = value; }
		}

		public ushort ProjectType
		{
			get { return (MyProjectType); }
			set { MyProjectType = value; }
		}

		public ushort WaveLengthExcitation
		{
			get { return (MyWaveLengthExcitation); }
			set { MyWaveLengthExcitation = value; }
		}

		public ushort WaveLengthFlourescence
		{
			get { return (MyWaveLengthFlourescence); }
			set { MyWaveLengthFlourescence = value; }
		}

		public ushort WavelengthIRLaser
		{
			get { return (MyWavelengthIRLaser); }
			set { MyWavelengthIRLaser = value; }
		}

		public int WarmUp
		{
			get { return (MyWarmUp); }
			set { MyWarmUp = value; }

		}
		// '---Methoden----


		public void AddInfoText(string l)
		{
			MyInfoText.Add(l);
		}

		/// <summary>
		/// Use this rather than adding to MyTPTimeTraces directly whenever LastTimeTrace must
		/// follow the newest trace.
		/// </summary>
		public void AddTPTimeTrace(TPTimeTrace tpc)
		{
			MyTPTimeTraces.Add(tpc);
			TheLastTimeTrace = tpc;
		}

		/// <summary>
		/// The back link is set so the run can reach this experiment, and TheLastRun follows the
		/// newest run.
		/// </summary>
		public void AddTPRun(TPRun run)
		{
			this.MyTPRuns.Add(run);
			TheLastRun = run;
			//sich selber den parent run mitteilen
			run.ParentExperiment = this;
		}

		/// <summary>
		/// Passes this to the TPRun constructor and also sets ParentExperiment explicitly, matching
		/// the other overload.
		/// </summary>
		public void AddTPRun()
		{
			TPRun run = new TPRun(this);
			this.MyTPRuns.Add(run);
			TheLastRun = run;
			//sich selber den parent run mitteilen
			run.ParentExperiment = this;
		}

		/// <summary>
		/// Returns double.MinValue for an unknown name, so callers must compare against that
		/// sentinel; no exception or NaN is produced.
		/// </summary>
		public double GetFitParameter(string s)
		{
			if (MyFitParameter.ContainsKey(s))
			{
				return (MyFitParameter[s]);
			}
			else
			{
				return (double.MinValue);
			}
		}

		/// <summary>
		/// Builds a new array on each call, so changing it leaves the stored info lines untouched.
		/// </summary>
		public string[] GetInfotext()
		{
			int count = this.MyInfoText.Count;
			string[] text = new string[count];
			for (int i = 0; i < count; i++)
			{
				text[i] = MyInfoText[i];
			}//for
			return (text);
		}

		/// <summary>
		/// Indexes the flat list filled by the readers, not the runs; an out-of-range index gives
		/// null.
		/// </summary>
		public TPTimeTrace GetTimeTraceInExperimentByIndex(int index)
		{
			if (index > -1 && index < MyTPTimeTraces.Count)
			{
				return MyTPTimeTraces[index];
			}
			else
			{
				return (null);
			}
		}

		/// <summary>
		/// Fields are read in the fixed order of format 001, so inserting or moving one read shifts
		/// every later value. This is the only ntp reader that also takes the three laser timings
		/// and the laser and LED power.
		/// </summary>
		public void ReadFrom_NtpFormatVersion001(BinaryReader r)
		{
			this.MyBinaryReader = r;

			Int64 timeStampStorage = r.ReadInt64();

			this.MyTimeStamp = DateTime.FromBinary(timeStampStorage);

			Int32 count = MyBinaryReader.ReadInt32();

			// Each collection is cleared before it is filled, so reading into a reused object
			// replaces the old content. The trace list is the exception: it is never cleared and
			// keeps earlier traces.
			MyInfoText.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				MyInfoText.Add(s);
			}

			MyName = MyBinaryReader.ReadString();

			MyConcentrationOne = MyBinaryReader.ReadDouble();

			MyProjectsOldName = MyBinaryReader.ReadString();

			MyProjectType = MyBinaryReader.ReadUInt16();

			MyWaveLengthExcitation = MyBinaryReader.ReadUInt16();

			MyWaveLengthFlourescence = MyBinaryReader.ReadUInt16();

			MyWavelengthIRLaser = MyBinaryReader.ReadUInt16();

			MyLaserFirstSwitchedOffTime = MyBinaryReader.ReadInt32();

			MyLaserSwitchedOffTime = MyBinaryReader.ReadInt32();

			MyLaserSwitchedOnTime = MyBinaryReader.ReadInt32();

			MyLaserPower = MyBinaryReader.ReadInt32();

			MyLedPower = MyBinaryReader.ReadInt32();

			// One count serves both lists: a count of 3 means three names followed by three
			// values, paired by index.
			count = MyBinaryReader.ReadInt32();
			MyAdditionalParameterNames.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				this.MyAdditionalParameterNames.Add(s);
			}

			this.MyAdditionalParameterValues.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				this.MyAdditionalParameterValues.Add(s);
			}

			// '---Fittingparameter
			count = MyBinaryReader.ReadInt32();
			MyFitParameter.Clear();
			for (int i = 0; i < count; i++)
			{
				string name;
				double value;

				name = MyBinaryReader.ReadString();

				value = MyBinaryReader.ReadDouble();

				// Dictionary.Add throws on a repeated name, so a file listing the same fit
				// parameter twice aborts the read at this point.
				MyFitParameter.Add(name, value);
			}

			// '---TTraces (so heisst TimeTraces bei PririVik)
			// 'das grosse dumme "try" hab ich gewählt, dass alte Files mit dieser Version nicht geladen werden können
			try
			{
				// An exception in this first trace block is swallowed. Any traces added so far are
				// kept, and the stream stays wherever the failure left it. Reading then continues
				// with the second count.
				count = MyBinaryReader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					TPTimeTrace traceobj = new TPTimeTrace();

					traceobj.ReadFrom(MyBinaryReader);
					this.AddTPTimeTrace(traceobj);
				}
			}
			catch (Exception)
			{   
				//nothing yet
			}

			// The second block uses the format 001 trace reader and appends to the same flat list
			// without going through AddTPTimeTrace, so LastTimeTrace still points into the first
			// block.
			count = MyBinaryReader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				TPTimeTrace traceobj = new TPTimeTrace();
				traceobj.ReadFrom_NtpFormatVersion001(MyBinaryReader);
				this.MyTPTimeTraces.Add(traceobj);
			}
		}

		/// <summary>
		/// Uses the format 001 layout without the laser timings and powers, which keep their
		/// defaults or earlier values. Both trace blocks use the format 002 trace reader, and any
		/// read failure reaches the caller.
		/// </summary>
		public void ReadFrom_NtpFormatVersion002(BinaryReader r)
		{
			this.MyBinaryReader = r;

			Int64 timeStampStorage = r.ReadInt64();

			this.MyTimeStamp = DateTime.FromBinary(timeStampStorage);

			Int32 count = MyBinaryReader.ReadInt32();

			MyInfoText.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				MyInfoText.Add(s);
			}

			MyName = MyBinaryReader.ReadString();

			MyConcentrationOne = MyBinaryReader.ReadDouble();

			MyProjectsOldName = MyBinaryReader.ReadString();

			MyProjectType = MyBinaryReader.ReadUInt16();

			MyWaveLengthExcitation = MyBinaryReader.ReadUInt16();

			MyWaveLengthFlourescence = MyBinaryReader.ReadUInt16();

			MyWavelengthIRLaser = MyBinaryReader.ReadUInt16();

			count = MyBinaryReader.ReadInt32();
			MyAdditionalParameterNames.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				this.MyAdditionalParameterNames.Add(s);
			}

			MyAdditionalParameterValues.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				this.MyAdditionalParameterValues.Add(s);
			}

			// '---Fittingparameter
			count = MyBinaryReader.ReadInt32();
			MyFitParameter.Clear();
			for (int i = 0; i < count; i++)
			{
				string name;
				double value;

				name = MyBinaryReader.ReadString();

				value = MyBinaryReader.ReadDouble();

				this.MyFitParameter.Add(name, value);
			}

			// '---TTraces (so heisst TimeTraces bei PririVik)
			//' hier gibt es keinen Try, deshalb ist dieses Format nicht 100% kompatibel zum Vorherigen.
			//        'Das ist auch absichtlich, da sonst die Gefahr besteht, dass die Daten falsch interpretiert werden 
			count = MyBinaryReader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				TPTimeTrace traceobj = new TPTimeTrace();
				traceobj.ReadFrom_NtpFormatVersion002(MyBinaryReader);
				this.AddTPTimeTrace(traceobj);
			}

			// As in the 001 reader, these traces go straight into MyTPTimeTraces without updating
			// LastTimeTrace.
			count = MyBinaryReader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				TPTimeTrace traceobj = new TPTimeTrace();
				traceobj.ReadFrom_NtpFormatVersion002(MyBinaryReader);
				this.MyTPTimeTraces.Add(traceobj);
			}
		}

		/// <summary>
		/// Uses the same layout as format 002; only the trace reader called for both blocks changes
		/// to its 003 variant.
		/// </summary>
		public void ReadFrom_NtpFormatVersion003(BinaryReader r)
		{
			this.MyBinaryReader = r;

			Int64 timeStampStorage = r.ReadInt64();

			this.MyTimeStamp = DateTime.FromBinary(timeStampStorage);

			Int32 count = MyBinaryReader.ReadInt32();

			MyInfoText.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				MyInfoText.Add(s);
			}

			MyName = MyBinaryReader.ReadString();

			MyConcentrationOne = MyBinaryReader.ReadDouble();

			MyProjectsOldName = MyBinaryReader.ReadString();

			MyProjectType = MyBinaryReader.ReadUInt16();

			MyWaveLengthExcitation = MyBinaryReader.ReadUInt16();

			MyWaveLengthFlourescence = MyBinaryReader.ReadUInt16();

			MyWavelengthIRLaser = MyBinaryReader.ReadUInt16();

			count = MyBinaryReader.ReadInt32();
			MyAdditionalParameterNames.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				this.MyAdditionalParameterNames.Add(s);
			}

			MyAdditionalParameterValues.Clear();
			for (int i = 0; i < count; i++)
			{
				string s = MyBinaryReader.ReadString();
				this.MyAdditionalParameterValues.Add(s);
			}

			// '---Fittingparameter
			count = MyBinaryReader.ReadInt32();
			MyFitParameter.Clear();
			for (int i = 0; i < count; i++)
			{
				string name;
				double value;

				name = MyBinaryReader.ReadString();

				value = MyBinaryReader.ReadDouble();

				this.MyFitParameter.Add(name, value);
			}

			// '---TTraces (so heisst TimeTraces bei PririVik)
			//' hier gibt es keinen Try, deshalb ist dieses Format nicht 100% kompatibel zum Vorherigen.
			//        'Das ist auch absichtlich, da sonst die Gefahr besteht, dass die Daten falsch interpretiert werden 
			count = MyBinaryReader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				TPTimeTrace traceobj = new TPTimeTrace();
				traceobj.ReadFrom_NtpFormatVersion003(MyBinaryReader);
				this.AddTPTimeTrace(traceobj);
			}

			count = MyBinaryReader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				TPTimeTrace traceobj = new TPTimeTrace();
				traceobj.ReadFrom_NtpFormatVersion003(MyBinaryReader);
				this.MyTPTimeTraces.Add(traceobj);
			}
		}

		/// <summary>
		/// Reads, in the same order, the header fields that WriteToXL writes, using the parent
		/// project's shared reader. The EXPERIMENT tag written there is not read here, so the
		/// stream must already be positioned past it. No traces or runs are read.
		/// </summary>
		public void ReadFromXL()
		{
			Int64 timeStampStorage;
			this.MyBinaryReader = this.ParentProject.BinaryReader;
			timeStampStorage = this.MyBinaryReader.ReadInt64();
			this.MyTimeStamp = DateTime.FromBinary(timeStampStorage);
			this.MyCapScanID = this.MyBinaryReader.ReadUInt16();
			// Raw detector and LED numbers are kept as read; DetectorType and LedType interpret
			// them later.
			this.DetectorType_raw = MyBinaryReader.ReadInt32();
			this.LedType_raw = MyBinaryReader.ReadInt32();
			int count = MyBinaryReader.ReadInt32();
			this.MyInfoText.Clear();
			for (int i = 0; (i <= (count - 1)); i++)
			{
				string s;
				s = MyBinaryReader.ReadString();
				this.MyInfoText.Add(s);
			}

			this.MyName = MyBinaryReader.ReadString();
			this.MyConcentrationOne = MyBinaryReader.ReadDouble();
			this.MyWaveLengthExcitation = MyBinaryReader.ReadUInt16();
			this.MyWaveLengthFlourescence = MyBinaryReader.ReadUInt16();
			this.MyWavelengthIRLaser = MyBinaryReader.ReadUInt16();
			this.MyWarmUp = MyBinaryReader.ReadInt32();
			// A count of Int32 values follows; they are read and discarded only to keep the stream
			// aligned. WriteToXL puts two -1 values there.
			count = MyBinaryReader.ReadInt32();
			for ( int i = 0; (i <= (count - 1)); i++)
			{
				MyBinaryReader.ReadInt32();
			}
		}

		/// <summary>
		/// Replaces any existing entry, so a name never appears twice; e.g. setting "x" to 1.5 and
		/// then to 2.0 leaves only 2.0.
		/// </summary>
		public void SetFitParameter(string s, double d)
		{
			if (MyFitParameter.ContainsKey(s))
			{
				MyFitParameter.Remove(s);
			}
			MyFitParameter.Add(s, d);
		}

		/// <summary>
		/// Builds runs from the flat trace list, opening a new run each time the repeat number
		/// changes between neighbouring traces. Grouping is by change, not by value: repeat numbers
		/// 0,0,1,1,0 give three runs of 2, 2 and 1 traces.
		/// </summary>
		public void ToRuns()
		{
			//if the list of runs is already filled
			if (MyTPRuns.Count > 0)
			{
				return;
			}
			// The starting value 0xffff makes the first trace with any other repeat number open
			// the first run.
			ushort repeatNumber = 0xffff;
			TPRun r=null ;
			for (int i = 0; (i <= (MyTPTimeTraces.Count - 1)); i++)
			{
				if (MyTPTimeTraces[i].RepeatNumber != repeatNumber)
				{
					repeatNumber = MyTPTimeTraces[i].RepeatNumber;
					r = new TPRun(this);
					this.MyTPRuns.Add(r);
					r.DelayTimeRunRun = 0;
					r.DelayTimeRunTemp = 0;
					r.DelayTimeTTraceTTrace = 0;
					//versionsabhängig
					if ((r.LaserOffBefore == 0) && (MyTPTimeTraces[i].LaserFirstSwitchedOffTime != 0))
					{
						r.LaserOffBefore = (int)MyTPTimeTraces[i].LaserFirstSwitchedOffTime;
						r.LaserOnWhile = (int)MyTPTimeTraces[i].LaserSwitchedOnTime;
						r.LaserOffAfter = (int)MyTPTimeTraces[i].LaserSwitchedOffTime;
					}
					if ((r.LaserOffBefore == 0) && (MyLaserFirstSwitchedOffTime != 0))
					{
						r.LaserOffBefore = MyLaserFirstSwitchedOffTime;
						r.LaserOnWhile = this.MyLaserSwitchedOnTime;
						r.LaserOffAfter = MyLaserSwitchedOffTime;
					}
					// Power counts only within 1..100. The experiment's laser power is tried
					// first, and the trace's power only when that fails, e.g. experiment -1 and
					// trace 40 gives 40.
					if (r.LaserPower < 1 || r.LaserPower > 100)
					{
						if (MyLaserPower > 0 && MyLaserPower <= 100)
						{
							r.LaserPower = this.MyLaserPower;
						}
					}
					if (r.LaserPower < 1 || r.LaserPower > 100)
					{
						if (MyTPTimeTraces[i].LaserPower > 0 && MyTPTimeTraces[i].LaserPower <= 100)
						{
							if (r.LaserPower < 1 || r.LaserPower > 100)
							{
								if (MyTPTimeTraces[i].LaserPower > 0 && MyTPTimeTraces[i].LaserPower <= 100)
								{
									r.LaserPower = (int)MyTPTimeTraces[i].LaserPower;
								}
							}
						}
					}
					// LED power follows the same order: the experiment value first, the trace
					// value only as fallback.
					if (r.LedPower < 1 || r.LedPower > 100)
					{
						if (MyLedPower > 0 && MyLedPower <= 100)
						{
							r.LedPower = MyLedPower;
						}
					}
					if (r.LedPower < 1 || r.LedPower > 100)
					{
						if (MyTPTimeTraces[i].LedPower > 0 && MyTPTimeTraces[i].LedPower <= 100)
						{
							if ((r.LedPower < 1 || r.LedPower > 100) && (MyLedPower > 0 || MyLedPower <= 100))
							{
								r.LedPower = (int)MyTPTimeTraces[i].LedPower;
							}
						}
					}
					// Temperature, the control flag and the timestamp are taken from the run's
					// first trace only.
					r.Name = "";
					r.Temperature = MyTPTimeTraces[i].Temperature;
					r.TemperatureControlUsed = MyTPTimeTraces[i].TemperatureControlUsed;
					r.TimeStamp = MyTPTimeTraces[i].TimeStamp;
				}
				// Every trace, whether or not it opened the run, is appended to the current run
				// and linked back to it; the flat list itself is left in place.
				r.TimeTraces.Add(MyTPTimeTraces[i]);
				MyTPTimeTraces[i].ParentRun = r;
			}
		}

		/// <summary>
		/// When runs already exist, this renumbers instead of building: every trace in run i gets
		/// repeat number i, so the traces of the third run get 2. Without runs, it groups the flat
		/// list the way ToRuns does.
		/// </summary>
		public void ToRuns2()
		{
			if (MyTPRuns.Count > 0)
			{
				for (int i = 0; (i <= (MyTPRuns.Count - 1)); i++)
				{
					// A failure inside one run abandons the rest of that run's traces, but the
					// loop goes on with the next run.
					try
					{
						for (int j = 0; (j <= (MyTPRuns[i].NumberOfTimeTraces- 1)); j++)
						{
							MyTPRuns[i][j].RepeatNumber = (ushort)i;
						}
					}
					catch (Exception)
					{
						// nix
					}
				}
			}
			else
			{
				ushort repeatNumber = 0xffff;
				TPRun r=null;
				for (int i = 0; (i <= (MyTPTimeTraces.Count) - 1); i++)
				{
					if (MyTPTimeTraces[i].RepeatNumber != repeatNumber)
					{
						repeatNumber = MyTPTimeTraces[i].RepeatNumber;
						r = new TPRun(this);
						MyTPRuns.Add(r);
						r.DelayTimeRunRun = 0;
						r.DelayTimeRunTemp = 0;
						r.DelayTimeTTraceTTrace = 0;
						if ((r.LaserOffBefore == 0) && (MyTPTimeTraces[i].LaserFirstSwitchedOffTime != 0))
						{
							r.LaserOffBefore = (int)(MyTPTimeTraces[i].LaserFirstSwitchedOffTime);
							r.LaserOnWhile = (int)(MyTPTimeTraces[i].LaserSwitchedOnTime);
							r.LaserOffAfter = (int)MyTPTimeTraces[i].LaserSwitchedOffTime;
						}
						if ((r.LaserOffBefore == 0) && (MyLaserFirstSwitchedOffTime != 0))
						{
							r.LaserOffBefore = MyLaserFirstSwitchedOffTime;
							r.LaserOnWhile = MyLaserSwitchedOnTime;
							r.LaserOffAfter = MyLaserSwitchedOffTime;
						}
						// Unlike ToRuns, laser power here is taken only from the trace and never
						// from the experiment; LED power still prefers the experiment value.
						if (r.LaserPower < 1 || r.LaserPower > 100)
						{
							if (MyTPTimeTraces[i].LaserPower > 0 && MyTPTimeTraces[i].LaserPower <= 100)
							{
								r.LaserPower = (int)MyTPTimeTraces[i].LaserPower;
							}
						}
						if (r.LedPower < 1 || r.LedPower > 100)
						{
							if (MyLedPower > 0 && MyLedPower <= 100)
							{
								r.LedPower = MyLedPower;
							}
						}
						if (r.LedPower < 1 || r.LedPower > 100)
						{
							if (MyTPTimeTraces[i].LedPower > 0 && MyTPTimeTraces[i].LedPower <= 100)
							{
								r.LedPower = (int)MyTPTimeTraces[i].LedPower;
							}
						}
						r.Name = "";
						r.Temperature = MyTPTimeTraces[i].Temperature;
						r.TemperatureControlUsed = MyTPTimeTraces[i].TemperatureControlUsed;
						r.TimeStamp = MyTPTimeTraces[i].TimeStamp;
					}
					r.TimeTraces.Add(MyTPTimeTraces[i]);
					MyTPTimeTraces[i].ParentRun = r;
				}
			}
		}

		/// <summary>
		/// Writes the EXPERIMENT tag and then the header in the order ReadFromXL expects, through
		/// the parent project's writer. It then flushes so the bytes reach the underlying stream
		/// before anything else is written.
		/// </summary>
		public void WriteToXL()
		{
			this.MyBinaryWriter = this.MyParentProject.BinaryWriter;
			if (this.MyTimeStamp != null)
			{
				this.MyTimeStamp.ToBinary();
			}
			MyBinaryWriter.Write("EXPERIMENT");
			// ToBinary keeps the DateTime kind, so DateTime.FromBinary in ReadFromXL rebuilds the
			// same value.
			MyBinaryWriter.Write(this.MyTimeStamp.ToBinary());
			MyBinaryWriter.Write(this.MyCapScanID);
			MyBinaryWriter.Write(this.DetectorType_raw);
			MyBinaryWriter.Write(this.LedType_raw);
			int count = this.MyInfoText.Count;
			MyBinaryWriter.Write(count);
			for (int i = 0; (i <= (count - 1)); i++)
			{
				MyBinaryWriter.Write(this.MyInfoText[i]);
			}
			MyBinaryWriter.Write(this.MyName);
			MyBinaryWriter.Write(this.MyConcentrationOne);
			MyBinaryWriter.Write(this.MyWaveLengthExcitation);
			MyBinaryWriter.Write(this.MyWaveLengthFlourescence);
			MyBinaryWriter.Write(this.MyWavelengthIRLaser);
			MyBinaryWriter.Write(this.MyWarmUp);
			// Two placeholder Int32 values of -1 fill the trailing block that ReadFromXL skips.
			count = 2;
			MyBinaryWriter.Write(count);
			int temp = (-1);
			for (int i = 0; (i <= (count - 1)); i++)
			{
				MyBinaryWriter.Write(temp);
			}
			this.MyBinaryWriter.Flush();
		}

		/// <summary>
		/// Writes the flat-trace layout: header elements, fit parameters, then both trace lists,
		/// each trace in an element with a Number attribute counted from 0001. Info lines and
		/// additional parameters appear only when XmlVerbose is set.
		/// </summary>
		public void WriteXml(XmlWriter x)
		{
			x.WriteStartElement("Time");
			// The timestamp uses the current culture's default format, unlike the doubles, which
			// use the fixed '.' separator.
			x.WriteString(MyTimeStamp.ToString());
			x.WriteEndElement();

			if (this.XmlVerbose)
			{
				x.WriteStartElement("Infotext");
				for (int i= 0; (i < this.MyInfoText.Count); i++)
				{
					x.WriteStartElement("Line");
					x.WriteStartAttribute("Number");
					x.WriteString((i + 1).ToString("0000"));
					x.WriteEndAttribute();
					x.WriteString(MyInfoText[i]);
					x.WriteEndElement();
				}
				x.WriteEndElement();
			}
			x.WriteStartElement("Name");
			x.WriteString(MyName);
			x.WriteEndElement();
			x.WriteStartElement("Concentration");
			x.WriteString(MyConcentrationOne.ToString(this.ConvertToDoubleInfo));
			x.WriteEndElement();
			x.WriteStartElement("ProjectsOldName");
			x.WriteString(this.MyProjectsOldName);
			x.WriteEndElement();
			x.WriteStartElement("ProjectType");
			x.WriteString(this.MyProjectType.ToString());
			x.WriteEndElement();
			x.WriteStartElement("WaveLengthExcitation");
			x.WriteString(this.MyWaveLengthExcitation.ToString());
			x.WriteEndElement();
			x.WriteStartElement("WaveLengthFlourescence");
			x.WriteString(this.MyWaveLengthFlourescence.ToString());
			x.WriteEndElement();
			x.WriteStartElement("WavelengthIRLaser");
			x.WriteString(this.MyWavelengthIRLaser.ToString());
			x.WriteEndElement();
			x.WriteStartElement("LaserPower");

			x.WriteString(MyLaserPower.ToString());

			x.WriteEndElement();
			x.WriteStartElement("LedPower");

			x.WriteString(MyLedPower.ToString());

			x.WriteEndElement();
			x.WriteStartElement("LaserFirstSwitchedOffTime");

			x.WriteString(MyLaserFirstSwitchedOffTime.ToString());

			x.WriteEndElement();

			x.WriteStartElement("LaserSwitchedOffTime");

			x.WriteString(MyLaserSwitchedOffTime.ToString());

			x.WriteEndElement();
			x.WriteStartElement("LaserSwitchedOnTime");

			x.WriteString(MyLaserSwitchedOnTime.ToString());

			x.WriteEndElement();

			if (XmlVerbose)
			{
				x.WriteStartElement("Additional_Parameters");
				for (int i = 0; (i <= (this.MyAdditionalParameterNames.Count - 1)); i++)
				{
					// Parameter names become element names as they stand, so XmlWriter throws if a
					// name is not a valid XML name, e.g. one containing a space. The same applies
					// to the fit parameter names below.
					x.WriteStartElement(this.MyAdditionalParameterNames[i]);
					x.WriteString(this.MyAdditionalParameterValues[i]);
					x.WriteEndElement();
				}
				x.WriteEndElement();
			}
			x.WriteStartElement("Fitting_Parameters");
            Dictionary<string, double>.KeyCollection keys = this.MyFitParameter.Keys;
			int count = keys.Count;
			for (int i = 0; i < count; i++)
			{
				string name;
				double value;

				// ElementAt walks the key collection from its start for each index, so parameters
				// come out in the dictionary's enumeration order, not sorted by name.
				name = keys.ElementAt<string>(i);

				value = MyFitParameter[name];

				x.WriteStartElement(name);

				x.WriteString(value.ToString(this.ConvertToDoubleInfo));

				x.WriteEndElement();

			}
			x.WriteEndElement();
			x.WriteStartElement("TimeTraces");
			for (int i = 0; (i <= (this.MyTPTimeTraces.Count - 1)); i++)
			{
				x.WriteStartElement("TimeTrace");
				x.WriteStartAttribute("Number");
				x.WriteString((i + 1).ToString("0000"));
				x.WriteEndAttribute();
				MyTPTimeTraces[i].WriteXml(x);
				x.WriteEndElement();
			}
			x.WriteEndElement();
			// TimeTraces2 is always written, as an empty element when the list has no traces.
			x.WriteStartElement("TimeTraces2");
			for (int i = 0; (i <= (this.MyTPTimeTraces2.Count - 1)); i++)
			{
				x.WriteStartElement("TimeTrace");
				x.WriteStartAttribute("Number");
				x.WriteString((i + 1).ToString("0000"));
				x.WriteEndAttribute();
				MyTPTimeTraces2[i].WriteXml(x);
				x.WriteEndElement();
			}
			x.WriteEndElement();
		}

		/// <summary>
		/// Writes the run-based layout: header fields including CapScanID, the raw detector and LED
		/// numbers and WarmUp, then each run through TPRun.WriteXml5 inside a numbered Run element.
		/// Traces appear only through runs, so a file read into the flat list exports no traces
		/// unless ToRuns or ToRuns2 has been called first.
		/// </summary>
		public void WriteXml5(XmlWriter x)
		{
			x.WriteStartElement("Time");
			x.WriteString(MyTimeStamp.ToString());
			x.WriteEndElement();

			x.WriteStartElement("CapScanID");
			x.WriteString(MyCapScanID.ToString());
			x.WriteEndElement();

			x.WriteStartElement("DetectorType");
			// Raw integers are written instead of the version-gated enum values, so this output
			// does not consult ParentProject.
			x.WriteString(DetectorType_raw.ToString());
			x.WriteEndElement();

			x.WriteStartElement("LedType");
			x.WriteString(LedType_raw.ToString());
			x.WriteEndElement();

			if (this.XmlVerbose)
			{
				x.WriteStartElement("Infotext");
				for (int i = 0; (i < this.MyInfoText.Count); i++)
				{
					x.WriteStartElement("Line");
					x.WriteStartAttribute("Number");
					x.WriteString((i + 1).ToString("0000"));
					x.WriteEndAttribute();
					x.WriteString(MyInfoText[i]);
					x.WriteEndElement();
				}
				x.WriteEndElement();
			}

			x.WriteStartElement("Name");
			x.WriteString(MyName);
			x.WriteEndElement();

			x.WriteStartElement("Concentration");
			x.WriteString(MyConcentrationOne.ToString(this.ConvertToDoubleInfo));
			x.WriteEndElement();

			x.WriteStartElement("WaveLengthExcitation");
			x.WriteString(this.MyWaveLengthExcitation.ToString());
			x.WriteEndElement();
			x.WriteStartElement("WaveLengthFlourescence");
			x.WriteString(this.MyWaveLengthFlourescence.ToString());
			x.WriteEndElement();
			x.WriteStartElement("WavelengthIRLaser");
			x.WriteString(this.MyWavelengthIRLaser.ToString());
			x.WriteEndElement();
			x.WriteStartElement("WarmUp");
			x.WriteString(this.MyWarmUp.ToString());
			x.WriteEndElement();

			if (this.XmlVerbose)
			{
				x.WriteStartElement("Dummy");
				x.WriteString("0");
				x.WriteEndElement();
			}

			x.WriteStartElement("Runs");
			for (int i = 0; (i <= (this.MyTPRuns.Count - 1)); i++)
			{
				x.WriteStartElement("Run");
				x.WriteStartAttribute("Number");
				x.WriteString((i + 1).ToString("0000"));
				x.WriteEndAttribute();
				this.MyTPRuns[i].WriteXml5(x);
				x.WriteEndElement();
			}
			x.WriteEndElement();
		}

		#endregion
	}
	#endregion
}
