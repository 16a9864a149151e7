/*
 * An in-memory IRealTimeTraceModel whose descriptive values can all be set and which has no
 * connection to a device. Each property setter stores the new value and raises its matching
 * Changed event only when the value differs from the stored one, so assigning the same value twice
 * notifies once. RawTrace is created empty in the constructor and cannot be replaced from outside,
 * since its setter is private. AcquisitionModeID has no field of its own and is derived from
 * AcquisitionMode on every read, which is why a change of mode announces both values.
 */
using System;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia.DataModel.Types;
using Timer = System.Timers.Timer;

namespace PririVik.Core.Control.Models.Device {
    public class FakeRealTimeTrace : IRealTimeTraceModel {
        private TraceTypes _TraceType;
        private string _CaptionMain;
        private string _CaptionAxisX;
        private string _CaptionAxisY;
        private string _CaptionContainer;
        private sAcquisitionMode.AcquisitionModes _AcquisitionMode;
        private bool _LaserIsOn;

        /// <summary>
        /// Starts with an empty trace and the cTS_ms_ratio mode; the other values keep their
        /// defaults: null captions, laser off, and TraceType Mst, the enum member with value 0.
        /// </summary>
        public FakeRealTimeTrace() {
            RawTrace = new ListOfTfSingles();
            AcquisitionMode = sAcquisitionMode.AcquisitionModes.cTS_ms_ratio;
        }

        public event EventHandler TraceTypeChanged;
        public TraceTypes TraceType {
            get {
                return _TraceType;
            }
            set {
                if (_TraceType != value) {
                    _TraceType = value;
                    OnTraceTypeChanged();
                }
            }
        }
        protected virtual void OnTraceTypeChanged() {
            // The handler is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot cause a NullReferenceException; every
            // raiser in this class uses the same pattern.
            var handler = TraceTypeChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler CaptionMainChanged;
        public string CaptionMain {
            get {
                return _CaptionMain;
            }
            set {
                // String != compares contents, so assigning an equal string held in a different
                // instance raises no event, and null replaced by null is also no change.
                if (_CaptionMain != value) {
                    _CaptionMain = value;
                    OnCaptionMainChanged();
                }
            }
        }
        protected virtual void OnCaptionMainChanged() {
            var handler = CaptionMainChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler CaptionAxisXChanged;
        public string CaptionAxisX {
            get {
                return _CaptionAxisX;
            }
            set {
                if (_CaptionAxisX != value) {
                    _CaptionAxisX = value;
                    OnCaptionAxisXChanged();
                }
            }
        }
        protected virtual void OnCaptionAxisXChanged() {
            var handler = CaptionAxisXChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler CaptionAxisYChanged;
        public string CaptionAxisY {
            get {
                return _CaptionAxisY;
            }
            set {
                if (_CaptionAxisY != value) {
                    _CaptionAxisY = value;
                    OnCaptionAxisYChanged();
                }
            }
        }
        protected virtual void OnCaptionAxisYChanged() {
            var handler = CaptionAxisYChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler CaptionContainerChanged;
        public string CaptionContainer {
            get {
                return _CaptionContainer;
            }
            set {
                if (_CaptionContainer != value) {
                    _CaptionContainer = value;
                    OnCaptionContainerChanged();
                }
            }
        }
        protected virtual void OnCaptionContainerChanged() {
            var handler = CaptionContainerChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler AcquisitionModeIDChanged;
        public string AcquisitionModeID {
            // Casts the stored enum to sAcquisitionMode and returns its SqlId; nothing is cached,
            // so the result always follows the current AcquisitionMode.
            get { return ((sAcquisitionMode)_AcquisitionMode).SqlId; }
        }

        protected virtual void OnAcquisitionModeIDChanged() {
            var handler = AcquisitionModeIDChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler AcquisitionModeChanged;
        public sAcquisitionMode.AcquisitionModes AcquisitionMode {
            get {
                return _AcquisitionMode;
            }
            set {
                if (_AcquisitionMode != value) {
                    _AcquisitionMode = value;
                    // Both events are raised because AcquisitionModeID is computed from this value
                    // and has no setter through which to announce its own change.
                    OnAcquisitionModeChanged();
                    OnAcquisitionModeIDChanged();
                }
            }
        }
        protected virtual void OnAcquisitionModeChanged() {
            var handler = AcquisitionModeChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler LaserIsOnChanged;
        public bool LaserIsOn {
            get {
                return _LaserIsOn;
            }
            set {
                if (_LaserIsOn != value) {
                    _LaserIsOn = value;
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


        /// <summary>
        /// Only this class can replace the list, and it does so only in the constructor; callers
        /// read and change the contents of that one instance.
        /// </summary>
        public ListOfTfSingles RawTrace { get; private set; }
        public event EventHandler<uint> RawTraceHasGrown;
        /// <summary>
        /// Passes its uint argument to subscribers unchanged as the event data.
        /// </summary>
        protected virtual void OnRawTraceHasGrown(uint e) {
            var handler = RawTraceHasGrown;
            if (handler != null) {
                handler(this, e);
            }
        }

    }
}
