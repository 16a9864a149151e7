/*
 * Exercises the generic project manager through a small concrete project type and manager that
 * keep only a name and comments in the project entity. xUnit builds a new class instance for each
 * test, so each test gets its own GUID-named temporary folder from the constructor. Dispose closes
 * the current project before deleting that folder. The tests run new, save, close and reload, and
 * switch projects while checking that undo history is dropped. They also turn a temporary project
 * into a file with save-as, and check that files which cannot be opened return false or throw
 * while the current project stays.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ApplicationFramework.Models;
using BrinoZo.IO;
using BrinoZo.UndoRedo;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;
using Xunit;

namespace Tests.ApplicationFramework
{
    public class ProjectManagerTests : IDisposable
    {
        // The two abstract halves of the framework, filled in as the program's own project model does (Caption/Comments).
        private class TestProject : ProjectModelBase
        {
            /// <summary>
            /// Copies the entity's values into the model; a null Caption becomes an empty Name
            /// rather than null.
            /// </summary>
            public TestProject(IDataAccess dataAccess, IDataStorageWrapper dataStorage, Project entity, bool isTemporaryProject)
                : base(dataAccess, dataStorage, entity, isTemporaryProject)
            {
                Name = entity.Caption ?? "";
                Comments = entity.Comments;
            }

            /// <summary>
            /// Writes the model's edited Name and Comments back into the entity before SaveCopy
            /// runs in the caller's transaction; without these two assignments the copy would carry
            /// the values read when the project was built.
            /// </summary>
            protected override Project SaveAs(ITransactionScope transaction, IDataStorageWrapper newDataStorage)
            {
                Entity.Caption = Name;
                Entity.Comments = Comments;
                return DataAccess.SaveCopy(Entity, transaction);
            }
        }

        private class TestProjectManager : ProjectManager<TestProject>
        {
            /// <summary>
            /// A null undoManager gets a private UndoManager, so only a test that passes
            /// UndoManager.Instance sees the manager act on the shared history.
            /// </summary>
            public TestProjectManager(UndoManager undoManager = null) : base(new DataAccess(), undoManager ?? new UndoManager()) { }

            /// <summary>
            /// The cases below show how paths are judged against this extension: "broken.NTA"
            /// passes, so case is ignored, while ".txt" and extensionless files are refused.
            /// </summary>
            public override string ReadWriteFileExtension => ".nta";

            protected override TestProject CreateProject(IDataStorageWrapper dataStorageWrapper, bool isTemporaryProject)
                => new TestProject(DataAccess, dataStorageWrapper, new Project(), isTemporaryProject);

            /// <summary>
            /// Loading runs on a pool thread and always wraps the stored entity as a non-temporary
            /// project.
            /// </summary>
            protected override Task<TestProject> LoadProject(IDataStorageWrapper dataStorageWrapper, Project projectEntity)
                => Task.Run(() => new TestProject(DataAccess, dataStorageWrapper, projectEntity, false));
        }

        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) gives every test instance a folder of
        /// its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "af-" + Guid.NewGuid().ToString("N"));
        private readonly TestProjectManager _manager;

        public ProjectManagerTests()
        {
            // Done before the manager is built, because the manager's constructor creates a
            // DataAccess.
            DataAccessModule.Initialize(new TraceSource("Tests.ApplicationFramework"));
            Directory.CreateDirectory(_folder);
            _manager = new TestProjectManager();
        }

        public void Dispose()
        {
            // Closing first lets go of the project file, so the recursive delete does not meet a
            // file still held open.
            _manager.CloseCurrentProjectAsync().Wait();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task NewProjectIsWrittenSavedAndReopenedWithItsValues()
        {
            var path = Path.Combine(_folder, "run1.nta");
            // Creating a new project writes its file at once, before any save.
            await _manager.NewCurrentProjectAsync(path);
            Assert.True(File.Exists(path));
            Assert.Equal(path, _manager.CurrentProject.Path);

            // Values set on the model must survive save, close and reload.
            _manager.CurrentProject.Name = "Binding run";
            _manager.CurrentProject.Comments = "Lysozyme, 16 capillaries";
            Assert.True(await _manager.SaveCurrentProjectAsync());
            await _manager.CloseCurrentProjectAsync();
            Assert.Null(_manager.CurrentProject);

            Assert.True(await _manager.LoadCurrentProjectAsync(path));
            Assert.Equal("Binding run", _manager.CurrentProject.Name);
            Assert.Equal("Lysozyme, 16 capillaries", _manager.CurrentProject.Comments);
            Assert.False(_manager.CurrentProject.IsTemporaryProject);

            // Opening the file that is open now first moves to a temporary project, so the file's lock is let go.
            var reopened = _manager.CurrentProject;
            Assert.True(await _manager.LoadCurrentProjectAsync(path));
            // NotSame shows that the manager built a new model instead of keeping the open one.
            Assert.NotSame(reopened, _manager.CurrentProject);
            Assert.Equal("Binding run", _manager.CurrentProject.Name);
        }

        [Fact]
        public async Task NewProjectDropsTheUndoHistoryOfTheOldOne()
        {
            // The static SetProperty records into UndoManager.Instance, so a fresh instance is
            // installed and also handed to the manager, which makes the manager's reset visible
            // here.
            UndoManager.Instance = new UndoManager();
            var manager = new TestProjectManager(UndoManager.Instance);
            await manager.NewCurrentProjectAsync(Path.Combine(_folder, "first.nta"));
            var first = manager.CurrentProject;
            // Records an undoable rename, so CanUndo is true before the switch.
            UndoManager.SetProperty(first, () => first.Name, "Renamed", "rename");
            Assert.True(UndoManager.Instance.CanUndo);

            // Opening the second project must leave the shared history with nothing to undo and
            // not dirty.
            await manager.NewCurrentProjectAsync(Path.Combine(_folder, "second.nta"));
            Assert.False(UndoManager.Instance.CanUndo);
            Assert.False(UndoManager.Instance.IsDirty);
            // This manager is not the one Dispose closes, so it is closed here.
            await manager.CloseCurrentProjectAsync();
        }

        [Fact]
        public async Task TemporaryProjectSavedAsFileBecomesThatFile()
        {
            // The backing file comes from TempUtils, yet the temporary project reports an empty
            // Path, as the next assertion expects.
            await _manager.NewCurrentProjectAsync(TempUtils.GetTempFileName(true), true);
            Assert.True(_manager.CurrentProject.IsTemporaryProject);
            Assert.Equal("", _manager.CurrentProject.Path);

            var path = Path.Combine(_folder, "saved.nta");
            _manager.CurrentProject.Name = "Kept";
            // Save-as turns the temporary project into a regular one at the new path and keeps the
            // Name set before.
            Assert.True(await _manager.SaveAsCurrentProjectAsync(path));
            Assert.False(_manager.CurrentProject.IsTemporaryProject);
            Assert.Equal(path, _manager.CurrentProject.Path);
            await _manager.CloseCurrentProjectAsync();

            Assert.True(await _manager.LoadCurrentProjectAsync(path));
            Assert.Equal("Kept", _manager.CurrentProject.Name);
        }

        /// <summary>
        /// Three cases: a missing .nta file, and existing files with a wrong extension or none;
        /// each must be refused by CanOpenProject and by LoadCurrentProjectAsync returning false,
        /// not by an exception.
        /// </summary>
        [Theory]
        [InlineData("missing.nta", false)]
        [InlineData("other.txt", true)]
        [InlineData("noextension", true)]
        public async Task FilesThatCannotBeOpenedLeaveTheCurrentProject(string name, bool exists)
        {
            await _manager.NewCurrentProjectAsync(Path.Combine(_folder, "current.nta"));
            var current = _manager.CurrentProject;
            var path = Path.Combine(_folder, name);
            if (exists) File.WriteAllText(path, "not a project");

            Assert.False(_manager.CanOpenProject(path));
            Assert.False(await _manager.LoadCurrentProjectAsync(path));
            Assert.Same(current, _manager.CurrentProject);
        }

        [Fact]
        public async Task StorageFailuresThrowAndKeepTheCurrentProject()
        {
            await _manager.NewCurrentProjectAsync(Path.Combine(_folder, "current.nta"));
            var current = _manager.CurrentProject;

            // A new project where no folder is, and a file of the project extension that is no database:
            // both throw out of the manager (its view model turns them into alerts).
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => _manager.NewCurrentProjectAsync(Path.Combine(_folder, "no", "such", "p.nta")));
            // The upper-case extension still counts as the project extension, so this file gets
            // past CanOpenProject and fails in the database layer; ThrowsAnyAsync accepts any type
            // derived from DbException.
            var broken = Path.Combine(_folder, "broken.NTA");
            File.WriteAllText(broken, "not a project");
            Assert.True(_manager.CanOpenProject(broken));
            await Assert.ThrowsAnyAsync<DbException>(() => _manager.LoadCurrentProjectAsync(broken));
            // Both failed attempts leave the earlier project current.
            Assert.Same(current, _manager.CurrentProject);
        }
    }
}
