/*
 * Gives typed access to a native Media Foundation attribute store, where each value is keyed by a
 * GUID. Every wrapper method looks up its function in the object's vtable and calls it with the
 * object's own address, so the struct must be used in place through an IMFAttributes*. Getters
 * write through caller pointers and return an HRESULT, which must be checked before the value is
 * read. Allocated strings and blobs then belong to the caller. The nested Interface lists all 30
 * store methods in vtable order for classic COM interop.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>A key/value store of GUID-keyed attributes (mfobjects.h); media types, samples and activation objects all build on it.</summary>
[Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3")]
internal unsafe partial struct IMFAttributes : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x2CD2D921, 0xC447, 0x44A7, 0xA1, 0x3C, 0x4A, 0xDA, 0xBF, 0xC2, 0x47, 0xE3);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFAttributes*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFAttributes*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFAttributes*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Fails when the key is absent or is stored with another type. Read *punValue only after a
    /// success HRESULT.
    /// </summary>
    internal HRESULT GetUINT32(Guid* guidKey, uint* punValue)
        => ((Vtbl*)lpVtbl)->GetUINT32_8((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, punValue);

    /// <summary>
    /// A 64-bit value can hold two packed 32-bit halves, as Media Foundation does for pairs such as
    /// frame size. Example: 1920 and 1080 become (1920 &lt;&lt; 32) | 1080 = 0x0000078000000438.
    /// </summary>
    internal HRESULT GetUINT64(Guid* guidKey, ulong* punValue)
        => ((Vtbl*)lpVtbl)->GetUINT64_9((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, punValue);

    internal HRESULT GetGUID(Guid* guidKey, Guid* pguidValue)
        => ((Vtbl*)lpVtbl)->GetGUID_11((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, pguidValue);

    /// <summary>
    /// The callee allocates the string with CoTaskMemAlloc and reports its length in characters,
    /// without the terminator; the caller frees it with CoTaskMemFree. Example: a stored "abc"
    /// gives a pcchLength of 3.
    /// </summary>
    internal HRESULT GetAllocatedString(Guid* guidKey, PWSTR* ppwszValue, uint* pcchLength)
        => ((Vtbl*)lpVtbl)->GetAllocatedString_14((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, ppwszValue, pcchLength);

    /// <summary>
    /// The blob is allocated with CoTaskMemAlloc and *pcbSize gives its length in bytes. The caller
    /// frees *ppBuf with CoTaskMemFree.
    /// </summary>
    internal HRESULT GetAllocatedBlob(Guid* guidKey, byte** ppBuf, uint* pcbSize)
        => ((Vtbl*)lpVtbl)->GetAllocatedBlob_17((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, ppBuf, pcbSize);

    internal HRESULT DeleteItem(Guid* guidKey)
        => ((Vtbl*)lpVtbl)->DeleteItem_20((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey);

    /// <summary>
    /// Setting a key that already exists replaces both its value and its type.
    /// </summary>
    internal HRESULT SetUINT32(Guid* guidKey, uint unValue)
        => ((Vtbl*)lpVtbl)->SetUINT32_22((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, unValue);

    internal HRESULT SetUINT64(Guid* guidKey, ulong unValue)
        => ((Vtbl*)lpVtbl)->SetUINT64_23((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, unValue);

    /// <summary>
    /// Both the key and the value are passed by pointer, so both Guids must stay at a fixed address
    /// for the call.
    /// </summary>
    internal HRESULT SetGUID(Guid* guidKey, Guid* guidValue)
        => ((Vtbl*)lpVtbl)->SetGUID_25((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, guidValue);

    internal HRESULT SetBlob(Guid* guidKey, byte* pBuf, uint cbBufSize)
        => ((Vtbl*)lpVtbl)->SetBlob_27((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, pBuf, cbBufSize);

    /// <summary>
    /// The store keeps its own reference to pUnknown, so the caller still releases the reference it
    /// holds.
    /// </summary>
    internal HRESULT SetUnknown(Guid* guidKey, IUnknown* pUnknown)
        => ((Vtbl*)lpVtbl)->SetUnknown_28((IMFAttributes*)Unsafe.AsPointer(ref this), guidKey, pUnknown);

    /// <summary>
    /// Lets callers pass out arguments. fixed pins the two out locations, which may lie in movable
    /// managed memory, and passes their addresses to the pointer overload. The priority makes the
    /// compiler prefer this overload wherever both apply. Freeing ppwszValue is still the caller's
    /// job.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal HRESULT GetAllocatedString(Guid* guidKey, out PWSTR ppwszValue, out uint pcchLength)
    {
        fixed (uint* pcchLength_local = &pcchLength)
        fixed (PWSTR* ppwszValue_local = &ppwszValue)
            return this.GetAllocatedString(guidKey, ppwszValue_local, pcchLength_local);
    }

    /// <summary>
    /// Slot order must match the native vtable exactly. Typed entries are the ones called, and
    /// void* entries hold the place of the rest, so that GetUINT32_8 stays the eighth pointer.
    /// Slots are declared only up to SetUnknown_28.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, uint> Release_3;
        internal void* GetItem_4;
        internal void* GetItemType_5;
        internal void* CompareItem_6;
        internal void* Compare_7;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, uint*, HRESULT> GetUINT32_8;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, ulong*, HRESULT> GetUINT64_9;
        internal void* GetDouble_10;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, Guid*, HRESULT> GetGUID_11;
        internal void* GetStringLength_12;
        internal void* GetString_13;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, PWSTR*, uint*, HRESULT> GetAllocatedString_14;
        internal void* GetBlobSize_15;
        internal void* GetBlob_16;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, byte**, uint*, HRESULT> GetAllocatedBlob_17;
        internal void* GetUnknown_18;
        internal void* SetItem_19;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, HRESULT> DeleteItem_20;
        internal void* DeleteAllItems_21;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, uint, HRESULT> SetUINT32_22;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, ulong, HRESULT> SetUINT64_23;
        internal void* SetDouble_24;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, Guid*, HRESULT> SetGUID_25;
        internal void* SetString_26;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, byte*, uint, HRESULT> SetBlob_27;
        internal delegate* unmanaged[Stdcall]<IMFAttributes*, Guid*, IUnknown*, HRESULT> SetUnknown_28;
    }

    /// <summary>
    /// [PreserveSig] on each method returns the HRESULT as it stands instead of raising an
    /// exception, so callers test it themselves.
    /// </summary>
    [ComImport]
    [Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT GetItem(Guid* guidKey, PROPVARIANT* pValue);

        [PreserveSig]
        HRESULT GetItemType(Guid* guidKey, MF_ATTRIBUTE_TYPE* pType);

        [PreserveSig]
        HRESULT CompareItem(Guid* guidKey, PROPVARIANT* Value, BOOL* pbResult);

        [PreserveSig]
        HRESULT Compare(IMFAttributes* pTheirs, MF_ATTRIBUTES_MATCH_TYPE MatchType, BOOL* pbResult);

        [PreserveSig]
        HRESULT GetUINT32(Guid* guidKey, uint* punValue);

        [PreserveSig]
        HRESULT GetUINT64(Guid* guidKey, ulong* punValue);

        [PreserveSig]
        HRESULT GetDouble(Guid* guidKey, double* pfValue);

        [PreserveSig]
        HRESULT GetGUID(Guid* guidKey, Guid* pguidValue);

        [PreserveSig]
        HRESULT GetStringLength(Guid* guidKey, uint* pcchLength);

        [PreserveSig]
        HRESULT GetString(Guid* guidKey, PWSTR pwszValue, uint cchBufSize, uint* pcchLength);

        [PreserveSig]
        HRESULT GetAllocatedString(Guid* guidKey, PWSTR* ppwszValue, uint* pcchLength);

        [PreserveSig]
        HRESULT GetBlobSize(Guid* guidKey, uint* pcbBlobSize);

        [PreserveSig]
        HRESULT GetBlob(Guid* guidKey, byte* pBuf, uint cbBufSize, uint* pcbBlobSize);

        [PreserveSig]
        HRESULT GetAllocatedBlob(Guid* guidKey, byte** ppBuf, uint* pcbSize);

        [PreserveSig]
        HRESULT GetUnknown(Guid* guidKey, Guid* riid, void** ppv);

        [PreserveSig]
        HRESULT SetItem(Guid* guidKey, PROPVARIANT* Value);

        [PreserveSig]
        HRESULT DeleteItem(Guid* guidKey);

        [PreserveSig]
        HRESULT DeleteAllItems();

        [PreserveSig]
        HRESULT SetUINT32(Guid* guidKey, uint unValue);

        [PreserveSig]
        HRESULT SetUINT64(Guid* guidKey, ulong unValue);

        [PreserveSig]
        HRESULT SetDouble(Guid* guidKey, double fValue);

        [PreserveSig]
        HRESULT SetGUID(Guid* guidKey, Guid* guidValue);

        [PreserveSig]
        HRESULT SetString(Guid* guidKey, PCWSTR wszValue);

        [PreserveSig]
        HRESULT SetBlob(Guid* guidKey, byte* pBuf, uint cbBufSize);

        [PreserveSig]
        HRESULT SetUnknown(Guid* guidKey, IUnknown* pUnknown);

        [PreserveSig]
        HRESULT LockStore();

        [PreserveSig]
        HRESULT UnlockStore();

        [PreserveSig]
        HRESULT GetCount(uint* pcItems);

        [PreserveSig]
        HRESULT GetItemByIndex(uint unIndex, Guid* pguidKey, PROPVARIANT* pValue);

        [PreserveSig]
        HRESULT CopyAllItems(IMFAttributes* pDest);
    }
}
