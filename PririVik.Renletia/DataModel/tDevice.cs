/*
 * Models a device whose database id is derived from its MAC address instead of being generated.
 * GenerateNewSqlId joins a fixed 10-byte prefix with the six bytes from GetMacAddressAsByteArray,
 * giving the 16 bytes a Guid needs. The private MacAddress setter accepts only 12 hex digits and
 * otherwise falls back to the unspecified value, so the byte conversion receives well-formed
 * input.
 */
using System;
using System.Linq;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.DataModel
{
    [RenletiaClassMapping("tDevice", RenletiaClassMappingAttribute.MappingVersions.v201505)]
    public class tDevice : RenletiaBase
    {
        /// <summary>
        /// Two devices with the same MAC address get the same id.
        /// </summary>
        protected override object GenerateNewSqlId()
        {
            var guidBytes = _guidPrefix.Concat(GetMacAddressAsByteArray()).ToArray() as byte[];
            return new Guid(guidBytes);
        }

        const string _macOfUnspecifiedDevice = "000000000000";

        /// <summary>
        /// Builds a new instance on each read, with the fallback MAC address and unknown device
        /// type.
        /// </summary>
        public static tDevice UnspecifiedDevice
        {
            get
            {
                return new tDevice(_macOfUnspecifiedDevice) {SerialNumber = "unspecified", Caption = "unspecified", DeviceType = sDeviceType.DeviceTypes.unknown};
            }
        }

        private string _serialNumber;
        private sDeviceType _deviceType;
        private string _macAddress = _macOfUnspecifiedDevice;

        public tDevice()
        {
        }

        public tDevice(string macAddress)
        {
            MacAddress = macAddress;
        }

        [RenletiaPropertyMapping("MacAddress", RenletiaDataTypes.Text)]
        public string MacAddress
        {
            get { return _macAddress; }
            private set
            {
                if (IsValidMacAddress(value))
                {
                    SetFieldValue(ref _macAddress, value);
                }
                else
                {
                    Helper.Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error,10000,"Attempted to set a malformed value '{0}' for the property tDevice.MacAddress. Using unspecified device MAC address value as a fall-back.!",value);
                    SetFieldValue(ref _macAddress, _macOfUnspecifiedDevice);
                }
            }
        }

        /// <summary>
        ///     Gets or the sets the tDevice's factory serial number.
        /// </summary>
        [RenletiaPropertyMapping("SerialNumber", RenletiaDataTypes.Text)]
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { SetFieldValue(ref _serialNumber, value); }
        }

        [RenletiaPropertyMapping("DeviceType", RenletiaDataTypes.Text)]
        public sDeviceType DeviceType
        {
            get { return _deviceType; }
            set { SetFieldValue(ref _deviceType, value); }
        }

        private static readonly byte[] _guidPrefix = { 0xAA, 0xAA, 0xAA, 0xAA, (byte)0x01, (byte)0xDE, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Accepts exactly 12 hex digits in either case with no separators; null, other lengths or
        /// characters such as ':' give false.
        /// </summary>
        public static bool IsValidMacAddress(string hexString)
        {
            if (hexString == null) return false;
            if (hexString.Length != 12) return false;

            return hexString.All(c =>
                (('0' <= c) && (c <= '9')) || (('A' <= c) && (c <= 'F')) || (('a' <= c) && (c <= 'f'))
                );
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, so a value starting 0A1B yields 0x0A, 0x1B
        /// first, and 12 digits give 6 bytes.
        /// </summary>
        public byte[] GetMacAddressAsByteArray()
        {
            var hexString = MacAddress;
            System.Diagnostics.Trace.Assert(IsValidMacAddress(hexString), "tDevice.GetMacAddressAsByteArray(): Malformed value of tDevice.MacAddress can't be convert into byte array: " + hexString);

            int len = hexString.Length;
            var bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return bytes;
        }
    }
}
