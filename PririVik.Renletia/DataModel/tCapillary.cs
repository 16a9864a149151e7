/*
 * Models a capillary as a container with its own X, Y and Z offset. It turns nominal coordinates
 * into true ones by adding that offset. The three offset properties are persisted like other
 * mapped fields through SetFieldValue. ComputePositionCoordinates_True reads them on every call,
 * so a changed offset applies to the next computation.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace PririVik.Renletia.DataModel
{
    [RenletiaClassMapping("tCapillary", RenletiaClassMappingAttribute.MappingVersions.v201505)]
    public class tCapillary : tContainer
    {
        private double _trueCenterPositionOffset_X;
        private double _trueCenterPositionOffset_Y;
        private double _trueCenterPositionOffset_Z;

        [RenletiaPropertyMapping("TrueCenterPositionOffset_X", RenletiaDataTypes.Double, false, false)]
        public double TrueCenterPositionOffset_X
        {
            get { return _trueCenterPositionOffset_X; }
            set { SetFieldValue(ref _trueCenterPositionOffset_X, value); }
        }

        [RenletiaPropertyMapping("TrueCenterPositionOffset_Y", RenletiaDataTypes.Double, false, false)]
        public double TrueCenterPositionOffset_Y
        {
            get { return _trueCenterPositionOffset_Y; }
            set { SetFieldValue(ref _trueCenterPositionOffset_Y, value); }
        }

        [RenletiaPropertyMapping("TrueCenterPositionOffset_Z", RenletiaDataTypes.Double, false, false)]
        public double TrueCenterPositionOffset_Z
        {
            get { return _trueCenterPositionOffset_Z; }
            set { SetFieldValue(ref _trueCenterPositionOffset_Z, value); }
        }

        /// <summary>
        /// Works on a copy made by ToArray, so the caller's array keeps its values; e.g. nominal
        /// {1, 2, 3} with offsets 0.5, 0 and -1 returns {1.5, 2, 2}. A null array is logged as an
        /// error and thrown, while a length other than 3 is only logged as a warning before the
        /// additions run.
        /// </summary>
        public double[] ComputePositionCoordinates_True(double[] nominalCoordinates)
        {
            if (nominalCoordinates == null)
            {
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Error, 0,
                    "ComputePositionCoordinates_True(double[] nominalCoordinates): NominalCoordinates are null");

                throw new NullReferenceException(
                    "ComputePositionCoordinates_True(double[] nominalCoordinates): NominalCoordinates are null");
            }
            if (nominalCoordinates.Length != 3)
            {
                Helper.Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
                    "ComputePositionCoordinates_True(double[] nominalCoordinates): NominalCoordinates consists of other than 3 coordiantes.");
            }
            double[] coordinates = nominalCoordinates.ToArray();
            coordinates[0] += TrueCenterPositionOffset_X;
            coordinates[1] += TrueCenterPositionOffset_Y;
            coordinates[2] += TrueCenterPositionOffset_Z;
            return coordinates;
        }
    }
}
