/*
 * Builds in-memory MST measurement objects, runs and analyses from fixed or randomly simulated
 * values. GenerateRawMST makes one measurement on a new capillary that carries dilution series,
 * target and ligand annotations and a fixed ten-point trace. GenerateRunModel makes several of
 * these that share one root container and one dilution series annotation and gathers them into a
 * run, which GenerateAnalysisModel then places in a single merge set. Simulated data must be built
 * in order: AddCapScanTraceToCapScan fills the cap scan traces first, and GenerateRawMSTTrace then
 * scales its simulated trace by the peak of such a trace. Random draws make each simulated result
 * differ.
 */
namespace LanveRo.Model.Fakes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using PririVik.Renletia.DataModel;
    using PririVik.Renletia.DataModel.Types;
    using PririVik.SignalProcessing;
    using BrinoZo;
    using BrinoZo.PropertyWrapper;

    /// <summary>
    /// Utility class to quickly generate renletia objects without the need to read real a file from the server / filesystem
    /// </summary>
    public class FakeMSTGenerator
    {
        private const int CONST_NumberCapillaries = 16;
        private const int CONST_NumberPointsMST = 1040;
        private const double CONST_MstTraceNoiseFactor = 0.001;
        private const double CONST_LigandStartConcentration = 10000; // approximately 2M urea
        private const double CONST_LigandDilutionFactor = 0.5; // 1 / 2
        private const double CONST_TargetConcentration = 0.5; // 0.5 microUnit (i.e. nano Mol)
        private const double CONST_Kd = 50; // the number that should come out
        /// <summary>
        /// The three phase durations are summed for the finish time (5 + 30 + 5 = 40 seconds after
        /// start) and are also passed to the trace simulator.
        /// </summary>
        private const int CONST_MstPhase1Duration = 5;
        private const int CONST_MstPhase2Duration = 30;
        private const int CONST_MstPhase3Duration = 5;
        /// <summary>
        /// Number of points in each simulated cap scan trace.
        /// </summary>
        private const int CONST_NumCapScanDataPoints = 200;

        /// <summary>
        /// GenerateRunModel creates one of these and attaches the same instance to every capillary
        /// it builds.
        /// </summary>
        public static Annotation GenerateAnnotationForDilutionSeries()
        {
            return new Annotation
            {
                Caption = "DilutionSeries",
                AnnotationType = AnnotationType.AnnotationTypes.text,
                AnnotationRole = AnnotationRole.AnnotationRoles.dilutionseries,
            };
        }

        /// <summary>
        /// Root of the container tree: it has no parent and index 0, and every generated capillary
        /// hangs off it.
        /// </summary>
        public static tContainer GenerateTopMostContainer()
        {
            return new tContainer
                {
                    ContainerType = sContainerType.ContainerTypes.unknown,
                    ParentContainer = null,
                    IndexOnParentContainer = 0,
                };
        }

        /// <summary>
        /// Uses a fresh root and dilution series annotation with the defaults hotOffset 0 and
        /// ligand concentration 5.
        /// </summary>
        public static mMst GenerateRawMST()
        {
            return GenerateRawMST(GenerateTopMostContainer(), GenerateAnnotationForDilutionSeries());
        }

        /// <summary>
        /// hotOffset is subtracted from every trace point from x = 0.5 onward, so a larger offset
        /// lowers the later part of the trace; for example, with 0.5 the point at x = 0.5 drops
        /// from 2 to 1.5. ligandConcentration becomes the ligand annotation's numeric value.
        /// </summary>
        public static mMst GenerateRawMST(tContainer topMostContainer, Annotation dilutionSeries, float hotOffset = 0f, double ligandConcentration = 5)
        {
            // ic is fixed at 0, so every call yields a capillary captioned "Capillary#0" at index
            // 0 of the given parent.
            var ic = 0;

            var capillary = new tCapillary
                {
                    Caption = "Capillary#" + ic,
                    ContainerType = sContainerType.ContainerTypes.Cap_K002,
                    ParentContainer = topMostContainer,
                    IndexOnParentContainer = ic,
                };

            var targetAnno = new Annotation
                {
                    Caption = "targetName",
                    NumericValue = 0.2,
                    TextValue = "µM",
                    AnnotationType = AnnotationType.AnnotationTypes.mM,
                    AnnotationRole = AnnotationRole.AnnotationRoles.target,
                };

            var ligandAnno = new Annotation
                {
                    Caption = "ligandName",
                    NumericValue = ligandConcentration,
                    TextValue = "mM",
                    AnnotationType = AnnotationType.AnnotationTypes.mM,
                    AnnotationRole = AnnotationRole.AnnotationRoles.ligand,
                };

            // When the caller passes in a dilution series annotation, that same object is shared
            // by every capillary that receives it.
            capillary.AddAnnotations(dilutionSeries, targetAnno, ligandAnno);

            // The trace runs from x = -2 to 3; points up to x = 0 ignore hotOffset, and the points
            // after it are shifted down by it.
            var mst = new mMst
            {
                AcquisitionMode = sAcquisitionMode.AcquisitionModes.cR,
                MstTrace =
                    new ListOfTfSingles
                        {
                            new TfPoint<float, float>(-2f, 2f),
                            new TfPoint<float, float>(-1.5f, 1.5f),
                            new TfPoint<float, float>(-1f, 2f),
                            new TfPoint<float, float>(-0.5f, 2f),
                            new TfPoint<float, float>(0f, 2f),
                            new TfPoint<float, float>(0.5f, 2f - hotOffset),
                            new TfPoint<float, float>(1f, 1f - hotOffset),
                            new TfPoint<float, float>(1.5f, 1.5f - hotOffset),
                            new TfPoint<float, float>(2f, 0.5f - hotOffset),
                            new TfPoint<float, float>(3f, 1f - hotOffset),
                        },
                State = aBase.States.Completed,
                Container = capillary,
                MstPower = 20,
                TrueDurationOfPhase2 = 2,
                Optics = new tOptics(sOpticsType.OpticsTypes.pico_v1, "This Is A Serial Number")
                           {
                               Caption = "An imaginary optics module"
                           }
            };
            // The start is the current UTC time, and the finish lies 40 seconds later, matching
            // the summed phase durations.
            var now = DateTime.UtcNow;
            mst.UtcStarted = now + TimeSpan.FromSeconds(0);
            mst.UtcFinished = now + TimeSpan.FromSeconds(CONST_MstPhase1Duration + CONST_MstPhase2Duration + CONST_MstPhase3Duration);
            mst.IndexOnParentAction = 0;
            return mst;

        }

        /// <summary>
        /// Replaces the measurement's trace with a simulated one scaled to the cap scan's
        /// brightness. relatedCapScan.CapScanTrace must already hold points, because Max on an
        /// empty sequence throws InvalidOperationException.
        /// </summary>
        public static void GenerateRawMSTTrace(mMst rawMST, mCapScan relatedCapScan)
        {
            // The same random shift is added to both levels passed below, so the gap between them
            // stays 34 whatever value is drawn.
            var capillaryConc = RandomValue.Double(-10, 10);
            // Only the value of the first generated trace is kept.
            var mstDataPoints = MstTraceSimulator.GenerateKdTimeTraces(26, 1, CONST_MstPhase1Duration, CONST_MstPhase2Duration, CONST_MstPhase3Duration, CONST_LigandStartConcentration, 854 + capillaryConc, 888 + capillaryConc, CONST_Kd, CONST_TargetConcentration, RandomValue.Double(0.0001, 0.01), RandomValue.Double(0.0001, CONST_MstTraceNoiseFactor), 1).First().Value;

            double maxCapillaryFluorescence = relatedCapScan.CapScanTrace.Max(pt => pt.F);
            // The scale is the cap scan peak varied by up to ±5%; a peak of 1000, for example,
            // gives a scale between 950 and 1050, which multiplies every simulated Y.
            double mstRawFluorescence = maxCapillaryFluorescence * RandomValue.Double(0.95, 1.05);

            rawMST.MstTrace = mstDataPoints.Select(pt => new TfPoint<float, float>(Convert.ToSingle(pt.X), Convert.ToSingle(pt.Y * mstRawFluorescence))).ToListOfTfSingles();
        }

        /// <summary>
        /// numberOfMST must be at least 1: zero leaves rawSTs empty so rawSTs[0] throws, and a
        /// negative count makes Enumerable.Range throw.
        /// </summary>
        public static RunModel GenerateRunModel(int numberOfMST)
        {
            // Generate raw Mst
            var topMostContainer = GenerateTopMostContainer();
            var dilutionSeriesAnnotation = GenerateAnnotationForDilutionSeries();

            // Each measurement gets its own capillary, but all of them share the root container
            // and the dilution series annotation.
            var rawSTs = Enumerable.Range(0, numberOfMST).Select(i => GenerateRawMST(topMostContainer, dilutionSeriesAnnotation)).ToList();

            // The first measurement seeds the run, and the remaining ones are appended to it in
            // order.
            var run = RunModel.CreateFromMSTModel(MSTModel.CreateFromRawMst(rawSTs[0]), "origin", "Run Caption");
            foreach (var rawST in rawSTs.Skip(1))
            {
                run.TryToAppendRawMst(MSTModel.CreateFromRawMst(rawST));
            }
            return run;
        }

        public static AnalysisModel GenerateAnalysisModel(AnalysisSetMode analysisSetMode, int numberOfMST)
        {
            var analysis = new AnalysisModel(analysisSetMode);
            // The lambda reads analysis.ResponseEvaluatorModel each time it is evaluated, rather
            // than holding the value it has at this point.
            var mergeSet = new MergeSetModel(ReadOnlyPropertyWrapper.Create(() => analysis.ResponseEvaluatorModel));
            var run = GenerateRunModel(numberOfMST);
            // The run enters the merge set before the merge set is added to the analysis.
            mergeSet.TryToAppendRun(run);
            analysis.MergeSets.Add(mergeSet);
            return analysis;
        }

        /// <summary>
        /// Gives each cap scan a simulated peak, spread over ±2.25 around the x position derived
        /// from its capillary index, with a random plateau between 300 and 2500 and a peak centre
        /// jittered by ±0.2.
        /// </summary>
        public static void AddCapScanTraceToCapScan(IEnumerable<mCapScan> capScans)
        {
            foreach (var c in capScans)
            {
                var capPositionX = ComputeCapillaryPositionX(c.Container.IndexOnParentContainer);
                var capShapeSimulator = new CapShapeSimulator(CONST_NumCapScanDataPoints,
                    10,
                    capPositionX - 2.25,
                    capPositionX + 2.25,
                    0.6, // steepness
                    RandomValue.Double(300, 2500), // plateau height
                    capPositionX + RandomValue.Double(-0.2, 0.2), // x-position
                    0);

                // Simulated Y values are stored as fluorescence F, with the Y and Z coordinates
                // set to zero.
                c.CapScanTrace = capShapeSimulator.CapShapeTrace.Select(pt => new XyzfPoint<float, float, float, float>(Convert.ToSingle(pt.X), 0, 0, Convert.ToSingle(pt.Y)))
                    .ToListOfXyzfSingles();

                // CenterPosition is analysed from the simulated trace, so it may differ from the
                // jittered centre that was passed to the simulator.
                var capillaryCenter = new CapShapeAnalysis(capShapeSimulator.CapShapeTrace, 20).CapillaryCenter;
                c.CenterPosition = capillaryCenter;
            }
        }

        /// <summary>
        /// Index 0 maps to 12 and index 15 to 79.5; the 4.5 spacing equals the scan window width,
        /// so neighbouring windows touch but do not overlap.
        /// </summary>
        private static double ComputeCapillaryPositionX(int idxCapillary)
        {
            return 12 + 4.5 * idxCapillary;
        }
    }
}
