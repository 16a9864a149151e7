/*
 * Supplies a project manager for designer previews backed by fake data access. Its constructor
 * creates a temporary current project synchronously, so CurrentProject is set as soon as
 * construction returns.
 */
using System.Threading.Tasks;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using LanveRo.Model;
using BrinoZo.UndoRedo;
using ApplicationFramework.Models;

namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class DesignTimeProjectManager : ProjectManager<ProjectModel>
    {
        public DesignTimeProjectManager()
            : base(new FakeDataAccess(), UndoManager.Instance)
        {
            NewTemporaryCurrentProjectAsync().Wait();
        }

        protected override Task<ProjectModel> LoadProject(IDataStorageWrapper dataStorageWrapper, Project projectEntity)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The last argument is always true, whatever isTemporaryProject says.
        /// </summary>
        protected override ProjectModel CreateProject(IDataStorageWrapper dataStorageWrapper, bool isTemporaryProject)
        {
            return new ProjectModel(DataAccess, dataStorageWrapper, true);
        }

        public override string ReadWriteFileExtension
        {
            get { return "DesignTimeBananas"; }
        }
    }
}
