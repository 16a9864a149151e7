/*
 * Finds which loaded data storage or experiment owns a given run or experiment by scanning the
 * DataStorages collection in order. Every lookup returns the first match, or null when nothing
 * matches, so a run listed under several experiments resolves to the earliest storage and
 * experiment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class DataStorageHierachy
    {
        public DataStorageHierachy(ObservableCollection<IDataStorageViewModel> dataStorages)
        {
            DataStorages = dataStorages;
        }

        public ObservableCollection<IDataStorageViewModel> DataStorages { get; private set; }

        /// <summary>
        /// Reuses the private per-storage run search, so a storage matches when any of its
        /// experiments lists the run.
        /// </summary>
        public IDataStorageViewModel GetDataStorageFromRun(IRunDataSelectionViewModel run)
        {
            // get data storage for run
            return DataStorages.FirstOrDefault(dataStorage => GetExperimentFromRun(dataStorage.Experiments, run) != null);
        }

        public IDataStorageViewModel GetDataStorageFromExperiment(IExperimentViewModel experiment)
        {
            // get data storage for experiment
            return DataStorages.FirstOrDefault(dataStorage => dataStorage.Experiments.Contains(experiment));
        }

        public IExperimentViewModel GetExperimentFromRun(IRunDataSelectionViewModel run)
        {
            var result =
                DataStorages
                    .Select(dataStorage => GetExperimentFromRun(dataStorage.Experiments, run))
                    .FirstOrDefault(experiment => experiment != null);

            return result;
        }

        /// <summary>
        /// Contains uses the elements' default equality, so matching is by reference unless the run
        /// type overrides Equals.
        /// </summary>
        private IExperimentViewModel GetExperimentFromRun(IEnumerable<IExperimentViewModel> experiments, IRunDataSelectionViewModel run)
        {
            return experiments.FirstOrDefault(experiment => experiment.Runs.Contains(run));
        }
    }
}
