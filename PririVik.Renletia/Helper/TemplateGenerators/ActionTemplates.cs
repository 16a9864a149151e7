using System.Collections.Generic;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper.TemplateGenerators
{
    public static class ActionTemplates
    {
        /// <summary>
        /// Will generate a bunch of Action instances under a new aSeries instance. All actions are configured to form a standard NT.115 MST-measurement script.
        /// The specified Container instances are inserted into an aHandling instance, and further passed to a mCapScan and mMst instance as target.
        /// </summary>
        /// <param name="objToBeSaved">List where all created instances are inserted into, so they can later be saved by the caller.</param>
        /// <param name="mstPower">Corresponds to the mstPower-property of a mMst instance})</param>
        /// <param name="excitationPower">Corresponds to the excitationPower-property of a CapScan or Mst instance</param>
        /// <param name="acqMode">Corresponds to the acqMode-property of a CapScan or Mst instance</param>
        /// <param name="targetTemperature">If not NaN then an aThermostat action will be added just before the repeated series of scans.</param>
        /// <param name="mstPeriod1">The nominalDurationOfPhase1-property of the connected Mst instance.</param>
        /// <param name="mstPeriod2">The nominalDurationOfPhase2-property of the connected Mst instance.</param>
        /// <param name="mstPeriod3">The nominalDurationOfPhase3-property of the connected Mst instance.</param>
        /// <param name="runCount">Determins for how long the series of scan actions is repeted by the aForEach instance.</param>
        /// <returns>Returns the top most Action-derived instance. HINT: In a typical workflow you only need to perform a Save-command on this object instance.</returns>
        public static aBase GenerateMstTemplate(
            ref List<RenletiaBase> objToBeSaved,            
            double mstPower,
            double excitationPower,
            sAcquisitionMode acqMode,
            double targetTemperature,
            double mstPeriod1,
            double mstPeriod2,
            double mstPeriod3,
            tContainer topMostContainer = null, int runCount = 1)
        {
            // A null topMostContainer is added to the list as it is, so callers that save the list
            // must handle null entries.
            objToBeSaved.Add(topMostContainer);

            var aSeries0 = new aSeries { Caption = "MST", Tag = "Measurement" };
            objToBeSaved.Add(aSeries0);

            var aHandling0 = new aHandling
            {
                ParentAction = aSeries0,
                IndexOnParentAction = 0,
                Operation = aHandling.Operations.InsertKnownSample,
                Container = topMostContainer,
            };
            objToBeSaved.Add(aHandling0);

            // Child indexes run without gaps: 0 is the handling step, then the optional
            // thermostat, then the loop.
            int indexOfChildElement = 1;
            // Passing NaN for targetTemperature leaves out the thermostat step, so the loop sits
            // at index 1 instead of 2.
            if (!double.IsNaN(targetTemperature))
            {
                var controlTemperature = new aThermostat
                {
                    ParentAction = aSeries0,
                    IndexOnParentAction = indexOfChildElement++,
                    Caption = "Temperature Control to: " + targetTemperature + "°C",
                    RampSlope = double.NaN,
                    Timeout = 900,
                    Tsp = targetTemperature,
                };
                objToBeSaved.Add(controlTemperature);
            }

            var aForEach1 = new aForEach
            {
                ParentAction = aSeries0,
                IndexOnParentAction = indexOfChildElement++,
                Iterations = runCount
            };
            objToBeSaved.Add(aForEach1);

            // The looped series has no parent action; it is reached only through
            // aForEach1.LoopedAction.
            var aSeries2 = new aSeries { ParentAction = null, IndexOnParentAction = 0, Caption = string.Empty };
            objToBeSaved.Add(aSeries2);
            
            aForEach1.LoopedAction = aSeries2;



            int indexOfChildElement2 = 0;
            // The scans and the MST step target topMostContainer, like the aHandling step.
            var mCapScan0 = new mCapScan
            {
                ParentAction = aSeries2,
                IndexOnParentAction = indexOfChildElement2++,
                Caption = "XScan Pre",
                Container = topMostContainer,
                AlongAxis = mCapScan.AlongAxisDirections.X,
                ExcitationPower = excitationPower,
                AcquisitionMode = acqMode,
                UpdateCapillaryCenterPosition = true
            };
            objToBeSaved.Add(mCapScan0);

            mCapScan0 = new mCapScan
            {
                ParentAction = aSeries2,
                IndexOnParentAction = indexOfChildElement2++,
                Caption = "ZScan",
                Container = topMostContainer,
                AlongAxis = mCapScan.AlongAxisDirections.Z,
                ExcitationPower = excitationPower,
                AcquisitionMode = acqMode,
                UpdateCapillaryCenterPosition = true
            };
            objToBeSaved.Add(mCapScan0);

            mCapScan0 = new mCapScan
            {
                ParentAction = aSeries2,
                Caption = "XScan Post",
                IndexOnParentAction = indexOfChildElement2++,
                Container = topMostContainer,
                AlongAxis = mCapScan.AlongAxisDirections.X,
                ExcitationPower = excitationPower,
                AcquisitionMode = acqMode,
                UpdateCapillaryCenterPosition = true
            };
            objToBeSaved.Add(mCapScan0);

            // The MST step comes after the three scans and gets index 3 inside the looped series.
            var mMst0 = new mMst
            {
                ParentAction = aSeries2,
                Caption = "MST",
                IndexOnParentAction = indexOfChildElement2++,
                Container = topMostContainer,
                NominalDurationOfPhase1 = mstPeriod1,
                NominalDurationOfPhase2 = mstPeriod2,
                NominalDurationOfPhase3 = mstPeriod3,
                ExcitationPower = excitationPower,
                AcquisitionMode = acqMode,
                MstPower = mstPower,
            };
            objToBeSaved.Add(mMst0);

            return aSeries0;
        }

        /// <summary>
        /// Will generate a geometric valid MeltingCurveScan structured workflow. The specified Container instances are inserted into an aHandling instance, and further
        /// passed to a mCapScan and mMst instance as target. 
        /// </summary>
        /// <param name="objToBeSaved">List where all created instances are inserted into, so they can later be saved by the caller.</param>
        /// <param name="excitationPower">Corresponds to the excitationPower-property of a MeltingCurve instance</param>
        /// <param name="acqMode">Corresponds to the acqMode-property of a MeltingCurve</param>
        /// <param name="startTemperature">Sets the start temperature for the Melting Curve</param>
        /// <param name="endTemperature">Sets the termination temperature for the Melting Curve</param>
        /// <param name="durationInSeconds">Sets the duration of the scan in seconds</param>
        /// <param name="topMostContainer">Used to determine the sample position during the scan</param>
        /// <returns>Returns the top most Action-derived instance. HINT: In a typical workflow you only need to perform a Save-command on this object instance.</returns>
        public static aBase GenerateMeltingCurveScanTemplate(
            ref List<RenletiaBase> objToBeSaved,
            double excitationPower,
            sAcquisitionMode acqMode,
            double startTemperature,
            double endTemperature,
            double durationInSeconds,
            tContainer topMostContainer = null)
        {
            objToBeSaved.Add(topMostContainer);

            var aSeries0 = new aSeries { Caption = "MeltingCurveScan", Tag = "Measurement" };
            objToBeSaved.Add(aSeries0);

            var aHandling0 = new aHandling
            {
                ParentAction = aSeries0,
                IndexOnParentAction = 0,
                Operation = aHandling.Operations.InsertSample_TemplateBased,
                Container = topMostContainer,
            };
            objToBeSaved.Add(aHandling0);

            var mcs = new aMeltingCurveScan
            {
                Caption = "MeltingCurveScans",
                Container = topMostContainer,
                ExcitationPower = excitationPower,
                AcquisitionMode = acqMode,
                IndexOnParentAction = 1,
                ParentAction = aSeries0,
                ScanSpeed = double.NaN,
                StartTemperature = startTemperature,
                EndTemperature = endTemperature,
                Duration = durationInSeconds
            };
            objToBeSaved.Add(mcs);



            return aSeries0;
        }
    }
}
