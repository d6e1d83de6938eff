/*
 * Reads an event object from a Media Foundation event generator through its vtable. GetType gives
 * the event's type code, and GetStatus gives the outcome the event reports. The out overloads pin
 * the result location and forward to the pointer forms. The vtable walks past the 30 attribute
 * slots to reach the event methods at slots 34 to 36.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>One event from an event generator (mfobjects.h): its type (METransformNeedInput...), status and value.</summary>
[Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3")]
internal unsafe partial struct IMFMediaEvent : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xDF598932, 0xF10C, 0x4E39, 0xBB, 0xA2, 0xC3, 0x08, 0xF1, 0x01, 0xDA, 0xA3);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFMediaEvent*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFMediaEvent*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFMediaEvent*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Takes a pointer, so it overloads object.GetType() rather than hiding it. The uint is the
    /// event type code, which is compared against values such as METransformNeedInput.
    /// </summary>
    internal HRESULT GetType(uint* pmet)
        => ((Vtbl*)lpVtbl)->GetType_34((IMFMediaEvent*)Unsafe.AsPointer(ref this), pmet);

    /// <summary>
    /// Two HRESULTs are involved: the returned one says whether the call worked, and *phrStatus
    /// says whether the event's operation worked. An event can be fetched successfully and still
    /// carry a failure status, so both need checking.
    /// </summary>
    internal HRESULT GetStatus(HRESULT* phrStatus)
        => ((Vtbl*)lpVtbl)->GetStatus_36((IMFMediaEvent*)Unsafe.AsPointer(ref this), phrStatus);

    [OverloadResolutionPriority(1)]
    internal HRESULT GetType(out uint pmet)
    {
        fixed (uint* pmet_local = &pmet)
            return this.GetType(pmet_local);
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetStatus(out HRESULT phrStatus)
    {
        fixed (HRESULT* phrStatus_local = &phrStatus)
            return this.GetStatus(phrStatus_local);
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFMediaEvent*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFMediaEvent*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFMediaEvent*, uint> Release_3;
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
        /// Slot 34 comes after the 3 IUnknown slots and the 30 IMFAttributes slots.
        /// GetExtendedType_35 stays as a void* so that GetStatus_36 lands in the 36th position.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IMFMediaEvent*, uint*, HRESULT> GetType_34;
        internal void* GetExtendedType_35;
        internal delegate* unmanaged[Stdcall]<IMFMediaEvent*, HRESULT*, HRESULT> GetStatus_36;
    }
}
