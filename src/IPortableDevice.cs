using System;
using System.Runtime.InteropServices;

namespace LicznikMigawki
{
    // ---------- PortableDevice COM Interops ----------

    internal struct PropVariant
    {
        public ushort vt;
        public ushort r1;
        public ushort r2;
        public ushort r3;
        public IntPtr p;
        public IntPtr p2;
    }

    [ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDeviceValues
    {
        [PreserveSig] int GetCount(ref uint c);
        [PreserveSig] int GetAt(uint i, IntPtr key, IntPtr val);
        [PreserveSig] int SetValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int SetStringValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPWStr)] string v);
        [PreserveSig] int GetStringValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetUnsignedIntegerValue(ref PropertyKey k, uint v);
        [PreserveSig] int GetUnsignedIntegerValue(ref PropertyKey k, out uint v);
        [PreserveSig] int SetSignedIntegerValue(ref PropertyKey k, int v);
        [PreserveSig] int GetSignedIntegerValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetUnsignedLargeIntegerValue(ref PropertyKey k, ulong v);
        [PreserveSig] int GetUnsignedLargeIntegerValue(ref PropertyKey k, out ulong v);
        [PreserveSig] int SetSignedLargeIntegerValue(ref PropertyKey k, long v);
        [PreserveSig] int GetSignedLargeIntegerValue(ref PropertyKey k, out long v);
        [PreserveSig] int SetFloatValue(ref PropertyKey k, float v);
        [PreserveSig] int GetFloatValue(ref PropertyKey k, out float v);
        [PreserveSig] int SetErrorValue(ref PropertyKey k, int v);
        [PreserveSig] int GetErrorValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetKeyValue(ref PropertyKey k, ref PropertyKey v);
        [PreserveSig] int GetKeyValue(ref PropertyKey k, out PropertyKey v);
        [PreserveSig] int SetBoolValue(ref PropertyKey k, int v);
        [PreserveSig] int GetBoolValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetIUnknownValue(ref PropertyKey k, [MarshalAs(UnmanagedType.IUnknown)] object v);
        [PreserveSig] int GetIUnknownValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetGuidValue(ref PropertyKey k, ref Guid v);
        [PreserveSig] int GetGuidValue(ref PropertyKey k, out Guid v);
        [PreserveSig] int SetBufferValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] byte[] v, uint cb);
        [PreserveSig] int GetBufferValue(ref PropertyKey k, out IntPtr v, out uint cb);
        [PreserveSig] int SetIPortableDeviceValuesValue(ref PropertyKey k, IPortableDeviceValues v);
        [PreserveSig] int GetIPortableDeviceValuesValue(ref PropertyKey k, out IPortableDeviceValues v);
        [PreserveSig] int SetIPortableDevicePropVariantCollectionValue(ref PropertyKey k, IPortableDevicePropVariantCollection v);
        [PreserveSig] int GetIPortableDevicePropVariantCollectionValue(ref PropertyKey k, out IPortableDevicePropVariantCollection v);
        [PreserveSig] int SetIPortableDeviceKeyCollectionValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetIPortableDeviceKeyCollectionValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetIPortableDeviceValuesCollectionValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetIPortableDeviceValuesCollectionValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int RemoveValue(ref PropertyKey k);
        [PreserveSig] int CopyValuesFromPropertyStore(IntPtr s);
        [PreserveSig] int CopyValuesToPropertyStore(IntPtr s);
        [PreserveSig] int Clear();
    }
}
