/*
 * Builds a chart view model for one real-time trace and creates the chart objects itself. The
 * trace type decides the title, axis captions and a line colour. The raw points, sorted by T, fill
 * a float XY data series, which is paired with a one-pixel fast-line renderer in a chart series
 * view model. That view model is held in an observable collection for binding. A growth-event
 * handler clears and refills the data series from the full sorted trace.
 */
using PririVik.Core.Control.Models;
using PririVik.Core.Control.Models.Device;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace ObdeNo
{
	public class RealTimeTraceViewModel_OLD : ObservableObject
	{
		public RealTimeTraceViewModel_OLD( IRealTimeTraceModel realTimeTraceModel )
		{
			//// Real time trace model is null
			if (realTimeTraceModel == null)
			{
				throw new ArgumentNullException(nameof(realTimeTraceModel));
			}

			var acquisitionMode = ExtendedEnumBase<sAcquisitionMode.AcquisitionModes, sAcquisitionMode>.GetBySqlId(realTimeTraceModel.AcquisitionModeID);

 			AcquisitionMode = acquisitionMode.FullDescription;

			CurrentCapillaryCaption = realTimeTraceModel.CaptionContainer;

			//// Appropiate title and axis description depending on trace type

			Color renderableSeriesColor;

			// Each known type maps to its own colour, so MicroScale gives "MST" in red. Any other
			// type uses black and the model's own captions.
			switch (realTimeTraceModel.TraceType)
			{
				case TraceTypes.MicroScale:
					ChartTitle = "MST";
					XAxisTitle = "Time [s]";
					YAxisTitle = "Raw fluorescence [counts]";
					renderableSeriesColor = Colors.Red;

                    break;

				case TraceTypes.XScan:
					ChartTitle = "X-Scan";
					XAxisTitle = "Position along X-axis [mm]";
					YAxisTitle = "Raw fluorescence [counts]";
					renderableSeriesColor = Colors.Green;

                    break;

				case TraceTypes.ZScan:
					ChartTitle = "Z-Scan";
					XAxisTitle = "Position along Z-axis [mm]";
					YAxisTitle = "Raw fluorescence [counts]";
					renderableSeriesColor = Colors.Orange;

                    break;

				case TraceTypes.TemperatureJump:
					ChartTitle = "Temperature";
					XAxisTitle = "Time [s]";
					YAxisTitle = "Temperature [°C]";
					renderableSeriesColor = Colors.DarkBlue;

                    break;

				default:
					ChartTitle = realTimeTraceModel.CaptionMain;
					XAxisTitle = realTimeTraceModel.CaptionAxisX;
					YAxisTitle = realTimeTraceModel.CaptionAxisY;
					renderableSeriesColor = Colors.Black;

                    break;
			}

			//// Prepare data

			var orderedTracePoints = realTimeTraceModel.RawTrace.OrderBy(pt => pt.T).ToListOfTfSingles();

			// The readonly series fields can only be assigned here in the constructor, and the
			// growth handler later reuses this same series instance.
			_dataSeries = new XyDataSeries<float, float>();

			_dataSeries.Append(orderedTracePoints.Select(pt => pt.T), orderedTracePoints.Select(pt => pt.F));

            // define appearance of line
            _renderableSeries = new FastLineRenderableSeries()
            {
                Stroke = renderableSeriesColor,
                StrokeThickness = 1
            };

            // The wrapper pairs the data with its renderer, so the colour chosen above travels
            // with the points into the chart.
            _chartSeries = new ChartSeriesViewModel(_dataSeries, _renderableSeries);

            // The collection ends up holding exactly this one series.
            _chartSeriesViewModels.Add(_chartSeries);

			realTimeTraceModel.RawTraceHasGrown += RealTimeTraceModel_OnRawTraceHasGrown;
		}

        private readonly XyDataSeries<float, float> _dataSeries;
        private readonly FastLineRenderableSeries _renderableSeries;
        private readonly ChartSeriesViewModel _chartSeries;
        /// <summary>
        /// The collection is initialised at its declaration, so it already exists when the
        /// constructor body adds the series to it.
        /// </summary>
        private readonly ObservableCollection<IChartSeriesViewModel> _chartSeriesViewModels = new ObservableCollection<IChartSeriesViewModel>();
        public ObservableCollection<IChartSeriesViewModel> ChartSeriesViewModels
        {
            get { return _chartSeriesViewModels; }
        }

        /// <summary>
        /// Each notification replaces the whole series contents with the sender's full trace sorted
        /// by T.
        /// </summary>
        private void RealTimeTraceModel_OnRawTraceHasGrown(object sender, uint indexOfFirstNewPoint)
		{
			var orderedTracePoints = (sender as RealTimeTraceModel).RawTrace.OrderBy(pt => pt.T).ToListOfTfSingles();

			// The clear has to come before the append, or every earlier point would be plotted
			// twice.
			_dataSeries.Clear();
			_dataSeries.Append(orderedTracePoints.Select(pt => pt.T), orderedTracePoints.Select(pt => pt.F));
		}

		public string ChartTitle { get; private set; }

		public string AcquisitionMode { get; private set; }

		public string XAxisTitle { get; private set; }

		public string YAxisTitle { get; private set; }

		public string CurrentCapillaryCaption { get; private set; }
	}
}
