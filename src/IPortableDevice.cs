/*
 * Declares managed views of the Windows Portable Devices COM interfaces and a PROPVARIANT-shaped
 * struct. Through them, code can list devices with IPortableDeviceManager, open one with
 * IPortableDevice.Open, and exchange commands through SendCommand, whose parameters and results
 * travel in IPortableDeviceValues property bags. Every interface method is marked PreserveSig, so
 * a failure comes back as an HRESULT integer rather than an exception, and callers must check it.
 * Many pointers stay as raw IntPtr, which leaves allocation, marshalling and release to the
 * calling code.
 */
using System;
using System.Runtime.InteropServices;

namespace LicznikMigawki
{
    // ---------- PortableDevice COM Interops ----------

    internal struct PropVariant
    {
        /// <summary>
        /// Holds the variant type tag. Together with the three reserved words it fills an
        /// eight-byte header, so p starts where the PROPVARIANT value union begins and p2 covers
        /// its second pointer-sized slot.
        /// </summary>
        public ushort vt;
        public ushort r1;
        public ushort r2;
        public ushort r3;
        public IntPtr p;
        public IntPtr p2;
        /// <summary>
        /// Standard VARTYPE tag for an unsigned 32-bit integer stored in the value union.
        /// </summary>
        public const ushort VT_UI4 = 19;
    }

    /// <summary>
    /// InterfaceIsIUnknown binds methods to vtable slots by declaration order, so every slot must
    /// stay in place, used or not. Removing or reordering a member sends all later calls to the
    /// wrong native functions.
    /// </summary>
    [ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDeviceValues
    {
        [PreserveSig] int GetCount(ref uint c);
        [PreserveSig] int GetAt(uint i, IntPtr key, IntPtr val);
        [PreserveSig] int SetValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int SetStringValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPWStr)] string v);
        /// <summary>
        /// The string comes back allocated by the callee, and under COM rules the caller frees it
        /// with CoTaskMemFree.
        /// </summary>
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
        /// <summary>
        /// The value is a 32-bit BOOL, so zero means false and any nonzero value means true.
        /// </summary>
        [PreserveSig] int SetBoolValue(ref PropertyKey k, int v);
        [PreserveSig] int GetBoolValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetIUnknownValue(ref PropertyKey k, [MarshalAs(UnmanagedType.IUnknown)] object v);
        [PreserveSig] int GetIUnknownValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetGuidValue(ref PropertyKey k, ref Guid v);
        [PreserveSig] int GetGuidValue(ref PropertyKey k, out Guid v);
        /// <summary>
        /// SizeParamIndex=2 points at cb, the third parameter counting from zero, so the marshaller
        /// passes cb bytes of v.
        /// </summary>
        [PreserveSig] int SetBufferValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] byte[] v, uint cb);
        /// <summary>
        /// The callee allocates the returned buffer of cb bytes, and the caller must copy it out
        /// and free it.
        /// </summary>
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

    /// <summary>
    /// The same rule holds here: members must stay in vtable order.
    /// </summary>
    [ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPortableDevicePropVariantCollection {
        [PreserveSig] int GetCount(ref uint c);
        [PreserveSig] int GetAt(uint i, ref PropVariant v);
        [PreserveSig] int Add(ref PropVariant v);
        [PreserveSig] int GetType(out ushort vt);
        [PreserveSig] int ChangeType(ushort vt);
        [PreserveSig] int Clear();
        [PreserveSig] int RemoveAt(uint i);
    }

    [ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPortableDeviceManager {
        /// <summary>
        /// Called with IntPtr.Zero, it reports the device count. A second call with a buffer of
        /// that many string pointers fills it, and the caller then frees each string.
        /// </summary>
        [PreserveSig] int GetDevices(IntPtr ids, ref uint count);
        [PreserveSig] int RefreshDeviceList();
        /// <summary>
        /// The name is written into a caller-supplied buffer, and size carries its capacity in and
        /// the needed length out.
        /// </summary>
        [PreserveSig] int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceProperty(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);
        [PreserveSig] int GetPrivateDevices(IntPtr ids, ref uint count);
    }

    [ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPortableDevice {
        [PreserveSig] int Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues clientInfo);
        /// <summary>
        /// results carries the reply bag, which is separate from the HRESULT that this method
        /// returns.
        /// </summary>
        [PreserveSig] int SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results);
        /// <summary>
        /// The raw interface pointer carries a reference that the caller must release.
        /// </summary>
        [PreserveSig] int Content(out IntPtr content);
        [PreserveSig] int Capabilities(out IntPtr caps);
        [PreserveSig] int Cancel();
        [PreserveSig] int Close();
        [PreserveSig] int Advise(uint flags, IntPtr cb, IntPtr p, out IntPtr cookie);
        [PreserveSig] int Unadvise(IntPtr cookie);
        [PreserveSig] int GetPnPDeviceID(out IntPtr id);
    }
}
