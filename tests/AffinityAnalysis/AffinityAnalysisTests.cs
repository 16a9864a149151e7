/*
 * Tests that drive the AffinityAnalysis program below its WPF layer: its service factory, its
 * project manager and the loading of data files. For each test, the constructor creates a fresh
 * temporary folder and a factory built for testing, and Dispose shuts both down again. LoadAsData
 * turns the view model's event-driven load into an awaitable task with a time limit. The tests
 * check which services the factory resolves, that a project survives being saved and reopened,
 * that traces which cannot be evaluated yield no experiment, and that a file holding no data fails
 * to load with exactly one error alert.
 */
extern alias AffinityAnalysisProgram;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AffinityAnalysisProgram::AffinityAnalysis;
using AffinityAnalysisProgram::AffinityAnalysis.Framework;
using AffinityAnalysisProgram::AffinityAnalysis.Model;
using AffinityAnalysisProgram::AffinityAnalysis.ViewModel.DataSelection;
using ApplicationFramework;
using BrinoZo;
using BrinoZo.UndoRedo;
using CaldaLio;
using LanbeLix;
using LanbeLix.Alerts;
using LanveRo.Model;
using LanveRo.Model.Fakes;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;
using Xunit;

// Under Mono (WindowsBase only) the program is reached below its WPF half: the factory is built for
// testing (no UI element pools), and data files are followed up to the run models, which hold a
// System.Windows.Media.Color (PresentationCore): the main window's view model, runs, merge sets and
// the append/undo/redo of a run cannot be built here.
namespace Tests.AffinityAnalysisProgram
{
    /// <summary>
    /// Classes that name this collection run one after another rather than in parallel, which
    /// matters because they all share GlobalFactory's static state.
    /// </summary>
    [Collection("AffinityAnalysis factory")]
    public class AffinityAnalysisTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class anew for each test, so every test gets its own folder; the
        /// "N" format gives 32 hex digits without hyphens.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aa_" + Guid.NewGuid().ToString("N"));

        public AffinityAnalysisTests()
        {
            Directory.CreateDirectory(_dir);
            // Shutting down first means each test starts from a newly built factory rather than
            // one left behind by an earlier test.
            GlobalFactory.ShutdownFactory();
            // No IIOService is registered: its message-box types are PresentationFramework's.
            GlobalFactory.InitializeFactoryForTesting(builder => { });
        }

        public void Dispose()
        {
            GlobalFactory.ShutdownFactory();
            // An IOException here, for example while a file is still held open, is ignored and
            // leaves the folder in the temp path rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void FactoryJoinsTheServicesTheProgramResolves()
        {
            var factory = GlobalFactory.Instance;
            Assert.IsType<DataAccess>(factory.Resolve<IDataAccess>());
            Assert.Same(UndoManager.Instance, factory.Resolve<UndoManager>());
            // Two resolves return the same ErrorManager, so the alerts read from the factory in
            // later tests are the ones the program itself raised.
            Assert.Same(factory.Resolve<ErrorManager>(), factory.Resolve<ErrorManager>());
            Assert.Same(ApplicationOptions.Instance, factory.Resolve<IBaseApplicationOptions>());
            Assert.IsType<ApplicationDispatcher>(factory.Resolve<IDispatcher>());
        }

        [Fact]
        public async Task ProjectIsCreatedSavedAndReopenedByTheProjectManager()
        {
            var manager = new ProjectManager();
            Assert.True(manager.CurrentProject.IsTemporaryProject);

            var path = Path.Combine(_dir, "binding.nta");
            // The project is created at a path, saved, closed and then loaded again, so the
            // asserted name and comments must have been read back from the file.
            await manager.NewCurrentProjectAsync(path);
            manager.CurrentProject.Name = "Lysozyme binding";
            manager.CurrentProject.Comments = "16 capillaries";
            Assert.True(await manager.SaveCurrentProjectAsync());
            await manager.CloseCurrentProjectAsync();

            Assert.True(await manager.LoadCurrentProjectAsync(path));
            Assert.Equal("Lysozyme binding", manager.CurrentProject.Name);
            Assert.Equal("16 capillaries", manager.CurrentProject.Comments);
            // A new project holds no analyses, and reloading it adds none.
            Assert.Empty(manager.CurrentProject.Analyses);
            await manager.CloseCurrentProjectAsync();
        }

        private static async Task<DataStorageViewModel> LoadAsData(IDataStorageProvider provider, string name)
        {
            var viewModel = new DataStorageViewModel(provider, name);
            var loaded = new TaskCompletionSource<bool>();
            // The handler is subscribed before LoadAsync starts, so a load that finishes at once
            // still completes the task.
            viewModel.IsLoadingChanged += (sender, args) => { if (!viewModel.IsLoading) loaded.TrySetResult(true); };
            viewModel.LoadAsync();
            // WhenAny returns the load task only if it finished within 30000 ms; after a timeout
            // it returns the delay task, which fails this assert instead of hanging the test.
            Assert.Same(loaded.Task, await Task.WhenAny(loaded.Task, Task.Delay(30000)));
            return viewModel;
        }

        // Traces of one point or of a failed measurement are not evaluated, so they give no experiment.
        [Fact]
        public async Task DataStorageAndNtProjectAreAddedAsDataWithoutTheTracesThatCannotBeEvaluated()
        {
            var storagePath = Path.Combine(_dir, "plate.renletia");
            var failed = FakeMSTGenerator.GenerateRawMST();
            // Marking the raw measurement as failed makes it the failed-measurement case.
            failed.State = aBase.States.Failed;
            // The storage is created and the failed measurement committed to it; both using blocks
            // close before the file is loaded below.
            using (var storage = RenletiaBase.DataStorage.Create(storagePath))
            using (var transaction = new TransactionScope(storage))
            {
                transaction.SaveCopy(failed);
                transaction.CommitTransaction();
            }

            var ntpPath = Path.Combine(_dir, "binding.ntp");
            var project = new TPProject(ntpPath, "binding");
            project.AddTPExperiment();
            project.LastExperiment.AddTPRun();
            project.LastExperiment.LastRun.AddTimeTrace();
            // The single time trace gets just one point, which is the one-point case.
            project.AddPointToLastTimeTrace(0.5, 100);
            // The project is written to ntpPath between the open and close calls, so the file
            // exists on disk before it is loaded.
            project.WriteToXLOpen();
            project.WriteToXLAll2Rec();
            project.WriteToXLClose();

            var dataStorage = await LoadAsData(new DataSelectionModelGenerator(storagePath, storagePath), "plate.renletia");
            var ntProject = await LoadAsData(new NtpDataSelectionModelGenerator(ntpPath), "binding.ntp");

            Assert.False(dataStorage.HasFailedLoading);
            Assert.False(ntProject.HasFailedLoading);
            // No experiments and no alerts together show that these traces are dropped quietly
            // rather than treated as a failed load.
            Assert.Empty(dataStorage.Experiments);
            Assert.Empty(ntProject.Experiments);
            Assert.Empty(GlobalFactory.Instance.Resolve<ErrorManager>().Alerts);
        }

        [Theory]
        [InlineData("not.ntp", "is not a valid NTControl project")]
        [InlineData("not.renletia", "could not be loaded")]
        public async Task FileThatIsNoDataFailsToLoadWithAnAlert(string name, string reason)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, new byte[64]);
            // The extension picks the provider: "not.ntp" goes to NtpDataSelectionModelGenerator,
            // while "not.renletia" goes to DataSelectionModelGenerator, which is given the same
            // path twice.
            IDataStorageProvider provider = name.EndsWith(".ntp")
                ? new NtpDataSelectionModelGenerator(path)
                : (IDataStorageProvider)new DataSelectionModelGenerator(path, path);

            var viewModel = await LoadAsData(provider, name);

            Assert.True(viewModel.HasFailedLoading);
            // Single fails when there is no alert or more than one, so the bad file must raise
            // exactly one.
            var alert = GlobalFactory.Instance.Resolve<ErrorManager>().Alerts.Single();
            Assert.Equal(AlertType.Error, alert.AlertType);
            // Each case expects its own phrase in the alert text, such as "could not be loaded"
            // for the .renletia file.
            Assert.Contains(reason, alert.Description);
        }
    }
}
