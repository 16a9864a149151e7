/*
 * Client-side copy of one real-time trace reported by the device service, built from a TraceData
 * record and kept current by feeding it later records for the same trace. Descriptive values are
 * fixed at construction; only LaserIsOn and the raw trace change afterwards.
 * UpdateFromWcfTraceData matches records by Guid, refreshes the laser flag, then appends only the
 * points the model does not hold yet. It announces growth through RawTraceHasGrown with the index
 * of the first added point, and that event is delivered later on the dispatcher.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Threading;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia.DataModel.Types;
// ReSharper disable AccessToModifiedClosure
// ReSharper disable ConvertClosureToMethodGroup

namespace PririVik.Core.Control.Models.Device {
    /// <summary>
    /// This class represents a real-time trace of a PririVik device as seen by the service.
    /// </summary>
    public class RealTimeTraceModel : IRealTimeTraceModel {

        /// <summary>
        /// Identity used to match later TraceData records to this trace.
        /// </summary>
        public readonly string Guid;
        private readonly TraceTypes _traceType;
        private readonly string _captionMain;
        private readonly string _captionAxisX;
        private readonly string _captionAxisY;
        private readonly string _captionContainer;
        private readonly string _acquisitionModeID;
        private bool _laserIsOn;
        private readonly ListOfTfSingles _rawTrace = new ListOfTfSingles();

        /// <summary>
        /// Copies descriptive fields only; the trace points are left out, so RawTrace stays empty
        /// until the first update fills it.
        /// </summary>
        public RealTimeTraceModel(TraceData wcfTraceData) {
            if (wcfTraceData == null) {
                throw new ArgumentNullException();
            }

            Guid = wcfTraceData.Guid;
            _traceType = wcfTraceData.TraceType;
            _captionMain = wcfTraceData.Caption_Main;
            _captionAxisX = wcfTraceData.Caption_AxisX;
            _captionAxisY = wcfTraceData.Caption_AxisY;
            _captionContainer = wcfTraceData.Caption_Container;
            _acquisitionModeID = wcfTraceData.AcquisitionModeId;
            LaserIsOn = wcfTraceData.LaserIsOn;
        }

        /// <summary>
        /// Returns true if the update was applied, which only works if the Guids are equal (the object was polled from the correct device in the first place).
        /// </summary>
        public bool UpdateFromWcfTraceData(TraceData wcfTraceData) {
            if (wcfTraceData == null) {
                throw new ArgumentNullException();
            }

            // A record for another trace is rejected and leaves this model unchanged, laser flag
            // included.
            if (!Guid.Equals(wcfTraceData.Guid)) {
                return false;
            }

            LaserIsOn = wcfTraceData.LaserIsOn;

            // Adding to the raw trace will trigger delegates, set the raw trace at the end:
            if (!_rawTrace.Any()) {
                // First fill: every point is taken and growth is reported from index 0, even when
                // the record holds no points.
                _rawTrace.Append(wcfTraceData.Trace_XValues, wcfTraceData.Trace_YValues);
                OnRawTraceHasGrown(0);
            } else {
                // Find out what is new:
                var lastPointInOldTrace = _rawTrace.Last();
                var newRawTrace = new ListOfTfSingles(wcfTraceData.Trace_XValues, wcfTraceData.Trace_YValues);
                // Exact equality of both T and F locates the last known point in the new data.
                // Example: 3 stored points ending at (2, 5), and new data of 5 points with (2, 5)
                // at index 2; the 2 points after it are appended and the event reports index 3.
                var indexWherePointWasSeenByUser = newRawTrace.FindIndex(newPoint => (newPoint.T.Equals(lastPointInOldTrace.T) && newPoint.F.Equals(lastPointInOldTrace.F)));
                // Equal when the last known point is already the newest one, or when the new data
                // is empty, because both sides are then -1; nothing is added and no event fires.
                // If the point is not found at all, FindIndex gives -1, Skip(0) keeps everything,
                // and the whole new data is appended.
                if (indexWherePointWasSeenByUser != (newRawTrace.Count - 1)) {
                    // Read before appending, so it is the index the first new point will receive.
                    var indexOfFirstNewPoint = Convert.ToUInt32(_rawTrace.Count);
                    _rawTrace.Append(newRawTrace.Skip(indexWherePointWasSeenByUser + 1).ToListOfTfSingles());
                    OnRawTraceHasGrown(indexOfFirstNewPoint);
                }
            }
            return true;
        }

        public TraceTypes TraceType { get { return _traceType; } }
        public string CaptionMain { get { return _captionMain; } }
        public string CaptionAxisX { get { return _captionAxisX; } }
        public string CaptionAxisY { get { return _captionAxisY; } }
        public string CaptionContainer { get { return _captionContainer; } }
        public string AcquisitionModeID { get { return _acquisitionModeID; } }

        public event EventHandler LaserIsOnChanged;
        public bool LaserIsOn {
            get { return _laserIsOn; }
            set {
                if (_laserIsOn != value) {
                    _laserIsOn = value;
                    OnLaserIsOnChanged();
                }
            }
        }
        protected virtual void OnLaserIsOnChanged() {
            var handler = LaserIsOnChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public ListOfTfSingles RawTrace { get { return _rawTrace; } }
        public event EventHandler<uint> RawTraceHasGrown;
        protected virtual void OnRawTraceHasGrown(uint indexOfFirstNewPoint) {
            var handler = RawTraceHasGrown;
            if (handler != null) {
                // Subscribers run later on the dispatcher thread at DataBind priority, not inside
                // this call; by then more points may have been appended, but the index passed is
                // the one captured here.
                BrinoZoControlModule.Resolve<Dispatcher>().BeginInvoke(DispatcherPriority.DataBind,
                    new Action(() => {
                        handler(this, indexOfFirstNewPoint);
                    }));
            }
        }

    }
}
