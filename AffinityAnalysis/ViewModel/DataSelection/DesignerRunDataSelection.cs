using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using AffinityAnalysis.Views.Helpers;
using BrinoZo;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Expose a fake DataSelection for the designer.
    /// </summary>
    public class DesignerRunDataSelection : IRunDataSelectionViewModel, IDisposable
    {
        private bool _isIncluded;

        /// <summary>
        /// Creates a new instance of <see cref="DesignerRunDataSelection"/>
        /// </summary>
        public DesignerRunDataSelection()
        {
            TimeStamp = DateTime.Now;
            // Five placeholder traces give the designer preview a non-empty list to lay out.
            MSTTraces = new List<IMSTDataSelectionViewModel>(Enumerable.Range(0, 5).Select(i => new DesignerMST()));
            _isIncluded = true;
            // A single normalized x-axis matches the axis type the data selection chart expects.
            XAxes = new NoResetObservableCollection<IAxisViewModel> {new XAxisViewModel(AxisType.Numeric)};
        }

        /// <summary>
        /// Gets the timestamp
        /// </summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is included.
        /// </summary>
        public bool IsIncluded
        {
            get { return _isIncluded; }
            set
            {
                // The event is raised only on an actual change, so setting the same value twice
                // notifies nobody.
                if (_isIncluded != value)
                {
                    _isIncluded = value;
                    OnIsIncludedChanged();
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="IsIncludedChanged"/> event
        /// </summary>
        protected virtual void OnIsIncludedChanged()
        {
            // The handler is copied to a local first so that an unsubscribe between the null check
            // and the call cannot cause a null reference.
            EventHandler handler = IsIncludedChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when IsIncluded is changing.
        /// </summary>
        public event EventHandler IsIncludedChanged;

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                // Invariant culture keeps the decimal separator fixed; for example the excitation
                // power 80.232355435 with F0 shows as "80", and the setpoint 25.0 with F1 shows as
                // "25.0".
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "MST: {0}  Exc: {1:F0}%  T={2:F1}°C",
                    MSTPowerConverter.FormattedMSTPower(MSTPower, "F0"),
                    ExcitationPower,
                    TemperatureSetpoint
                    );
            }
        }

        /// <summary>
        /// Gets the sub header.
        /// </summary>
        public string SubHeader
        {
            get
            {
                string subHeader = string.Format(
                    CultureInfo.InvariantCulture,
                    "MST: {0}  Exc: {1:F0}%",
                    MSTPowerConverter.FormattedMSTPower(MSTPower, "F0"),
                    ExcitationPower
                    );
                // A NaN setpoint means no temperature is known, so the temperature part is left
                // out of the header rather than printed as NaN.
                if (!double.IsNaN(TemperatureSetpoint))
                {
                    subHeader += string.Format(
                        CultureInfo.InvariantCulture,
                        " T={0:F0}°C",
                        TemperatureSetpoint
                        );
                }
                return subHeader;
            }
        }

        /// <summary>
        /// Gets the target and ligand.
        /// </summary>
        public string TargetAndLigand
        {
            get { return "Bier 5% und lemonade"; }
        }

        /// <summary>
        /// Gets the excitation power.
        /// </summary>
        public double ExcitationPower
        {
            get { return 80.232355435; }
        }

        /// <summary>
        /// Gets the mst power.
        /// </summary>
        public double MSTPower
        {
            get { return 79.9985643; }
        }

        /// <summary>
        /// Gets the temperature measured.
        /// </summary>
        public double TemperatureMeasured
        {
            get { return 25.2; }
        }

        /// <summary>
        /// Gets the temperature setpoint.
        /// </summary>
        public double TemperatureSetpoint
        {
            get { return 25.0; }
        }

        /// <summary>
        /// Gets the command to include this run to a merge set.
        /// </summary>
        public DelegateCommand IncludeToMergeSetCommand
        {
            // The designer instance offers no merge-set commands, so bindings to them receive
            // null.
            get { return null; }
        }

        /// <summary>
        /// Gets the command to remove this run from a merge set.
        /// </summary>
        public DelegateCommand RemoveFromMergeSetCommand
        {
            get { return null; }
        }

        /// <summary>
        /// Gets or sets the run context.
        /// </summary>
        public RunContextCoordinator RunContext { get; set; }

        /// <summary>
        /// Gets the x axes.
        /// </summary>
        public NoResetObservableCollection<IAxisViewModel> XAxes { get; private set;}

        /// <summary>
        /// Generates the fake run.
        /// </summary>
        /// <returns></returns>
        public static IRunDataSelectionViewModel GenerateFakeRun()
        {
            return new DesignerRunDataSelection();
        }

        /// <summary>
        /// Gets the MST traces.
        /// </summary>
        public List<IMSTDataSelectionViewModel> MSTTraces { get; private set; }

        /// <summary>
        /// Gets the thumbnail chart series
        /// </summary>
        public ObservableCollection<INTRenderableSeriesViewModel> ThumbnailChartSeries { get; private set; }

        /// <summary>
        /// Gets the command to show the raw inspection view
        /// </summary>
        public DelegateCommand<RawDataInspectionViewModel> ShowRawInspectionViewCommand { get; private set; }

        /// <summary>
        /// Gets the suspender requester.
        /// </summary>
        public ISciChartSurfaceSuspenderRequester SuspenderRequester { get; private set; }
        
        #region IDisposable

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {

        }

        #endregion
    }
}
