/*
 * Exception that keeps the failing Configuration Manager CR, and shows it in its message.
 */
using System;
using Devices.Native;

namespace Devices
{
    [Serializable]
    public class DeviceException : Exception
    {
        public DeviceException(CR cr)
            : base($"Device information error (\"{cr}\")")
        {
            CR = cr;
        }

        public CR CR { get; }
    }
}
