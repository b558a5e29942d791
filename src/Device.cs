/*
 * Represents one device node by its instance ID and a devnode handle that is resolved lazily. A
 * Device built from a handle, as in parent and child walks, reads its instance ID at once. One
 * built from an ID locates its devnode on the first read of DevNode, which every native call here
 * goes through. Children and Parent walk the device tree, and the property helpers query a size
 * and then read. Removal calls turn a veto into VetoedException and other failures into
 * DeviceException. Equality compares instance IDs without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Devices.Native;

namespace Devices
{
    internal sealed class Device : IPhysicalDevice
    {
        private readonly string _instanceID;
        /// <summary>
        /// Zero until resolved; DevNode fills it from _instanceID on first access.
        /// </summary>
        private IntPtr _devNode;
        /// <summary>
        /// Cached class. It stays null while the device has no class GUID, so the lookup repeats on
        /// each access.
        /// </summary>
        private IDeviceClass _class;
        private DeviceProperties _properties;

        internal Device(IntPtr devNode)
        {
            // _devNode must be assigned first. GetPropertyString reads through DevNode, which
            // would otherwise call LocateDevNode with a still-null instance ID.
            _devNode = devNode;
            _instanceID = GetPropertyString(PropertyKeys.DEVPKEY_Device_InstanceId);
        }

        internal Device(string instanceID)
        {
            // No native call is made here, so an ID for a device that is not present fails only
            // when DevNode is first read.
            _instanceID = instanceID;
        }

        public IntPtr DevNode
        {
            get
            {
                if (_devNode == IntPtr.Zero)
                {
                    _devNode = LocateDevNode(_instanceID);
                }
                return _devNode;
            }
        }

        public void RequestSafeRemoval()
        {
            // Removal acts on the parent, not on this device. A parent that reports itself
            // removable is ejected; any other parent goes through query-and-remove.
            var parentDevice = Parent;

            if (parentDevice.IsRemovable())
                parentDevice.RequestEject();
            else
                parentDevice.QueryAndRemove();
        }

        public void QueryAndRemove()
        {
            PNP_VETO_TYPE vetoType;
            // The capacity of 256 is passed as the buffer length, so the API writes at most that
            // many characters of the veto name.
            var vetoName = new StringBuilder(256);
            var cr = NativeMethods.CM_Query_And_Remove_SubTree(DevNode, out vetoType, vetoName, vetoName.Capacity);

            if (cr != CR.SUCCESS)
            {
                // A veto is rethrown with its type and the name written into vetoName. Any other
                // failing CR becomes a plain DeviceException.
                if (cr == CR.REMOVE_VETOED)
                {
                    throw new VetoedException(cr, vetoType, vetoName.ToString());
                }

                throw new DeviceException(cr);
            }
        }

        /// <summary>
        /// Sends the same eject request as RequestEject, but any failure, a veto included, only
        /// returns false and drops the veto details.
        /// </summary>
        public bool TryRequestEject()
        {
            PNP_VETO_TYPE vetoType;
            var vetoName = new StringBuilder(256);
            var cr = NativeMethods.CM_Request_Device_Eject(DevNode, out vetoType, vetoName, vetoName.Capacity);

            return cr == CR.SUCCESS;
        }

        public void RequestEject()
        {
            PNP_VETO_TYPE vetoType;
            var vetoName = new StringBuilder(256);
            var cr = NativeMethods.CM_Request_Device_Eject(DevNode, out vetoType, vetoName, vetoName.Capacity);

            if (cr != CR.SUCCESS)
            {
                if (cr == CR.REMOVE_VETOED)
                {
                    throw new VetoedException(cr, vetoType, vetoName.ToString());
                }

                throw new DeviceException(cr);
            }
        }

        private static IntPtr LocateDevNode(string instanceID)
        {
            IntPtr devNode;
            // NORMAL finds only devnodes that are present now; an absent or unknown ID throws
            // DeviceException.
            var cr = NativeMethods.CM_Locate_DevNode(out devNode, instanceID, CM_LOCATE_DEVNODE.NORMAL);

            if (cr != CR.SUCCESS)
                throw new DeviceException(cr);

            return devNode;
        }

        public static Device FromInstanceID(string instanceID)
        {
            return new Device(instanceID);
        }

        /// <summary>
        /// The pattern extracts a non-null Guid. When the property is absent the result is null and
        /// is not cached, so later reads ask again.
        /// </summary>
        public IDeviceClass Class => _class ?? (_class =
            Properties.Value<Guid?>(PropertyKeys.DEVPKEY_Device_ClassGuid) is { } classGuid ? new DeviceClass(classGuid) : null);

        public string InstanceID => _instanceID;

        private string GetPropertyString(PropertyKey propertyKey)
        {
            DEVPROP_TYPE propertyType;
            var propertySize = 0;
            // Sizing call with no buffer: propertySize receives the byte count needed.
            // NO_SUCH_VALUE means the device lacks the property, so the method returns null
            // instead of throwing.
            var result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, IntPtr.Zero, ref propertySize);

            if (result == CR.SUCCESS || result == CR.BUFFER_SMALL)
            {
                var propertyValue = new StringBuilder(propertySize);
                result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, propertyValue, ref propertySize);
                if (result != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_DevNode_Property() value error: {0}.", result);
                    throw new DeviceException(result);
                }

                return propertyValue.ToString();
            }

            if (result == CR.NO_SUCH_VALUE)
                return null;

            Trace.TraceError("CM_Get_DevNode_Property() size error: {0}.", result);
            throw new DeviceException(result);
        }

        private byte[] GetPropertyBinary(PropertyKey propertyKey)
        {
            DEVPROP_TYPE propertyType;
            var propertySize = 0;
            // Uses the same two steps as GetPropertyString, but the array is exactly propertySize
            // bytes and holds the raw value.
            var result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, IntPtr.Zero, ref propertySize);

            if (result == CR.SUCCESS || result == CR.BUFFER_SMALL)
            {
                var propertyValue = new byte[propertySize];
                result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, propertyValue, ref propertySize);
                if (result != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_DevNode_Property() value error: {0}.", result);
                    throw new DeviceException(result);
                }

                return propertyValue;
            }

            if (result == CR.NO_SUCH_VALUE)
                return null;

            Trace.TraceError("CM_Get_DevNode_Property() size error: {0}.", result);
            throw new DeviceException(result);
        }

        private Guid? GetPropertyGuid(PropertyKey propertyKey)
        {
            DEVPROP_TYPE propertyType;
            // A fixed-size value needs a single call with the size preset: 16 bytes for a Guid
            // here, 4 for a uint and 1 for a boolean byte below.
            var propertySize = Marshal.SizeOf(typeof(Guid));
            Guid propertyValue;
            var result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, out propertyValue, ref propertySize);

            if (result == CR.NO_SUCH_VALUE)
                return null;
            if (result != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_DevNode_Property error: {0}.", result);
                throw new DeviceException(result);
            }

            return propertyValue;
        }

        private uint? GetPropertyUInt32(PropertyKey propertyKey)
        {
            DEVPROP_TYPE propertyType;
            var propertySize = Marshal.SizeOf(typeof(uint));
            uint propertyValue;
            var result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, out propertyValue, ref propertySize);

            if (result == CR.NO_SUCH_VALUE)
                return null;
            if (result != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_DevNode_Property error: {0}.", result);
                throw new DeviceException(result);
            }

            return propertyValue;
        }

        private bool? GetPropertyBoolean(PropertyKey propertyKey)
        {
            DEVPROP_TYPE propertyType;
            var propertySize = Marshal.SizeOf(typeof(byte));
            byte propertyValue;
            var result = NativeMethods.CM_Get_DevNode_Property(DevNode, propertyKey, out propertyType, out propertyValue, ref propertySize);

            if (result == CR.NO_SUCH_VALUE)
                return null;
            if (result != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_DevNode_Property error: {0}.", result);
                throw new DeviceException(result);
            }

            // Any non-zero stored byte reads as true, so both 1 and 0xFF give true.
            return propertyValue != 0;
        }

        /// <summary>
        /// Hashing and equality lowercase the instance ID on both sides, so ABC\1 and abc\1 compare
        /// equal and hash alike.
        /// </summary>
        public override int GetHashCode() => _instanceID.ToLower().GetHashCode();

        public override bool Equals(object obj) =>
            obj is Device device &&
            _instanceID.ToLower().Equals(device._instanceID.ToLower());

        public override string ToString()
        {
            return this.DisplayName();
        }

        public DeviceInterface TryGetInterface(Guid interfaceClass)
        {
            return DeviceInterface.FindOnDevice(this, interfaceClass);
        }

        /// <summary>
        /// Explicit IDevice member that exposes the same iterator, typed as IDevice through
        /// covariance.
        /// </summary>
        IEnumerable<IDevice> IDevice.Children => GetChildren();

        public IEnumerable<Device> Children => GetChildren();

        /// <summary>
        /// Iterator method: nothing runs until enumeration starts, so native errors arrive as
        /// DeviceException during the foreach. The first child comes from CM_Get_Child and each
        /// later one is the sibling of the one before, until NO_SUCH_DEVNODE. For example, three
        /// children take one CM_Get_Child call and three CM_Get_Sibling calls.
        /// </summary>
        private IEnumerable<Device> GetChildren()
        {
            var childNode = IntPtr.Zero;
            var result = NativeMethods.CM_Get_Child(out childNode, DevNode, 0);
            // NO_SUCH_DEVNODE here means a node with no children, which gives an empty sequence
            // rather than an error.
            if (result == CR.NO_SUCH_DEVNODE)
                yield break;
            if (result != CR.SUCCESS)
            {
                Trace.TraceError("CM_Get_Child error: {0}.", result);
                throw new DeviceException(result);
            }

            yield return new Device(childNode);

            do
            {
                // childNode is both the input and the output, so each pass moves one sibling
                // along.
                result = NativeMethods.CM_Get_Sibling(out childNode, childNode, 0);
                if (result == CR.NO_SUCH_DEVNODE)
                    yield break;
                if (result != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Sibling error: {0}.", result);
                    throw new DeviceException(result);
                }

                yield return new Device(childNode);

            } while (result == CR.SUCCESS);
        }

        IDevice IDevice.Parent => Parent;

        public Device Parent
        {
            get
            {
                IntPtr parentNode;
                // A new Device is built on every read, so two reads give distinct objects that are
                // Equal. NO_SUCH_DEVNODE, as for the root of the tree, returns null.
                var result = NativeMethods.CM_Get_Parent(out parentNode, DevNode, 0);
                if (result == CR.NO_SUCH_DEVNODE)
                    return null;
                if (result != CR.SUCCESS)
                {
                    Trace.TraceError("CM_Get_Parent() error: {0}.", result);
                    throw new DeviceException(result);
                }

                return new Device(parentNode);
            }
        }

        public IProperties Properties
        {
            get
            {
                // Created once and then reused, including by Class. If two threads race on first
                // access, DeviceProperties may be built twice, but only one is kept.
                return LazyInitializer.EnsureInitialized(
                    ref _properties, () => new DeviceProperties(this));
            }
        }
    }
}
