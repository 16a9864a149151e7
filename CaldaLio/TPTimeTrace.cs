/*
 * Holds one measured time trace: a list of (t, f) points plus acquisition settings such as laser
 * and LED power, temperature, capillary position and repeat number, free-text info lines, and
 * three name/value parameter tables. Instances are filled by one of the binary readers, each
 * matching one stream layout, or by ReadFromXL. They are written back with WriteToXL or exported
 * as XML elements by WriteXml and WriteXml5 into an element the caller has already opened. Some
 * getters and the XL reader and writer reach the owning project through ParentRun, so that chain
 * must be set before they are used. GetLaserOnOffByShape estimates the laser switch-on and
 * switch-off points from the curve's shape using sliding-window regressions.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows;

namespace CaldaLio
{
    public class TPTimeTrace
    {
        
        /// <summary>
        /// The acquisition settings below have no initializer and stay at zero or false until a
        /// reader or setter assigns them; which of them a given reader fills depends on the layout
        /// it handles.
        /// </summary>
        private double MyDelay;
        private double MyLaserPower;
        private double MyLedPower;
        private double MyLaserFirstSwitchedOffTime;
        private double MyLaserSwitchedOffTime;
        private double MyLaserSwitchedOnTime;
        /// <summary>
        /// Stored exactly as read or set; only the CapillaryPositionIndex getter maps 999 to 0, and
        /// only for older file versions.
        /// </summary>
        private ushort MyCapillaryPositionIndex;
        private bool MyTemperatureControlUsed;
        private DateTime MyTimeStamp;
        /// <summary>
        /// LaserOnTime and LaserOffTime are carried only by the XL layout and WriteXml5, while the
        /// three switched times are carried by the 002 and 003 binary layouts and by WriteXml.
        /// </summary>
        private double MyLaserOffTime;
        private double MyLaserOnTime;
        /// <summary>
        /// Info lines; MeasurementPosition_X reads and writes its MeasPosX entry in this list
        /// through TPProject helpers.
        /// </summary>
        private List<String> MyInfoText = new List<string>();
        private String MyName = "unknown";
        /// <summary>
        /// These defaults survive whenever a reader does not touch the field; ReadFromXL never
        /// reads the repeat number, so a fresh trace filled that way keeps 65535.
        /// </summary>
        private ushort MyRepeatNumber = 65535;
        private ushort MyTimeTraceType = 1;
        private double MyTemperature = 100;
        private double MyParameter = -1;
        /// <summary>
        /// Each names list is kept parallel to the values list that follows it: the value for name
        /// k sits at index k. The Set methods keep this by adding to both lists together, so code
        /// that changes one list directly must change the other.
        /// </summary>
        private List<String> MyAdditionalParameterNames = new List<string>();
        private List<String> MyAdditionalParameterValues = new List<string>();
        /// <summary>
        /// Points in insertion order; GetLaserOnOffByShape uses the list index, not t, as its x
        /// coordinate.
        /// </summary>
        private List<TPPoint2> MyTPPoint2s = new List<TPPoint2>();
        private List<String> MyCustParameterNames = new List<string>();
        private List<double> MyCustParameterValues = new List<double>();
        private List<String> MyFitParameterNames = new List<string>();
        private List<double> MyFitParameterValues = new List<double>();

        /// <summary>
        /// The reader or writer last used; the stream belongs to the caller or the project, and
        /// nothing in this class closes or disposes it.
        /// </summary>
        private System.IO.BinaryReader MyBinaryReader;
        private System.IO.BinaryWriter MyBinaryWriter;
        private TPRun MyParentRun;

        //Helper
        private System.Globalization.NumberFormatInfo ConvertToDoubleInfo = new System.Globalization.NumberFormatInfo();
        /// <summary>
        /// Gates the Infotext, CurveType, additional, custom and fit parameter blocks in WriteXml,
        /// and the Infotext block in WriteXml5.
        /// </summary>
        private bool XmlVerbose = false;

        /// <summary>
        /// Stamps the trace with the current local time; every reader and CopyWithoutPoints
        /// overwrite it.
        /// </summary>
        public TPTimeTrace()
        {
            MyTimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Out-of-range indexes, negative ones included, do not throw: they return a fresh point
        /// with both coordinates set to double.MinValue, so a caller that loops past NumberOfPoints
        /// gets this marker instead of an exception.
        /// </summary>
        public TPPoint2 this[int index]
        {
            get
            {
                if (index > -1 && index < MyTPPoint2s.Count)
                {
                    return MyTPPoint2s[index];
                }
                else
                {
                    return new TPPoint2(double.MinValue, double.MinValue);
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so adding or removing through it changes this trace
        /// and NumberOfPoints.
        /// </summary>
        public List<TPPoint2> TPPoint2s
        {
            get { return MyTPPoint2s; }
        }

        /// <summary>
        /// Adds the given point object as is, with no ordering or duplicate check.
        /// </summary>
        public void AddTPPoint2(TPPoint2 tpc)
        {
            MyTPPoint2s.Add(tpc);
        }

        public void AddTPPoint2(double x, double y)
        {
            MyTPPoint2s.Add(new TPPoint2(x, y));
        }

        /// <summary>
        /// Appends without checking for duplicates to the list that every reader clears and
        /// refills.
        /// </summary>
        public void AddInfoText(String l)
        {
            MyInfoText.Add(l);
        }

        /// <summary>
        /// The delay that was used to acquire this curve.
        /// </summary>
        public double Delay
        {
            get { return MyDelay; }
            set { MyDelay = value; }
        }

        /// <summary>
        /// The absolute time since start of data aquisition in seconds when the laser was off.
        /// </summary>
        public double LaserOffTime
        {
            get { return MyLaserOffTime; }
            set { MyLaserOffTime = value; }
        }

        /// <summary>
        /// The absolute time since start of data aquisition in seconds when the laser was on.
        /// </summary>
        public double LaserOnTime
        {
            get { return MyLaserOnTime; }
            set { MyLaserOnTime = value; }
        }

        /// <summary>
        /// The laser power that was used to get this curve. In Watts
        /// </summary>
        public double LaserPower
        {
            get { return MyLaserPower; }
            set { MyLaserPower = value; }
        }

        public double LaserFirstSwitchedOffTime
        {
            get { return MyLaserFirstSwitchedOffTime; }
            set { MyLaserFirstSwitchedOffTime = value; }
        }

        public double LaserSwitchedOffTime
        {
            get { return MyLaserSwitchedOffTime; }
            set { MyLaserSwitchedOffTime = value; }
        }

        public double LaserSwitchedOnTime
        {
            get { return MyLaserSwitchedOnTime; }
            set { MyLaserSwitchedOnTime = value; }
        }

        /// <summary>
        /// The led power that was used to get this curve. In Watts
        /// </summary>
        public double LedPower
        {
            get { return MyLedPower; }
            set { MyLedPower = value; }
        }

        /// <summary>
        /// The name of this curve.
        /// </summary>
        public String Name
        {
            get { return MyName; }
            set { MyName = value; }
        }

        /// <summary>
        /// The x-position of the measurement position holder.
        /// <para>Only the flexible fiber version does have a measurment position holder.</para>
        /// </summary>
        public int? MeasurementPosition_X
        {
            get
            {
                // Files with a format version below 0.1.5 carry no MeasPosX entry, so null is
                // returned. This getter throws if ParentRun, its experiment or ParentProject is
                // null.
                if (TPProject.CompareVersion(this.ParentRun.ParentExperiment.ParentProject.VersionOfNtpFileFormat, 0, 1, 5) < 0)
                {
                    return null;
                }
                return TPProject.GetInfoTextValue_Int32("MeasPosX", MyInfoText);
            }
            set 
            {
                // Writes through the TPProject helper regardless of the file version, so the value
                // is stored by WriteToXL along with the other info lines.
                TPProject.SetInfoTextValue_Int32("MeasPosX", value, MyInfoText);
            }
        }

        /// <summary>
        /// The number of custom parameters.
        /// </summary>
        public int NumberOfCustParameter
        {
            get { return MyCustParameterValues.Count; }
        }

        /// <summary>
        /// The number of fit parameters.
        /// </summary>
        public int NumberOfFitParameter
        {
            get { return MyFitParameterValues.Count; }
        }

        /// <summary>
        /// The number of points this curve contains.
        /// </summary>
        public int NumberOfPoints
        {
            get { return MyTPPoint2s.Count; }
        }

        /// <summary>
        /// The x-parameter of this curve.
        /// </summary>
        public double Parameter
        {
            get { return MyParameter; }
            set { MyParameter = value; }
        }

        public TPRun ParentRun
        {
            get { return MyParentRun; }
            set { MyParentRun = value; }
        }

        /// <summary>
        /// The capillary position index.
        /// <para>If not set in the received file, this value will be set to 999.</para>
        /// </summary>
        public ushort CapillaryPositionIndex
        {
            get 
            {
                // The && evaluates the version check, and so touches ParentRun and its parents,
                // only when the stored value is 999; any other value is returned without needing a
                // parent. For example, 999 read from a file older than 0.1.5 is reported as 0,
                // while 999 from a newer file is returned unchanged.
                if (MyCapillaryPositionIndex == 999 && TPProject.CompareVersion(this.ParentRun.ParentExperiment.ParentProject.VersionOfNtpFileFormat, 0, 1, 5) < 0)
                {
                    return (ushort)0;
                }
                else
                {
                    return MyCapillaryPositionIndex;
                }
            }
            // The readers call this setter, so a 999 from a file is kept and only mapped when read
            // back.
            set { MyCapillaryPositionIndex = value; }
        }

        /// <summary>
        /// The repeat number
        /// </summary>
        public ushort RepeatNumber
        {
            get { return MyRepeatNumber; }
            set { MyRepeatNumber = value; }
        }

        /// <summary>
        /// For each index i, fits a regression over the nine points ending at i and over the nine
        /// points starting at i, keeps the second coefficient vB of each fit, and takes right minus
        /// left. The on point is the index with the smallest difference among those whose
        /// right-window coefficient is negative. The off point is the index with the largest
        /// difference among those whose right-window coefficient is positive. Results come back
        /// through the ref parameters as point indexes and the t values at those indexes.
        /// </summary>
        public void GetLaserOnOffByShape(ref double timeOn, ref double timeOff, ref int numberOn, ref int numberOff)
        {
            // With all four widths at 8, each window spans 9 points: i-8..i on the left and i..i+8
            // on the right.
            int _winWoi_Left = 8;  //Window of Interest left / before the intended peak
            int _winWoi_Right = 8;  //Window of Interest right / after the intended peak
            int _win_Left = 8;  //Window of analysis left / before the regression area
            int _win_Right = 8;  //Window of analysis right / after the regression area


            // Lists named with O or Off hold left-window fits, those with A hold right-window
            // fits, and shape and shapeOffCopy hold right minus left. With the current widths,
            // entry k of each list belongs to point index 8 + k.
            List<System.Windows.Point> shapeO = new List<System.Windows.Point>();
            List<System.Windows.Point> shapeA = new List<System.Windows.Point>();
            List<System.Windows.Point> shape = new List<System.Windows.Point>();
            List<System.Windows.Point> shapeOff = new List<System.Windows.Point>();
            List<System.Windows.Point> shapeAOff = new List<System.Windows.Point>();
            List<System.Windows.Point> shapeOffCopy = new List<System.Windows.Point>();
            List<System.Windows.Point> cache = new List<System.Windows.Point>();

            // Each Regression call overwrites vA and vB; only vB is kept.
            double vA = 0;
            double vB = 0;
            // i runs from 8 while i < NumberOfPoints - 9, so N points give N - 17 positions when N
            // is at least 18, and none otherwise. For N = 20, i takes 8, 9 and 10; the left window
            // of i = 8 covers indexes 0..8, the right window of i = 10 covers 10..18, and the last
            // point is never read.
            for (int i = _win_Left; i < NumberOfPoints - _win_Right - 1; i++)
            {
                cache.Clear();
                for (int j = i - _win_Left; j <= i; j++)
                {
                    // x is the point's list index, not its time t, so the fit runs over sample
                    // number; times are looked up only at the very end.
                    cache.Add(new System.Windows.Point(j, MyTPPoint2s[j].f));
                }
                MathLib.Numeric1.Regression(cache, ref vA, ref vB);
                shapeO.Add(new System.Windows.Point(i, vB));

            }

            // Covers the same positions as the loop above, so shapeA[k] and shapeO[k] belong to
            // the same index and can be subtracted element by element.
            for (int i = _win_Left; i < NumberOfPoints - _win_Right - 1; i++)
            {
                cache.Clear();
                for (int j = i; j <= i + _win_Right; j++)
                {
                    cache.Add(new System.Windows.Point(j, MyTPPoint2s[j].f));
                }
                MathLib.Numeric1.Regression(cache, ref vA, ref vB);
                shapeA.Add(new System.Windows.Point(i, vB));

            }

            for (int i = 0; i < shapeO.Count; i++)
            {
                // Example: if the right-window fit at i gives 2.0 and the left-window fit gives
                // 5.0, shape gets -3.0 at X = i.
                shape.Add(new System.Windows.Point(shapeA[i].X, shapeA[i].Y - shapeO[i].Y));
            }




            // These two loops start at _win_Right and use _win_Left in the bound. With both widths
            // at 8 they cover the same indexes and windows as the first two loops, so shapeOff and
            // shapeAOff hold the same values as shapeO and shapeA. They differ only if the widths
            // are made unequal.
            for (int i = _win_Right; i < NumberOfPoints - _win_Left - 1; i++)
            {
                cache.Clear();
                for (int j = i - _win_Left; j <= i; j++)
                {
                    cache.Add(new System.Windows.Point(j, MyTPPoint2s[j].f));
                }
                MathLib.Numeric1.Regression(cache, ref vA, ref vB);
                shapeOff.Add(new System.Windows.Point(i, vB));

            }

            for (int i = _win_Right; i < NumberOfPoints - _win_Left - 1; i++)
            {
                cache.Clear();
                for (int j = i; j <= i + _win_Right; j++)
                {
                    cache.Add(new System.Windows.Point(j, MyTPPoint2s[j].f));
                }
                MathLib.Numeric1.Regression(cache, ref vA, ref vB);
                shapeAOff.Add(new System.Windows.Point(i, vB));

            }

            for (int i = 0; i < shapeOff.Count; i++)
            {
                // Right minus left again; the off search below reads this list together with
                // shapeAOff.
                shapeOffCopy.Add(new System.Windows.Point(shapeAOff[i].X, shapeAOff[i].Y - shapeOff[i].Y));
            }


            // minimum starts at double.MaxValue so the first candidate always replaces it.
            // minimum2 starts at double.MinValue for the same reason and, despite its name, tracks
            // a maximum.
            double minimum = double.MaxValue; //for loop (minimum on)
            double minimum2 = double.MinValue; // for loop (minimum off)
            // These sentinels stay in place when no switch point is found.
            timeOn = double.MaxValue;
            timeOff = double.MinValue;
            numberOn = -1;
            numberOff = -1;
            for (int i = 0; i < shape.Count; i++)   // minimum on
            {
                // The strict comparison keeps the first index on ties, and only positions with a
                // negative right-window coefficient qualify. Example: with shape values -3 (shapeA
                // -1) and then -5 (shapeA +2), numberOn takes the first, because the second fails
                // the sign test.
                if (minimum > shape[i].Y)
                {
                    if (shapeA[i].Y < 0)
                    {
                        minimum = shape[i].Y;
                        numberOn = (int)shapeA[i].X;
                    }
                }
            }

            for (int i = 0; i < shapeOffCopy.Count; i++)   // minimum off
            {
                // Mirror of the search above: the largest difference wins, but only where the
                // right-window coefficient is positive, and the first index wins on ties.
                if (minimum2 < shapeOffCopy[i].Y)
                {
                    if (shapeAOff[i].Y > 0)
                    {
                        minimum2 = shapeOffCopy[i].Y;
                        numberOff = (int)shapeAOff[i].X;
                    }
                }
            }

            // If fewer than 18 points exist, or no point met the sign condition, numberOn or
            // numberOff stays -1. The matching time then keeps its sentinel value.
            if (numberOn >= 0)
                timeOn = MyTPPoint2s[numberOn].t;
            if (numberOff >= 0)
                timeOff = MyTPPoint2s[numberOff].t;

        }

        /// <summary>
        /// The temperature the device has had while getting this curve.
        /// </summary>
        public double Temperature
        {
            get { return MyTemperature; }
            set { MyTemperature = value; }
        }

        /// <summary>
        /// Has the temperature control [Peltier etc] been used.
        /// </summary>
        /// 
        public bool TemperatureControlUsed
        {
            get { return MyTemperatureControlUsed; }
            set { MyTemperatureControlUsed = value; }
        }

        /// <summary>
        /// The time of measurement.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return MyTimeStamp; }
            set { MyTimeStamp = value; }
        }

        /// <summary>
        /// Returns the names of all additional parameters.
        /// </summary>
        /// <returns></returns>
        public List<String> GetAdditionalParameterNames()
        {
            // Returns the live names list; adding or removing through it breaks the pairing with
            // the values list.
            return MyAdditionalParameterNames;
        }

        /// <summary>
        /// Returns the value of an additonal parameter, addressed by its name. If the parameter cannot be found, ' *** ' is returned.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public String GetAdditionalParameterValue(string name)
        {
            // Contains followed by IndexOf means the first matching name wins when the list holds
            // duplicates, which the binary readers can produce because they append names without
            // checking.
            if (MyAdditionalParameterNames.Contains(name))
            {
                int index = MyAdditionalParameterNames.IndexOf(name);
                return MyAdditionalParameterValues[index];
            }

            return " *** ";
        }

        /// <summary>
        /// Returns the names of all custom parameters.
        /// </summary>
        /// <returns></returns>
        public List<String> GetCustParameterNames()
        {
            // Also the live list, with the same pairing rule as the additional parameter names.
            return MyCustParameterNames;          
        }

        /// <summary>
        /// Returns the value of one custom parameter. If the parameter with the given name is not available, double.Minvalue will be returned.
        /// </summary>
        /// <returns></returns>
        public double GetCustParameterValues(String name)
        {
            if (MyCustParameterNames.Contains(name))
            {
                int index = MyCustParameterNames.IndexOf(name);
                return MyCustParameterValues[index];
            }

            // A stored value of double.MinValue cannot be told apart from a missing name.
            return double.MinValue;
        }

        /// <summary>
        /// Uses the same lookup as the custom parameters: the first matching name wins, and
        /// double.MinValue is returned when the name is absent.
        /// </summary>
        public double GetFitParameter(string name)
        {
            if (MyFitParameterNames.Contains(name))
            {
                int index = MyFitParameterNames.IndexOf(name);
                return MyFitParameterValues[index];
            }

            return double.MinValue;
        }

        /// <summary>
        /// Copies into a new array, so changes to the array leave the trace untouched; an empty
        /// info list gives an empty array, not null.
        /// </summary>
        public string[] GetInfotext()
        {
            int count = MyInfoText.Count;
            string[] help = new string[count];

            for (int i = 0; i < count; i++)
            {
                help[i] = MyInfoText[i];
            }
            return help;
        }

        /// <summary>
        /// Low-level method to read the binary data of a object.
        /// </summary>
        /// <param name="r"></param>
        public void ReadFrom(System.IO.BinaryReader r)
        {

            // Read order: timestamp as an Int64, info-line count and strings, parameter, capillary
            // index, repeat number, laser power, delay, name, trace type, temperature, then
            // additional parameters, points, custom and fit parameters. Any difference from the
            // writer's order shifts every later field, and a stream that ends early throws
            // EndOfStreamException from BinaryReader.
            MyBinaryReader = r;

            long help = MyBinaryReader.ReadInt64();
            // FromBinary restores the Kind together with the ticks packed by ToBinary.
            MyTimeStamp = DateTime.FromBinary(help);
            // Only the info lines are cleared; the point and parameter lists are appended to, so
            // reading into a trace that already holds data adds to it.
            MyInfoText.Clear();

            int count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyInfoText.Add(b);
            }

            MyParameter = MyBinaryReader.ReadDouble();
            // Goes through the property setter, which stores the raw value; the 999 mapping
            // happens only in the getter.
            CapillaryPositionIndex = MyBinaryReader.ReadUInt16();
            MyRepeatNumber = MyBinaryReader.ReadUInt16();
            MyLaserPower = MyBinaryReader.ReadDouble();
            MyDelay = MyBinaryReader.ReadDouble();
            MyName = MyBinaryReader.ReadString();
            MyTimeTraceType = MyBinaryReader.ReadUInt16();
            MyTemperature = MyBinaryReader.ReadDouble();

            // One count covers both loops: all names come first, then the same number of values,
            // which keeps the two lists parallel.
            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterValues.Add(b);
            }

            // Each point is two doubles, t and then f.
            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                double time = MyBinaryReader.ReadDouble();
                double fluo = MyBinaryReader.ReadDouble();
                AddTPPoint2(time, fluo);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyCustParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyCustParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyFitParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyFitParameterValues.Add(b);
            }
        }

        /// <summary>
        /// Low-level method to read the binary data of a file with file format version 001.
        /// We have to deprecate this method in some years.
        /// </summary>
        /// <param name="r"></param>
        public void ReadFrom_NtpFormatVersion001(System.IO.BinaryReader r)
        {
            // Reads exactly the same layout as ReadFrom, field for field.
            MyBinaryReader = r;

            long help = MyBinaryReader.ReadInt64();
            MyTimeStamp = DateTime.FromBinary(help);
            MyInfoText.Clear();

            int count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyInfoText.Add(b);
            }

            MyParameter = MyBinaryReader.ReadDouble();
            CapillaryPositionIndex = MyBinaryReader.ReadUInt16();
            MyRepeatNumber = MyBinaryReader.ReadUInt16();
            MyLaserPower = MyBinaryReader.ReadDouble();
            MyDelay = MyBinaryReader.ReadDouble();
            MyName = MyBinaryReader.ReadString();
            MyTimeTraceType = MyBinaryReader.ReadUInt16();
            MyTemperature = MyBinaryReader.ReadDouble();

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                double time = MyBinaryReader.ReadDouble();
                double fluo = MyBinaryReader.ReadDouble();
                AddTPPoint2(time, fluo);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyCustParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyCustParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyFitParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyFitParameterValues.Add(b);
            }
        }

        /// <summary>
        /// Low-level method to read the binary data of a file with file format version 002.
        /// </summary>
        /// <param name="r"></param>
        public void ReadFrom_NtpFormatVersion002(System.IO.BinaryReader r)
        {
            // Same as the 001 layout, except that four doubles (LED power and the three laser
            // switch times) sit between laser power and delay. Reading a 001 stream with this
            // method misaligns everything after laser power.
            MyBinaryReader = r;

            long help = MyBinaryReader.ReadInt64();
            MyTimeStamp = DateTime.FromBinary(help);
            MyInfoText.Clear();

            int count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyInfoText.Add(b);
            }

            MyParameter = MyBinaryReader.ReadDouble();
            CapillaryPositionIndex = MyBinaryReader.ReadUInt16();
            MyRepeatNumber = MyBinaryReader.ReadUInt16();
            MyLaserPower = MyBinaryReader.ReadDouble();
            MyLedPower = MyBinaryReader.ReadDouble();
            MyLaserFirstSwitchedOffTime = MyBinaryReader.ReadDouble();
            MyLaserSwitchedOffTime = MyBinaryReader.ReadDouble();
            MyLaserSwitchedOnTime = MyBinaryReader.ReadDouble();
            MyDelay = MyBinaryReader.ReadDouble();
            MyName = MyBinaryReader.ReadString();
            MyTimeTraceType = MyBinaryReader.ReadUInt16();
            MyTemperature = MyBinaryReader.ReadDouble();

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                double time = MyBinaryReader.ReadDouble();
                double fluo = MyBinaryReader.ReadDouble();
                AddTPPoint2(time, fluo);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyCustParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyCustParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyFitParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyFitParameterValues.Add(b);
            }
        }

        /// <summary>
        /// Low-level method to read the binary data of a file with file format version 003.
        /// </summary>
        /// <param name="r"></param>
        public void ReadFrom_NtpFormatVersion003(System.IO.BinaryReader r)
        {
            // The 002 layout plus one Boolean for TemperatureControlUsed right after temperature.
            MyBinaryReader = r;

            long help = MyBinaryReader.ReadInt64();
            MyTimeStamp = DateTime.FromBinary(help);
            MyInfoText.Clear();

            int count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyInfoText.Add(b);
            }

            MyParameter = MyBinaryReader.ReadDouble();
            CapillaryPositionIndex = MyBinaryReader.ReadUInt16();
            MyRepeatNumber = MyBinaryReader.ReadUInt16();
            MyLaserPower = MyBinaryReader.ReadDouble();
            MyLedPower = MyBinaryReader.ReadDouble();
            MyLaserFirstSwitchedOffTime = MyBinaryReader.ReadDouble();
            MyLaserSwitchedOffTime = MyBinaryReader.ReadDouble();
            MyLaserSwitchedOnTime = MyBinaryReader.ReadDouble();
            MyDelay = MyBinaryReader.ReadDouble();
            MyName = MyBinaryReader.ReadString();
            MyTimeTraceType = MyBinaryReader.ReadUInt16();
            MyTemperature = MyBinaryReader.ReadDouble();
            MyTemperatureControlUsed = MyBinaryReader.ReadBoolean();

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyAdditionalParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                double time = MyBinaryReader.ReadDouble();
                double fluo = MyBinaryReader.ReadDouble();
                AddTPPoint2(time, fluo);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyCustParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyCustParameterValues.Add(b);
            }

            count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyFitParameterNames.Add(b);
            }

            for (int i = 0; i < count; i++)
            {
                Double b = MyBinaryReader.ReadDouble();
                MyFitParameterValues.Add(b);
            }
        }


        /// <summary>
        /// Reads the layout WriteToXL produces, minus its leading marker string, so the stream must
        /// already be past that marker. It uses the project's reader, so ParentRun, its experiment
        /// and its project must be set. Repeat number, laser and LED power, delay and the parameter
        /// tables are not in this layout and keep their current values.
        /// </summary>
        public void ReadFromXL()
        {
            MyBinaryReader = MyParentRun.ParentExperiment.ParentProject.BinaryReader;

            long help = MyBinaryReader.ReadInt64();
            MyTimeStamp = DateTime.FromBinary(help);
            MyInfoText.Clear();

            int count = MyBinaryReader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string b = MyBinaryReader.ReadString();
                MyInfoText.Add(b);
            }

            MyParameter = MyBinaryReader.ReadDouble();
            CapillaryPositionIndex = MyBinaryReader.ReadUInt16();
            MyName = MyBinaryReader.ReadString();
            MyTimeTraceType = MyBinaryReader.ReadUInt16();
            MyTemperatureControlUsed = MyBinaryReader.ReadBoolean();
            MyTemperature = MyBinaryReader.ReadDouble();
            MyLaserOnTime  = MyBinaryReader.ReadDouble();
            MyLaserOffTime  = MyBinaryReader.ReadDouble();

            count = MyBinaryReader.ReadInt32();
            // A failure while reading points is swallowed: the points read so far stay, the rest
            // are dropped, and the method returns normally, so a truncated curve looks the same to
            // the caller as a complete one.
            try
            {
                for (int i = 0; i < count; i++)
                {
                    double time = MyBinaryReader.ReadDouble();
                    double fluo = MyBinaryReader.ReadDouble();
                    AddTPPoint2(time, fluo);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets an additional parameter, creates it on need.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetAdditionalParameter(string name, string value)
        {
            // Updates the first matching name in place and otherwise appends to both lists, so
            // repeated calls with one name never add a second entry.
            if (MyAdditionalParameterNames.Contains(name))
            {
                int index = MyAdditionalParameterNames.IndexOf(name);
                MyAdditionalParameterValues[index] = value;
            }
            else
            {
                MyAdditionalParameterNames.Add(name);
                MyAdditionalParameterValues.Add(value);
            }
        }

        /// <summary>
        /// Sets a user given parameter, creates it on need.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetCustParameter(string name, double value)
        {
            // Same update-or-append rule as SetAdditionalParameter, applied to the custom lists.
            if (MyCustParameterNames.Contains(name))
            {
                int index = MyCustParameterNames.IndexOf(name);
                MyCustParameterValues[index] = value;
            }
            else
            {
                MyCustParameterNames.Add(name);
                MyCustParameterValues.Add(value);
            }
        }

        /// <summary>
        /// Same update-or-append rule, applied to the fit lists.
        /// </summary>
        public void SetFitParameter(string name, double value)
        {
            if (MyFitParameterNames.Contains(name))
            {
                int index = MyFitParameterNames.IndexOf(name);
                MyFitParameterValues[index] = value;
            }
            else
            {
                MyFitParameterNames.Add(name);
                MyFitParameterValues.Add(value);
            }
        }

        /// <summary>
        /// This method writes the object to file xl
        /// </summary>
        public void WriteToXL()
        {
            // Needs ParentRun, its experiment and its project to be set, and writes through the
            // project's shared writer.
            MyBinaryWriter = MyParentRun.ParentExperiment.ParentProject.BinaryWriter;

            //I start the TimeTrace definition with the word TIMETRACE to make sure we really write a TimeTrace != point.
            MyBinaryWriter.Write("TIMETRACE");

            // The field order from here on must match ReadFromXL exactly.
            long help = MyTimeStamp.ToBinary();
            MyBinaryWriter.Write(help);
            int count = MyInfoText.Count;
            MyBinaryWriter.Write(count);

            for (int i = 0; i < count; i++)
            {
                MyBinaryWriter.Write(MyInfoText[i]);
            }

            MyBinaryWriter.Write(MyParameter);
            // Written through the getter, so a stored 999 goes out as 0 when the project's format
            // is older than 0.1.5, and only that 999 case needs the parent chain.
            MyBinaryWriter.Write(CapillaryPositionIndex);
            MyBinaryWriter.Write(MyName);
            MyBinaryWriter.Write(MyTimeTraceType);
            MyBinaryWriter.Write(MyTemperatureControlUsed);
            MyBinaryWriter.Write(MyTemperature);
            MyBinaryWriter.Write(MyLaserOnTime);
            MyBinaryWriter.Write(MyLaserOffTime);
            count = MyTPPoint2s.Count;
            MyBinaryWriter.Write(count);
            for (int i = 0; i < count; i++)
            {
                double time = MyTPPoint2s[i].t;
                double fluo = MyTPPoint2s[i].f; ;
                MyBinaryWriter.Write(time);
                MyBinaryWriter.Write(fluo);
            }
            // Flush pushes buffered bytes to the underlying stream but does not close it; the
            // project keeps ownership.
            MyBinaryWriter.Flush();
        }

        /// <summary>
        /// Method to write the curve as XML to any text file given as stream.
        /// </summary>
        /// <param name="x"></param>
        public void WriteXml(XmlWriter x)
        {
            //The time of measurement
            x.WriteStartElement("Time");
            // Writes a flat series of sibling elements with no enclosing element, so the caller
            // must have opened one. The time uses DateTime.ToString() with the current culture.
            // Doubles use ConvertToDoubleInfo, a NumberFormatInfo built with its parameterless
            // constructor and therefore culture-independent, so they always carry '.' as the
            // decimal separator.
            x.WriteString(MyTimeStamp.ToString());
            x.WriteEndElement();

            //The infotext
            if (XmlVerbose)
            {
                x.WriteStartElement("Infotext");
                for (int i = 0; i < MyInfoText.Count; i++)
                {
                    x.WriteStartElement("Line");
                    x.WriteStartAttribute("Number");
                    x.WriteString((i + 1).ToString("00000"));
                    x.WriteEndAttribute();
                    x.WriteString(MyInfoText[i]);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }

            //The x-parameter of this curve.
            x.WriteStartElement("Concentration");
            x.WriteString(MyParameter.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            //The capillary position index.
            x.WriteStartElement("CapillaryPositionIndex");
            // Uses the getter, so the same 999-to-0 mapping applies as in WriteToXL.
            x.WriteString(CapillaryPositionIndex.ToString());
            x.WriteEndElement();

            //The repeat number
            x.WriteStartElement("RepeatNumber");
            x.WriteString(MyRepeatNumber.ToString());
            x.WriteEndElement();

            //The laser power that was used to get this curve. In Watts
            x.WriteStartElement("LaserPower");
            x.WriteString(MyLaserPower.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            x.WriteStartElement("LaserFirstSwitchedOffTime");
            x.WriteString(MyLaserFirstSwitchedOffTime.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            x.WriteStartElement("LaserSwitchedOffTime");
            x.WriteString(MyLaserSwitchedOffTime.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            x.WriteStartElement("LaserSwitchedOnTime");
            x.WriteString(MyLaserSwitchedOnTime.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            //The led power that was used to get this curve. In Watts
            x.WriteStartElement("LedPower");
            x.WriteString(MyLedPower.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            //The delay that was used to acquire this curve.
            x.WriteStartElement("Delay");
            x.WriteString(MyDelay.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            //The name of this curve.
            x.WriteStartElement("Name");
            x.WriteString(MyName);
            x.WriteEndElement();

            if (XmlVerbose)
            {
                x.WriteStartElement("CurveType");
                x.WriteString(MyTimeTraceType.ToString());
                x.WriteEndElement();
            }

            //The temperature the device has had while getting this curve.
            x.WriteStartElement("Temperature");
            x.WriteString(MyTemperature.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            x.WriteStartElement("TemperatureControlUsed");
            x.WriteString(MyTemperatureControlUsed.ToString());
            x.WriteEndElement();

            if (XmlVerbose)
            {
                x.WriteStartElement("Additional_Parameters");
                for (int i = 0; i < MyAdditionalParameterNames.Count; i++)
                {
                    // Each additional parameter name is used as an element name as it stands, so
                    // names must be valid XML element names for the writer to accept them.
                    x.WriteStartElement(MyAdditionalParameterNames[i]);
                    x.WriteString(MyAdditionalParameterValues[i]);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }

            //The curve data itselfs
            x.WriteStartElement("Points");

            for (int i = 0; i < MyTPPoint2s.Count; i++)
            {
                x.WriteStartElement("Point");
                x.WriteStartAttribute("Number");
                // Numbers are 1-based and four digits wide, so 1 becomes 0001 and values above
                // 9999 simply grow wider. t and f are each padded to five integer digits and three
                // decimals: t = 1.5 and f = 1234.5678 give 00001.500 / 01234.568.
                x.WriteString((i + 1).ToString("0000", ConvertToDoubleInfo));
                x.WriteEndAttribute();
                x.WriteString(MyTPPoint2s[i].t.ToString("00000.000", ConvertToDoubleInfo) + " / " + MyTPPoint2s[i].f.ToString("00000.000", ConvertToDoubleInfo));
                x.WriteEndElement();
            }
            x.WriteEndElement();


            if (XmlVerbose)
            {
                x.WriteStartElement("CustParameter");
                for (int i = 0; i < MyCustParameterValues.Count; i++)
                {
                    x.WriteStartElement("CustParameter");
                    x.WriteStartAttribute("Name");
                    x.WriteString(MyCustParameterNames[i]);
                    x.WriteEndAttribute();
                    // Five integer and five decimal digits, so 3.25 is written as 00003.25000.
                    x.WriteString(MyCustParameterValues[i].ToString("00000.00000", ConvertToDoubleInfo));
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }


            if (XmlVerbose)
            {
                x.WriteStartElement("FitParameter");
                for (int i = 0; i < MyFitParameterValues.Count; i++)
                {
                    x.WriteStartElement("FitParameter");
                    x.WriteStartAttribute("Name");
                    x.WriteString(MyFitParameterNames[i]);
                    x.WriteEndAttribute();
                    x.WriteString(MyFitParameterValues[i].ToString("00000.00000", ConvertToDoubleInfo));
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
        }


        public void WriteXml5(XmlWriter x)
        {
            //The time of measurement
            x.WriteStartElement("Time");
            // Writes the field set of the XL layout: trace type and laser on and off times, but no
            // repeat number, laser or LED power, or delay. Like WriteXml it writes sibling
            // elements only, and only the Infotext block depends on XmlVerbose.
            x.WriteString(MyTimeStamp.ToString());
            x.WriteEndElement();

            //The infotext
            if (XmlVerbose)
            {
                x.WriteStartElement("Infotext");
                for (int i = 0; i < MyInfoText.Count; i++)
                {
                    x.WriteStartElement("Line");
                    x.WriteStartAttribute("Number");
                    x.WriteString((i + 1).ToString("00000"));
                    x.WriteEndAttribute();
                    x.WriteString(MyInfoText[i]);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }

            //The x-parameter of this curve.
            x.WriteStartElement("Concentration");
            x.WriteString(MyParameter.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            //The capillary position index.
            x.WriteStartElement("CapillaryPositionIndex");
            x.WriteString(CapillaryPositionIndex.ToString());
            x.WriteEndElement();

            //For compatibility reasons we assume this timetrace is a fluo trace
            x.WriteStartElement("TimeTraceType");
            // Padded to four digits, so type 1 is written as 0001.
            x.WriteString(MyTimeTraceType.ToString("0000"));
            x.WriteEndElement();

            //The name of this curve.
            x.WriteStartElement("Name");
            x.WriteString(MyName);
            x.WriteEndElement();

            x.WriteStartElement("TemperatureControlUsed");
            x.WriteString(MyTemperatureControlUsed.ToString());
            x.WriteEndElement();

            //The temperature the device has had while getting this curve.
            x.WriteStartElement("Temperature");
            x.WriteString(MyTemperature.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            x.WriteStartElement("LaserOnTime");
            x.WriteString(MyLaserOnTime.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            x.WriteStartElement("LaserOffTime");
            x.WriteString(MyLaserOffTime.ToString(ConvertToDoubleInfo));
            x.WriteEndElement();

            //The curve data itselfs
            x.WriteStartElement("Points");

            for (int i = 0; i < MyTPPoint2s.Count; i++)
            {
                x.WriteStartElement("Point");
                x.WriteStartAttribute("Number");
                x.WriteString((i + 1).ToString("0000", ConvertToDoubleInfo));
                x.WriteEndAttribute();
                x.WriteString(MyTPPoint2s[i].t.ToString("00000.000", ConvertToDoubleInfo) + " / " + MyTPPoint2s[i].f.ToString("00000.000", ConvertToDoubleInfo));
                x.WriteEndElement();
            }
            x.WriteEndElement();

        }

        /// <summary>
        /// Returns a full copy of a given time trace.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TPTimeTrace Copy(TPTimeTrace source)
        {
            //First copy all blocks except the points
            TPTimeTrace result = CopyWithoutPoints(source);

            //Now add all points
            for (int i = 0; i < source.NumberOfPoints; i++)
            {
                // The loop visits only valid indexes, so the indexer never produces its
                // double.MinValue marker here. The copy gets its own new points list, filled with
                // whatever the indexer returns for each index.
                result.AddTPPoint2(source[i]);
            }
            // ParentRun is not copied, so the result has no parent until one is assigned.
            return result;
        }

        /// <summary>
        /// Creates a new TPTimeTrace without the TPTimeTracepoints and fill it with the parameters of the source TPTimeTrace.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static TPTimeTrace CopyWithoutPoints(TPTimeTrace source)
        {
            // Most settings are copied through properties, but capillary index and trace type are
            // copied through fields. Taking the raw capillary field keeps a stored 999 as 999
            // instead of mapping it to 0, and needs no parent to read it. The copy's getter will
            // still dereference ParentRun when asked for that 999.
            TPTimeTrace result = new TPTimeTrace();
            result.Delay = source.Delay;
            result.LaserPower = source.LaserPower;
            result.Name = source.Name;
            result.Parameter = source.Parameter;
            result.RepeatNumber = source.RepeatNumber;
            result.Temperature = source.Temperature;
            // Overwrites the DateTime.Now stamp set by the constructor.
            result.TimeStamp = source.TimeStamp;
            result.MyCapillaryPositionIndex = source.MyCapillaryPositionIndex;
            result.LedPower = source.LedPower;
            result.LaserFirstSwitchedOffTime = source.LaserFirstSwitchedOffTime;
            result.LaserSwitchedOffTime = source.LaserSwitchedOffTime;
            result.LaserSwitchedOnTime = source.LaserSwitchedOnTime;
            result.LaserOnTime = source.LaserOnTime;
            result.LaserOffTime = source.LaserOffTime;
            result.TemperatureControlUsed = source.TemperatureControlUsed;
            result.MyTimeTraceType = source.MyTimeTraceType;

            // GetInfotext returns a fresh array, so the copy gets its own list holding the same
            // lines.
            string[] help = source.GetInfotext();
            for (int i = 0; i < help.Length; i++)
            {
                result.AddInfoText(help[i]);
            }

            List<string> source_names; 
            source_names = source.GetAdditionalParameterNames();
            for (int i = 0; i < source_names.Count; i++)
            {
                // Values are looked up by name. If the source holds a name twice, both iterations
                // write the first occurrence's value, and the copy keeps a single entry.
                result.SetAdditionalParameter(source_names[i], source.GetAdditionalParameterValue(source_names[i]));
            }

            source_names = source.GetCustParameterNames();
            for (int i = 0; i < source_names.Count; i++)
            {
                result.SetCustParameter(source_names[i], source.GetCustParameterValues(source_names[i]));
            }

            // Fit parameters are read by index from the private lists. With a duplicated name,
            // SetFitParameter updates the existing entry, so the later value wins, unlike the
            // first-wins result for the tables above.
            for (int i = 0; i < source.MyFitParameterNames.Count; i++)
            {
                result.SetFitParameter(source.MyFitParameterNames[i], source.MyFitParameterValues[i]);
            }

            return result;
        }

        //Returns the position of a Timetrace in the list 
        public static int TimeTracePositionInTPTimeTraceList(TPTimeTrace curve, List<TPTimeTrace> list)
        {
            // TPTimeTrace does not override Equals, so this is reference equality, and a copy made
            // by Copy is not found. Returns the first matching index, or -1 when the trace is
            // absent or the list is empty; a null entry before the match throws.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Equals(curve))
                {
                    return i;
                }
            }
            return -1;
        }

        public static void SortTimeTraceInTimeTracList(List<TPTimeTrace> list)
        {
        }
    }
}
