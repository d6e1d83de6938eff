/*
 * Wraps a native Media Foundation activation object that is reached through a pointer. Each
 * wrapper method reads the object's vtable pointer, picks a slot and calls it with the object's
 * own address. Only the IUnknown slots and ActivateObject are typed. ActivateObject creates the
 * object this activator describes and returns the interface named by riid. The nested Interface
 * gives the same methods for classic COM interop and inherits the IMFAttributes methods.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>Creates an object on demand (mfobjects.h), such as an encoder found by MFTEnumEx; its attributes describe the object.</summary>
[Guid("7FEE9E9A-4A89-47A6-899C-B6A53A70FB67")]
internal unsafe partial struct IMFActivate : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x7FEE9E9A, 0x4A89, 0x47A6, 0x89, 0x9C, 0xB6, 0xA5, 0x3A, 0x70, 0xFB, 0x67);

    /// <summary>
    /// Unsafe.AsPointer(ref this) passes this struct's own address as the COM object. These
    /// wrappers therefore work only when called on the native object itself through an
    /// IMFActivate*. On a copied struct value the address would be the copy's.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFActivate*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFActivate*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFActivate*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Check the HRESULT before using *ppv. On success the caller owns the returned reference and
    /// must Release it.
    /// </summary>
    internal HRESULT ActivateObject(Guid* riid, void** ppv)
        => ((Vtbl*)lpVtbl)->ActivateObject_34((IMFActivate*)Unsafe.AsPointer(ref this), riid, ppv);

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFActivate*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFActivate*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFActivate*, uint> Release_3;
        internal void* GetItem_4;
        internal void* GetItemType_5;
        internal void* CompareItem_6;
        internal void* Compare_7;
        internal void* GetUINT32_8;
        internal void* GetUINT64_9;
        internal void* GetDouble_10;
        internal void* GetGUID_11;
        internal void* GetStringLength_12;
        internal void* GetString_13;
        internal void* GetAllocatedString_14;
        internal void* GetBlobSize_15;
        internal void* GetBlob_16;
        internal void* GetAllocatedBlob_17;
        internal void* GetUnknown_18;
        internal void* SetItem_19;
        internal void* DeleteItem_20;
        internal void* DeleteAllItems_21;
        internal void* SetUINT32_22;
        internal void* SetUINT64_23;
        internal void* SetDouble_24;
        internal void* SetGUID_25;
        internal void* SetString_26;
        internal void* SetBlob_27;
        internal void* SetUnknown_28;
        internal void* LockStore_29;
        internal void* UnlockStore_30;
        internal void* GetCount_31;
        internal void* GetItemByIndex_32;
        internal void* CopyAllItems_33;
        /// <summary>
        /// Slot 34 follows the 3 IUnknown slots and the 30 IMFAttributes slots (4 to 33). On 64-bit
        /// that is byte offset 33 × 8 = 264, so every void* placeholder above must stay to keep it
        /// there.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IMFActivate*, Guid*, void**, HRESULT> ActivateObject_34;
    }

    [ComImport]
    [Guid("7FEE9E9A-4A89-47A6-899C-B6A53A70FB67")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IMFAttributes.Interface
    {
        [PreserveSig]
        HRESULT ActivateObject(Guid* riid, void** ppv);

        [PreserveSig]
        HRESULT ShutdownObject();

        [PreserveSig]
        HRESULT DetachObject();
    }
}
