/*
 * A device interface, known by its path. FindOnDevice asks Configuration Manager for the present
 * interfaces of one interface class on a device and keeps the first.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Devices.Native;

namespace Devices
{
    public class DeviceInterface
    {
        private DeviceInterface(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Sizes the list in characters, reads it into a buffer of that size and asks again when
        /// the list has grown in between. An empty list gives null.
        /// </summary>
        internal static DeviceInterface FindOnDevice(Device device, Guid interfaceClass)
        {
            while (true)
            {
                var cr = NativeMethods.CM_Get_Device_Interface_List_Size(out var cchBuffer, ref interfaceClass, device.InstanceID, 0);
                if (cr != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Device_Interface_List_Size() error: {0}.", cr);
                    throw new DeviceException(cr);
                }

                var buffer = Marshal.AllocHGlobal(cchBuffer * sizeof(char));
                try
                {
                    cr = NativeMethods.CM_Get_Device_Interface_List(ref interfaceClass, device.InstanceID, buffer, cchBuffer, 0);
                    if (cr == CR.BUFFER_SMALL)
                        continue;
                    if (cr != CR.SUCCESS)
                    {
                        Trace.TraceError("CM_Get_Device_Interface_List() error: {0}.", cr);
                        throw new DeviceException(cr);
                    }

                    var paths = StringList.ToArray(buffer);
                    return paths.Length == 0 ? null : new DeviceInterface(paths[0]);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
