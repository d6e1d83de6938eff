/*
 * Calls a native Media Foundation memory buffer through its vtable. Lock yields the start address,
 * the capacity and the filled length. The caller then reads or writes the bytes, records a new
 * filled length with SetCurrentLength and calls Unlock. As with the other wrappers, the struct is
 * used in place through an IMFMediaBuffer*.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>A block of memory inside a sample (mfobjects.h); Lock gives its address, Unlock ends the access.</summary>
[Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
internal unsafe partial struct IMFMediaBuffer : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x045FA593, 0x8799, 0x42B8, 0xBC, 0x8D, 0x89, 0x68, 0xC6, 0x45, 0x35, 0x07);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFMediaBuffer*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFMediaBuffer*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFMediaBuffer*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The address is valid only until the matching Unlock. Every successful Lock needs exactly one
    /// Unlock, and the pointer must not be used after it.
    /// </summary>
    internal HRESULT Lock(byte** ppbBuffer, uint* pcbMaxLength, uint* pcbCurrentLength)
        => ((Vtbl*)lpVtbl)->Lock_4((IMFMediaBuffer*)Unsafe.AsPointer(ref this), ppbBuffer, pcbMaxLength, pcbCurrentLength);

    internal HRESULT Unlock()
        => ((Vtbl*)lpVtbl)->Unlock_5((IMFMediaBuffer*)Unsafe.AsPointer(ref this));

    internal HRESULT GetCurrentLength(uint* pcbCurrentLength)
        => ((Vtbl*)lpVtbl)->GetCurrentLength_6((IMFMediaBuffer*)Unsafe.AsPointer(ref this), pcbCurrentLength);

    /// <summary>
    /// Marks how many bytes hold data and must not exceed the max length that Lock reported.
    /// Example: after writing 960 bytes into a buffer whose max length is 4096, pass 960.
    /// </summary>
    internal HRESULT SetCurrentLength(uint cbCurrentLength)
        => ((Vtbl*)lpVtbl)->SetCurrentLength_7((IMFMediaBuffer*)Unsafe.AsPointer(ref this), cbCurrentLength);

    /// <summary>
    /// Pins the three out locations and forwards to the pointer overload, so callers can write
    /// Lock(out var p, out var max, out var len).
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal HRESULT Lock(out byte* ppbBuffer, out uint pcbMaxLength, out uint pcbCurrentLength)
    {
        fixed (uint* pcbCurrentLength_local = &pcbCurrentLength)
        fixed (uint* pcbMaxLength_local = &pcbMaxLength)
        fixed (byte** ppbBuffer_local = &ppbBuffer)
            return this.Lock(ppbBuffer_local, pcbMaxLength_local, pcbCurrentLength_local);
    }

    /// <summary>
    /// Holds seven slots: the three IUnknown slots, then the buffer methods in native order.
    /// GetMaxLength is not reachable through this table.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, byte**, uint*, uint*, HRESULT> Lock_4;
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, HRESULT> Unlock_5;
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, uint*, HRESULT> GetCurrentLength_6;
        internal delegate* unmanaged[Stdcall]<IMFMediaBuffer*, uint, HRESULT> SetCurrentLength_7;
    }

    [ComImport]
    [Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT Lock(byte** ppbBuffer, uint* pcbMaxLength, uint* pcbCurrentLength);

        [PreserveSig]
        HRESULT Unlock();

        [PreserveSig]
        HRESULT GetCurrentLength(uint* pcbCurrentLength);

        [PreserveSig]
        HRESULT SetCurrentLength(uint cbCurrentLength);

        [PreserveSig]
        HRESULT GetMaxLength(uint* pcbMaxLength);
    }
}
