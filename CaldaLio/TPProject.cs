/*
 * Holds a project's header fields, info text, experiments and capillary scans, and moves them to
 * and from the binary NTP file and an XML export. ReadAnyNtpFileFormatFromFile picks a reader from
 * the third header version number: versions 1 to 3 read a counted list of experiments, while
 * version 5 scans the rest of the file for keyword strings and hangs each block under the last
 * experiment, run or capillaries object added. Writing needs WriteToXLOpen first, then WriteToXL
 * or a whole-project write, and WriteToXLClose last. Child objects get this project as
 * ParentProject, and the reader and writer are exposed as properties. Static helpers keep typed
 * values in info text as prefix=value lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Globalization;

namespace CaldaLio
{
	/// <summary>
	/// TimePoint project...
	/// </summary>
	public class TPProject
	{

		/// <summary>
		/// Written as the first four bytes by WriteToXL; GetNtpFileFormatVersionFromFile returns
		/// null for a file that does not start with it.
		/// </summary>
		public const UInt32 CMagicNumber = 0xA1871ABC;
		/// <summary>
		/// WriteToXL always writes this version, whatever version was read into the project.
		/// </summary>
		public static readonly UInt16[]
			CVersionOfNtpFileFormatOutput = new UInt16[] { 0, 1, 5 };

		/// <summary>
		/// Binary reading
		/// </summary>
		private BinaryReader MyBinaryReader = null;
		/// <summary>
		/// Binary writing
		/// </summary>
		private BinaryWriter MyBinaryWriter = null;
		private FileStream MyFileStream = null;
		private XmlWriter MyXmlWriter = null;
		/// <summary>
		/// Set by AddPointToLastTimeTrace; in this class it is cleared only through the
		/// NewPointsSinceLastSaving setter.
		/// </summary>
		private bool MyNewPointsSinceLastSaving = false;
		private bool TheLastCapillariesNotSavedYet = false;
		/// <summary>
		/// This starts as a copy of the static output array; reading a file overwrites
		/// only this project's copy.
		/// </summary>
		public UInt16[] VersionOfNtpFileFormat = (UInt16[])CVersionOfNtpFileFormatOutput.Clone();
		/// <summary>
		/// Both AddTPExperiment overloads update this, and the version 5 reader adds runs and
		/// traces under it.
		/// </summary>
		private TPExperiment TheLastExperiment = null;
		/// <summary>
		/// Set by AddCapillaries; the version 5 reader fills the scan it points to.
		/// </summary>
		private Capillaries TheLastCapillaries = null;

		/// <summary>
		/// These header strings stay "unknown" until set or read from a file.
		/// </summary>
		private string MyDirectory = "unknown";
		private string MyPath = "unknown";
		private string MyName = "unknown";
		private string MyUserName = "unknown";
		private List<string> MyInfoText = new List<string>();
		public List<TPExperiment> MyTPExperiments = new List<TPExperiment>();
		public List<Capillaries> MyCapillaries = new List<Capillaries>();
		/// <summary>
		/// List of temporary files to delete after opening (e.g. from zip files)
		/// </summary>
		private List<string> TemporyFiles = new List<string>();

		//---------------------------------------------------------- 

		public TPProject() { }

		//---------------------------------------------------------- 

		public TPProject(string path)
		{
			MyPath = path;
		}

		//---------------------------------------------------------- 

		public TPProject(string path, string name)
		{
			MyPath = path;
			MyName = name;
		}

		//---------------------------------------------------------- 

		public TPExperiment this[int index]
		{
			get
			{
				// An index out of range gives null rather than an exception.
				if ((index > -1) && (index < MyTPExperiments.Count))
				{
					return MyTPExperiments[index];
				}
				else return null;
			}
		}

		//---------------------------------------------------------- 

		private void AddCapillaries()
		{
			Capillaries c = new Capillaries();
			MyCapillaries.Add(c);
			this.TheLastCapillaries = c;
			c.ParentProject = this;
		}

		//---------------------------------------------------------- 

		public void AddInfoText(string l)
		{
			MyInfoText.Add(l);
		}

		//---------------------------------------------------------- 

		public int AddTimeTraceToLastExperiment()
		{
			TPTimeTrace t = new TPTimeTrace();
			return AddTimeTraceToLastExperiment(t);
		}

		//---------------------------------------------------------- 

		public int AddTimeTraceToLastExperiment(TPTimeTrace trace)
		{
			// With no experiments e is -1, the trace is dropped and -1 is returned; otherwise the
			// result is the index of the experiment that took the trace.
			int e = MyTPExperiments.Count - 1;
			if (e > -1)
			{
				MyTPExperiments[e].AddTPTimeTrace(trace);
			}
			return e;
		}

		//---------------------------------------------------------- 

		public int AddPointToLastTimeTrace(double x, double y)
		{
			int e = MyTPExperiments.Count - 1;
			int r;
			int t;
			if (e > -1)
			{
				TPExperiment tpexp = MyTPExperiments[e];
				// The point goes to the last trace of the last run of the last experiment, and -1
				// is returned if any of these is missing.
				r = tpexp.NumberOfRuns - 1;
				if (r > -1)
				{
					TPRun run = tpexp[r];
					t = run.NumberOfTimeTraces - 1;
					TPTimeTrace timetrace = new TPTimeTrace();
					if (t > -1)
					{
						timetrace = run[t];
					}
					else return -1;
					timetrace.AddTPPoint2(x, y);
					// Marks the project as changed since the last save.
					MyNewPointsSinceLastSaving = true;
				}
				else return -1;
			}
			else return -1;
			// Gives the product of the three last indices, e.g. experiment 1, run 2, trace 3 gives
			// 6, and any index of 0 gives 0.
			return r * e * t;
		}

		//---------------------------------------------------------- 

		public int AddPointToLastTimeTrace(TPPoint2 p)
		{
			return AddPointToLastTimeTrace(p.t, p.f);
		}

		//---------------------------------------------------------- 

		public void AddTPExperiment()
		{
			TPExperiment TPExperi = new TPExperiment();
			TPExperi.ParentProject = this;
			MyTPExperiments.Add(TPExperi);
			TheLastExperiment = TPExperi;
			TPExperi.ParentProject = this;
		}

		//---------------------------------------------------------- 

		public void AddTPExperiment(TPExperiment tpe)
		{
			MyTPExperiments.Add(tpe);
			TheLastExperiment = tpe;
			tpe.ParentProject = this;
		}

		//---------------------------------------------------------- 

		/// <summary>
		/// Delete list of temporary files.
		/// </summary>
		public void DeleteTemporyFiles()
		{
			for (int i = 0; i < TemporyFiles.Count; i++)
			{
				// File.Delete does not throw when a path does not exist.
				File.Delete(TemporyFiles[i]);
			}
		}

		//----------------------------------------------------------

		public string[] GetInfotext()
		{
			int a = MyInfoText.Count;
			// Returns a copy, so callers cannot change the stored info text through the array.
			string[] s = new string[a];
			for (int i = 0; i < a; i++)
			{
				s[i] = MyInfoText[i];
			}
			return s;
		}

		//----------------------------------------------------------

		/// <summary>Check for each experiment, whether there is only one laser power for all of the traces in it</summary>
		public bool JustOneProjectOneLaserPower()
		{
			// More than one experiment counts as false; otherwise each run's laser power must lie
			// within 1e-4 of the first, so 10.00005 against 10.0 passes.
			if (this.NumberOfExperiments > 1) return false;
			// Throws when the project has no experiment or the first experiment has no run.
			double laserPowerFirst = MyTPExperiments[0][0].LaserPower;
			for (int i = 1; i < MyTPExperiments[0].NumberOfRuns; i++)
			{
				if (Math.Abs(laserPowerFirst - (MyTPExperiments[0][i].LaserPower)) > 1.0e-4) return false;
			}
			return true;
		}

		//----------------------------------------------------------

		/// <summary>Check whether the project holds only one run</summary>
		public bool JustOneProjectOneRun()
		{
			int runNumberFirst;
			// For version 5 the runs of all experiments are counted, and zero runs also gives
			// true.
			if (VersionOfNtpFileFormat[2] == 5)
			{
				int allRuns = 0;
				for (int i = 0; i < this.NumberOfExperiments; i++)
				{
					allRuns += MyTPExperiments[i].NumberOfRuns;
				}
				if (allRuns > 1) return false;
				return true;
			}
			else
			{
				if (this.NumberOfExperiments > 1) return false;
				// Older files keep runs as repeat numbers on traces, so every trace in the single
				// experiment must share the first trace's number; indexing the first experiment
				// throws when the list is empty.
				runNumberFirst = MyTPExperiments[0].GetTimeTraceInExperimentByIndex(0).RepeatNumber;
				for (int i = 1; i < MyTPExperiments[0].NumberOfTimeTraces; i++)
				{
					if (MyTPExperiments[0].GetTimeTraceInExperimentByIndex(i).RepeatNumber != runNumberFirst) return false;
				}
				return true;
			}
		}
		//----------------------------------------------------------

		public bool LastCapillariesNotSavedYet
		{
			get { return this.TheLastCapillariesNotSavedYet; }
			set { this.TheLastCapillariesNotSavedYet = value; }
		}
		//----------------------------------------------------------

		public static UInt16[] GetNtpFileFormatVersionFromFile(string fileName, System.IO.FileAccess fileAccess = FileAccess.Read)
		{
			// FileShare.ReadWrite lets the version be read while WriteToXLOpen holds the file open
			// for writing.
			using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, fileAccess, System.IO.FileShare.ReadWrite))
			{
				// Ten bytes are the four-byte magic number plus three two-byte version numbers.
				if (fs.Length < 10) return null;
				System.IO.BinaryReader fr = new System.IO.BinaryReader(fs);
				UInt32 magicNumber = fr.ReadUInt32();
				if (magicNumber != TPProject.CMagicNumber)
				{ return null; }
				UInt16[] versionOfNtpFileFormat = new UInt16[3]
				 { 
					 fr.ReadUInt16(), 
					 fr.ReadUInt16(), 
					 fr.ReadUInt16() 
				 };
				fr.Close();
				fs.Close();
				return versionOfNtpFileFormat;
			}
		}

		//----------------------------------------------------------
		/// <summary>
		/// View own .NTP file format 0.0.1
		/// </summary>
		public void ReadAnyNtpFileFormatFromFile(string path)
		{ // the main non-depreciated reader, invoked at opening each project ...
			// This path is replaced by the one stored in the file a few reads later.
			this.MyPath = path;
			using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
			{
				this.MyBinaryReader = new System.IO.BinaryReader(fs);
				UInt32 magicNumber = MyBinaryReader.ReadUInt32();
				// Fills only this project's copy of the version array.
				VersionOfNtpFileFormat[0] = MyBinaryReader.ReadUInt16();
				VersionOfNtpFileFormat[1] = MyBinaryReader.ReadUInt16();
				VersionOfNtpFileFormat[2] = MyBinaryReader.ReadUInt16();
				// ReadString reads the length-prefixed strings that Write(string) produces in
				// WriteToXL, in the same order.
				this.MyDirectory = MyBinaryReader.ReadString();
				int infotextLength = MyBinaryReader.ReadInt32();
				// Info text is replaced, but experiments read below are appended to those already
				// in the project.
				this.MyInfoText.Clear();
				for (int i = 0; i < infotextLength; i++)
				{
					string l = MyBinaryReader.ReadString();
					this.AddInfoText(l);
				}
				this.MyName = MyBinaryReader.ReadString();
				this.MyPath = MyBinaryReader.ReadString();
				this.MyUserName = MyBinaryReader.ReadString();
				// Versions 1 to 3 read an experiment count and then hand each experiment the
				// reader; other versions except 5 read nothing past the header.
				if (VersionOfNtpFileFormat[2].Equals((UInt16)1))
				{
					int NumberOfExpos = MyBinaryReader.ReadInt32();
					for (int i = 0; i < NumberOfExpos; i++)
					{
						TPExperiment expo = new TPExperiment();
						expo.ReadFrom_NtpFormatVersion001(MyBinaryReader);
						this.AddTPExperiment(expo);
					}
				}
				else if (VersionOfNtpFileFormat[2].Equals((UInt16)2))
				{
					int NumberOfExpos = MyBinaryReader.ReadInt32();
					for (int i = 0; i < NumberOfExpos; i++)
					{
						TPExperiment expo = new TPExperiment();
						expo.ReadFrom_NtpFormatVersion002(MyBinaryReader);
						this.AddTPExperiment(expo);
					}
				}
				else if (VersionOfNtpFileFormat[2].Equals((UInt16)3))
				{
					int NumberOfExpos = MyBinaryReader.ReadInt32();
					for (int i = 0; i < NumberOfExpos; i++)
					{
						TPExperiment expo = new TPExperiment();
						expo.ReadFrom_NtpFormatVersion003(MyBinaryReader);
						this.AddTPExperiment(expo);
					}
				}
				else if (VersionOfNtpFileFormat[2].Equals((UInt16)5))
				{
					try
					{
						// An exception ends the scan, and everything read before it stays in the
						// project.
						this.ReadFrom_NtpFormatVersion005();
					}
					catch (Exception)
					{
					}
				}
				MyBinaryReader.Close();
				fs.Close();
			}
			// ToRuns2 is called on every experiment after the file is closed, including any that
			// were in the project before reading.
			for (int i = 0; i < this.NumberOfExperiments; i++) this[i].ToRuns2();
		} //ReadAnyNtpFileFormatFromFile(string path)
		//---------------------------------------------------------- 
		/// <summary>
		/// View own .NTP file format 0.0.5
		/// </summary>
		private void ReadFrom_NtpFormatVersion005()
		{
			string teststring = "";
			Int64 stringPosition = -1;
			// Scans byte by byte: it tries a length-prefixed string at each position, hands a
			// matching keyword block to a new child, and otherwise moves one byte past where it
			// started.
			while (MyBinaryReader.BaseStream.Position < MyBinaryReader.BaseStream.Length)
			{
				stringPosition = MyBinaryReader.BaseStream.Position;
				try
				{
					// Resetting before each read keeps a failed read from repeating the previous
					// keyword.
					teststring = " ";
					teststring = BinaryReader.ReadString();
				}
				catch { }
				if (teststring.Trim().Equals("EXPERIMENT"))
				{
					// The new experiment's ParentProject is set before ReadFromXL reads its block
					// from the current position.
					this.AddTPExperiment();
					LastExperiment.ReadFromXL();
				}
				else if (teststring.Trim().Trim().Equals("CAPILLARIESSCAN"))
				{
					this.AddCapillaries();
					LastCapillaries.ReadFromXL();
				}
				else if (teststring.Trim().Equals("RUN"))
				{
					// A RUN block needs an earlier EXPERIMENT and a TIMETRACE needs an earlier
					// RUN; otherwise the null reference throws and ends the read.
					LastExperiment.AddTPRun();
					LastExperiment.LastRun.ReadFromXL();

				}
				else if (teststring.Trim().Equals("TIMETRACE"))
				{
					LastExperiment.LastRun.AddTimeTrace();
					LastExperiment.LastRun.LastTimeTrace.ReadFromXL();
				}
				else
				{
					// Restarts one byte past the failed string's start, so a keyword at any offset
					// is found.
					MyBinaryReader.BaseStream.Seek(stringPosition + 1, SeekOrigin.Begin);
				}
			}


		}
		//----------------------------------------------------------
		public void ReadFrom_NtpFormatVersion005_Close()
		{
			this.MyBinaryReader.Close();
			this.MyFileStream.Close();
		}
		//----------------------------------------------------------
		/// <summary>
		///  View own .NTP file format 0.0.5	//binary writing..
		/// </summary>
		public void WriteToXL()
		{
			// The header order (magic number, three version numbers, directory, info text count
			// and lines, name, path, user name) matches what ReadAnyNtpFileFormatFromFile reads.
			this.MyBinaryWriter.Write(CMagicNumber);
			this.MyBinaryWriter.Write((UInt16)CVersionOfNtpFileFormatOutput[0]);
			this.MyBinaryWriter.Write((UInt16)CVersionOfNtpFileFormatOutput[1]);
			this.MyBinaryWriter.Write((UInt16)CVersionOfNtpFileFormatOutput[2]);
			this.MyBinaryWriter.Write(this.MyDirectory);
			int infotextLength = this.MyInfoText.Count;
			this.MyBinaryWriter.Write(infotextLength);
			for (int i = 0; i < infotextLength; i++)
			{
				this.MyBinaryWriter.Write(this.MyInfoText[i]);
			}
			this.MyBinaryWriter.Write(this.MyName);
			this.MyBinaryWriter.Write(this.MyPath);
			this.MyBinaryWriter.Write(this.MyUserName);
			// Flushing here makes the header reach the stream even when no child block follows.
			this.MyBinaryWriter.Flush();
		}

		//---------------------------------------------------------- 

		/// <summary>
		///  View own .NTP file format 0.0.5	//binary writing..
		/// </summary>
		public void WriteToXLAll()
		{
			// Writes the header, each experiment's own block and each capillaries block, but not
			// runs or traces separately.
			this.WriteToXL();
			for (int i = 0; i < this.NumberOfExperiments; i++)
			{
				this.MyTPExperiments[i].WriteToXL();
			}
			for (int i = 0; i < NumberOfCapillaries; i++)
			{
				this.MyCapillaries[i].WriteToXL();
			}
			// The whole project ends here, so bytes left from a longer earlier save are cut off.
			this.MyBinaryWriter.BaseStream.SetLength(this.MyBinaryWriter.BaseStream.Position);
		}

		//---------------------------------------------------------- 

		/// <summary>
		///  Write entire project with all experiments, runs, and time traces, and points.
		/// </summary>
		public void WriteToXLAll2Rec()
		{
			// Each experiment is followed by its runs, and each run by its traces, the order the
			// version 5 reader needs to attach runs to the last experiment and traces to the last
			// run.
			this.WriteToXL();
			for (int i = 0; i < this.NumberOfExperiments; i++)
			{
				this.MyTPExperiments[i].WriteToXL();
				for (int j = 0; j < this.MyTPExperiments[i].NumberOfRuns; j++)
				{
					MyTPExperiments[i][j].WriteToXL();
					for (int k = 0; k < MyTPExperiments[i][j].NumberOfTimeTraces; k++)
					{
						MyTPExperiments[i][j][k].WriteToXL();
					}
				}
			}
			for (int i = 0; i < NumberOfCapillaries; i++)
			{
				this.MyCapillaries[i].WriteToXL();
			}
			// Cuts the file at the end of this write, as in WriteToXLAll.
			this.MyBinaryWriter.BaseStream.SetLength(this.MyBinaryWriter.BaseStream.Position);
		}

		//---------------------------------------------------------- 

		/// <summary>
		/// Writing only the last capillaries scan measured at actual time..
		/// </summary>
		public void WriteXLCapillaries()
		{
			// Throws when there is no capillaries scan; it writes at the writer's current
			// position, so WriteToXLPositioning(SeekOrigin.End) first can append it.
			MyCapillaries[MyCapillaries.Count - 1].WriteToXL();
		}
		//---------------------------------------------------------- 

		public void WriteToXLClose()
		{
			// Flushes before closing so buffered bytes reach the file.
			this.MyBinaryWriter.BaseStream.Flush();
			this.MyBinaryWriter.Close();
			this.MyFileStream.Close();
		}
		//---------------------------------------------------------- 

		public void WriteToXLOpen()
		{
			string path = this.MyPath;
			// OpenOrCreate does not truncate, so the file can be written on at its end; the
			// whole-project writes cut off what lies beyond their end.
			this.MyFileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
			// With ASCII encoding, non-ASCII characters in strings are written as '?', and the
			// bytes stay valid for the reader's default UTF-8.
			MyBinaryWriter = new BinaryWriter(MyFileStream, System.Text.Encoding.ASCII);
		}
		//---------------------------------------------------------- 

		public void WriteToXLPositioning(System.IO.SeekOrigin s)
		{
			// Offset 0 from the origin: Begin rewinds to rewrite the file, End places the writer
			// at the end to append.
			this.MyBinaryWriter.BaseStream.Seek(0, s);
		}
		//---------------------------------------------------------- 

		public void WriteXML(string path)
		{
			// The document is written with standalone set to true.
			this.MyXmlWriter = new XmlTextWriter(path, System.Text.Encoding.UTF8);
			MyXmlWriter.WriteStartDocument(true);
			MyXmlWriter.WriteStartElement("NTSProjectData");
			MyXmlWriter.WriteStartElement("Directory");
			MyXmlWriter.WriteString(MyDirectory);
			MyXmlWriter.WriteEndElement();
			MyXmlWriter.WriteStartElement("Path");
			MyXmlWriter.WriteString(MyPath);
			MyXmlWriter.WriteEndElement();
			MyXmlWriter.WriteStartElement("Name");
			MyXmlWriter.WriteString(MyName);
			MyXmlWriter.WriteEndElement();
			MyXmlWriter.WriteStartElement("Username");
			MyXmlWriter.WriteString(MyUserName);
			MyXmlWriter.WriteEndElement();
			MyXmlWriter.WriteStartElement("Version");
			// Uses the version held by this project, e.g. "0.1.5", not the fixed output version.
			MyXmlWriter.WriteString(VersionOfNtpFileFormat[0].ToString() + "." +
					VersionOfNtpFileFormat[1].ToString() + "." +
					VersionOfNtpFileFormat[2].ToString());
			MyXmlWriter.WriteEndElement();

			MyXmlWriter.WriteStartElement("Infotext");
			for (int a = 0; a < MyInfoText.Count; a++)
			{
				MyXmlWriter.WriteStartElement("Line");
				MyXmlWriter.WriteStartAttribute("Number");
				// Info text lines are numbered from 1 with four digits, e.g. "0001", while
				// experiments and scans below are numbered from 0.
				MyXmlWriter.WriteString((a + 1).ToString("0000"));
				MyXmlWriter.WriteEndAttribute();
				MyXmlWriter.WriteString(MyInfoText[a]);
				MyXmlWriter.WriteEndElement();
			}
			MyXmlWriter.WriteEndElement();
			MyXmlWriter.WriteStartElement("Experiments");

			for (int a = 0; a < MyTPExperiments.Count; a++)
			{
				MyXmlWriter.WriteStartElement("Experiment");
				MyXmlWriter.WriteStartAttribute("Number");
				MyXmlWriter.WriteString(a.ToString());
				MyXmlWriter.WriteEndAttribute();
				MyTPExperiments[a].WriteXml5(MyXmlWriter);
				MyXmlWriter.WriteEndElement();
			}

			MyXmlWriter.WriteEndElement();
			// Capillary scans are exported only when the third version number is 5.
			if (VersionOfNtpFileFormat[2].Equals((UInt16)5))
			{
				MyXmlWriter.WriteStartElement("CapScans");
				for (int a = 0; a < MyCapillaries.Count; a++)
				{
					MyXmlWriter.WriteStartElement("CapScan");
					MyXmlWriter.WriteStartAttribute("Number");
					MyXmlWriter.WriteString(a.ToString());
					MyXmlWriter.WriteEndAttribute();
					MyCapillaries[a].WriteXMLXL(MyXmlWriter);
					MyXmlWriter.WriteEndElement();
				}
				MyXmlWriter.WriteEndElement();
			}

			MyXmlWriter.WriteEndElement();
			MyXmlWriter.WriteEndDocument();
			MyXmlWriter.Close();
		}

		//---------------------------------------------------------- 

		public bool NewPointsSinceLastSaving
		{
			get { return MyNewPointsSinceLastSaving; }
			set { MyNewPointsSinceLastSaving = value; }
		}
		//---------------------------------------------------------- 

		public string Path
		{
			get { return MyPath; }
			set { MyPath = value; }
		}

		//---------------------------------------------------------- 

		public string Directory
		{
			get { return MyDirectory; }
			set { MyDirectory = value; }
		}

		//---------------------------------------------------------- 

		public TPExperiment LastExperiment
		{
			get
			{
				return TheLastExperiment;
			}
		}

		public Capillaries LastCapillaries
		{
			get
			{
				return this.TheLastCapillaries;
			}
		}

		//---------------------------------------------------------- 

		public string Name
		{
			get { return MyName; }
			set { MyName = value; }
		}

		//---------------------------------------------------------- 

		public int NumberOfExperiments
		{
			get { return MyTPExperiments.Count; }
		}

		//---------------------------------------------------------- 

		public int NumberOfCapillaries
		{
			get
			{ return this.MyCapillaries.Count; }
		}

		//---------------------------------------------------------- 

		public string UserName
		{
			get { return MyUserName; }
			set { MyUserName = value; }
		}

		//---------------------------------------------------------- 

		public BinaryReader BinaryReader
		{
			get { return MyBinaryReader; }
		}

		//---------------------------------------------------------- 

		public BinaryWriter BinaryWriter
		{
			get { return MyBinaryWriter; }
		}

		//---------------------------------------------------------- 

		/// <summary>
		/// Compares two file format versions on their last, then their middle number.
		/// </summary>
		public static int CompareVersion(UInt16[] verA, params UInt16[] verB)
		{
			// Only the last and middle numbers are compared, and the first is ignored, e.g.
			// {0,1,5} against {0,2,3} gives 1 because 5 > 3; params allows CompareVersion(v, 0, 1,
			// 5).
			if (verA[2] > verB[2]) return 1;
			if (verA[2] < verB[2]) return -1;
			if (verA[1] > verB[1]) return 1;
			if (verA[1] < verB[1]) return -1;
			return 0;
		}

		/// <summary>
		/// fetches from a list of info text strings a value on a prefixed line and
		/// interprete the value as a string. Used for retrieval of metadata from info text entered by the user.
		/// </summary>
		/// <param name="prefix"></param>
		/// <param name="listOfInfoTextStrings"></param>
		/// <returns></returns>
		public static String GetInfoTextValue_String(string prefix, IList<string> listOfInfoTextStrings)
		{
			// The first line in list order that starts with "prefix=" wins, e.g. "Gain=12" gives
			// "12" for prefix "Gain"; "Gain = 12" does not match.
			string prefixWithDelimiter = prefix + "=";
			List<string> keepThese = listOfInfoTextStrings.Where((string t) => t.StartsWith(prefixWithDelimiter, StringComparison.InvariantCulture)).ToList<String>();
			if (keepThese.Count == 0) return null;
			return keepThese.First().Remove(0, prefixWithDelimiter.Length);
		}

		public static void SetInfoTextValue_String(string prefix, string sVal, IList<string> listOfInfoTextStrings)
		{
			// All old lines for the prefix are removed and the new one is added at the end; a null
			// value only clears.
			TPProject.ClearInfoTextValue(prefix, listOfInfoTextStrings);
			if (sVal == null) return;
			listOfInfoTextStrings.Add(prefix + "=" + sVal);
		}

		//----------------------------------------------------------

		private static void ClearInfoTextValue(string prefix, IList<string> listOfInfoTextStrings)
		{
			string prefixWithDelimiter = prefix + "=";
			// A read-only list is left unchanged.
			if (listOfInfoTextStrings.IsReadOnly) return;
			// Walks backwards so RemoveAt does not shift entries not yet checked.
			for (int i = listOfInfoTextStrings.Count - 1; i >= 0; i--)
			{
				if (listOfInfoTextStrings[i].StartsWith(prefixWithDelimiter, StringComparison.InvariantCulture)) listOfInfoTextStrings.RemoveAt(i);
			}
		}

		//----------------------------------------------------------

		public static Int32? GetInfoTextValue_Int32(string prefix, IList<string> listOfInfoTextStrings)
		{
			string vAsString = TPProject.GetInfoTextValue_String(prefix, listOfInfoTextStrings);
			if (vAsString == null) return null;
			int val;
			// Parsing uses the invariant culture, so a value like "12.5" or an empty value gives
			// null.
			if (!Int32.TryParse(vAsString, NumberStyles.Integer, CultureInfo.InvariantCulture, out val)) return null;
			return val;
		}

		public static void SetInfoTextValue_Int32(string prefix, Int32? iVal, IList<string> listOfInfoTextStrings)
		{
			string iValAsStr;
			if (!iVal.HasValue) iValAsStr = null;
			else iValAsStr = ((int)iVal).ToString(CultureInfo.InvariantCulture);
			TPProject.SetInfoTextValue_String(prefix, iValAsStr, listOfInfoTextStrings);
		}

		//----------------------------------------------------------

		public static Boolean? GetInfoTextValue_bool(string prefix, IList<string> listOfInfoTextStrings)
		{
			Int32? i32 = TPProject.GetInfoTextValue_Int32(prefix, listOfInfoTextStrings);
			if (!i32.HasValue) return null;
			// Any nonzero integer counts as true, e.g. "Flag=2"; text that is not an integer gives
			// null.
			return (((int)i32 == 0) ? false : true);
		}

		public static void SetInfoTextValue_bool(string prefix, Boolean? bVal, IList<string> listOfInfoTextStrings)
		{
			Int32? i32;
			// Stored as 1 or 0, and null removes the entry.
			if (bVal == true) i32 = 1;
			else if (bVal == false) i32 = 0;
			else i32 = null;
			TPProject.SetInfoTextValue_Int32(prefix, i32, listOfInfoTextStrings);
		}
	}//class TPProject
}
