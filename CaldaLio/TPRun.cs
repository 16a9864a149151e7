/*
 * Holds one measurement run: its LED and laser settings, laser timing and delay values, name,
 * temperature, and the ordered list of time traces it owns. Traces join a run through
 * AddTimeTrace, which also sets the trace's back-reference to the run, so a run can find its own
 * position in the parent experiment. Static helpers work on lists of runs to collect distinct
 * power values, flatten, count, sort or locate traces. The settings are saved and loaded in one
 * fixed field order through the parent project's binary reader and writer, and XML output writes
 * the settings followed by each trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CaldaLio
{
   public class TPRun
   {
      /// <summary>
      /// Set from the parent project's reader each time ReadFromXL runs, so it always refers to the
      /// project's current stream.
      /// </summary>
      private BinaryReader MyBinaryReader;
      private BinaryWriter MyBinaryWriter;
      /// <summary>
      /// The copy keeps the experiment, LED power, temperature control flag and temperature. It has
      /// no traces, its laser and delay settings are zero, and its name is "unknown".
      /// </summary>
      public static TPRun CopyWithoutCurves(TPRun r)
      {
         return new TPRun(r.Experiment)
         {
            LedPower = r.LedPower,
            TemperatureControlUsed = r.TemperatureControlUsed,
            Temperature = r.Temperature
         };
      }
      private TPExperiment MyParentExperiment;
      private string MyName = "unknown";
      public TPRun(TPExperiment p)
      {
         MyParentExperiment = p;
         MyTimeTraces = new List<TPTimeTrace>();
      }
      /// <summary>
      /// An index outside 0..Count-1 gives null instead of throwing, so callers must check the
      /// result for null.
      /// </summary>
      public TPTimeTrace this[int index]
      {
         get
         {
            if (index > -1 && index < MyTimeTraces.Count)
               return MyTimeTraces[index];
            return null;
         }
      }
      /// <summary>
      /// Collects distinct laser powers in the range (0, 100] from each run and from its traces, in
      /// the order first met. Example: a run at 50 whose traces are at 50, 0, 120 and 75 gives [50,
      /// 75]. A null trace ends the whole scan at once, so later runs are not read.
      /// </summary>
      public static List<double> LaserPowerFromTPRunlist(List<TPRun> list)
      {
         List<double> l = new List<double>(); //define a empty list which we add the diferent values of laser.power
         foreach (TPRun r in list)
         {
            if (!l.Contains(r.LaserPower) && r.LaserPower > 0 && r.LaserPower <= 100) l.Add(r.LaserPower); //current run value in the list
            for (int i = 0; i < r.NumberOfTimeTraces; i++)
            {
               TPTimeTrace c = r[i];
               if (c == null) return l;
               if (!l.Contains(c.LaserPower) && c.LaserPower > 0d && c.LaserPower <= 100d) l.Add(c.LaserPower); //current time trace value in the list
            }
         } 
      return l;
      }
      /// <summary>
      /// Which LED power is used depends on the third entry of the project's file-format version.
      /// For 2, 3 or 5 the run's own value is taken; for any other value the experiment's value is
      /// taken. If the version lookup throws, the code falls back to the experiment's value, but
      /// that fallback itself sits outside the try.
      /// </summary>
      public static List<int> LedPowerFromTPRunlist(List<TPRun> list)
      {//LedPowerFromTPRunlist gives a "list" containing all possible values of ledpower variable, which is an integer
         List<int> l = new List<int>();
         foreach (TPRun r in list)
         {
            try
            {
               if (r.MyParentExperiment.ParentProject.VersionOfNtpFileFormat[2].Equals((UInt16)2) || r.MyParentExperiment.ParentProject.VersionOfNtpFileFormat[2].Equals((UInt16)3) || r.MyParentExperiment.ParentProject.VersionOfNtpFileFormat[2].Equals((UInt16)5))
               {
                  if (!l.Contains(r.LedPower))
                  {
                     l.Add(r.LedPower);//if its not in the list (from ntp version 2, 3 or 5) it is added
                  }
               }
               else
                  if (!l.Contains(r.Experiment.LedPower))
               {
                  l.Add(r.Experiment.LedPower);//if its not in the list (any ntp version different from the previous ones) it is added
               }
            }
            catch (Exception)
            {
               if (!l.Contains(r.Experiment.LedPower))
               {
                  l.Add(r.Experiment.LedPower);//if its not in the list it is added
               }
            }
         }
         return l;
      }
      private List<TPTimeTrace> MyTimeTraces;
      /// <summary>
      /// Replacing the list does not update LastTimeTrace or any trace's ParentRun; only
      /// AddTimeTrace keeps those in step.
      /// </summary>
      public List<TPTimeTrace> TimeTraces
      {
         get { return MyTimeTraces; }
         set { MyTimeTraces = value; }
      }
      private int MyDelayTimeRunRun;
      public int DelayTimeRunRun
      {
         get { return MyDelayTimeRunRun; }
         set { MyDelayTimeRunRun = value; }
      }
      private int MyDelayTimeRunTemp;
      public int DelayTimeRunTemp
      {
         get { return MyDelayTimeRunTemp; }
         set { MyDelayTimeRunTemp = value; }
      }
      private int MyDelayTimeTTraceTTrace;
      public int DelayTimeTTraceTTrace
      {
         get { return MyDelayTimeTTraceTTrace; }
         set { MyDelayTimeTTraceTTrace = value; }
      }
      private int MyLaserOnWhile;
      public int LaserOnWhile
      {
         get { return MyLaserOnWhile; }
         set { MyLaserOnWhile = value; }
      }
      private int MyLaserOffAfter;
      public int LaserOffAfter
      {
         get { return MyLaserOffAfter; }
         set { MyLaserOffAfter = value; }
      }
      private int MyLaserOffBefore;
      public int LaserOffBefore
      {
         get { return MyLaserOffBefore; }
         set { MyLaserOffBefore = value; }
      }
      private int MyLaserPower;
      public int LaserPower
      {
         get { return MyLaserPower; }
         set { MyLaserPower = value; }
      }
      private TPTimeTrace MyLastTimeTrace;
      public TPTimeTrace LastTimeTrace { get { return MyLastTimeTrace; } }

      private int MyLEDPower;
      public int LedPower
      {
         get { return MyLEDPower; }
         set { MyLEDPower = value; }
      }
      public string Name
      {
         get { return MyName; }
         set { MyName = value; }
      }
      public TPExperiment ParentExperiment
      {
         get { return MyParentExperiment; }
         set { MyParentExperiment = value; }
      }
      private double MyTemperature;
      public double Temperature
      {
         get { return MyTemperature; }
         set { MyTemperature = value; }
      }
      private bool MyTemperatureControlUsed;
      public bool TemperatureControlUsed
      {
         get { return MyTemperatureControlUsed; }
         set { MyTemperatureControlUsed = value; }
      }
      private DateTime MyTimeStamp;
      public DateTime TimeStamp
      {
         get { return MyTimeStamp; }
         set { MyTimeStamp = value; }
      }
      /// <summary>
      /// Every addition goes through here or the overload below, which keeps LastTimeTrace equal to
      /// the newest trace and ties the trace to this run.
      /// </summary>
      public void AddTimeTrace(TPTimeTrace c)
      {
         {
            MyTimeTraces.Add(c);
            MyLastTimeTrace = c;
            c.ParentRun = this;
         }

      }
      public void AddTimeTrace()
      {
         TPTimeTrace c = new TPTimeTrace();
         {
            MyTimeTraces.Add(c);
            MyLastTimeTrace = c;
            c.ParentRun = this;
         }

      }
      public int NumberOfTimeTraces { get { return MyTimeTraces.Count; } }
      /// <summary>
      /// Tries three ways in turn. First it looks for this exact object among the experiment's
      /// runs; TPRun does not override Equals, so this is a reference match. Next it matches by the
      /// timestamp of the first trace. Last it takes the first trace's RepeatNumber. It returns -1
      /// only when the run has no traces.
      /// </summary>
      public int RunsNumberInItsExperiment()
      {
         for (int i = 0; i < MyParentExperiment.NumberOfRuns; i++)
            if (this.Equals(MyParentExperiment[i]))
               return i;
         // This search reads trace 0 of this run and of every run, outside any try, so it skips
         // any of them that holds no trace.
         for (int i = 0; i < MyParentExperiment.NumberOfRuns; i++)
            if (MyTimeTraces.Count > 0 && MyParentExperiment[i][0] != null && MyTimeTraces[0].TimeStamp.Equals(MyParentExperiment[i][0].TimeStamp))
               return i;
         try { return this.MyTimeTraces[0].RepeatNumber; }
         catch (Exception) { }
         return -1;
      }

      /// <summary>
      /// position of a given experiment "singlecurve" in the list of run list of the experiment
      /// </summary>
      /// <param name="runNo"></param>
      /// <param name="curveNo"></param>
      /// <param name="singleCurve"></param>
      /// <param name="list"></param>
      /// <returns></returns>
      public static bool PositionInTPRunList(ref int runNo, ref int curveNo, TPTimeTrace singleCurve, List<TPRun> list)
      {
         // Both outputs are reset first, so a failed search leaves -1 in each.
         runNo = -1;
         curveNo = -1;
         foreach (TPRun r in list)
         {
            for (int i = 0; i < r.NumberOfTimeTraces; i++)
            {
               if (r[i].Equals(singleCurve))
               {
                  // IndexOf returns the first occurrence of the run. That is also the one being
                  // scanned, because the loop walks the list in order.
                  runNo = list.IndexOf(r);
                  curveNo = i;
                  return true;
               }
            }
         }
         return false;
      }
      /// <summary>
      /// Adds up the trace counts, so runs holding 3 and 5 traces give 8 and an empty list gives 0.
      /// A null list or a null run in it ends in the catch and gives -1.
      /// </summary>
      public static int NumberOfCurvesInRunList(List<TPRun> l)
      {

         int num = 0;
         try
         {
            for (int i = 0; i < l.Count; i++)
            {
               num = num + l[i].NumberOfTimeTraces;
            }

         }
         catch (Exception)
         {
            return -1;
         }
         return num;

      }

      /// <summary>
      /// Flattens in run order, then trace order. The list is new, but the trace objects in it are
      /// the same ones the runs hold.
      /// </summary>
      public static List<TPTimeTrace> TPTimeTraceListFromTPRunList(List<TPRun> list)
      {
         List<TPTimeTrace> tt = new List<TPTimeTrace>();
         foreach (TPRun r in list)
         {
            for (int i = 0; i < r.NumberOfTimeTraces; i++)
            {
               tt.Add(r[i]);
            }
         }
         return tt;
      }
      /// <summary>
      /// Sorts each run's traces in place with the given comparer. The order of the runs in the
      /// list does not change.
      /// </summary>
      public static void SortRunsInRunList(List<TPRun> l, TPCurveComparer2 j)
      {
         for (int i = 0; i < l.Count; i++)
            l[i].TimeTraces.Sort(j);
      }

      /// <summary>
      /// Same field as ParentExperiment; setting either one changes both.
      /// </summary>
      public TPExperiment Experiment
      {
         get { return MyParentExperiment; }
         set { MyParentExperiment = value; }
      }
      /// <summary>
      /// Reads the fields in the same order WriteToXL writes them after its "RUN" marker. The
      /// marker is not read here, so the stream must already be past it. Time stamp,
      /// temperature-control flag and traces are not read.
      /// </summary>
      public void ReadFromXL()
      {
         MyBinaryReader = this.MyParentExperiment.ParentProject.BinaryReader;
         this.MyLEDPower = MyBinaryReader.ReadInt32();
         this.MyLaserPower = MyBinaryReader.ReadInt32();
         this.MyLaserOffBefore = MyBinaryReader.ReadInt32();
         this.MyLaserOnWhile = MyBinaryReader.ReadInt32();
         this.MyLaserOffAfter = MyBinaryReader.ReadInt32();
         this.MyDelayTimeRunTemp = MyBinaryReader.ReadInt32();
         this.MyDelayTimeRunRun = MyBinaryReader.ReadInt32();
         this.MyDelayTimeTTraceTTrace = MyBinaryReader.ReadInt32();
         // BinaryReader.ReadString reads the length-prefixed form that BinaryWriter.Write(string)
         // produces, so the two must stay paired.
         this.MyName = MyBinaryReader.ReadString();
         this.MyTemperature = MyBinaryReader.ReadDouble();

      }
      public void WriteToXL()
      {
         MyBinaryWriter = this.MyParentExperiment.ParentProject.BinaryWriter;
         // Marker string that comes before the run's fields in the binary stream.
         this.MyBinaryWriter.Write("RUN");
         this.MyBinaryWriter.Write(MyLEDPower);
         this.MyBinaryWriter.Write(MyLaserPower);
         this.MyBinaryWriter.Write(MyLaserOffBefore);
         this.MyBinaryWriter.Write(MyLaserOnWhile);
         this.MyBinaryWriter.Write(MyLaserOffAfter);
         this.MyBinaryWriter.Write(MyDelayTimeRunTemp);
         this.MyBinaryWriter.Write(MyDelayTimeRunRun);
         this.MyBinaryWriter.Write(MyDelayTimeTTraceTTrace);
         this.MyBinaryWriter.Write(MyName);
         this.MyBinaryWriter.Write(MyTemperature);
         // Flushes so the run's bytes reach the stream before anything else is written to it.
         this.MyBinaryWriter.Flush();
      }
      /// <summary>
      /// Writes each setting as its own element under the caller's open element, then a
      /// "Timetraces" element with one child per trace. Temperature and the temperature-control
      /// flag are not written.
      /// </summary>
      public void WriteXml5(XmlWriter x)
      {
         x.WriteStartElement("LedPower");
         x.WriteString(this.MyLEDPower.ToString());
         x.WriteEndElement();
         x.WriteStartElement("LaserPower");
         x.WriteString(this.MyLaserPower.ToString());
         x.WriteEndElement();
         x.WriteStartElement("LaserOffBefore");
         x.WriteString(this.MyLaserOffBefore.ToString());
         x.WriteEndElement();
         x.WriteStartElement("LaserOnWhile");
         x.WriteString(this.MyLaserOnWhile.ToString());
         x.WriteEndElement();
         x.WriteStartElement("LaserOffAfter");
         x.WriteString(this.MyLaserOffAfter.ToString());
         x.WriteEndElement();
         x.WriteStartElement("DelayBetweenLoopTemp");
         x.WriteString(this.MyDelayTimeRunTemp.ToString());
         x.WriteEndElement();
         x.WriteStartElement("DelayBetweenRuns");
         x.WriteString(this.MyDelayTimeRunRun.ToString());
         x.WriteEndElement();
         x.WriteStartElement("DelayBetweenTimetraces");
         x.WriteString(this.MyDelayTimeTTraceTTrace.ToString());
         x.WriteEndElement();
         x.WriteStartElement("Name");
         x.WriteString(this.MyName);
         x.WriteEndElement();
         x.WriteStartElement("Timetraces");
         for (int j = 0; j < this.MyTimeTraces.Count; j++)
         {
            x.WriteStartElement("Timetrace");
            x.WriteStartAttribute("Number");
            // Trace numbers start at 1 and are padded to four digits, so index 0 becomes "0001".
            x.WriteString((j + 1).ToString("0000"));
            x.WriteEndAttribute();
            // Each trace writes its own content inside the "Timetrace" element opened above, and
            // the element is closed afterwards.
            this.MyTimeTraces[j].WriteXml5(x);
            x.WriteEndElement();
         }
         x.WriteEndElement();
      }
   }
}
