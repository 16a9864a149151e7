/*
 * Covers the data access layer and the NTP import. One test creates a locked database, saves a
 * container into its working copy and writes that copy back to the original file. It then reopens
 * the file without a lock to read, delete and recheck the container. Another test builds an NTP
 * project with one run of two capillary traces, converts it, and checks the resulting MST actions,
 * their shared run, annotations and container types. The last test feeds a file of zero bytes and
 * expects the converter to refuse it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CaldaLio;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using Xunit;
using DS = PririVik.Renletia.DataModel.RenletiaBase.DataStorage;

namespace Tests.DataStorage
{
    public class DataAccessAndImportTests : IDisposable
    {
        /// <summary>
        /// Created lazily by PathOf and removed in Dispose, which ignores an IOException from files
        /// still open.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "da_" + Guid.NewGuid().ToString("N"));
        private string PathOf(string name) { Directory.CreateDirectory(_dir); return Path.Combine(_dir, name); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public async Task DataAccessWritesALockedWorkingCopyBackAndOpensTheStorage()
        {
            DataAccessModule.Initialize(new TraceSource("Tests.DataStorage"));
            IDataAccess access = new DataAccess();
            var path = PathOf("locked.ntdb");

            // With a locker the wrapper reports the original path, but its DataStorage works on
            // another file, as the next two asserts show.
            var wrapper = access.CreateWithLocker(path);
            Assert.Equal(path, wrapper.PathToDbFile);
            Assert.NotEqual(path, wrapper.DataStorage.PathToDbFile); // works on a temp copy
            var container = new tContainer { Caption = "plate", ContainerType = sContainerType.ContainerTypes.Mtp_96 };
            access.Save(container, wrapper);
            // The save reached only the working copy; this writes it back to the original before
            // finishing, so the reopen below sees the container.
            Assert.True(await wrapper.EnsureOriginalDbFileIsUpToDateAsync());
            await wrapper.FinishAsync();

            var reopened = access.OpenWithoutLocker(path);
            Assert.Equal("plate", access.GetInstances<tContainer>(reopened).Single().Caption);
            access.Delete(access.GetInstances<tContainer>(reopened).Single());
            Assert.Empty(access.GetInstances<tContainer>(reopened));
            await reopened.FinishAsync();
        }

        [Fact]
        public void NtProjectIsConvertedIntoRunsAndMstTraces()
        {
            var ntp = PathOf("exp.ntp");
            var project = new TPProject(ntp, "binding");
            project.AddTPExperiment();
            project.LastExperiment.AddTPRun();
            // Capillary n gets a trace named "ligand n" with parameter n × 1e-6 and 12 points;
            // point i has the value 100 − i·n, so capillary 2 starts 100, 98, 96.
            for (int capillary = 1; capillary <= 2; capillary++)
            {
                project.LastExperiment.LastRun.AddTimeTrace();
                var trace = project.LastExperiment.LastRun.LastTimeTrace;
                trace.Name = "ligand " + capillary;
                trace.Parameter = 1e-6 * capillary;
                trace.CapillaryPositionIndex = (ushort)capillary;
                for (int i = 0; i < 12; i++)
                    project.AddPointToLastTimeTrace(i, 100 - i * capillary);
            }
            // These three writes produce the .ntp file that the converter reads.
            project.WriteToXLOpen();
            project.WriteToXLAll2Rec();
            project.WriteToXLClose();

            var ntdb = PathOf("exp.ntdb");
            global::Ntp2Renletia.Ntp2Renletia.ConvertNtp2Renletia(ntp, ntdb);

            using (var ds = DS.Open(ntdb))
            {
                // Sorted by capillary index, so msts[1] belongs to capillary 2.
                var msts = ds.GetInstances<mMst>("").OrderBy(m => m.Container.IndexOnParentContainer).ToList();
                Assert.Equal(2, msts.Count);
                // F values of capillary 2 at i = 0, 1, 2, i.e. 100 − 2i.
                Assert.Equal(new float[] { 100, 98, 96 }, msts[1].MstTrace.Take(3).Select(p => p.F));
                Assert.All(msts, m => Assert.Equal(aBase.States.Completed, m.State));

                var run = (aSeries)msts[0].ParentAction;
                Assert.Same(run, msts[1].ParentAction);
                // Both traces share one imported run, and its grandparent action carries the name
                // given to TPProject.
                Assert.Equal("Imported NTP run number 1", run.Caption);
                Assert.Equal("binding", run.ParentAction.ParentAction.Caption);

                var ligand = msts[1].Container.Annotations.Single(a => a.AnnotationRole.Equals(AnnotationRole.AnnotationRoles.ligand));
                Assert.Equal("ligand 2", ligand.Caption);
                // Capillary 2's parameter, 2e-6, becomes the numeric value of its ligand
                // annotation.
                Assert.Equal(2e-6, ligand.NumericValue, 12);
                // The capillaries' parent container is of type Mtp_96.
                Assert.Equal(sContainerType.ContainerTypes.Mtp_96.ToString(), msts[0].Container.ParentContainer.ContainerType.SqlId);
            }
        }

        [Fact]
        public void FileWithoutTheNtMagicNumberIsRefused()
        {
            var path = PathOf("not.ntp");
            // Twenty zero bytes lack the format's magic number, so the conversion must throw with
            // a message about it.
            File.WriteAllBytes(path, new byte[20]);
            var e = Assert.Throws<global::Ntp2Renletia.Ntp2RenletiaException>(() => global::Ntp2Renletia.Ntp2Renletia.ConvertNtp2Renletia(path, PathOf("x.ntdb")));
            Assert.Contains("Magic-number", e.Message);
        }
    }
}
