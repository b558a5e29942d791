/*
 * Enumerates the present devices of one setup class and reads that class's own properties through
 * Configuration Manager. DeviceClass is keyed only by its GUID. Devices formats the GUID as a
 * string filter for the ID-list calls and projects each returned ID into a Device. Properties
 * hands a DeviceClassProperties built on the same GUID to the shared Properties base, which calls
 * back into the typed GetPropertyValue overloads. DisplayName reads the class name property and is
 * what ToString shows.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Devices
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    using Native;

    internal class DeviceClass : IDeviceClass
    {
        public DeviceClass(Guid classGuid)
        {
            ClassGuid = classGuid;
        }

        public Guid ClassGuid { get; }

        /// <summary>
        /// Created on first access and then reused. If two threads race on first access, the
        /// factory may run twice, but only one instance is stored and returned.
        /// </summary>
        public IProperties Properties =>
            LazyInitializer.EnsureInitialized(ref _properties, () => new DeviceClassProperties(this));

        public override string ToString()
        {
            return this.DisplayName();
        }

        /// <summary>
        /// Equality and hashing both use only ClassGuid, so two DeviceClass objects for the same
        /// GUID act as the same dictionary key. A null or non-DeviceClass argument becomes a null
        /// Guid?, which never equals the GUID, so the result is false.
        /// </summary>
        public override int GetHashCode() => ClassGuid.GetHashCode();

        public override bool Equals(object obj) => ClassGuid.Equals((obj as DeviceClass)?.ClassGuid);

        private IProperties _properties;

        public IEnumerable<IDevice> Devices
        {
            get
            {
                // The "B" format gives the braced, hyphenated form, which is then uppercased and
                // passed as the filter string that CLASS filtering matches.
                var classGuid = ClassGuid.ToString("B").ToUpper();

                const CM_GETIDLIST_FILTER filter = CM_GETIDLIST_FILTER.CLASS;

                var cr = CR.SUCCESS;
                do
                {
                    var cchBuffer = 0;
                    // First asks for the required length, in characters, of the multi-string list:
                    // each ID ends with a NUL and an extra NUL ends the list. PRESENT limits the
                    // count to devices present now.
                    cr = NativeMethods.CM_Get_Device_ID_List_Size(out cchBuffer, classGuid, CM_GETIDLIST_FILTER.PRESENT | filter);
                    if (cr != CR.SUCCESS)
                    {
                        Trace.TraceError("CM_Get_Device_ID_List_Size() error: {0}.", cr);
                        throw new DeviceException(cr);
                    }

                    // The length is in characters, so it is multiplied by sizeof(char), two bytes
                    // each; a reported 120 allocates 240 bytes.
                    var buffer = Marshal.AllocHGlobal(cchBuffer * sizeof(char));
                    if (buffer == IntPtr.Zero)
                        throw new OutOfMemoryException();
                    try
                    {
                        cr = NativeMethods.CM_Get_Device_ID_List(
                            classGuid,
                            buffer,
                            cchBuffer,
                            CM_GETIDLIST_FILTER.PRESENT | filter);
                        // A device can arrive between the size query and this call, so the list
                        // outgrows the measured size. continue first runs the finally block, which
                        // frees this buffer, and then reaches the loop condition, so the size is
                        // queried again and a new buffer is allocated.
                        if (cr == CR.BUFFER_SMALL)
                            continue;

                        if (cr != CR.SUCCESS)
                        {
                            Trace.TraceError("CM_Get_Device_ID_List() error: {0}.", cr);
                            throw new DeviceException(cr);
                        }

                        // StringList.ToArray(buffer) is evaluated here, before finally frees the
                        // buffer, but Select is deferred. Device objects are therefore built only
                        // when the caller enumerates, each holding just its instance ID until its
                        // devnode is needed.
                        return StringList.ToArray(buffer).Select(deviceID => new Device(deviceID));
                    }
                    finally
                    {
                        // Runs on every exit path, including the retry and both throws, so no pass
                        // of the loop keeps its buffer.
                        Marshal.FreeHGlobal(buffer);
                        buffer = IntPtr.Zero;
                    }
                } while (cr == CR.BUFFER_SMALL);

                throw new OutOfMemoryException();
            }
        }
    }

    /// <summary>
    /// Supplies class-level properties to the Properties base. Every read is keyed by the owning
    /// class GUID, uses INSTALLER to target the device setup class rather than an interface class,
    /// and passes a zero machine handle for the local machine.
    /// </summary>
    internal class DeviceClassProperties : Properties
    {
        private readonly DeviceClass _deviceClass;

        public DeviceClassProperties(DeviceClass deviceClass)
        {
            _deviceClass = deviceClass;
        }

        protected override IEnumerable<PropertyKey> GetPropertyKeys()
        {
            // Copied to a local because the native call takes the GUID by ref.
            var classGuid = _deviceClass.ClassGuid;

            var cPropertyKeyCount = 0;
            // Sizing call: a null array with a count of zero makes the API store the number of
            // keys in cPropertyKeyCount. BUFFER_SMALL is the normal answer when keys exist;
            // SUCCESS with zero keys leads to an empty array.
            var result = NativeMethods.CM_Get_Class_Property_Keys_Ex(ref classGuid, null, ref cPropertyKeyCount, CM_CLASS_PROPERTY.INSTALLER, IntPtr.Zero);
            if (result == CR.SUCCESS || result == CR.BUFFER_SMALL)
            {
                // Sized from the first call. If keys appear before the second call, it returns
                // BUFFER_SMALL, which is thrown below rather than retried.
                var propertyKeyArray = new PropertyKey[cPropertyKeyCount];
                result = NativeMethods.CM_Get_Class_Property_Keys_Ex(
                    ref classGuid,
                    propertyKeyArray,
                    ref cPropertyKeyCount,
                    CM_CLASS_PROPERTY.INSTALLER,
                    IntPtr.Zero);

                if (result != CR.SUCCESS)
                {
                    Trace.TraceError("GetPropertyKeys() error: {0}.", result);
                    throw new DeviceException(result);
                }
                return propertyKeyArray;
            }
            Trace.TraceError("GetPropertyKeys() error: {0}.", result);
            throw new DeviceException(result);
        }

        /// <summary>
        /// Raw-buffer read: propertySize carries the buffer size in bytes in, and the required or
        /// written size out. The CR is returned unchanged, so BUFFER_SMALL reaches the caller
        /// instead of being thrown here.
        /// </summary>
        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, IntPtr propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        /// <summary>
        /// The fixed-size overloads from here on differ only in the out type, letting the native
        /// call write straight into a 2-, 4-, 8-, 16- or 1-byte value. propertySize must match that
        /// size.
        /// </summary>
        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out ushort propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out short propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out uint propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out int propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out ulong propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out long propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out double propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out Guid propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out byte propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out sbyte propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                out propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        /// <summary>
        /// String read into a StringBuilder. propertySize counts bytes, not characters, so 10
        /// characters plus the terminator need 22.
        /// </summary>
        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, StringBuilder propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        /// <summary>
        /// Byte-array read for values of any size, sized through propertySize in the same way as
        /// the raw-buffer overload.
        /// </summary>
        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, byte[] propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }

        /// <summary>
        /// Character-array variant of the same read; propertySize still counts bytes, so a
        /// 50-element array is 100 bytes.
        /// </summary>
        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, char[] propertyValue, ref int propertySize)
        {
            var classGuid = _deviceClass.ClassGuid;

            return NativeMethods.CM_Get_Class_Property_ExW(
                ref classGuid,
                ref key,
                out propertyType,
                propertyValue,
                ref propertySize,
                CM_CLASS_PROPERTY.INSTALLER,
                IntPtr.Zero);
        }
    }

    public static class DeviceClassPropertyExtensions
    {
        /// <summary>
        /// Reads DEVPKEY_NAME through the shared Properties reader. DeviceClass.ToString and
        /// Device.ToString both print this value.
        /// </summary>
        public static string DisplayName(this IDeviceClass deviceClass) =>
            deviceClass.Properties.Value<string>(PropertyKeys.DEVPKEY_NAME);
    }
}
