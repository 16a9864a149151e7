/*
 * Turns one real-time trace model into chart-ready view models. The outer view model picks a chart
 * title and axis captions from the trace type and resolves the acquisition mode description. It
 * then wraps exactly one series view model, which copies the model's raw points, sorted by T, into
 * a float XY data series. The series view model subscribes to the model's growth event and refills
 * that data series whenever the trace grows. It also exposes the axis ids, the fast-line series
 * type and a fixed not-highlighted state for the chart binding.
 */
using PririVik.Core.Control.Models;
using PririVik.Core.Control.Models.Device;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia;
using PririVik.Renletia.DataModel.Types;
using BrinoZo;
using LanbeLix.SciChart;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdeNo
{
	public class RealTimeTraceViewModel : ObservableObject
	{
		public RealTimeTraceViewModel( IRealTimeTraceModel realTimeTraceModel )
		{
			if (realTimeTraceModel == null)
			{
				throw new ArgumentNullException(nameof(realTimeTraceModel));
			}

			TraceType = realTimeTraceModel.TraceType;

			// The acquisition mode is looked up by its SQL id, and only its full description text
			// is kept for display.
			var acquisitionMode = ExtendedEnumBase<sAcquisitionMode.AcquisitionModes, sAcquisitionMode>.GetBySqlId(realTimeTraceModel.AcquisitionModeID);

 			AcquisitionMode = acquisitionMode.FullDescription;

			CurrentCapillaryCaption = realTimeTraceModel.CaptionContainer;

			// Known trace types get fixed captions, so Scan_Z shows "Z-Scan" with a millimetre X
			// axis. Any other type falls back to the captions the model supplies.
			switch (realTimeTraceModel.TraceType)
			{
				case TraceTypes.Mst:
					ChartTitle = "MST";
					XAxisTitle = "Time [s]";
					YAxisTitle = "Raw fluorescence [counts]";

					break;

				case TraceTypes.Scan_X:
					ChartTitle = "X-Scan";
					XAxisTitle = "Position along X-axis [mm]";
					YAxisTitle = "Raw fluorescence [counts]";

					break;

				case TraceTypes.Scan_Z:
					ChartTitle = "Z-Scan";
					XAxisTitle = "Position along Z-axis [mm]";
					YAxisTitle = "Raw fluorescence [counts]";

					break;

				case TraceTypes.TemperatureOverTime:
					ChartTitle = "Temperature";
					XAxisTitle = "Time [s]";
					YAxisTitle = "Temperature [°C]";

					break;

				default:
					ChartTitle = realTimeTraceModel.CaptionMain;
					XAxisTitle = realTimeTraceModel.CaptionAxisX;
					YAxisTitle = realTimeTraceModel.CaptionAxisY;

					break;
			}

            var renderableSeriesVM = new RealTimeTraceRenderableSeriesViewModel(realTimeTraceModel);

            // The chart binding always sees a one-element collection, so each trace view model
            // draws a single line.
            RenderableSeriesViewModels = new[] { renderableSeriesVM };
        }

		public TraceTypes TraceType { get; private set; }

        public string ChartTitle { get; private set; }

        public string AcquisitionMode { get; private set; }

        public string XAxisTitle { get; private set; }

        public string YAxisTitle { get; private set; }

        public string CurrentCapillaryCaption { get; private set; }

        public IEnumerable<INTRenderableSeriesViewModel> RenderableSeriesViewModels { get; private set; }
    }

    public class RealTimeTraceRenderableSeriesViewModel : INTRenderableSeriesViewModel
    {
        private readonly IRealTimeTraceModel _realTimeTraceModel;
        private readonly XyDataSeries<float, float> _dataSeries;

        public RealTimeTraceRenderableSeriesViewModel(IRealTimeTraceModel realTimeTraceModel)
        {
            if( realTimeTraceModel == null )
            {
                throw new ArgumentNullException(nameof(realTimeTraceModel));
            }
            _realTimeTraceModel = realTimeTraceModel;

            // Points are sorted ascending by T before appending, so stored T values 2, 0, 1 enter
            // the series as X = 0, 1, 2.
            var orderedTracePoints = realTimeTraceModel.RawTrace.OrderBy( pt => pt.T ).ToListOfTfSingles();

            _dataSeries = new XyDataSeries<float, float>();
            _dataSeries.Append( orderedTracePoints.Select( pt => pt.T ), orderedTracePoints.Select( pt => pt.F ) );

            // This subscription keeps the chart in step with acquisition, and each raised event
            // leads to a full refill of the series.
            realTimeTraceModel.RawTraceHasGrown += RealTimeTraceModel_OnRawTraceHasGrown;
        }

        /// <summary>
        /// Both axes report the same id string, so the series binds to the chart's axes that carry
        /// that id.
        /// </summary>
        public string XAxisID { get { return "DefaultAxisId"; } }
        public string YAxisID { get { return "DefaultAxisId"; } }

        public IDataSeries DataSeries { get { return _dataSeries; } }
        public RenderableSeriesType RenderableSeriesType { get { return RenderableSeriesType.FastLine; } }

        public TraceTypes TraceType { get { return _realTimeTraceModel.TraceType; } }

        public bool IsHighlighted { get { return false; } }

        /// <summary>
        /// The series is rebuilt from the sender's whole trace, re-sorted by T, so late points with
        /// earlier times still land in order.
        /// </summary>
        private void RealTimeTraceModel_OnRawTraceHasGrown(object sender, uint indexOfFirstNewPoint)
        {
            var orderedTracePoints = (sender as IRealTimeTraceModel).RawTrace.OrderBy(pt => pt.T).ToListOfTfSingles();

            // Clearing first stops points that are already plotted from being appended a second
            // time.
            _dataSeries.Clear();
            _dataSeries.Append(orderedTracePoints.Select(pt => pt.T), orderedTracePoints.Select(pt => pt.F));
        }
    }
}
