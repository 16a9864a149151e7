/*
 * Builds sample experiments for designer previews, each named with a running static counter and
 * given two fake runs.
 */
using System;
using System.Collections.Generic;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class DesignerExperiment : IExperimentViewModel
    {
        private static int _ExperimentIndex;

        public DesignerExperiment(string name, DateTime timeStamp)
        {
            TimeStamp = timeStamp;
            Name = name;
            Runs = new List<IRunDataSelectionViewModel>();
        }

        #region implement IRunSelectionViewModel

        public string Name { get; private set; }

        public DateTime TimeStamp { get; private set; }


        public List<IRunDataSelectionViewModel> Runs { get; private set; }

        #endregion

        public static IExperimentViewModel GenerateFakeExperiment()
        {
            // The counter is read before it is incremented, so successive calls produce names
            // ending in 0, 1, 2. The Runs initializer adds both runs to the list the constructor
            // created.
            var result = new DesignerExperiment("Find poison experience " + _ExperimentIndex++, DateTime.Now)
            {
                Runs = { DesignerRunDataSelection.GenerateFakeRun(), DesignerRunDataSelection.GenerateFakeRun() }
            };
            return result;
        }
    }
}
