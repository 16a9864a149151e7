/*
 * Holds a device's type, serial number and MAC address as a snapshot. The values are taken from
 * either a Renletia tDevice or a live IDeviceModel, and they are set only in the constructors.
 * AsRenletiaDevice builds a new tDevice from the snapshot again.
 */
using System;
using JetBrains.Annotations;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Core.Control.Models.Device
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class DeviceInformationModel : IDeviceInformationModel
    {
        public DeviceInformationModel([NotNull] tDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");

            DeviceType = device.DeviceType;
            SerialNumber = device.SerialNumber;
            MacAddress = device.MacAddress;
        }

        public DeviceInformationModel([NotNull] IDeviceModel device)
        {
            if (device == null) throw new ArgumentNullException("device");

            DeviceType = device.DeviceType;
            SerialNumber = device.SerialNumber;
            MacAddress = device.MacAddress;
        }

        public sDeviceType DeviceType { get; private set; }
        public string SerialNumber { get; private set; }
        public string MacAddress { get; private set; }

        public tDevice AsRenletiaDevice()
        {
            // A new tDevice is built on each call, keyed by the MAC address, so changes to the
            // returned object never reach this model.
            return new tDevice(MacAddress)
            {
                SerialNumber = SerialNumber,
                DeviceType = DeviceType
            };
        }
    }
}
