/*
 * Exercises the SQLite-backed DataStorage by saving an affinity-analysis object graph to a file in
 * a per-instance temp folder and then reopening the file. The graph comes from NewAnalysisGraph,
 * and SaveGraph stores only its trace and fit parameter, yet the analysis, run, container and
 * capillary also load back afterwards. Further tests cover updates and deletes, rollback on an
 * uncommitted transaction, repeated commits, migration of an older minor table version, file copy,
 * handles, index creation, a missing file, a newer major version, and a reference to an unknown
 * class. Raw SQL goes through Execute, which pairs GetConnection with ReleaseConnection.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using PririVik.Renletia;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Exceptions;
using Xunit;
using DS = PririVik.Renletia.DataModel.RenletiaBase.DataStorage;

namespace Tests.DataStorage
{
    public class DataStorageTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ds_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The folder is created on first use, and creating it again on later calls is harmless.
        /// </summary>
        protected string PathOf(string name) { Directory.CreateDirectory(_dir); return Path.Combine(_dir, name); }
        /// <summary>
        /// IOException is swallowed so that a file that cannot be deleted yet does not fail the
        /// test during cleanup.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        /// <summary>An analysis with one run, one MST trace on a capillary of a container, and a fit parameter of the run.</summary>
        internal static AffinityAnalysis NewAnalysisGraph(out AffinityAnalysisMstTrace trace, out FitParameter fit)
        {
            // The region values are distinct (for example IniFluoRegionStart −5), so the loaded
            // fields can be told apart in the assertions.
            var analysis = new AffinityAnalysis
            {
                Caption = "binding", AffinityAnalysisType = AffinityAnalysisType.AffinityAnalysisTypes.mst,
                MstTraceEvaluationStrategy = MstTraceEvaluationStrategyType.MstTraceEvaluationStrategyTypes.m,
                IniFluoEvaluationStrategy = IniFluoEvaluationStrategyType.IniFluoEvaluationStrategyTypes.IniFluoOfPhase1,
                ColdRegionStart = -1, ColdRegionEnd = 0, HotRegionStart = 1, HotRegionEnd = 2, IniFluoRegionStart = -5, IniFluoRegionEnd = 0,
            };
            // The chain goes trace, then run, then merge set, then analysis; it is the path the
            // load test walks back up.
            var run = new AffinityAnalysisRun { Caption = "run 1", ParentMergeSet = new AffinityAnalysisMergeSet { ParentAnalysis = analysis } };
            var container = new tContainer { Caption = "plate", ContainerType = sContainerType.ContainerTypes.Cap_K002 };
            // The capillary has its own container type and the index 3, and the load test reads
            // both back through the MST's Container.
            var capillary = new tCapillary { ContainerType = sContainerType.Unknown, ParentContainer = container, IndexOnParentContainer = 3 };
            var mst = new mMst
            {
                Container = capillary, State = aBase.States.Completed, MstPower = 40,
                MstTrace = new[] { new TfPoint<float, float>(0f, 100f), new TfPoint<float, float>(1f, 90f) }.ToListOfTfSingles(),
            };
            trace = new AffinityAnalysisMstTrace { ParentRun = run, RawMst = mst, MSTIncludance = ItemIncludanceInAnalysisState.Outlier };
            // FittedEntity points at the run, so a reload must restore the reference to the same
            // run object.
            fit = new FitParameter { FittedEntity = run, FitParameterType = FitParameterType.FitParameterTypes.kd_u, InputValue = 1e-6, OutputValue = 2e-6 };
            return analysis;
        }

        /// <summary>
        /// Saves only the trace and the fit. The tests then load the analysis, run and containers
        /// too, so saving also stores the objects they reference. The open storage is returned, and
        /// the caller must dispose it.
        /// </summary>
        private static DS SaveGraph(string path, out AffinityAnalysis analysis, out AffinityAnalysisMstTrace trace, out FitParameter fit)
        {
            var ds = DS.Create(path);
            analysis = NewAnalysisGraph(out trace, out fit);
            ds.SaveMany(new RenletiaBase[] { trace, fit });
            return ds;
        }

        /// <summary>
        /// The connection is released in finally, so a failing statement still gives it back to the
        /// storage.
        /// </summary>
        private static void Execute(DS ds, string sql, params SQLiteParameter[] parameters)
        {
            var connection = ds.GetConnection();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    command.ExecuteNonQuery();
                }
            }
            finally { ds.ReleaseConnection(); }
        }

        [Fact]
        public void AnalysisGraphIsLoadedBackByIdAndByTypeWithItsReferences()
        {
            var path = PathOf("graph.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            // The empty using body closes the storage, so the file is complete before it is opened
            // again.
            using (SaveGraph(path, out analysis, out trace, out fit)) { }

            using (var ds = DS.Open(path))
            {
                var loaded = ds.Load<AffinityAnalysis>(analysis.SqlId);
                Assert.Equal("binding", loaded.Caption);
                Assert.Equal(-5.0, loaded.IniFluoRegionStart);

                // An empty filter string returns every instance of the type.
                var loadedTrace = ds.GetInstances<AffinityAnalysisMstTrace>("").Single();
                Assert.Equal(ItemIncludanceInAnalysisState.Outlier, loadedTrace.MSTIncludance);
                // Loading resolves references to the instance already loaded from the same
                // storage, so walking up from the trace reaches the very analysis object loaded by
                // id.
                Assert.Same(loaded, loadedTrace.ParentRun.ParentMergeSet.ParentAnalysis);
                var mst = loadedTrace.RawMst;
                Assert.Equal(new[] { 100f, 90f }, mst.MstTrace.Select(p => p.F));
                // NominalDurationOfPhase1 was never set on the MST and reads back as NaN.
                Assert.True(double.IsNaN(mst.NominalDurationOfPhase1));
                // The container reference is restored with its concrete type, so the cast to
                // tCapillary succeeds.
                Assert.Equal(3, ((tCapillary)mst.Container).IndexOnParentContainer);
                Assert.Equal("plate", mst.Container.ParentContainer.Caption);

                // FitParameter refers to any class; the reference is restored as the run it was.
                var loadedFit = ds.GetInstances<FitParameter>("").Single();
                Assert.Same(loadedTrace.ParentRun, loadedFit.FittedEntity);
                Assert.Equal(2e-6, loadedFit.OutputValue);
            }
        }

        [Fact]
        public void UpdateAndDeleteReachTheFile()
        {
            var path = PathOf("upd.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            using (var ds = SaveGraph(path, out analysis, out trace, out fit))
            {
                // Save takes no storage argument here; the analysis came from SaveGraph and writes
                // to that storage.
                analysis.Caption = "renamed";
                analysis.Save();
                using (var transaction = ds.BeginTransaction())
                {
                    fit.Delete(transaction);
                    transaction.CommitTransaction();
                }
            }
            using (var ds = DS.Open(path))
            {
                Assert.Equal("renamed", ds.Load<AffinityAnalysis>(analysis.SqlId).Caption);
                Assert.Empty(ds.GetInstances<FitParameter>(""));
                // Deleting the fit leaves the run it referred to in the file.
                Assert.Single(ds.GetInstances<AffinityAnalysisRun>(""));
            }
        }

        [Fact]
        public void RolledBackTransactionLeavesTheFileAsItWas()
        {
            var path = PathOf("rb.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            using (var ds = SaveGraph(path, out analysis, out trace, out fit))
            {
                // The file bytes are captured before the transaction, so the rollback can be
                // checked byte for byte.
                var before = File.ReadAllBytes(path);
                using (var transaction = ds.BeginTransaction())
                {
                    analysis.Caption = "changed";
                    transaction.Save(analysis);
                    transaction.Save(new tContainer { Caption = "new", ContainerType = sContainerType.Unknown });
                } // disposed without commit
                Assert.Equal(before, File.ReadAllBytes(path));
            }
            using (var ds = DS.Open(path))
            {
                Assert.Equal("binding", ds.Load<AffinityAnalysis>(analysis.SqlId).Caption);
                // The filter string is a SQL condition. Only the plate has type Cap_K002, because
                // the capillary is Unknown and the new container was never committed.
                Assert.Single(ds.GetInstances<tContainer>("ContainerType='" + sContainerType.ContainerTypes.Cap_K002 + "'"));
                Assert.Equal(2, ds.GetInstances<tContainer>("").Count); // the plate and its capillary
            }
        }

        [Fact]
        public void ScopeCommitsAgainAfterItsFirstCommit()
        {
            using (var ds = DS.Create(PathOf("twice.ntdb")))
            {
                // Committing twice in one scope persists the saves made before each commit, so
                // both containers are stored.
                using (var transaction = ds.BeginTransaction())
                {
                    transaction.Save(new tContainer { Caption = "first", ContainerType = sContainerType.Unknown });
                    transaction.CommitTransaction();
                    transaction.Save(new tContainer { Caption = "second", ContainerType = sContainerType.Unknown });
                    transaction.CommitTransaction();
                }
                Assert.Equal(2, ds.GetInstances<tContainer>("").Count);
            }
        }

        [Fact]
        public void StorageOfAnOlderMinorVersionIsMigratedOnOpen()
        {
            var path = PathOf("v0.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            using (var ds = SaveGraph(path, out analysis, out trace, out fit))
            {
                // Turn the AffinityAnalysis table back into its v0 layout, without the v1 columns.
                Execute(ds, "ALTER TABLE AffinityAnalysis DROP COLUMN AffinityAnalysisType; ALTER TABLE AffinityAnalysis DROP COLUMN IniFluoEvaluationStrategy;"
                            + "ALTER TABLE AffinityAnalysis DROP COLUMN IniFluoRegionStart; ALTER TABLE AffinityAnalysis DROP COLUMN IniFluoRegionEnd;"
                            + "UPDATE AffinityAnalysis SET MinorVersion=0;");
                // The per-table minor version is held both in the rows and in this metadata key,
                // and both are set back to 0.
                ds.SetMetaData("Version_Renletia_Minor_AffinityAnalysis", "0");
            }
            using (var ds = DS.Open(path))
            {
                // Opening the file leaves the table at minor version 0; the migration has not run
                // yet.
                Assert.Equal(0, ds.GetMinorVersionOfSqlTable(typeof(AffinityAnalysis)));
                var loaded = ds.Load<AffinityAnalysis>(analysis.SqlId);
                // The loaded object reports minor version 1, so an object read from a v0 row is
                // brought up to v1 in memory.
                Assert.Equal(1, loaded.MinorVersion);
                Assert.True(loaded.AffinityAnalysisType.Equals(AffinityAnalysisType.AffinityAnalysisTypes.mst));
                Assert.Equal(0.0, loaded.IniFluoRegionEnd);

                // A transaction migrates the table schema: the columns come back with their SQL defaults.
                using (var transaction = ds.BeginTransaction()) transaction.CommitTransaction();
                // The empty transaction has migrated the table, so both the table version and the
                // metadata now read 1.
                Assert.Equal(1, ds.GetMinorVersionOfSqlTable(typeof(AffinityAnalysis)));
                Assert.Equal("1", ds.GetMetaDataValue("Version_Renletia_Minor_AffinityAnalysis"));
            }
            using (var ds = DS.Open(path))
            {
                // The cache is cleared so that the load reads the row from the file instead of
                // returning an object that was already built.
                ds.ClearCache();
                Assert.Equal(-5.0, ds.Load<AffinityAnalysis>(analysis.SqlId).IniFluoRegionStart);
            }
        }

        [Fact]
        public void StorageIsCopiedToAnotherFile()
        {
            var path = PathOf("orig.ntdb");
            var copy = PathOf("copy.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            using (var ds = SaveGraph(path, out analysis, out trace, out fit))
                Assert.True(ds.CopyDbFileTo(copy));
            using (var ds = DS.Open(copy))
                Assert.Equal(trace.SqlId, ds.GetInstances<AffinityAnalysisMstTrace>("").Single().SqlId);
        }

        [Fact]
        public void RenletiaHandleSavesAndReloadsTheObjectItHolds()
        {
            var path = PathOf("handle.ntdb");
            // A handle created with null has no object yet, so GetOrCreateObject creates a new
            // one.
            var handle = new RENLETIAHandle<tContainer>(null);
            var container = handle.GetOrCreateObject();
            container.Caption = "held";
            container.ContainerType = sContainerType.ContainerTypes.Mtp_96;
            using (var ds = DS.Create(path))
            using (var transaction = ds.BeginTransaction())
            {
                handle.SaveObjectTo(ref container, transaction);
                transaction.CommitTransaction();
                // After the save, the container records this storage as its origin.
                Assert.Same(ds, container.OriginDataStorage);
            }
            // Handles share the storage their objects came from: disposing one leaves it open for the others.
            using (var storage = DS.Open(path))
            using (var reopened = new RENLETIAHandle<tContainer>(storage.Load<tContainer>(handle.SqlId)))
            {
                new RENLETIAHandle<tContainer>(storage.Load<tContainer>(handle.SqlId)).Dispose();
                Assert.Equal("held", reopened.GetOrCreateObject().Caption);
            }
        }

        [Fact]
        public void NonQueryableReferenceGetsNoIndexAndResultsAreLeftOutOfTemplates()
        {
            var scan = new aDiscoveryScan
            {
                ExcitationPowerLowerLimit = 10, ExcitationPowerOptimizationResult = 42,
                CapillariesFound = new tContainer { ContainerType = sContainerType.Unknown },
            };
            // A template copy keeps settings such as the lower limit, resets the optimisation
            // result to NaN and drops the CapillariesFound reference.
            var template = (aDiscoveryScan)scan.CreateTemplateBasedCopy();
            Assert.Equal(10, template.ExcitationPowerLowerLimit);
            Assert.True(double.IsNaN(template.ExcitationPowerOptimizationResult));
            Assert.Null(template.CapillariesFound);

            using (var ds = DS.Create(PathOf("idx.ntdb")))
            {
                ds.Save(scan);
                var connection = ds.GetConnection();
                try
                {
                    // Reads the table's index names straight from sqlite_master: Container gets an
                    // index and CapillariesFound does not.
                    using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='index' AND tbl_name='aDiscoveryScan'", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        var names = new System.Collections.Generic.List<string>();
                        while (reader.Read()) names.Add(reader.GetString(0));
                        Assert.Contains("index_aDiscoveryScan_Container", names);
                        Assert.DoesNotContain("index_aDiscoveryScan_CapillariesFound", names);
                    }
                }
                finally { ds.ReleaseConnection(); }
            }
        }

        [Fact]
        public void OpeningAMissingFileGivesNoStorage()
        {
            // A missing file gives null from both DataStorage.Open and the wrapper's
            // OpenWithoutLocker, rather than creating the file.
            Assert.Null(DS.Open(PathOf("missing.ntdb")));
            Assert.Null(PririVik.DataAccess.DataStorageWrapper.OpenWithoutLocker(PathOf("missing.ntdb")));
        }

        [Fact]
        public void StorageOfANewerMajorVersionIsRefusedOnLoad()
        {
            var path = PathOf("v2.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            using (var ds = SaveGraph(path, out analysis, out trace, out fit))
                ds.SetMetaData("Version_Renletia_Major", "2");
            using (var ds = DS.Open(path))
            {
                Assert.Equal(2, ds.MajorVersionOfDatastorage);
                // Opening still succeeds, but loading an object throws an ArgumentException that
                // mentions the bigger major number.
                var e = Assert.Throws<ArgumentException>(() => ds.Load<AffinityAnalysis>(analysis.SqlId));
                Assert.Contains("Bigger MajorNumber", e.Message);
            }
        }

        [Fact]
        public void ReferenceToAnUnknownClassIsASchemaError()
        {
            var path = PathOf("unknown.ntdb");
            AffinityAnalysis analysis; AffinityAnalysisMstTrace trace; FitParameter fit;
            using (var ds = SaveGraph(path, out analysis, out trace, out fit))
                Execute(ds, "UPDATE FitParameter SET FittedEntity_Table=@t", new SQLiteParameter("@t", "NoSuchClass"));
            using (var ds = DS.Open(path))
            {
                // Resolving that reference throws RenletiaSchemaException, and the message names
                // the unknown class.
                var e = Assert.Throws<RenletiaSchemaException>(() => ds.Load<FitParameter>(fit.SqlId));
                Assert.Contains("NoSuchClass", e.Message);
            }
        }
    }
}
