/*
 * Tracks the frame rate of a SciChartSurface. On each Rendered event it measures the time since
 * the previous one with a Stopwatch and feeds the resulting rate to a MovingAverage. It publishes
 * the average as a two-decimal string and raises FPSChanged when that string changes.
 */
using System;
using System.Diagnostics;
using BrinoZo;
using SciChart.Charting.Visuals;

namespace LanbeLix.SciChart
{
    public class SciChartSurfaceFPSProvider
    {
        public SciChartSurfaceFPSProvider(SciChartSurface surface)
        {
            _fpsAverage = new MovingAverage(10);
            _lastFrameTime = 0;
            _stopWatch = new Stopwatch();

            _stopWatch.Start();
            surface.Rendered += OnSciChartRendered;
        }

        public string FPS
        {
            get
            {
                return _fPS;
            }
            private set
            {
                if (_fPS != value)
                {
                    _fPS = value;
                    OnFPSChanged();
                }
            }
        }

        public event EventHandler FPSChanged;

        protected virtual void OnFPSChanged()
        {
            var handler = FPSChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnSciChartRendered(object sender, EventArgs e)
        {
            double currentTime = _stopWatch.ElapsedMilliseconds;
            var frameTime = currentTime - _lastFrameTime;
            // E.g. 20 ms between renders gives 50; two renders within the same whole millisecond
            // give infinity, which is not pushed.
            var currentFps = 1000/frameTime;

            var previousAverage = _fpsAverage.Current;

            if (!double.IsInfinity(currentFps))
                _fpsAverage.Push(currentFps);

            // The text changes only when the average moves by at least 0.1, and a NaN average is
            // shown as "-".
            if (System.Math.Abs(_fpsAverage.Current - previousAverage) >= _fpsFormatRoundFactor)
                FPS = double.IsNaN(_fpsAverage.Current) ? "-" : string.Format("{0:0.00}", _fpsAverage.Current);

            _lastFrameTime = currentTime;
        }

        private const double _fpsFormatRoundFactor = 0.1;

        private Stopwatch _stopWatch;
        private MovingAverage _fpsAverage;

        private double _lastFrameTime;
        private string _fPS;
    }
}
