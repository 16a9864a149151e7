/*
 * Adapts an experiment model for the selection view, building its display name, its local time
 * stamp and one RunDataSelectionViewModel per model run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class ExperimentViewModel : IExperimentViewModel
    {
        #region public methods

        public ExperimentViewModel(ExperimentModel model, string dataStorageName)
        {
            // Example: Caption "A" with Detail "B" gives "A B", while a null, empty or whitespace
            // Detail gives just "A".
            Name = model.Caption + (string.IsNullOrWhiteSpace(model.Detail) ? string.Empty : ' ' + model.Detail );
            // Each run's source description uses the bare Caption, not the combined Name, plus the
            // storage name and the experiment number.
            Runs = new List<IRunDataSelectionViewModel>(
                model.Runs.Select(run => new RunDataSelectionViewModel(run, new RunSourceDescription(model.Caption, dataStorageName, model.ExperimentNumber)))
                );

            TimeStamp = model.UtcTimestamp.ToLocalTime();
        }

        #endregion
        
        #region IRunSelectionViewModel implementation

        public string Name { get; private set; }


        public DateTime TimeStamp { get; private set; }


        public List<IRunDataSelectionViewModel> Runs { get; private set; }

        #endregion
    }
}
