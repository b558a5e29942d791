/*
 * The public faces of the library: a device and its tree, a device that can be removed or
 * searched for interfaces, a setup class with its present devices, and typed property reads.
 */
using System;
using System.Collections.Generic;
using Devices.Native;

namespace Devices
{
    public interface IDevice
    {
        string InstanceID { get; }
        IDeviceClass Class { get; }
        IProperties Properties { get; }
        IDevice Parent { get; }
        IEnumerable<IDevice> Children { get; }
    }

    public interface IPhysicalDevice : IDevice
    {
        void RequestSafeRemoval();
        void QueryAndRemove();
        void RequestEject();
        bool TryRequestEject();
        DeviceInterface TryGetInterface(Guid interfaceClass);
    }

    public interface IDeviceClass
    {
        Guid ClassGuid { get; }
        IProperties Properties { get; }
        IEnumerable<IDevice> Devices { get; }
    }

    public interface IProperties
    {
        /// <summary>
        /// Reads one property as T, or as T?; a property that is not set gives default(T).
        /// </summary>
        T Value<T>(PropertyKey key);
        IEnumerable<PropertyKey> Keys { get; }
    }
}
