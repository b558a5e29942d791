/*
 * The device twin of DeviceClassProperties: supplies a device's own properties to the Properties
 * base, each read through CM_Get_DevNode_Property on the device's devnode. Beside it, the
 * extension methods that read a device's name and removable capability.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Devices.Native;

namespace Devices
{
    internal class DeviceProperties : Properties
    {
        private readonly Device _device;

        public DeviceProperties(Device device)
        {
            _device = device;
        }

        protected override IEnumerable<PropertyKey> GetPropertyKeys()
        {
            // Sizing call with no array, then a read into an array of the reported count.
            var cPropertyKeyCount = 0;
            var result = NativeMethods.CM_Get_DevNode_Property_Keys(_device.DevNode, null, ref cPropertyKeyCount);
            if (result == CR.SUCCESS || result == CR.BUFFER_SMALL)
            {
                var propertyKeyArray = new PropertyKey[cPropertyKeyCount];
                result = NativeMethods.CM_Get_DevNode_Property_Keys(_device.DevNode, propertyKeyArray, ref cPropertyKeyCount);
                if (result == CR.SUCCESS)
                    return propertyKeyArray;
            }
            Trace.TraceError("GetPropertyKeys() error: {0}.", result);
            throw new DeviceException(result);
        }

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, IntPtr propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, StringBuilder propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, byte[] propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, char[] propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out ushort propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out short propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out uint propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out int propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out ulong propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out long propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out double propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out Guid propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out byte propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);

        protected override CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out sbyte propertyValue, ref int propertySize) =>
            NativeMethods.CM_Get_DevNode_Property(_device.DevNode, key, out propertyType, out propertyValue, ref propertySize);
    }

    public static class DevicePropertyExtensions
    {
        private const uint CM_DEVCAP_REMOVABLE = 0x4;

        /// <summary>
        /// Reads DEVPKEY_NAME; Device.ToString prints it.
        /// </summary>
        public static string DisplayName(this IDevice device) =>
            device.Properties.Value<string>(PropertyKeys.DEVPKEY_NAME);

        /// <summary>
        /// True when the device's capabilities have CM_DEVCAP_REMOVABLE set.
        /// </summary>
        public static bool IsRemovable(this IDevice device) =>
            (device.Properties.Value<uint>(PropertyKeys.DEVPKEY_Device_Capabilities) & CM_DEVCAP_REMOVABLE) != 0;
    }
}
