/*
 * The public way in: opens a device by instance ID, or a setup class by its GUID.
 */
using System;

namespace Devices
{
    public static class DeviceManager
    {
        public static IPhysicalDevice FromInstanceID(string instanceID) => Device.FromInstanceID(instanceID);

        public static IDeviceClass FromClassGuid(Guid classGuid) => new DeviceClass(classGuid);
    }
}
