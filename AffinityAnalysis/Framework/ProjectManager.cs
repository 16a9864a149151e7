/*
 * Concrete project manager for ProjectModel. It resolves data access and the undo manager from
 * GlobalFactory, and its constructor blocks until a temporary current project exists. Saved
 * projects use the .nta extension.
 */
using System.Threading.Tasks;
using ApplicationFramework.Models;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using LanveRo.Model;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.Framework
{
    public class ProjectManager : ProjectManager<ProjectModel>
    {
        public ProjectManager()
            : base(GlobalFactory.Instance.Resolve<IDataAccess>(), GlobalFactory.Instance.Resolve<UndoManager>())
        {
            // Wait blocks the constructing thread; a failure surfaces here as an
            // AggregateException.
            NewTemporaryCurrentProjectAsync().Wait();
        }

        protected override Task<ProjectModel> LoadProject(IDataStorageWrapper dataStorageWrapper, Project projectEntity)
        {
            // Builds the model on a thread-pool thread instead of the caller's thread.
            return Task.Run(() => new ProjectModel(DataAccess, dataStorageWrapper, projectEntity));
        }

        protected override ProjectModel CreateProject(IDataStorageWrapper dataStorageWrapper, bool isTemporaryProject)
        {
            return new ProjectModel(DataAccess, dataStorageWrapper, isTemporaryProject);
        }

        public override string ReadWriteFileExtension
        {
            get
            {
                return ".nta";
            }
        }
    }
}
