/*
 * P/Invoke declarations for cfgmgr32.dll, in the forms that the library calls and bound to
 * Windows' export names. Devnode handles are IntPtr; sizes are in bytes for properties and in
 * characters for string lists, as Windows counts them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Devices.Native
{
    internal static class NativeMethods
    {
        private const string Lib = "cfgmgr32.dll";

        [DllImport(Lib, EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Locate_DevNode(out IntPtr pdnDevInst, string pDeviceID, CM_LOCATE_DEVNODE ulFlags);

        [DllImport(Lib)]
        internal static extern CR CM_Get_Child(out IntPtr pdnDevInst, IntPtr dnDevInst, uint ulFlags);

        [DllImport(Lib)]
        internal static extern CR CM_Get_Sibling(out IntPtr pdnDevInst, IntPtr dnDevInst, uint ulFlags);

        [DllImport(Lib)]
        internal static extern CR CM_Get_Parent(out IntPtr pdnDevInst, IntPtr dnDevInst, uint ulFlags);

        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, IntPtr propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, StringBuilder propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, byte[] propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, [Out] char[] propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out ushort propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out short propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out uint propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out int propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out ulong propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out long propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out double propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out Guid propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out byte propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);
        [DllImport(Lib, EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)] internal static extern CR CM_Get_DevNode_Property(IntPtr dnDevInst, in PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out sbyte propertyBuffer, ref int propertyBufferSize, uint ulFlags = 0);

        [DllImport(Lib)]
        internal static extern CR CM_Get_DevNode_Property_Keys(IntPtr dnDevInst, [Out] PropertyKey[] propertyKeyArray, ref int propertyKeyCount, uint ulFlags = 0);

        [DllImport(Lib, EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Get_Device_ID_List_Size(out int pulLen, string pszFilter, CM_GETIDLIST_FILTER ulFlags);

        [DllImport(Lib, EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Get_Device_ID_List(string pszFilter, IntPtr buffer, int bufferLen, CM_GETIDLIST_FILTER ulFlags);

        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, IntPtr propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, StringBuilder propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, byte[] propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, [Out] char[] propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out ushort propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out short propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out uint propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out int propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out ulong propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out long propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out double propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out Guid propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out byte propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);
        [DllImport(Lib, CharSet = CharSet.Unicode)] internal static extern CR CM_Get_Class_Property_ExW(ref Guid classGuid, ref PropertyKey propertyKey, out DEVPROP_TYPE propertyType, out sbyte propertyBuffer, ref int propertyBufferSize, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);

        [DllImport(Lib)]
        internal static extern CR CM_Get_Class_Property_Keys_Ex(ref Guid classGuid, [Out] PropertyKey[] propertyKeyArray, ref int propertyKeyCount, CM_CLASS_PROPERTY ulFlags, IntPtr hMachine);

        [DllImport(Lib, EntryPoint = "CM_Query_And_Remove_SubTreeW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Query_And_Remove_SubTree(IntPtr dnAncestor, out PNP_VETO_TYPE pVetoType, StringBuilder pszVetoName, int ulNameLength, uint ulFlags = 0);

        [DllImport(Lib, EntryPoint = "CM_Request_Device_EjectW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Request_Device_Eject(IntPtr dnDevInst, out PNP_VETO_TYPE pVetoType, StringBuilder pszVetoName, int ulNameLength, uint ulFlags = 0);

        [DllImport(Lib, EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Get_Device_Interface_List_Size(out int pulLen, ref Guid interfaceClassGuid, string pDeviceID, uint ulFlags);

        [DllImport(Lib, EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode)]
        internal static extern CR CM_Get_Device_Interface_List(ref Guid interfaceClassGuid, string pDeviceID, IntPtr buffer, int bufferLen, uint ulFlags);
    }
}
