/*
 * A run in data selection with its measurement settings, its MST traces and its thumbnail chart
 * series. Commands include the run in a merge set, remove it from one, or open raw data inspection
 * with a given view model. SuspenderRequester exposes the chart surface suspender request event,
 * and XAxes carries per-axis settings for the view. The run is disposable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LanveRo.Model;
using BrinoZo;
using LanbeLix.SciChart;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public interface IRunDataSelectionViewModel : IDisposable
    {
        string Name { get; }
        string SubHeader { get; }
        string TargetAndLigand { get; }
        DateTime TimeStamp { get; }
        double ExcitationPower { get; }
        double MSTPower { get; }
        double TemperatureMeasured { get; }
        double TemperatureSetpoint { get; }
        List<IMSTDataSelectionViewModel> MSTTraces { get; }
        ObservableCollection<INTRenderableSeriesViewModel> ThumbnailChartSeries { get; }
        bool IsIncluded { get; }
        DelegateCommand IncludeToMergeSetCommand { get; }
        DelegateCommand RemoveFromMergeSetCommand { get; }
        DelegateCommand<RawDataInspectionViewModel> ShowRawInspectionViewCommand { get; }
        Views.Helpers.ISciChartSurfaceSuspenderRequester SuspenderRequester { get; }
        /// <summary>
        /// The only settable member, so the run context can be assigned after construction.
        /// </summary>
        RunContextCoordinator RunContext { get; set; }
        //Use in XAML for special settings for a specific axis like IsPrimary
        NoResetObservableCollection<IAxisViewModel> XAxes { get; }
    }
}
