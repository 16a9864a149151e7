/*
 * An experiment in data selection with its name, time stamp and runs.
 */
using System;
using System.Collections.Generic;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public interface IExperimentViewModel
    {
        string Name { get; }
        DateTime TimeStamp { get; }
        List<IRunDataSelectionViewModel> Runs { get; }
    }
}
