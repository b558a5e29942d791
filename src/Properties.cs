/*
 * The shared property reader behind IProperties. A subclass supplies the native reads, one
 * overload per buffer type, and Value<T> picks the overload from T: variable-size values take a
 * sizing call and then a read into a buffer of that size, fixed-size ones a single read with the
 * size preset. A property that is not set gives default(T); other failures are DeviceException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Devices.Native;

namespace Devices
{
    internal abstract class Properties : IProperties
    {
        private delegate CR BufferRead<TBuffer>(PropertyKey key, out DEVPROP_TYPE propertyType, TBuffer propertyValue, ref int propertySize);

        private delegate CR FixedRead<TValue>(PropertyKey key, out DEVPROP_TYPE propertyType, out TValue propertyValue, ref int propertySize);

        public IEnumerable<PropertyKey> Keys => GetPropertyKeys();

        public T Value<T>(PropertyKey key)
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value =
                type == typeof(string) ? ReadBuffer(key, size => new StringBuilder(size), GetPropertyValue)?.ToString() :
                type == typeof(string[]) ? ReadBuffer(key, size => new char[size / sizeof(char)], GetPropertyValue) is { } chars
                    ? new string(chars).Split('\0').TakeWhile(s => s.Length > 0).ToArray() : null :
                type == typeof(byte[]) ? ReadBuffer(key, size => new byte[size], GetPropertyValue) :
                type == typeof(ushort) ? ReadFixed<ushort>(key, GetPropertyValue) :
                type == typeof(short) ? ReadFixed<short>(key, GetPropertyValue) :
                type == typeof(uint) ? ReadFixed<uint>(key, GetPropertyValue) :
                type == typeof(int) ? ReadFixed<int>(key, GetPropertyValue) :
                type == typeof(ulong) ? ReadFixed<ulong>(key, GetPropertyValue) :
                type == typeof(long) ? ReadFixed<long>(key, GetPropertyValue) :
                type == typeof(double) ? ReadFixed<double>(key, GetPropertyValue) :
                type == typeof(Guid) ? ReadFixed<Guid>(key, GetPropertyValue) :
                type == typeof(byte) ? ReadFixed<byte>(key, GetPropertyValue) :
                type == typeof(sbyte) ? ReadFixed<sbyte>(key, GetPropertyValue) :
                // A boolean is stored in one byte, and any non-zero byte reads as true.
                type == typeof(bool) ? ReadFixed<byte>(key, GetPropertyValue) is byte b ? b != 0 : null :
                throw new NotSupportedException($"Properties of type {typeof(T)} are not supported.");
            return value == null ? default : (T)value;
        }

        private TBuffer ReadBuffer<TBuffer>(PropertyKey key, Func<int, TBuffer> allocate, BufferRead<TBuffer> read) where TBuffer : class
        {
            var propertySize = 0;
            var result = GetPropertyValue(key, out _, IntPtr.Zero, ref propertySize);
            if (!Succeeded(result == CR.BUFFER_SMALL ? CR.SUCCESS : result))
                return null;

            var propertyValue = allocate(propertySize);
            return Succeeded(read(key, out _, propertyValue, ref propertySize)) ? propertyValue : null;
        }

        private static object ReadFixed<TValue>(PropertyKey key, FixedRead<TValue> read) where TValue : struct
        {
            var propertySize = Marshal.SizeOf<TValue>();
            return Succeeded(read(key, out _, out var propertyValue, ref propertySize)) ? propertyValue : null;
        }

        /// <summary>
        /// True on SUCCESS, false when the property is not set; any other CR is thrown.
        /// </summary>
        private static bool Succeeded(CR result)
        {
            if (result == CR.NO_SUCH_VALUE)
                return false;
            if (result != CR.SUCCESS)
            {
                Trace.TraceError("GetPropertyValue() error: {0}.", result);
                throw new DeviceException(result);
            }
            return true;
        }

        protected abstract IEnumerable<PropertyKey> GetPropertyKeys();

        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, IntPtr propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out ushort propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out short propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out uint propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out int propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out ulong propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out long propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out double propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out Guid propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out byte propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, out sbyte propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, StringBuilder propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, byte[] propertyValue, ref int propertySize);
        protected abstract CR GetPropertyValue(PropertyKey key, out DEVPROP_TYPE propertyType, char[] propertyValue, ref int propertySize);
    }
}
