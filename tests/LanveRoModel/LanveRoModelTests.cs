/*
 * Checks MSTModel against generated raw MST data: the fields it derives, that invalid raw records
 * give null, and a save and reload through a storage file that links the right capillary scan. It
 * also checks HotColdRegionModel's on-time values for MST power. Finally, it checks that the
 * fit-equation factory rejects empty or mixed parameter lists and unknown types. Mst is the shared
 * builder, and Scan creates capillary scans timed relative to an MST's start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanveRo.Model;
using LanveRo.Model.Fakes;
using LanveRo.Model.Fitting;
using LanveRo.Model.PipelineModel;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using BrinoZo.PropertyWrapper;
using PririVik.Renletia.Helper.SQLManagement;
using Xunit;

// Under Mono only MST models, cap scans and the fit factory's checks are reached: every computation
// node reads System.Windows.Application (PresentationFramework) when asked for its value, RunModel and
// MergeSetModel hold a System.Windows.Media.Color (PresentationCore), and FitParameterModel subscribes
// through WeakEventManager<TSource, TArgs>, which Mono's WindowsBase lacks.
namespace Tests.LanveRoModel
{
    public class MstModelTests : IDisposable
    {
        /// <summary>
        /// Shared by every call to Mst; between tests only the arguments and the change callback
        /// differ.
        /// </summary>
        private static readonly tContainer Plate = FakeMSTGenerator.GenerateTopMostContainer();
        private static readonly Annotation Dilution = FakeMSTGenerator.GenerateAnnotationForDilutionSeries();

        /// <summary>
        /// change runs on the raw record before conversion, which lets a test corrupt it.
        /// CreateFromRawMst then returns null for a record it rejects.
        /// </summary>
        private static MSTModel Mst(double ligandMilliMolar, float hotOffset = 0f, Action<mMst> change = null)
        {
            var raw = FakeMSTGenerator.GenerateRawMST(Plate, Dilution, hotOffset, ligandMilliMolar);
            change?.Invoke(raw);
            return MSTModel.CreateFromRawMst(raw);
        }

        [Fact]
        public void MstModelIsBuiltFromRawMst()
        {
            var mst = Mst(5);
            Assert.Equal("ligandName=" + mst.LigandConcentration.PrettyValueAndUnit, mst.Caption);
            // The ligand is passed in millimolar and stored as a thousandth of that number, so 5
            // gives 0.005.
            Assert.Equal(0.005, mst.LigandConcentration.BaseValue, 12);
            Assert.Equal(0.0002, mst.TargetConcentration.BaseValue, 12);
            Assert.Equal(1, mst.CapillaryPositionIndex);
            Assert.Equal(10u, mst.NumberOfPointsInTrace);
            Assert.Equal(-2, mst.TimeValueOfFirstPointInTrace);
            Assert.Equal(3, mst.TimeValueOfLastPointInTrace);
            Assert.Equal(ItemIncludanceInAnalysisState.Included, mst.ItemIncludanceInAnalysisState);
            var normalized = mst.GetNormalizedMstTrace();
            // Normalising divides by InitialFluorescence, and the first point is expected to be 2
            // over that value.
            Assert.Equal(2 / mst.InitialFluorescence, normalized.First().F, 5);
        }

        [Theory]
        [InlineData("failed")]
        [InlineData("no cold points")]
        [InlineData("ligand without number")]
        [InlineData("two ligands")]
        public void InvalidMstGivesNoModel(string fault)
        {
            var mst = Mst(5, change: raw =>
            {
                var ligand = raw.Container.Annotations.Single(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand));
                switch (fault)
                {
                    case "failed": raw.State = aBase.States.Failed; break;
                    // Keeping only points with T >= 0 removes every point before time zero, so no
                    // cold points remain.
                    case "no cold points": raw.MstTrace = raw.MstTrace.Where(p => p.T >= 0).ToListOfTfSingles(); break;
                    case "ligand without number": ligand.NumericValue = double.NaN; break;
                    // Adds a second ligand annotation next to the generated one.
                    default: raw.Container.AddAnnotations(new Annotation { AnnotationType = AnnotationType.AnnotationTypes.mM, AnnotationRole = AnnotationRole.AnnotationRoles.ligand, NumericValue = 1 }); break;
                }
            });
            Assert.Null(mst);
        }

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanvero_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only the save test creates the directory. For the other tests Delete throws
        /// DirectoryNotFoundException, which is an IOException and is caught, so cleanup cannot
        /// fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        /// <summary>
        /// Builds a completed X-axis scan on the MST's own container. minutesFromMst moves its
        /// start relative to the MST's UtcStarted, and a negative value means earlier.
        /// </summary>
        private static mCapScan Scan(mMst mst, double minutesFromMst)
        {
            return new mCapScan
            {
                Container = mst.Container, AlongAxis = mCapScan.AlongAxisDirections.X, State = aBase.States.Completed,
                AcquisitionMode = sAcquisitionMode.AcquisitionModes.cR, UtcStarted = mst.UtcStarted.AddMinutes(minutesFromMst),
            };
        }

        [Fact]
        public void MstModelIsSavedAndLoadedBackWithTheLatestEarlierCapScan()
        {
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, "analysis.db");
            var raw = FakeMSTGenerator.GenerateRawMST(FakeMSTGenerator.GenerateTopMostContainer(), FakeMSTGenerator.GenerateAnnotationForDilutionSeries(), 0.2f, 50);
            // Scans start at -30, -5 and +5 minutes. The reload should pick -5, the latest scan
            // started before the MST, over the older -30 and the later +5.
            var scans = new[] { Scan(raw, -30), Scan(raw, -5), Scan(raw, 5) };
            FakeMSTGenerator.AddCapScanTraceToCapScan(scans);
            var mst = MSTModel.CreateFromRawMst(raw);
            // A freshly built model has no cap scan; the link appears only after saving and
            // loading back.
            Assert.Null(mst.CapScan);
            mst.Caption = "outlier at 50 mM";
            mst.ItemIncludanceInAnalysisState = ItemIncludanceInAnalysisState.Outlier;
            // The scans are saved in the same transaction before the MST. The MST is saved under a
            // new AffinityAnalysisRun, and then the transaction is committed.
            using (var storage = RenletiaBase.DataStorage.Create(path))
            using (var transaction = new TransactionScope(storage))
            {
                foreach (var scan in scans)
                    transaction.SaveCopy(scan);
                mst.Save(transaction, new AffinityAnalysisRun { Caption = "run" });
                transaction.CommitTransaction();
            }

            using (var storage = RenletiaBase.DataStorage.Open(path))
            {
                // Single expects exactly one stored MST trace record, which is rebuilt through the
                // MSTModel constructor.
                var loaded = new MSTModel(storage.GetInstances<AffinityAnalysisMstTrace>("").Single());
                Assert.Equal("outlier at 50 mM", loaded.Caption);
                Assert.Equal(ItemIncludanceInAnalysisState.Outlier, loaded.ItemIncludanceInAnalysisState);
                Assert.Equal(0.05, loaded.LigandConcentration.BaseValue, 12);
                Assert.Equal(raw.MstTrace.Select(p => p.F), loaded.GetRawMstTrace().Select(p => p.F));
                Assert.NotNull(loaded.CapScan);
                Assert.Equal(scans[1].UtcStarted, loaded.CapScan.UtcStarted);
                Assert.Equal(scans[1].CenterPosition, loaded.CapScan.PeakCenterPosition);
                var shape = loaded.CapScan.GetCapShapeTrace();
                // The cap shape is expected to be normalised, with the point nearest X = 0 at 1
                // and the lowest value at 0.
                Assert.Equal(1, shape.OrderBy(p => Math.Abs(p.X)).First().F, 5);
                Assert.Equal(0, shape.Min(p => p.F), 5);
            }
        }

        [Theory]
        [InlineData(20, 20)]
        [InlineData(40, 5)]
        [InlineData(60, 2.5)]
        [InlineData(61, 1.5)]
        public void HotRegionEndsEarlierAtHigherMstPower(double mstPower, double latestOnTime)
        {
            // The rows at 60 and 61 show that the step down to 1.5 comes only above 60.
            Assert.Equal(latestOnTime, HotColdRegionModel.LatestOnTimeForMstPower(mstPower));
        }

        [Fact]
        public void FitEquationFactoryRefusesEmptyMixedOrUnknownParameters()
        {
            var holder = new Holder();
            // The factory reads the evaluator through a wrapper over Holder.Evaluator. Holder also
            // declares EvaluatorChanged, which nothing raises here.
            var source = ReadOnlyPropertyWrapper.Create(() => holder.Evaluator);
            var merged = new MergedDoseResponseSeriesModel();
            // An empty list and a list mixing a kd and a hill parameter throw. An unknown or null
            // equation type returns null instead.
            Assert.Throws<ArgumentException>(() => FitEquationBaseModel.LoadFitEquationModel(new List<FitParameter>(), source, merged));
            var mixed = new List<FitParameter>
            {
                new FitParameter { FitParameterType = FitParameterType.FitParameterTypes.kd_kd },
                new FitParameter { FitParameterType = FitParameterType.FitParameterTypes.hill_e },
            };
            Assert.Throws<ArgumentException>(() => FitEquationBaseModel.LoadFitEquationModel(mixed, source, merged));
            Assert.Null(FitEquationBaseModel.CreateNewFitEquationModel(FitEquationType.FitEquationTypes.unknown, source, merged));
            Assert.Null(FitEquationBaseModel.CreateNewFitEquationModel(null, source, merged));
        }

        public class Holder
        {
            public IResponseEvaluatorModel Evaluator { get; } = HotColdRegionModel.CreateUnfrozen();
            public event EventHandler EvaluatorChanged;
        }
    }
}
