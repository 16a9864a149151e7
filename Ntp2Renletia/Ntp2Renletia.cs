/*
 * Converts an NTP project file into a RENLETIA data storage file by building an in-memory tree of
 * RENLETIA objects and saving them in one call. ConvertNtp2Renletia validates the input, then
 * calls ImportProject, which creates a root series action plus one mCapScan per usable capillary
 * scan, and then calls ImportExperiment for each experiment. ImportExperiment adds a device, a
 * series action and a 96-well container, per-capillary copies of the referenced scan, and one
 * series per run holding one mMst per accepted time trace. Every created object goes into the one
 * shared objToBeSaved list, and GetLastChildActionIndex reads that list to number siblings. As a
 * result, objects must be added in parent-before-child order.
 */
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CaldaLio;
using System.IO;
using System.Globalization;
using System.Diagnostics;

namespace Ntp2Renletia
{
    
    /// <summary>
    /// Stateless apart from the lock below. The public entry points are ConvertNtp2Renletia,
    /// HasNtpMagicNumber and GetLastChildActionIndex. The rest are helpers called in a fixed order
    /// from the conversion.
    /// </summary>
    public static class Ntp2Renletia
    {
        /// <summary>
        /// Shared by every call in the process. Parsing, importing, annotating and saving all
        /// happen inside one lock on this object, so only one conversion runs at a time.
        /// </summary>
        private static readonly object _lockToWorkAroundNtpImportThreadSafetyProblems = new object();

        /// <summary>
        /// Throws Ntp2RenletiaException for a missing input file, a wrong magic number or a parse
        /// failure. Exceptions raised later, during import or saving, are not wrapped.
        /// </summary>
        public static void ConvertNtp2Renletia(string fullPathToNtpFile, string fullPathToRenletiaFile)
        {
            // Checked before HasNtpMagicNumber, because that method opens the file with
            // FileMode.Open and would throw on a missing path.
            if (!File.Exists(fullPathToNtpFile))
            {
                throw new Ntp2RenletiaException("NTP file not found at: " + fullPathToNtpFile);
            }
            if (!HasNtpMagicNumber(fullPathToNtpFile))
            {
                throw new Ntp2RenletiaException("File at " + fullPathToNtpFile + " doesn't seem to be a valid NTP. (Magic-number mismatch!)");
            }

            // An existing output file is deleted before parsing starts, so OpenOrCreate below
            // always starts from a new file. It also means a parse failure leaves no output file
            // at all.
            if (File.Exists(fullPathToRenletiaFile))
            {
                File.Delete(fullPathToRenletiaFile);
            }

            // Both the project and the collecting list are local to this call. Only the lock is
            // shared between concurrent callers.
            var ntpProject = new TPProject();
            var objToBeSaved = new List<RenletiaBase>();
            lock(_lockToWorkAroundNtpImportThreadSafetyProblems)
            {
                try
                {
                    ntpProject.ReadAnyNtpFileFormatFromFile(fullPathToNtpFile);
                }
                catch (Exception ex)
                {
                    throw new Ntp2RenletiaException("Error while parsing NTP file at: " + fullPathToNtpFile, ex);
                }

                // Fills objToBeSaved in parent-before-child order, with the root series first.
                // Nothing is written to disk until every object has been built.
                ImportProject(ntpProject, ref objToBeSaved);

                //Annotate all objects with the ntp2ntdb importer version, to keep track of which importer version was used upon import
                //this is just here to ease debugging of import issues!
                using (new Logging.ActivityScope("Annotating all imported RENLETIA objects as having been imported with this importer version"))
                {
                    // The version text comes from the assembly containing this class, so each
                    // saved object records which converter build produced it.
                    AssemblyName ntp2ntdbAssemblyName = Assembly.GetExecutingAssembly().GetName();
                    var annImportedWith = new Annotation {AnnotationRole = AnnotationRole.AnnotationRoles.appdefined, AnnotationType = AnnotationType.AnnotationTypes.text, Caption = "ImportedWith", TextValue = ntp2ntdbAssemblyName.Name + " v" + ntp2ntdbAssemblyName.Version};
                    // Distinct means an object listed more than once is visited only once. The
                    // same Annotation instance is attached to every object.
                    foreach (var objToBeSaved1 in objToBeSaved.Distinct())
                    {
                        // Skips objects that already carry an annotation with the same SqlId, so
                        // the marker is never attached twice to one object.
                        if (objToBeSaved1.Annotations.All(ann => ann.SqlId != annImportedWith.SqlId))
                        {
                            objToBeSaved1.AddAnnotation(annImportedWith);
                        }
                    }
                }                

                using (new Logging.ActivityScope("Saving all RENLETIA objects into a SQLite DataStorage"))
                {
                    // The storage is disposed right after the single SaveCopyMany call, while the
                    // lock is still held.
                    using (var ds = RenletiaBase.DataStorage.OpenOrCreate(fullPathToRenletiaFile))
                    {
                        ds.SaveCopyMany(objToBeSaved);                    
                    }
                }
            }
        }

        /// <summary>
        /// The list is passed by ref, but this method only appends to it. Siblings are numbered
        /// from whatever the list already holds, so the order of the Add calls here matters.
        /// </summary>
        private static void ImportProject(TPProject ntpProject, ref List<RenletiaBase> objToBeSaved)
        {
            // VersionOfNtpFileFormat is joined with dots, e.g. parts 1, 0 and 5 give "v1.0.5". Its
            // third part drives the unit handling in ImportExperiment.
            using (new Logging.ActivityScope("Processing NTP-project v" + string.Join(".", ntpProject.VersionOfNtpFileFormat) + "  at " + ntpProject.Path))
            {
                // Root action of the tree. It has no parent, no device, and index 0.
                var renletiaProject = new aSeries
                {
                    Caption = ntpProject.Name,
                    ParentAction = null,
                    IndexOnParentAction = 0,
                    State = aBase.States.Completed,
                    Device = null
                };

                //set CreatedOn to match creation date/time of the first capillary scan or TPExperiment
                if (ntpProject.MyCapillaries.Count > 0)
                {
                    // The capillary date is converted with ToUniversalTime on its own Kind, while
                    // the scans below first force DateTimeKind.Local. The experiment timestamp is
                    // only used when the project has no capillary scans.
                    renletiaProject.OverrideCreatedOn(ntpProject.MyCapillaries.First().CreationDate.ToUniversalTime());
                }
                else if (ntpProject.MyTPExperiments.Count > 0)
                {
                    renletiaProject.OverrideCreatedOn(ntpProject.MyTPExperiments.First().TimeStamp.ToUniversalTime());
                }
                objToBeSaved.Add(renletiaProject);

                // The scan position iCap + 1 becomes the 1-based CapScanID tag. ImportExperiment
                // matches on this tag and indexes MyCapillaries with CapScanID - 1, so the
                // numbering must stay 1-based.
                for (var iCap = 0; iCap < ntpProject.MyCapillaries.Count; iCap++)
                {
                    var ntpCapScan = ntpProject.MyCapillaries[iCap];
                    // Scans with fewer than two points produce no mCapScan. An experiment that
                    // references such a scan then falls into the warning path in ImportExperiment.
                    if (ntpCapScan.Trace.Count < 2)
                    {
                        continue;
                    }
                    
                    // Positions are divided by 1e6 to get millimetres, the same scaling used for
                    // capillary centres later. The first and last raw points give the scan
                    // direction and its length.
                    var pos0 = ntpCapScan.Trace.First().X/1e6;
                    var pos1 = ntpCapScan.Trace.Last().X/1e6;
                    var distance = Math.Abs(pos0 - pos1);
                    var endSpeedMmPerSecond = 0.8;
                    // Assumes a constant speed of 0.8 mm/s. For example, a scan from 10 mm to 50
                    // mm covers 40 mm and gives an estimated 40 / 0.8 = 50 seconds, which sets
                    // UtcFinished below.
                    var estimatedDurationInSeconds = distance / endSpeedMmPerSecond;

                    // Points are sorted by X ascending, whatever the original direction, and each
                    // intensity is scaled by the scan's NormFactor. The y and z values are fixed
                    // at 0.
                    var capScanTrace = new ListOfXyzfSingles(
                        ntpCapScan.Trace
                                  .OrderBy(ntpPt => ntpPt.X)
                                  .Select(ntpPt => new XyzfPoint<float, float, float, float>(
                                                        x: Convert.ToSingle(ntpPt.X/1e6), y: 0, z: 0,
                                                        f: Convert.ToSingle(ntpPt.Y*ntpCapScan.NormFactor))
                                  )
                    );

                    // CreationDate is treated as local time whatever its stored Kind, then
                    // converted to UTC. This value is used for the start time and for CreatedOn.
                    var utcCapScan = DateTime.SpecifyKind(ntpCapScan.CreationDate, DateTimeKind.Local).ToUniversalTime();
                    // Parented to the project root for now. ImportExperiment may later re-parent
                    // this same object under an experiment action.
                    var renletiaCapScan = new mCapScan
                    {
                        Caption = "CapScan #" + (iCap + 1),
                        ParentAction = renletiaProject,
                        IndexOnParentAction = GetLastChildActionIndex(objToBeSaved, renletiaProject) + 1,
                        Tag = String.Format("CapScanID={0}", iCap + 1),
                        State = aBase.States.Completed,
                        UtcStarted = utcCapScan,
                        UtcFinished = utcCapScan + TimeSpan.FromSeconds(estimatedDurationInSeconds),
                        Tm = double.NaN,
                        Tsp = double.NaN,
                        Device = tDevice.UnspecifiedDevice,
                        Optics = tOptics.UnspecifiedOptics,
                        AcquisitionMode = sAcquisitionMode.Unknown,
                        ExcitationPower = 0.0,
                        AlongAxis = mCapScan.AlongAxisDirections.X,
                        CenterPosition = double.NaN,
                        ReverseDirection = pos0 > pos1,
                        ScanSpeed = endSpeedMmPerSecond,
                        UpdateCapillaryCenterPosition = false,
                        CapScanTrace = capScanTrace,
                    };
                    renletiaCapScan.OverrideCreatedOn(utcCapScan);
                    objToBeSaved.Add(renletiaCapScan);
                }

                // Experiments are imported after all scans, because each experiment looks up its
                // scan by tag in objToBeSaved.
                foreach (var ntpExperiment in ntpProject.MyTPExperiments)
                {
                    ImportExperiment(ntpExperiment, renletiaProject, ref objToBeSaved);
                }
            }
        }

        /// <summary>
        /// Creates a RENLETIA action with container elements as necessary and adds all to objToBeSaved.
        /// </summary>
        /// <returns></returns>
        private static aBase ImportExperiment(TPExperiment ntpExperiment, aBase parentAction, ref List<RenletiaBase> objToBeSaved)
        {            
            // IndexOf gives a 0-based position, used as-is in the log text and plus one in the
            // caption.
            var experimentNumber = ntpExperiment.ParentProject.MyTPExperiments.IndexOf(ntpExperiment);
            using (new Logging.ActivityScope("Processing Experiment #" + experimentNumber))
            {
                var actionImplementationName = "NTControl (NTP v"+string.Join(".", ntpExperiment.ParentProject.VersionOfNtpFileFormat)+")";
            
                // An invalid device identifier yields the shared UnspecifiedDevice, which is not
                // added to the list. It is still assigned as Device on the actions below.
                var renletiaDevice = ImportDevice(ntpExperiment);
                if (renletiaDevice != tDevice.UnspecifiedDevice)
                {
                    objToBeSaved.Add(renletiaDevice);
                }
                var renletiaOptics = tOptics.UnspecifiedOptics;

                var renletiaAction = new aSeries
                {
                    Caption = "Imported NTP experiment number " + (experimentNumber + 1),
                    ParentAction = parentAction,
                    IndexOnParentAction = GetLastChildActionIndex(objToBeSaved, parentAction) + 1,
                    State = aBase.States.Completed,
                    Device = renletiaDevice,
                    ActionLogicImplementationId = actionImplementationName,
                };
                objToBeSaved.Add(renletiaAction);

                // One 96-well container per experiment. The capillaries created later get this
                // container as their parent.
                var experimentContainer = new tContainer
                {
                    Caption = ntpExperiment.Name,
                    ContainerType = sContainerType.ContainerTypes.Mtp_96,
                    ParentContainer = null,
                    IndexOnParentContainer = 0,
                };
                if (String.IsNullOrWhiteSpace(experimentContainer.Caption))
                {
                    // Uses the invariant culture, so the caption always reads year/month/day
                    // hour:minute with slashes, whatever the machine's locale.
                    experimentContainer.Caption = string.Format(CultureInfo.InvariantCulture, "Experiment {0:yyyy/MM/dd HH:mm}", ntpExperiment.TimeStamp);
                }
                experimentContainer.OverrideCreatedOn(ntpExperiment.TimeStamp.ToUniversalTime());
                objToBeSaved.Add(experimentContainer);
                // Maps 1-based capillary numbers to tCapillary objects. It is shared by the
                // capillary scan section and all runs of this experiment, so both refer to the
                // same capillary object for the same number.
                var capillaryDictionary = new ConcurrentDictionary<int, tCapillary>(); //capillaryNumber based dictionary

                if (ntpExperiment.CapScanID > 0) //-1 means not set
                {
                    //copy CapScan from NTP-experiment, generate tCapillary objects, and store copies of CapScan into the newly created Capillary objects
                    var renletiaCapScan = objToBeSaved.FirstOrDefault(o => o is mCapScan
                                                                       && o.Tag.Equals(String.Format("CapScanID={0}", ntpExperiment.CapScanID))) as mCapScan;
                    if (renletiaCapScan == null)
                    {
                        Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "NTP-experiment references a CapScan which is not available!");
                    }
                    else
                    {
                        // A scan already used by an earlier experiment has a Container set. That
                        // experiment keeps the original, and this one works on a full copy
                        // instead.
                        if (renletiaCapScan.Container != null)
                        {
                            renletiaCapScan = (mCapScan)renletiaCapScan.CreateFullCopy();
                        }

                        // When Container was null, this changes the object already in the list,
                        // moving it from the project root to this experiment's action.
                        renletiaCapScan.Container = experimentContainer;
                        renletiaCapScan.ParentAction = renletiaAction;
                        renletiaCapScan.IndexOnParentAction = GetLastChildActionIndex(objToBeSaved, renletiaAction) + 1;
                        
                        //set some mStep properties if not set by this mStep's trace
                        if (!renletiaCapScan.Device.DeviceType.IsKnown)
                        {
                            renletiaCapScan.Device = renletiaDevice;
                        }
                        if (!renletiaCapScan.Optics.OpticsType.IsKnown)
                        {
                            renletiaCapScan.Optics = renletiaOptics;
                        }

                        if (!renletiaCapScan.AcquisitionMode.IsKnown)
                        {
                            renletiaCapScan.AcquisitionMode = LedColor2AcquisitionMode(ntpExperiment.LedColor, ntpExperiment.HardwareNumber);
                        }
                        // Only a zero power is replaced, and only when at least one run exists,
                        // because the value comes from the first run, ntpExperiment[0].
                        if (Math.Abs(renletiaCapScan.ExcitationPower - 0.0) < double.Epsilon && ntpExperiment.NumberOfRuns > 0)
                        {
                            renletiaCapScan.ExcitationPower = ntpExperiment[0].LedPower;
                        }
                        
                        //For each capillary used in experiment create & store a copy of the renletiaCapScan using a filter to only store the relevant part of the capScan's trace
                        var ntpCapScan = ntpExperiment.ParentProject.MyCapillaries[ntpExperiment.CapScanID - 1];
                        var capillaryPositions = ntpCapScan.GetCapillaryPositions();
                        int firstCapillaryPositionIndex;
                        // Keeps position index 0 tied to the lowest capillary number. For example,
                        // First = 16 and Last = 1 make the start index 1 and reverse the list, so
                        // entry 0 becomes capillary 1.
                        if (ntpCapScan.First <= ntpCapScan.Last)
                        {
                            firstCapillaryPositionIndex = ntpCapScan.First;
                        }
                        else
                        {
                            firstCapillaryPositionIndex = ntpCapScan.Last;
                            capillaryPositions.Reverse();
                        }
                        for (var idxCapPos = 0; idxCapPos < capillaryPositions.Count; idxCapPos++)
                        {
                            // Entries at or below zero create no capillary and no scan copy for
                            // that number.
                            if (capillaryPositions[idxCapPos] <= 0.0)
                            {
                                continue;
                            }

                            // For example, with a start index of 1, list entry 4 becomes capillary
                            // number 5.
                            var ntpPos = idxCapPos + firstCapillaryPositionIndex;
                            var capCenterInMm = capillaryPositions[idxCapPos]/1e6;

                            // GetOrAdd is given an already-built tCapillary, so one is constructed
                            // on every call. If the number is already in the dictionary, that new
                            // object is discarded and the stored capillary is returned.
                            var renletiaStep = capillaryDictionary.GetOrAdd(ntpPos, RenletiaCapillaryFactory(ntpPos, experimentContainer));
                            var stepCapScan = (mCapScan)renletiaCapScan.CreateFullCopy();
                            // Each per-capillary copy becomes a child action of the
                            // experiment-level scan and is stored in that capillary.
                            stepCapScan.ParentAction = renletiaCapScan;
                            stepCapScan.IndexOnParentAction = GetLastChildActionIndex(objToBeSaved, renletiaCapScan) + 1;
                            stepCapScan.Container = renletiaStep;
                            // Keeps only points within 1.5 mm of the centre. For example, a centre
                            // at 12.0 mm keeps points with X strictly between 10.5 and 13.5.
                            stepCapScan.CapScanTrace = renletiaCapScan.CapScanTrace.Where(p => Math.Abs(p.X - capCenterInMm) < 1.5).ToListOfXyzfSingles();
                            stepCapScan.CenterPosition = capCenterInMm;
                            // Set to true on each per-capillary copy, while the scans created in
                            // ImportProject have it false and a NaN centre.
                            stepCapScan.UpdateCapillaryCenterPosition = true;
                            objToBeSaved.Add(stepCapScan);
                        }
                    }
                }

                // Each run gets its own series and its own msts list, so setpoints are only made
                // consistent within one run.
                for (var iRun = 0; iRun < ntpExperiment.NumberOfRuns; iRun++)
                {
                    IList<mMst> msts = new List<mMst>();
                    var renletiaRun = new aSeries
                    {
                        Caption = "Imported NTP run number " + (iRun + 1),
                        ParentAction = renletiaAction,
                        IndexOnParentAction = GetLastChildActionIndex(objToBeSaved, renletiaAction) + 1,
                        State = aBase.States.Completed,
                        Device = renletiaDevice,
                        ActionLogicImplementationId = actionImplementationName
                    };
                    objToBeSaved.Add(renletiaRun);
                    var ntpRun = ntpExperiment[iRun];
                    renletiaRun.OverrideCreatedOn(ntpRun.TimeStamp.ToUniversalTime());

                    // If any trace reports a position index above 96, all traces in this run are
                    // numbered by their order (1, 2, 3…) instead of by their reported index.
                    var multirunExperiment = ntpRun.TimeTraces.Any(tt => tt.CapillaryPositionIndex > 96);

                    for (var iCapillaryPosition = 0; iCapillaryPosition < ntpRun.NumberOfTimeTraces; iCapillaryPosition++)
                    {
                        var ntpTimeTrace = ntpRun[iCapillaryPosition];
                        // Capillary numbers are 1-based. RenletiaCapillaryFactory stores number minus
                        // 1 as the index.
                        var ntpPos = multirunExperiment ? iCapillaryPosition + 1 : ntpTimeTrace.CapillaryPositionIndex;
                        var renletiaStep = capillaryDictionary.GetOrAdd(ntpPos, RenletiaCapillaryFactory(ntpPos, experimentContainer));

                        // The ligand annotation is added only the first time a capillary is seen.
                        // Later runs on the same capillary keep the first trace's name and
                        // parameter.
                        if (renletiaStep.Annotations.All(a => !a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand)))
                        {
                            var ligandAnnotation = new Annotation
                            {
                                Caption = string.IsNullOrWhiteSpace(ntpTimeTrace.Name) ? "Ligand" : ntpTimeTrace.Name,
                                NumericValue = ntpTimeTrace.Parameter,
                                AnnotationType = AnnotationType.AnnotationTypes.dimless, //Float
                                AnnotationRole = AnnotationRole.AnnotationRoles.ligand
                            };
                            ligandAnnotation.OverrideCreatedOn(ntpExperiment.TimeStamp.ToUniversalTime()); //createdOn is used in GUI to determine concentration sequences
                            renletiaStep.AddAnnotation(ligandAnnotation);
                        }

                        //set four mMst-durations
                        double nominalDurationOfPhase1; //msec
                        double nominalDurationOfPhase2; //msec
                        double nominalDurationOfPhase3; //msec
                        double truePhase1Duration; //msec
                        double trueDurationOfPhase2; //msec

                        //flag used to work around free floating values in some .ntp files
                        bool detectorTypeHasFreeFloatingValues = false; // none of the detector types CaldaLio reads (eDetectorType) is a QuadDPLL

                        // This path requires the third part of the file format version to be at
                        // least 5 and both laser times above 0.001. Otherwise the run-level
                        // timings go through the unit handling in the else branch.
                        if (ntpExperiment.ParentProject.VersionOfNtpFileFormat[2] >= 5  && ntpTimeTrace.LaserOnTime > 0.001 && ntpTimeTrace.LaserOffTime > 0.001)
                        {
                            nominalDurationOfPhase1 = ntpRun.LaserOffBefore;
                            nominalDurationOfPhase2 = ntpRun.LaserOnWhile;
                            nominalDurationOfPhase3 = ntpRun.LaserOffAfter;
                            if (detectorTypeHasFreeFloatingValues)
                            {                                
                                var firstLaserOnTime = ntpTimeTrace.ParentRun.TimeTraces.Min(tt => tt.LaserOnTime);
                                var firstLaserOffTime = ntpTimeTrace.ParentRun.TimeTraces.Min(tt => tt.LaserOffTime);
                                var twoTimesCycletime = ntpTimeTrace.TPPoint2s.Take(2).Select(pt => pt.t).ToArray();
                                var dtOfTwoTimesMeasurementCycle = twoTimesCycletime[1] - twoTimesCycletime[0];
                                
                                truePhase1Duration = firstLaserOnTime + (dtOfTwoTimesMeasurementCycle)*2; //ms
                                var truePhase3Duration = firstLaserOffTime + (dtOfTwoTimesMeasurementCycle)*2; //ms
                                
                                trueDurationOfPhase2 = truePhase3Duration - truePhase1Duration;
                            }
                            else
                            {
                                // For example, LaserOnTime 5 and LaserOffTime 35 give a true first
                                // phase of 5 and a true second phase of 30.
                                truePhase1Duration = ntpTimeTrace.LaserOnTime;
                                trueDurationOfPhase2 = ntpTimeTrace.LaserOffTime - ntpTimeTrace.LaserOnTime;
                            }
                        }
                        else
                        {
                            //NTP converter for really old versions require multiplying with 0.001
                            var multFactorLaserTimes = ntpExperiment.ParentProject.VersionOfNtpFileFormat[2] < 2 ? 1.0/1000.0 : 1.0;
                            nominalDurationOfPhase1 = ntpTimeTrace.ParentRun.LaserOffBefore*multFactorLaserTimes;
                            nominalDurationOfPhase2 = ntpTimeTrace.ParentRun.LaserOnWhile*multFactorLaserTimes;
                            nominalDurationOfPhase3 = ntpTimeTrace.ParentRun.LaserOffAfter*multFactorLaserTimes;

                            //IR252+ GUI writes the Laser Timings in ms units.
                            if (nominalDurationOfPhase1 > 999.0) //catch some old potentially wrong cases workaround
                            {
                                nominalDurationOfPhase1 /= 1000.0;
                            }
                            if (nominalDurationOfPhase2 > 999.0) //catch some old potentially wrong cases workaround
                            {
                                nominalDurationOfPhase2 /= 1000.0;
                            }
                            if (nominalDurationOfPhase3 > 999.0) //catch some old potentially wrong cases workaround
                            {
                                nominalDurationOfPhase3 /= 1000.0;
                            }

                            //convert to MSTNano's unit seconds
                            if (Math.Abs(nominalDurationOfPhase1 - 0.0) > double.Epsilon && nominalDurationOfPhase1 < 1.0)
                            {
                                nominalDurationOfPhase1 *= 1000.0;
                            }
                            if (Math.Abs(nominalDurationOfPhase2 - 0.0) > double.Epsilon && nominalDurationOfPhase2 < 1.0)
                            {
                                nominalDurationOfPhase2 *= 1000.0;
                            }
                            if (Math.Abs(nominalDurationOfPhase3 - 0.0) > double.Epsilon && nominalDurationOfPhase3 < 1.0)
                            {
                                nominalDurationOfPhase3 *= 1000.0;
                            }

                            // In this branch the true durations are simply the adjusted nominal
                            // values.
                            truePhase1Duration = nominalDurationOfPhase1;
                            trueDurationOfPhase2 = nominalDurationOfPhase2;
                        }

                        // The sum of the three nominal phases is used as seconds for UtcFinished
                        // and as the reference end time for the cancelled check below.
                        var laserOnOffDurationSum = nominalDurationOfPhase1 + nominalDurationOfPhase2 + nominalDurationOfPhase3;

                        // Because && binds tighter than ||, each line is one test. A trace is
                        // dropped if any nonzero duration is below 0.2, if the true first phase
                        // exceeds 999, or if a nonzero true second phase exceeds 999. The ligand
                        // annotation and the capillary from above remain even when the trace is
                        // dropped.
                        if ( 
                            nominalDurationOfPhase1 != 0.0      && nominalDurationOfPhase1 < 0.2  || //homogenize behavior with MSTconverter when laser timings < 200ms
                            nominalDurationOfPhase2 != 0.0      && nominalDurationOfPhase2 < 0.2  || //homogenize behavior with MSTconverter when laser timings < 200ms
                            nominalDurationOfPhase3 != 0.0      && nominalDurationOfPhase3 < 0.2  || //homogenize behavior with MSTconverter when laser timings < 200ms
                            truePhase1Duration      != 0.0      && truePhase1Duration < 0.2      || //homogenize behavior with MSTconverter when laser timings < 200ms
                            trueDurationOfPhase2    != 0.0      && trueDurationOfPhase2 < 0.2    || //homogenize behavior with MSTconverter when laser timings < 200ms
                            truePhase1Duration > 999.0 ||
                            trueDurationOfPhase2    != 0.0      && trueDurationOfPhase2 > 999.0
                            )
                        {
                            continue;
                        }

                        //set temperature-setpoint (None -> Auto (if pre+mst) or Fast; Pre, PreMST, Only MST -> NTP TCsetpoint)
                        double temperatureSetpoint = double.NaN;

                        // Raw temperatures are multiplied by 1 when the version third part is
                        // below 2, and by 0.01 otherwise. For example, a raw 2500 in a newer file
                        // gives 25.0.
                        var parameterWorkaroundFactor = ntpExperiment.ParentProject.VersionOfNtpFileFormat[2] < 2 ? 1.0 : 0.01;
                        
                        // Without temperature control the setpoint stays NaN, and
                        // EnsureConsistentTemperatureSetpoints then spreads that NaN to the whole
                        // run.
                        if (ntpTimeTrace.TemperatureControlUsed)
                        {
                            temperatureSetpoint = ntpTimeTrace.Temperature*parameterWorkaroundFactor;

                            // parameter == 8182 was supposedly a workaround for something that was not capable to handle this TC-setpoint value
                            if (temperatureSetpoint > 500)
                            {
                                temperatureSetpoint /= 100;
                            }

                            // attempt to compensate a workaround for the above mentioned workaround
                            if (temperatureSetpoint < 0.8) //temperatures always below room temperature are not supported anyway
                            {
                                temperatureSetpoint *= 100;
                            }
                        }

                        //determine actual cell temperature (Tm) 
                        var temperatureMeasured = ntpTimeTrace.Temperature*parameterWorkaroundFactor;
                        // parameter == 8182 wasworkaround for something that was not capable to handle this TC-setpoint value
                        if (temperatureMeasured > 500)
                        {
                            temperatureMeasured /= 100;
                        }
                        // attempt to compensate a workaround for the above mentioned workaround
                        if (temperatureMeasured < 0.8) //temperatures always below room temperature are not supported anyway
                        {
                            temperatureMeasured *= 100;
                        }

                        // A trace counts as aborted if it has fewer than 10 points or if it ends
                        // more than 0.5 before the nominal total. For example, with a total of 40,
                        // a last t of 39.4 marks the MST Cancelled.
                        var mstTraceWasAborted = ntpTimeTrace.TPPoint2s.Count < 10 || ntpTimeTrace.TPPoint2s.Last().t < laserOnOffDurationSum - 0.5;

                        // Like the capillary scans, the timestamp is taken as local time and
                        // converted to UTC.
                        var utcTimestamp = DateTime.SpecifyKind(ntpTimeTrace.TimeStamp, DateTimeKind.Local).ToUniversalTime();
                        var renletiaMst = new mMst
                        {
                            Caption = "Imported MST",
                            ParentAction = renletiaRun,
                            IndexOnParentAction = GetLastChildActionIndex(objToBeSaved, renletiaRun) + 1,
                            State = mstTraceWasAborted ? aBase.States.Cancelled : aBase.States.Completed,
                            Container = renletiaStep,
                            ActionLogicImplementationId = actionImplementationName,
                            UtcStarted = utcTimestamp,
                            UtcFinished = utcTimestamp + TimeSpan.FromSeconds(laserOnOffDurationSum),
                            Device = renletiaDevice,
                            Optics = tOptics.UnspecifiedOptics,
                            AcquisitionMode = LedColor2AcquisitionMode(ntpExperiment.LedColor, ntpExperiment.HardwareNumber),
                            ExcitationPower = ntpRun.LedPower,
                            MstPower = ntpRun.LaserPower,
                            NominalDurationOfPhase1 = nominalDurationOfPhase1,
                            NominalDurationOfPhase2 = nominalDurationOfPhase2,
                            NominalDurationOfPhase3 = nominalDurationOfPhase3,
                            TrueDurationOfPhase2 = trueDurationOfPhase2,
                            Tm = temperatureMeasured,
                            Tsp = temperatureSetpoint,
                            MstTrace = ntpTimeTrace.TPPoint2s.Select(pt => new TfPoint<float, float>(Convert.ToSingle(pt.t - truePhase1Duration), Convert.ToSingle(pt.f))).ToListOfTfSingles(),
                        };

                        // Called after the object initializer has set all content properties, and
                        // before CreatedOn is overridden.
                        renletiaMst.GenerateContentBasedUniqueSqlId(); // avoid ID collisions during export
                        renletiaMst.OverrideCreatedOn(utcTimestamp);
                        objToBeSaved.Add(renletiaMst);
                        // Kept in a per-run list, so setpoints can be aligned after the run's
                        // traces are done.
                        msts.Add(renletiaMst);

                        //update aSeries' start/finish time
                        if (renletiaRun.UtcStarted > renletiaMst.UtcStarted) renletiaRun.UtcStarted = renletiaMst.UtcStarted;
                        if (renletiaRun.UtcFinished < renletiaMst.UtcFinished) renletiaRun.UtcFinished = renletiaMst.UtcFinished;
                    }
                    EnsureConsistentTemperatureSetpoints(msts);
                }

                //annotate each RENLETIA tCapillary in this tContainer with DilutionSeries, etc., - and add to collection
                var annDilutionSeries = new Annotation {Caption = "DilutionSeries", AnnotationType = AnnotationType.AnnotationTypes.text,AnnotationRole = AnnotationRole.AnnotationRoles.dilutionseries};
                annDilutionSeries.OverrideCreatedOn(ntpExperiment.TimeStamp.ToUniversalTime());

                var annTarget = new Annotation {Caption = "Target", NumericValue = ntpExperiment.ConcentrationOne, AnnotationType = AnnotationType.AnnotationTypes.dimless, AnnotationRole = AnnotationRole.AnnotationRoles.target};
                annTarget.OverrideCreatedOn(ntpExperiment.TimeStamp.ToUniversalTime());

                // This covers every capillary in the dictionary, including those created only by
                // the capillary scan section and those whose traces were all dropped.
                foreach (var renletiaCapillary in capillaryDictionary.Values)
                {
                    renletiaCapillary.AddAnnotations(annDilutionSeries, annTarget);
                }

                return renletiaAction;
            }
        }

        /// <summary>
        /// Replaces each setpoint in the list with their mean, rounded to one decimal. For example,
        /// 25.02 and 25.10 average to 25.06, which becomes 25.1. If any setpoint is NaN, the mean
        /// and every setpoint become NaN.
        /// </summary>
        private static void EnsureConsistentTemperatureSetpoints(IList<mMst> msts)
        {
            //NTP Converter contains the bug that invalid TCsetpoints are assigned to setpoint, leading to invalid values <20C possibly.
            //To avoid this, we're using the rounded average setpoint for all Mst-traces (expected to be identical)
            if (msts.Any())
            {
                var averageTm = Math.Round(msts.Average(mst=>mst.Tsp),1);
                foreach (var mst in msts)
                {
                    mst.Tsp = averageTm;
                }
            }
        }

        /// <summary>
        /// Takes a 1-based capillary number and stores it as a 0-based index: capillary 1 gets
        /// index 0. No caption is set.
        /// </summary>
        private static tCapillary RenletiaCapillaryFactory(int idxCapillaryPosition, tContainer parentContainer)
        {
            return new tCapillary
            {
                ContainerType = sContainerType.Unknown,
                ParentContainer = parentContainer,
                IndexOnParentContainer = idxCapillaryPosition - 1
            };
        }

        private static sAcquisitionMode.AcquisitionModes LedColor2AcquisitionMode(TPExperiment.LEDColor ntpLedColor, TPExperiment.eHardwareNumber ntpHardwareNumber)
        {

            // Maps the LED colour one-to-one to a colour acquisition mode, and Unknown to unknown.
            // Any other value throws NotImplementedException, which leaves ConvertNtp2Renletia
            // unwrapped.
            switch (ntpLedColor)
            {
                case TPExperiment.LEDColor.Blue:                    
                    return sAcquisitionMode.AcquisitionModes.cB;
                case TPExperiment.LEDColor.Green:
                    return sAcquisitionMode.AcquisitionModes.cG;
                case TPExperiment.LEDColor.Red:
                    return sAcquisitionMode.AcquisitionModes.cR;
                case TPExperiment.LEDColor.UV:
                    return sAcquisitionMode.AcquisitionModes.cU;
                case TPExperiment.LEDColor.Unknown:
                    return sAcquisitionMode.AcquisitionModes.unknown;
                default:
                    throw new NotImplementedException("TranslateExcitationWavelengthToAcquisitionMode(): Unhandled LEDColor value!");
            }
        }

        private static tDevice ImportDevice(TPExperiment ntpExperiment) //NTP timetrace doesn't explicitly say if it's MSTnano, MST, MST2, Monolith, or GUI was old/incomplete
        {
            // The device identifier must pass tDevice.IsValidMacAddress. Otherwise no device
            // object is created.
            var preliminarySerial = ntpExperiment.UniqueIdOfMeasurementDevice;
            
            if (!tDevice.IsValidMacAddress(preliminarySerial))
            {
                return tDevice.UnspecifiedDevice;
            }
            var renletiaDevice = new tDevice(preliminarySerial);
            
            // The four listed hardware numbers map directly to device types. Any other value is
            // logged as a warning and mapped to unknown, not rejected.
            switch (ntpExperiment.HardwareNumber)
            {
                case TPExperiment.eHardwareNumber.NT115:
                    renletiaDevice.DeviceType = sDeviceType.DeviceTypes.NT115nano;
                    break;
                case TPExperiment.eHardwareNumber.NT115Pico:
                    renletiaDevice.DeviceType = sDeviceType.DeviceTypes.NT115pico;
                    break;
                case TPExperiment.eHardwareNumber.Labelfree:
                    renletiaDevice.DeviceType = sDeviceType.DeviceTypes.NTLabelFree;
                    break;
                case TPExperiment.eHardwareNumber.Unknown:
                    renletiaDevice.DeviceType = sDeviceType.DeviceTypes.unknown;
                    break;
                default:
                    Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "Unhandled NTP-experiment HarwareNumber {0}. Mapping it into unknown RENLETIA device type!", ntpExperiment.HardwareNumber.ToString());
                    renletiaDevice.DeviceType = sDeviceType.DeviceTypes.unknown;
                    break;                
            }
                
            // The detector and LED driver types are kept only as caption text. The serial number
            // is then set to empty.
            renletiaDevice.Caption = "Detector: " + ntpExperiment.DetectorType + " LED-driver:" + ntpExperiment.LedType;
            renletiaDevice.SerialNumber = String.Empty;

            return renletiaDevice;
        }
        

        /// <summary>
        /// Quickly checks whether a file has got the NTP-Magic-Number. 
        /// This operation is faster than opening the whole file, and hence better suited to find an NTP file crawling file-system for candidates.
        /// </summary>
        /// <param name="fullPathToNtpCandidate"></param>
        /// <returns></returns>
        public static bool HasNtpMagicNumber(string fullPathToNtpCandidate)
        {
            // FileShare.ReadWrite lets the check open files that another process holds open for
            // writing. The file is only opened to read its first four bytes.
            using (var fs = new FileStream(fullPathToNtpCandidate, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var br = new BinaryReader(fs);
                // Files shorter than 14 bytes are rejected before any read.
                if (fs.Length < 14)
                {
                    return false;
                }

                // BinaryReader reads the first four bytes as a little-endian unsigned integer,
                // which is then compared with the expected constant.
                var mn = br.ReadUInt32();
                br.Close();
                fs.Close();
                return mn == 0xA1871ABC;
            }
        }


        /// <summary>
        /// objectsInRam has to be an iterator that can be iterated several times, so it cannot be an IEnumerable which is never retrievable once consumed (e.g. via .Where() operator)
        /// </summary>
        /// <param name="objectsInRam"></param>
        /// <param name="parentAction"></param>
        /// <returns></returns>
        public static int GetLastChildActionIndex(ICollection<RenletiaBase> objectsInRam, aBase parentAction)
        {
            // Every call scans the whole collection, so a child must be added to it before the
            // next sibling is numbered. Otherwise two siblings would get the same index.
            var childActions = objectsInRam
                .Where(o => o is aBase
                            && (o as aBase).ParentAction == parentAction)
                .Cast<aBase>()
                .ToList();
            if (childActions.Count == 0)
            {
                return -1;
            }
            return childActions.Select(childAction => childAction.IndexOnParentAction).Max();
        }
    }
}
