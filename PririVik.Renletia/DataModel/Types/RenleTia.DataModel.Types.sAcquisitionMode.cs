/*
 * Defines the acquisition modes as an extended enum, pairing a nested enum of mode names with an
 * sAcquisitionMode object for each mode. Each object carries a description, channel counts,
 * fluorescence limits and the sub-trace modes it splits into. SingletonFactory builds and
 * validates that object from a SQL id, fills in fixed values per enum case, and throws for any
 * case it has no data for. Implicit operators convert between the enum and the object, which lets
 * the factory list sub-traces by enum name. ReduceToSimplifiedAcquisitionMode folds related modes
 * onto one representative, and ExpandToSingleTraceAcquisitionModes walks sub-trace lists down to
 * modes that each yield one trace.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using static PririVik.Renletia.Helper.Logging;


namespace PririVik.Renletia.DataModel.Types {

    /// <summary>
    /// Names this same class as the TypeConverter that System.ComponentModel reports for the type.
    /// </summary>
    [TypeConverter(typeof(sAcquisitionMode))]
    public class sAcquisitionMode : ExtendedEnumBase<sAcquisitionMode.AcquisitionModes, sAcquisitionMode> {

        /// <summary>
        /// Members after dark take values in declaration order from 2 upward (cR = 2, cG = 3, and
        /// so on), so inserting a member in the middle renumbers every later one. Each member also
        /// needs a case in SingletonFactory, otherwise building its object throws.
        /// </summary>
        public enum AcquisitionModes {
            /// <summary>
            /// Zero value, so it is also the enum's default.
            /// </summary>
            unknown = 0,

            /// <summary>
            /// Has no excitation channel but one detection channel and the 2500 fluorescence
            /// ceiling.
            /// </summary>
            dark = 1,

            // simple cases where measurements from one single photo diode are measured in 1 second time-span with a constant excitation (optional)
            cR, cG, cB, cP, cU, //c for continuous

            // measurements with same characteristics than the ones presented above, but using stroboscopic excitation, either with a duty cycle of 10%, or 33%
            s10R, s10G, s10B, s10P, s10U, //strobo/chopped mode is current specified with duty cycle 10%
            s33R, s33G, s33B, s33P, s33U, //strobo/chopped mode is planned to be specified with duty cycle 33%

            // multiplexed modes, using single excitation LED, or half the amount of LEDs than photo diodes, depending on the order in the enum name
            mBR, mGR, mBG,

            // tryptophan shift in the nt.control sense implies having low, medium, and high sensitivity modes, which use three
            // different LEDs that are all in 330nm color. The result of an acquisition using one of these three acqusition modes
            // implies having two traces: one in 330nm color and another one in 350nm color.
            // 'ls' stands for low sensitivity
            cTS_ls_ratio, cTS_ls_330nm, cTS_ls_350nm,
            cTS_ms_ratio, cTS_ms_330nm, cTS_ms_350nm, // 'ms' stands for medium sensitivity
            cTS_hs_ratio, cTS_hs_330nm, cTS_hs_350nm, // 'hs' stands for high sensitivity

            // back-reflection implies having its own acqusition mode on Tycho (3rd gen) but was supported on Nano (2nd gen)
            cBackreflection, // back-reflection scenario also used for measuring concentration in nano.

            // combined mode for using combination for tryptophan shift and back-reflection in sACPs for pico
            combined_cTS_cBackreflection, // 'combined mode' which is an alias for TryptophanShift and Scattering combined


            //modes for fluorescence anisotropy
            cR_dd, // dd stands for dual detection

            //these acquisitionmodes are more like an acquistion-submode - they're required for signifying that an acquistion treates a channel with two detectors though
            cR_d1, // d1 stands for detector one - see ticket 1535
            cR_d2, // d2 stands for detector two - see ticket 1535

            s10R_dd, //stroboscopic mode 10%, dual detection
            s10R_d1, //stroboscopic mode 10%, detector one
            s10R_d2, //stroboscopic mode 10%, detector two

            // detector types and measurement modes named by the melting-curve analysis of PririVik.SignalProcessing
            type07, type20, Ratio, MODE_FL_RATIO, MODE_OP_SCATTERING,
        }

        /// <summary>
        /// Fills a newly made instance with the fixed metadata for the mode its sqlId names. It
        /// then checks two rules before returning: the description is not blank, and no mode lists
        /// exactly one sub-trace. The switch converts the new instance to its enum value through
        /// the implicit operator at the end of the class, so SqlId must be set first. Any failure
        /// is traced and thrown as NotImplementedException rather than returning a half-filled
        /// object.
        /// </summary>
        protected override sAcquisitionMode SingletonFactory(string sqlId) {
            // Only SqlId is set here; the byte channel counts start at 0, and the other properties
            // at null or 0, until a case assigns them.
            var acqMode = new sAcquisitionMode { SqlId = sqlId };

            // Every case below sets FullDescription and SubTraceAcquisitionModes; most also set
            // both channel counts and both fluorescence limits.
            switch ((AcquisitionModes) acqMode) {

                case AcquisitionModes.unknown:
                    // Equals with InvariantCulture is case-sensitive, so the plain text appears
                    // only when the id is exactly "unknown". Any other id that reaches this case,
                    // for example "Unknown", gets the id appended after a colon.
                    acqMode.FullDescription = (((AcquisitionModes) acqMode).ToString().Equals(sqlId, StringComparison.InvariantCulture)) ? "Unknown acquisition-mode" : "Unknown acquisition-mode: " + sqlId;
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    // NaN limits make every numeric comparison against them false; the channel
                    // counts are left at their default of 0.
                    acqMode.FluorescenceMaxValue = double.NaN;
                    acqMode.FluorescenceSensorSaturationThreshold = double.NaN;
                    break;

                case AcquisitionModes.dark:
                    acqMode.FullDescription = "No excitation";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 0;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    // The threshold is 80% of the ceiling: 2500 * 0.8 = 2000, so readings above
                    // 2000 count as saturated.
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                // Continuous single-colour modes have one excitation channel, one detection
                // channel and no sub-traces. Red, green and blue use the 2500 ceiling, while Pico
                // and label-free use 25000.
                case AcquisitionModes.cR:
                    acqMode.FullDescription = "Nano - RED";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cG:
                    acqMode.FullDescription = "Nano - GREEN";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cB:
                    acqMode.FullDescription = "Nano - BLUE";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cP:
                    acqMode.FullDescription = "Pico - RED";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    // Pico and label-free ceilings are ten times larger, giving a threshold of
                    // 25000 * 0.8 = 20000.
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cU:
                    acqMode.FullDescription = "LabelFree";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                // The stroboscopic 10% and 33% cases repeat the continuous values of the same
                // colour; only the description differs.
                case AcquisitionModes.s10R:
                    acqMode.FullDescription = "Red (stroboscopic 10%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10G:
                    acqMode.FullDescription = "Green (stroboscopic 10%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10B:
                    acqMode.FullDescription = "Blue (stroboscopic 10%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10P:
                    acqMode.FullDescription = "Pico-Red (stroboscopic 10%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10U:
                    acqMode.FullDescription = "Label-Free (stroboscopic 10%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s33R:
                    acqMode.FullDescription = "Red (stroboscopic 33%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s33G:
                    acqMode.FullDescription = "Green (stroboscopic 33%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s33B:
                    acqMode.FullDescription = "Blue (stroboscopic 33%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s33P:
                    acqMode.FullDescription = "Pico-Red (stroboscopic 33%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s33U:
                    acqMode.FullDescription = "Label-Free (stroboscopic 33%)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                // Multiplexed modes excite two LEDs into one detector. They split into the two 33%
                // stroboscopic modes of their colours, listed in the order of the name: blue then
                // red here.
                case AcquisitionModes.mBR:
                    acqMode.FullDescription = "Blue/Red (multiplexed)";
                    // Enum values become sAcquisitionMode objects through the implicit operator at
                    // the end of the class.
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.s33B, AcquisitionModes.s33R };
                    acqMode.NumberOfExcitationChannels = 2;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.mGR:
                    acqMode.FullDescription = "Green/Red (multiplexed)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.s33G, AcquisitionModes.s33R };
                    acqMode.NumberOfExcitationChannels = 2;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.mBG:
                    acqMode.FullDescription = "Blue/Green (multiplexed)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.s33B, AcquisitionModes.s33G };
                    acqMode.NumberOfExcitationChannels = 2;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                // Ratio modes are parents of two wavelength traces, 330nm then 350nm, recorded
                // from one excitation on two detection channels.
                case AcquisitionModes.cTS_ls_ratio:
                    acqMode.FullDescription = "Tryptophan-Shift Ratio (350/330) (Low Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.cTS_ls_330nm, AcquisitionModes.cTS_ls_350nm };
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 2;
                    // A ratio has no sensor ceiling of its own, so both limits are double.MaxValue
                    // and no finite value exceeds them. The finite 25000 ceiling and 20000
                    // threshold sit on its 330nm and 350nm sub-traces.
                    acqMode.FluorescenceMaxValue = double.MaxValue;
                    acqMode.FluorescenceSensorSaturationThreshold = double.MaxValue;
                    break;

                case AcquisitionModes.cTS_ls_330nm:
                    acqMode.FullDescription = "330nm (Low Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cTS_ls_350nm:
                    acqMode.FullDescription = "350nm (Low Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cTS_ms_ratio:
                    acqMode.FullDescription = "Tryptophan-Shift (Medium Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.cTS_ms_330nm, AcquisitionModes.cTS_ms_350nm };
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 2;
                    acqMode.FluorescenceMaxValue = double.MaxValue;
                    acqMode.FluorescenceSensorSaturationThreshold = double.MaxValue;
                    break;

                case AcquisitionModes.cTS_ms_330nm:
                    acqMode.FullDescription = "330nm (Medium Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cTS_ms_350nm:
                    acqMode.FullDescription = "350nm (Medium Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cTS_hs_ratio:
                    acqMode.FullDescription = "Tryptophan-Shift (High Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.cTS_hs_330nm, AcquisitionModes.cTS_hs_350nm };
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 2;
                    acqMode.FluorescenceMaxValue = double.MaxValue;
                    acqMode.FluorescenceSensorSaturationThreshold = double.MaxValue;
                    break;

                case AcquisitionModes.cTS_hs_330nm:
                    acqMode.FullDescription = "330nm (High Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cTS_hs_350nm:
                    acqMode.FullDescription = "350nm (High Sensitivity)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                // Scattering uses a fixed threshold of 24500, which is 98% of its 25000 ceiling,
                // instead of the 80% rule used elsewhere.
                case AcquisitionModes.cBackreflection:
                    acqMode.FullDescription = "Scattering";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 25000;
                    acqMode.FluorescenceSensorSaturationThreshold = 24500;
                    break;

                // The combined mode is a container: both channel counts are 0 and its limits are
                // unbounded. Its real channels and limits are those of the modes it expands into.
                case AcquisitionModes.combined_cTS_cBackreflection:
                    acqMode.FullDescription = "TrpShift & Scattering";
                    // Listing a ratio mode as a sub-trace makes this a two-level tree, so
                    // expanding it takes two passes.
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.cTS_ls_ratio, AcquisitionModes.cBackreflection };
                    acqMode.NumberOfExcitationChannels = 0;
                    acqMode.NumberOfDetectionChannels = 0;
                    acqMode.FluorescenceMaxValue = double.MaxValue;
                    acqMode.FluorescenceSensorSaturationThreshold = double.MaxValue;
                    break;

                // Anisotropy splits one red excitation into detector 1 and detector 2 traces and,
                // like the ratio modes, leaves its own limits unbounded.
                case AcquisitionModes.cR_dd:
                    acqMode.FullDescription = "Fluorescence Anisotropy";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.cR_d1, AcquisitionModes.cR_d2 };
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 2;
                    acqMode.FluorescenceMaxValue = double.MaxValue;
                    acqMode.FluorescenceSensorSaturationThreshold = double.MaxValue;
                    break;

                case AcquisitionModes.cR_d1:
                    acqMode.FullDescription = "Red (detector 1)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.cR_d2:
                    acqMode.FullDescription = "Red (detector 2)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10R_dd:
                    acqMode.FullDescription = "Red (stroboscopic 10%, dual detection)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[] { AcquisitionModes.s10R_d1, AcquisitionModes.s10R_d2 };
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 2;
                    // Unlike cR_dd, this stroboscopic dual-detection parent keeps the finite 2500
                    // ceiling and 2000 threshold alongside its two detector sub-traces.
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10R_d1:
                    acqMode.FullDescription = "Red (stroboscopic 10%, detector 1)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                case AcquisitionModes.s10R_d2:
                    acqMode.FullDescription = "Red (stroboscopic 10%, detector 2)";
                    acqMode.SubTraceAcquisitionModes = new sAcquisitionMode[0];
                    acqMode.NumberOfExcitationChannels = 1;
                    acqMode.NumberOfDetectionChannels = 1;
                    acqMode.FluorescenceMaxValue = 2500;
                    acqMode.FluorescenceSensorSaturationThreshold = acqMode.FluorescenceMaxValue * 0.8;
                    break;

                // Enum members without a case above end up here, including type07, type20, Ratio,
                // MODE_FL_RATIO and MODE_OP_SCATTERING. A Critical trace event with id 10000 is
                // written and the exception is thrown, so no object is produced for them.
                default:
                    var errMsgUnknownAcquisitionMode = $"Missing metadata for acquisition-mode '{sqlId}'! The programmer forgot to handle this type in sAquisitionMode.SingletonFactory()";
                    TheTraceSource.TraceEvent(TraceEventType.Critical, 10000, errMsgUnknownAcquisitionMode);
                    throw new NotImplementedException(errMsgUnknownAcquisitionMode);
            }

            // Every case above sets a non-empty description, so this check trips only if a case
            // leaves it out.
            if (String.IsNullOrWhiteSpace(acqMode.FullDescription)) {
                TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "sAcquisitionMode sanity check failed.");
                throw new NotImplementedException("sAcquisitionMode sanity check failed.");
            }

            // A mode has either no sub-traces or at least two. With exactly one, NumberOfTraces
            // would report 1 for a mode that still has a child, and
            // ExpandToSingleTraceAcquisitionModes would keep the parent instead of that child.
            if (acqMode.SubTraceAcquisitionModes.Count == 1) {
                var errMsg = "Currently it doesn't make sense for an acquistion-mode to register a single-trace by means of sub-traces. Sub-traces are used when there's more than one trace being generated.";
                TheTraceSource.TraceEvent(TraceEventType.Warning, 0, errMsg);
                throw new NotImplementedException(errMsg);
            }

            return acqMode;
        }

        /// <summary>
        /// Maps a mode onto the simplest mode of its family. Stroboscopic and multiplexed variants
        /// fall back to the continuous colour, tryptophan-shift modes to the 330nm trace of the
        /// same sensitivity, and anisotropy modes to cR_d1. Modes with no mapping, such as dark,
        /// cBackreflection and the combined mode, log a Warning and return unknown instead of
        /// throwing.
        /// </summary>
        public static sAcquisitionMode ReduceToSimplifiedAcquisitionMode(AcquisitionModes complicatedAcquisitionMode) {

            switch (complicatedAcquisitionMode) {
                case AcquisitionModes.cU:
                case AcquisitionModes.s10U:
                case AcquisitionModes.s33U:
                    return (sAcquisitionMode) AcquisitionModes.cU;

                case AcquisitionModes.cB:
                case AcquisitionModes.s10B:
                case AcquisitionModes.s33B:
                    return (sAcquisitionMode) AcquisitionModes.cB;

                case AcquisitionModes.cG:
                case AcquisitionModes.s10G:
                case AcquisitionModes.s33G:
                // Multiplexed modes reduce to the colour of their second sub-trace: mBG (blue,
                // green) gives cG here, while mBR and mGR give cR below.
                case AcquisitionModes.mBG:
                    return (sAcquisitionMode) AcquisitionModes.cG;

                case AcquisitionModes.cR:
                case AcquisitionModes.s10R:
                case AcquisitionModes.s33R:
                case AcquisitionModes.mBR:
                case AcquisitionModes.mGR:
                    return (sAcquisitionMode) AcquisitionModes.cR;

                case AcquisitionModes.cP:
                case AcquisitionModes.s10P:
                case AcquisitionModes.s33P:
                    return (sAcquisitionMode) AcquisitionModes.cP;

                // Each sensitivity level is kept: a ratio or 350nm mode reduces to the 330nm mode
                // of the same sensitivity, so cTS_ms_350nm gives cTS_ms_330nm.
                case AcquisitionModes.cTS_ls_ratio:
                case AcquisitionModes.cTS_ls_330nm:
                case AcquisitionModes.cTS_ls_350nm:
                    return (sAcquisitionMode) AcquisitionModes.cTS_ls_330nm;

                case AcquisitionModes.cTS_ms_ratio:
                case AcquisitionModes.cTS_ms_330nm:
                case AcquisitionModes.cTS_ms_350nm:
                    return (sAcquisitionMode) AcquisitionModes.cTS_ms_330nm;

                case AcquisitionModes.cTS_hs_ratio:
                case AcquisitionModes.cTS_hs_330nm:
                case AcquisitionModes.cTS_hs_350nm:
                    return (sAcquisitionMode) AcquisitionModes.cTS_hs_330nm;
                   
                // Continuous and stroboscopic anisotropy modes, whether parent or either detector,
                // all reduce to the continuous detector-one mode.
                case AcquisitionModes.cR_dd:
                case AcquisitionModes.cR_d1:
                case AcquisitionModes.cR_d2:
                case AcquisitionModes.s10R_dd:
                case AcquisitionModes.s10R_d1:
                case AcquisitionModes.s10R_d2:
                    return (sAcquisitionMode) AcquisitionModes.cR_d1;

                // Unknown maps to itself without the warning written by the default branch.
                case AcquisitionModes.unknown:
                    return (sAcquisitionMode) AcquisitionModes.unknown;

                // The names from type07 through MODE_OP_SCATTERING also land here; the warning
                // text appends the enum value by its name.
                default:
                    TheTraceSource.TraceEvent(TraceEventType.Warning,
                                              0,
                                              "sAcquisitionMode.ReduceToSimplifiedAcquisitionMode() doesn't know how to handle acquisition-mode " +
                                              complicatedAcquisitionMode);
                    return (sAcquisitionMode) AcquisitionModes.unknown;
            }
        }

        /// <summary>
        /// Empty for modes that yield one trace; otherwise it holds at least two modes, in the
        /// order their traces are expanded. Entries may have sub-traces of their own, as with the
        /// combined mode.
        /// </summary>
        public IReadOnlyList<sAcquisitionMode> SubTraceAcquisitionModes { get; private set; }

        /// <summary>
        /// 0 for dark, unknown and the combined mode; 1 or 2 elsewhere.
        /// </summary>
        public byte NumberOfExcitationChannels { get; private set; }

        /// <summary>
        /// 2 for the ratio and dual-detection parents, 0 for unknown and the combined mode, and 1
        /// for the rest.
        /// </summary>
        public byte NumberOfDetectionChannels { get; private set; }

        /// <summary>
        /// Set by each factory case; the factory refuses a blank value.
        /// </summary>
        public string FullDescription { get; private set; }

        /// <summary>
        /// Maximum value that can be valid in a meastrument
        /// </summary>
        public double FluorescenceMaxValue { get; private set; }

        /// <summary>
        /// Threshold value, above which a measurement is considered invalid
        /// </summary>
        public double FluorescenceSensorSaturationThreshold { get; private set; }

        /// <summary>
        /// Counts the traces a mode yields directly; a mode without sub-traces yields its own
        /// single trace. For example, cTS_hs_ratio gives 2 and cR gives 1. The combined mode also
        /// gives 2, even though it expands further to 3.
        /// </summary>
        public int NumberOfTraces {
            get {
                var numberOfSubTraces = SubTraceAcquisitionModes.Count;

	            if (0 == numberOfSubTraces) {
		            return 1;
	            }

				return numberOfSubTraces;
            }
        }

		/// <summary>
		/// Flattens this mode breadth-wise into modes that each yield one trace, keeping their
		/// order. Each pass replaces every multi-trace mode by its sub-traces, repeating until none
		/// has more than one trace. combined_cTS_cBackreflection becomes [cTS_ls_ratio,
		/// cBackreflection], then [cTS_ls_330nm, cTS_ls_350nm, cBackreflection]. A single-trace
		/// mode returns a one-element list holding itself. The loop ends because no mode is its own
		/// descendant; a cycle in the sub-trace lists would never finish.
		/// </summary>
		public List<sAcquisitionMode> ExpandToSingleTraceAcquisitionModes() {
			var singleTraceAcqModes = new List<sAcquisitionMode> { this };

			while (singleTraceAcqModes.Any(acqMode => acqMode.NumberOfTraces > 1)) {

				var newCollectionOfSingleTraceAcqModes = new List<sAcquisitionMode>();

				foreach (var singleTraceAcqMode in singleTraceAcqModes) {
					if (singleTraceAcqMode.NumberOfTraces > 1) {
						// Sub-traces are inserted where their parent stood, so the result keeps
						// the parent's position and the sub-trace order.
						newCollectionOfSingleTraceAcqModes.AddRange(singleTraceAcqMode.SubTraceAcquisitionModes);
					}
					else {
						newCollectionOfSingleTraceAcqModes.Add(singleTraceAcqMode);
					}
				}

				// The list is rebuilt on each pass rather than edited in place, because the
				// foreach above is enumerating it.
				singleTraceAcqModes = newCollectionOfSingleTraceAcqModes;
			}
			
			return singleTraceAcqModes;
		}

        /// <summary>
        /// Uses the base class's conversion from the enum and casts the result down to this type.
        /// This is what lets the factory cases write enum names where sAcquisitionMode values are
        /// expected.
        /// </summary>
        public static implicit operator sAcquisitionMode(AcquisitionModes enumVal) {
            return (sAcquisitionMode) (ExtendedEnumBase<AcquisitionModes, sAcquisitionMode>) enumVal;
        }

        /// <summary>
        /// Converts in the reverse direction through the base class's conversion;
        /// SingletonFactory's switch depends on it to read the mode of an instance that only has
        /// its SqlId set.
        /// </summary>
        public static implicit operator AcquisitionModes(sAcquisitionMode singletonObject) {
            return (AcquisitionModes) (ExtendedEnumBase<AcquisitionModes, sAcquisitionMode>) singletonObject;
        }
    }
}
