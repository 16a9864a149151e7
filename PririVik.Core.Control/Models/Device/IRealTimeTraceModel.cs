/*
 * Read view of one real-time trace: captions, trace type, acquisition mode, laser flag and its
 * growing list of points.
 */
using System;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Core.Control.Models.Device {
    public interface IRealTimeTraceModel {

        TraceTypes TraceType { get; }
        string CaptionMain { get; }
        string CaptionAxisX { get; }
        string CaptionAxisY { get; }
        string CaptionContainer { get; }
        string AcquisitionModeID { get; }
        bool LaserIsOn { get; set; }

        ListOfTfSingles RawTrace { get; }
        event EventHandler LaserIsOnChanged;
        /// <summary>
        /// The uint is the index in RawTrace of the first newly added point.
        /// </summary>
        event EventHandler<uint> RawTraceHasGrown;
    }
}
