/*
 * Drives a native Media Foundation sample through its vtable. It handles a time stamp and a
 * duration in 100-nanosecond units, plus the list of memory buffers that hold the sample's data.
 * To carry data, a buffer is filled through IMFMediaBuffer Lock and Unlock, attached with
 * AddBuffer, and the sample is stamped with a time and a duration. A reader gets a buffer with
 * ConvertToContiguousBuffer or GetBufferByIndex and locks it. The typed slots sit at 36 to 43,
 * after the 30 IMFAttributes slots and the two sample-flag slots.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>A media sample (mfobjects.h): a time stamp, a duration and a list of buffers, on top of its attribute store.</summary>
[Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4")]
internal unsafe partial struct IMFSample : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xC40A00F2, 0xB93A, 0x4D80, 0xAE, 0x8C, 0x5A, 0x1C, 0x63, 0x4F, 0x58, 0xE4);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFSample*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFSample*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFSample*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Reads the presentation time in 100-nanosecond units. A sample that never had a time set
    /// fails here rather than returning zero.
    /// </summary>
    internal HRESULT GetSampleTime(long* phnsSampleTime)
        => ((Vtbl*)lpVtbl)->GetSampleTime_36((IMFSample*)Unsafe.AsPointer(ref this), phnsSampleTime);

    /// <summary>
    /// Example: 480 audio frames at 48000 Hz last 10 ms, which is 10 × 10,000 = 100,000 units. The
    /// next sample's time is this time plus 100,000.
    /// </summary>
    internal HRESULT SetSampleTime(long hnsSampleTime)
        => ((Vtbl*)lpVtbl)->SetSampleTime_37((IMFSample*)Unsafe.AsPointer(ref this), hnsSampleTime);

    internal HRESULT SetSampleDuration(long hnsSampleDuration)
        => ((Vtbl*)lpVtbl)->SetSampleDuration_39((IMFSample*)Unsafe.AsPointer(ref this), hnsSampleDuration);

    /// <summary>
    /// Indexes run from 0 to the buffer count minus one. The returned buffer carries a new
    /// reference, separate from the sample's own, that the caller must Release.
    /// </summary>
    internal HRESULT GetBufferByIndex(uint dwIndex, IMFMediaBuffer** ppBuffer)
        => ((Vtbl*)lpVtbl)->GetBufferByIndex_41((IMFSample*)Unsafe.AsPointer(ref this), dwIndex, ppBuffer);

    /// <summary>
    /// With a single buffer, the sample returns that buffer. With several, Media Foundation copies
    /// them into one new buffer, which then replaces the sample's buffer list. Either way the
    /// caller releases the returned reference.
    /// </summary>
    internal HRESULT ConvertToContiguousBuffer(IMFMediaBuffer** ppBuffer)
        => ((Vtbl*)lpVtbl)->ConvertToContiguousBuffer_42((IMFSample*)Unsafe.AsPointer(ref this), ppBuffer);

    /// <summary>
    /// Appends to the end of the buffer list. The sample keeps its own reference, so the caller
    /// still releases the one it created.
    /// </summary>
    internal HRESULT AddBuffer(IMFMediaBuffer* pBuffer)
        => ((Vtbl*)lpVtbl)->AddBuffer_43((IMFSample*)Unsafe.AsPointer(ref this), pBuffer);

    /// <summary>
    /// Pins the out pointer and forwards to the pointer overload.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal HRESULT GetBufferByIndex(uint dwIndex, out IMFMediaBuffer* ppBuffer)
    {
        fixed (IMFMediaBuffer** ppBuffer_local = &ppBuffer)
            return this.GetBufferByIndex(dwIndex, ppBuffer_local);
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT ConvertToContiguousBuffer(out IMFMediaBuffer* ppBuffer)
    {
        fixed (IMFMediaBuffer** ppBuffer_local = &ppBuffer)
            return this.ConvertToContiguousBuffer(ppBuffer_local);
    }

    /// <summary>
    /// Slots 34, 35, 38 and 40 stay void* placeholders so that each typed slot keeps its native
    /// position. For example, AddBuffer_43 sits at byte offset 42 × 8 = 336 on 64-bit.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFSample*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFSample*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFSample*, uint> Release_3;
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
        internal void* GetSampleFlags_34;
        internal void* SetSampleFlags_35;
        internal delegate* unmanaged[Stdcall]<IMFSample*, long*, HRESULT> GetSampleTime_36;
        internal delegate* unmanaged[Stdcall]<IMFSample*, long, HRESULT> SetSampleTime_37;
        internal void* GetSampleDuration_38;
        internal delegate* unmanaged[Stdcall]<IMFSample*, long, HRESULT> SetSampleDuration_39;
        internal void* GetBufferCount_40;
        internal delegate* unmanaged[Stdcall]<IMFSample*, uint, IMFMediaBuffer**, HRESULT> GetBufferByIndex_41;
        internal delegate* unmanaged[Stdcall]<IMFSample*, IMFMediaBuffer**, HRESULT> ConvertToContiguousBuffer_42;
        internal delegate* unmanaged[Stdcall]<IMFSample*, IMFMediaBuffer*, HRESULT> AddBuffer_43;
    }

    [ComImport]
    [Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IMFAttributes.Interface
    {
        [PreserveSig]
        HRESULT GetSampleFlags(uint* pdwSampleFlags);

        [PreserveSig]
        HRESULT SetSampleFlags(uint dwSampleFlags);

        [PreserveSig]
        HRESULT GetSampleTime(long* phnsSampleTime);

        [PreserveSig]
        HRESULT SetSampleTime(long hnsSampleTime);

        [PreserveSig]
        HRESULT GetSampleDuration(long* phnsSampleDuration);

        [PreserveSig]
        HRESULT SetSampleDuration(long hnsSampleDuration);

        [PreserveSig]
        HRESULT GetBufferCount(uint* pdwBufferCount);

        [PreserveSig]
        HRESULT GetBufferByIndex(uint dwIndex, IMFMediaBuffer** ppBuffer);

        [PreserveSig]
        HRESULT ConvertToContiguousBuffer(IMFMediaBuffer** ppBuffer);

        [PreserveSig]
        HRESULT AddBuffer(IMFMediaBuffer* pBuffer);

        [PreserveSig]
        HRESULT RemoveBufferByIndex(uint dwIndex);

        [PreserveSig]
        HRESULT RemoveAllBuffers();

        [PreserveSig]
        HRESULT GetTotalLength(uint* pcbTotalLength);

        [PreserveSig]
        HRESULT CopyToBuffer(IMFMediaBuffer* pBuffer);
    }
}
