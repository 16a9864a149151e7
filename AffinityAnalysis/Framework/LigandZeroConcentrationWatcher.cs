/*
 * Raises a single informational alert when any loaded measurement has a ligand concentration whose
 * base value is zero. The watcher checks the current project at construction and on every project
 * change, and it checks the experiments of each data storage as storages and experiments are
 * added. The first match posts the alert and disposes the watcher, which unsubscribes everything
 * and sets a flag that makes later checks return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ApplicationFramework.Models;
using AffinityAnalysis.ViewModel.DataSelection;
using LanveRo.Model;
using BrinoZo;
using LanbeLix.Alerts;

namespace AffinityAnalysis.Framework
{
  public class LigandZeroConcentrationWatcher : IDisposable
  {
    private readonly NotifyCollectionChangedHelper<IDataStorageViewModel> _dataStorageHelper;
    private readonly Dictionary<IDataStorageViewModel, NotifyCollectionChangedHelper<IExperimentViewModel>> _experimentHelpers = new Dictionary<IDataStorageViewModel, NotifyCollectionChangedHelper<IExperimentViewModel>>();
    private readonly ProjectManager<ProjectModel> _projectManager;
    private readonly RangeObservableCollection<IDataStorageViewModel> _dataStorages;
    /// <summary>
    /// Set by Dispose; the check methods return early once it is true, so no alert follows the
    /// first.
    /// </summary>
    private bool _isDisposed;

    public LigandZeroConcentrationWatcher(ProjectManager<ProjectModel> projectManager, RangeObservableCollection<IDataStorageViewModel> dataStorages)
    {
      _projectManager = projectManager;
      _dataStorages = dataStorages;
      projectManager.CurrentProjectChanged += ProjectManagerOnCurrentProjectChanged;

      // This runs before _dataStorageHelper is assigned, so an alert here disposes the watcher
      // while that field is still null.
      CheckZeroConcentrationOnProject(_projectManager.CurrentProject);

      _dataStorageHelper = NotifyCollectionChangedHelper<IDataStorageViewModel>.CreateAndAdd(
        dataStorages, OnNewDataStorage, OnRemovedDataStorage);
    }

    private void CheckZeroConcentrationOnProject(ProjectModel project)
    {
      if (project == null)
        return;
      if (_isDisposed)
        return;
      // Any stops at the first zero model, so one project check posts at most one alert.
      if (project.Analyses.SelectMany(analysis => analysis.MergeSets)
        .SelectMany(mergeSet => mergeSet.Runs)
        .SelectMany(run => run.MSTModels)
        .Any(mstModel => mstModel.LigandConcentration.BaseValue == 0))
      {
        SendAlert();
      }
    }

    private void ProjectManagerOnCurrentProjectChanged(object sender, EventArgs eventArgs)
    {
      CheckZeroConcentrationOnProject(_projectManager.CurrentProject);
    }

    private void OnNewDataStorage(IDataStorageViewModel newDataStorage  )
    {
      // The helper calls ExperimentAdded for experiments added later, and it is stored so that
      // removing this storage can dispose it.
      var experimentHelper = NotifyCollectionChangedHelper<IExperimentViewModel>.Create(
        newDataStorage.Experiments, ExperimentAdded, null);
      _experimentHelpers[newDataStorage] = experimentHelper;
      // Experiments already in the storage are checked here directly.
      newDataStorage.Experiments.ForEach(ExperimentAdded); 
    }

    private void OnRemovedDataStorage(IDataStorageViewModel removedDataStorage)
    {
      NotifyCollectionChangedHelper<IExperimentViewModel> experimentHelper;
      // Storages that have no helper, or whose helper was already removed, are ignored, so calling
      // this twice is harmless.
      if (!_experimentHelpers.TryGetValue(removedDataStorage, out experimentHelper))
        return;
      _experimentHelpers.Remove(removedDataStorage);
      experimentHelper.Dispose();
    }

    private void ExperimentAdded(IExperimentViewModel newExperiment)
    {
      if (_isDisposed)
        return;
      if (newExperiment.Runs.SelectMany(runVM => runVM.MSTTraces).Any(mstVM => mstVM.Model.LigandConcentration.BaseValue == 0))
      {
        SendAlert();
      }
    }

    private void SendAlert()
    {
      var alert = new AlertElement()
      {
        AlertType = AlertType.Information,
        Name = "Ligand Concentration '0'",
        Description = "An MST trace with a ligand concentration '0' was found in the loaded file.  This cannot be displayed correctly on logarithmic charts. It will be shown in charts as '1E-20' instead."
      };
      GlobalFactory.Instance.Resolve<ErrorManager>().Alerts.Add(alert);

      // Disposing right after the first alert means a file with many zero traces still reports
      // only once.
      Dispose();
    }

    public void Dispose()
    {
      foreach (var dataStorage in _dataStorages)
      {
        OnRemovedDataStorage(dataStorage);
      }

      // This can be null when the constructor's project check triggers disposal.
      if (_dataStorageHelper != null)
        _dataStorageHelper.Dispose();
      _projectManager.CurrentProjectChanged -= ProjectManagerOnCurrentProjectChanged;
      _isDisposed = true;
    }
  }
}
