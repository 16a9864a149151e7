/*
 * Round-trips TPProject data through binary files in temporary paths. A project is bound to a
 * path, built from experiments, runs and time traces, and written with WriteToXLOpen, then
 * WriteToXLAll2Rec, then WriteToXLClose. ReadAnyNtpFileFormatFromFile loads the file back, and
 * GetNtpFileFormatVersionFromFile reports the version from the header, or null when the magic
 * number is missing. Each test deletes its files in a finally block.
 */
using System.IO;
using CaldaLio;
using Xunit;

namespace Tests.CaldaLio
{
    public class NtpProjectTests
    {
        [Fact]
        public void ProjectWrittenInFormat005IsReadBackWithItsRunsAndTraces()
        {
            var path = Path.GetTempFileName();
            try
            {
                var project = new TPProject(path, "binding");
                project.AddInfoText("Target=Lysozyme");
                project.AddTPExperiment();
                project.LastExperiment.AddTPRun();
                project.LastExperiment.LastRun.AddTimeTrace();
                // The point goes to the last time trace of the last run of the last experiment,
                // which is the trace that was just added.
                project.AddPointToLastTimeTrace(0.5, 100);
                project.AddPointToLastTimeTrace(1.0, 90);
                project.WriteToXLOpen();
                project.WriteToXLAll2Rec();
                project.WriteToXLClose();

                var read = new TPProject();
                read.ReadAnyNtpFileFormatFromFile(path);

                // The version is returned as three ushort parts, and this writer produces 0.1.5.
                Assert.Equal(new ushort[] { 0, 1, 5 }, TPProject.GetNtpFileFormatVersionFromFile(path));
                Assert.Equal(new[] { "Target=Lysozyme" }, read.GetInfotext());
                Assert.Equal(1, read.NumberOfExperiments);
                Assert.Equal(1, read[0].NumberOfRuns);
                // The indexers go from experiment to run to trace, so this is the single trace
                // written above.
                var trace = read[0][0][0];
                Assert.Equal(2, trace.NumberOfPoints);
                Assert.Equal(90, trace[1].f, 6);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReadingAnotherVersionLeavesTheVersionThatIsWritten()
        {
            var older = Path.GetTempFileName();
            var path = Path.GetTempFileName();
            try
            {
                // Writes an older file by hand: the magic number, version 0.1.4, and then the
                // header fields.
                using (var writer = new BinaryWriter(File.Create(older)))
                {
                    writer.Write(TPProject.CMagicNumber);
                    writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)4);
                    writer.Write("dir"); writer.Write(0); writer.Write("name"); writer.Write("path"); writer.Write("user");
                }
                // Reading the 0.1.4 file must not change the version that a later write produces,
                // as the assertion below checks.
                new TPProject().ReadAnyNtpFileFormatFromFile(older);

                var project = new TPProject(path, "binding");
                project.AddTPExperiment();
                project.WriteToXLOpen();
                project.WriteToXLAll2Rec();
                project.WriteToXLClose();
                Assert.Equal(new ushort[] { 0, 1, 5 }, TPProject.GetNtpFileFormatVersionFromFile(path));
            }
            finally
            {
                File.Delete(older);
                File.Delete(path);
            }
        }

        [Fact]
        public void ProjectSavedAgainWithFewerExperimentsReadsBackWithoutTheOldOnes()
        {
            var path = Path.GetTempFileName();
            try
            {
                var project = new TPProject(path, "binding");
                project.AddTPExperiment();
                project.AddTPExperiment();
                project.WriteToXLOpen();
                project.WriteToXLAll2Rec();
                project.WriteToXLClose();

                // A second project on the same path with a single experiment overwrites the file,
                // so only one experiment reads back.
                var shrunk = new TPProject(path, "binding");
                shrunk.AddTPExperiment();
                shrunk.WriteToXLOpen();
                shrunk.WriteToXLAll2Rec();
                shrunk.WriteToXLClose();

                var read = new TPProject();
                read.ReadAnyNtpFileFormatFromFile(path);
                Assert.Equal(1, read.NumberOfExperiments);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FileWithoutMagicNumberHasNoVersion()
        {
            var path = Path.GetTempFileName();
            try
            {
                // Twelve bytes that do not start with the magic number give a null version.
                File.WriteAllBytes(path, new byte[12]);
                Assert.Null(TPProject.GetNtpFileFormatVersionFromFile(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
