/*
 * A data storage in data selection with its experiments and loading progress; IsLoading,
 * IsIndeterminate and ProgressValue each have their own change event.
 */
using System;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public interface IDataStorageViewModel
    {
        string Name { get; }
        RangeObservableCollection<IExperimentViewModel> Experiments { get; }
        bool IsLoading { get; }
        event EventHandler IsLoadingChanged;
        bool IsIndeterminate { get; }
        event EventHandler IsIndeterminateChanged;
        int ProgressValue { get; }
        event EventHandler ProgressValueChanged;
    }
}
