/*
 * Gives C# code a typed view of a native Media Foundation transform object. A pointer to this
 * struct is the COM interface pointer itself, and its only field holds the address of the object's
 * method table. Each wrapper casts that table to Vtbl, reads one function pointer at its fixed
 * slot, and calls it with the struct's own address as the object, returning the native HRESULT
 * unchanged. A transform expects its media types to be set before samples flow; after that,
 * ProcessMessage, ProcessInput and ProcessOutput drive the work. The out overloads only pin a
 * caller's variable and forward to the pointer forms.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>A Media Foundation transform (mftransform.h): an encoder or decoder fed with ProcessInput and read with ProcessOutput.</summary>
[Guid("BF94C121-5B05-4E6F-8000-BA598961414D")]
internal unsafe partial struct IMFTransform : IComIID
{
    /// <summary>
    /// The object's first pointer-sized field in native memory points at the method table. It must
    /// never be written, since every wrapper below dereferences it.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// The interface ID, the same value as the Guid attribute; pass its address to QueryInterface
    /// to ask an object for this interface.
    /// </summary>
    internal static readonly Guid IID_Guid = new Guid(0xBF94C121, 0x5B05, 0x4E6F, 0x80, 0x00, 0xBA, 0x59, 0x89, 0x61, 0x41, 0x4D);

    /// <summary>
    /// Every wrapper passes Unsafe.AsPointer(ref this), so it must be called on the struct where it
    /// lives, through an IMFTransform* from native code; called on a copy, it would hand native
    /// code the copy's address instead of the object.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFTransform*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFTransform*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Returns the new reference count; each pointer obtained from QueryInterface or a creating
    /// call needs exactly one Release when done.
    /// </summary>
    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFTransform*)Unsafe.AsPointer(ref this));

    internal HRESULT GetOutputStreamInfo(uint dwOutputStreamID, MFT_OUTPUT_STREAM_INFO* pStreamInfo)
        => ((Vtbl*)lpVtbl)->GetOutputStreamInfo_8((IMFTransform*)Unsafe.AsPointer(ref this), dwOutputStreamID, pStreamInfo);

    internal HRESULT GetAttributes(IMFAttributes** pAttributes)
        => ((Vtbl*)lpVtbl)->GetAttributes_9((IMFTransform*)Unsafe.AsPointer(ref this), pAttributes);

    /// <summary>
    /// dwTypeIndex counts up from 0; each type returned carries one reference the caller must
    /// release, and the call fails with MF_E_NO_MORE_TYPES once the index passes the last type.
    /// </summary>
    internal HRESULT GetInputAvailableType(uint dwInputStreamID, uint dwTypeIndex, IMFMediaType** ppType)
        => ((Vtbl*)lpVtbl)->GetInputAvailableType_14((IMFTransform*)Unsafe.AsPointer(ref this), dwInputStreamID, dwTypeIndex, ppType);

    internal HRESULT GetOutputAvailableType(uint dwOutputStreamID, uint dwTypeIndex, IMFMediaType** ppType)
        => ((Vtbl*)lpVtbl)->GetOutputAvailableType_15((IMFTransform*)Unsafe.AsPointer(ref this), dwOutputStreamID, dwTypeIndex, ppType);

    /// <summary>
    /// dwFlags 0 applies the type, while MFT_SET_TYPE_TEST_ONLY only checks whether the transform
    /// would accept it.
    /// </summary>
    internal HRESULT SetInputType(uint dwInputStreamID, IMFMediaType* pType, uint dwFlags)
        => ((Vtbl*)lpVtbl)->SetInputType_16((IMFTransform*)Unsafe.AsPointer(ref this), dwInputStreamID, pType, dwFlags);

    internal HRESULT SetOutputType(uint dwOutputStreamID, IMFMediaType* pType, uint dwFlags)
        => ((Vtbl*)lpVtbl)->SetOutputType_17((IMFTransform*)Unsafe.AsPointer(ref this), dwOutputStreamID, pType, dwFlags);

    internal HRESULT GetOutputCurrentType(uint dwOutputStreamID, IMFMediaType** ppType)
        => ((Vtbl*)lpVtbl)->GetOutputCurrentType_19((IMFTransform*)Unsafe.AsPointer(ref this), dwOutputStreamID, ppType);

    internal HRESULT ProcessMessage(MFT_MESSAGE_TYPE eMessage, nuint ulParam)
        => ((Vtbl*)lpVtbl)->ProcessMessage_24((IMFTransform*)Unsafe.AsPointer(ref this), eMessage, ulParam);

    internal HRESULT ProcessInput(uint dwInputStreamID, IMFSample* pSample, uint dwFlags)
        => ((Vtbl*)lpVtbl)->ProcessInput_25((IMFTransform*)Unsafe.AsPointer(ref this), dwInputStreamID, pSample, dwFlags);

    /// <summary>
    /// pOutputSamples must point to cOutputBufferCount slots, one per output stream; the transform
    /// may change each slot's pSample, dwStatus and pEvents, and any events collection it returns
    /// is the caller's to release.
    /// </summary>
    internal HRESULT ProcessOutput(uint dwFlags, uint cOutputBufferCount, MFT_OUTPUT_DATA_BUFFER* pOutputSamples, uint* pdwStatus)
        => ((Vtbl*)lpVtbl)->ProcessOutput_26((IMFTransform*)Unsafe.AsPointer(ref this), dwFlags, cOutputBufferCount, pOutputSamples, pdwStatus);

    /// <summary>
    /// Pins the caller's variable for the call so the transform writes the stream info straight
    /// into it; the priority attribute ranks this overload ahead of the pointer form in overload
    /// resolution.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal HRESULT GetOutputStreamInfo(uint dwOutputStreamID, out MFT_OUTPUT_STREAM_INFO pStreamInfo)
    {
        fixed (MFT_OUTPUT_STREAM_INFO* pStreamInfo_local = &pStreamInfo)
            return this.GetOutputStreamInfo(dwOutputStreamID, pStreamInfo_local);
    }

    /// <summary>
    /// The media type written into ppType carries a reference that the caller must release.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal HRESULT GetInputAvailableType(uint dwInputStreamID, uint dwTypeIndex, out IMFMediaType* ppType)
    {
        fixed (IMFMediaType** ppType_local = &ppType)
            return this.GetInputAvailableType(dwInputStreamID, dwTypeIndex, ppType_local);
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetOutputCurrentType(uint dwOutputStreamID, out IMFMediaType* ppType)
    {
        fixed (IMFMediaType** ppType_local = &ppType)
            return this.GetOutputCurrentType(dwOutputStreamID, ppType_local);
    }

    /// <summary>
    /// Mirrors the method table slot by slot, with QueryInterface, AddRef and Release first and
    /// then the transform's methods in header order; a field in the wrong position would call a
    /// different method.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFTransform*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint> Release_3;
        /// <summary>
        /// Slots that no wrapper calls are untyped void* fields that only keep the later function
        /// pointers at their right offsets; removing one would shift every slot after it.
        /// </summary>
        internal void* GetStreamLimits_4;
        internal void* GetStreamCount_5;
        internal void* GetStreamIDs_6;
        internal void* GetInputStreamInfo_7;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, MFT_OUTPUT_STREAM_INFO*, HRESULT> GetOutputStreamInfo_8;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, IMFAttributes**, HRESULT> GetAttributes_9;
        internal void* GetInputStreamAttributes_10;
        internal void* GetOutputStreamAttributes_11;
        internal void* DeleteInputStream_12;
        internal void* AddInputStreams_13;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint, IMFMediaType**, HRESULT> GetInputAvailableType_14;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint, IMFMediaType**, HRESULT> GetOutputAvailableType_15;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType*, uint, HRESULT> SetInputType_16;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType*, uint, HRESULT> SetOutputType_17;
        internal void* GetInputCurrentType_18;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType**, HRESULT> GetOutputCurrentType_19;
        internal void* GetInputStatus_20;
        internal void* GetOutputStatus_21;
        internal void* SetOutputBounds_22;
        internal void* ProcessEvent_23;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, MFT_MESSAGE_TYPE, nuint, HRESULT> ProcessMessage_24;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFSample*, uint, HRESULT> ProcessInput_25;
        internal delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint, MFT_OUTPUT_DATA_BUFFER*, uint*, HRESULT> ProcessOutput_26;
    }

    /// <summary>
    /// A runtime-marshaled declaration of the same interface, listing the transform methods in
    /// vtable order after IUnknown; PreserveSig keeps each HRESULT as a return value instead of
    /// turning failures into exceptions.
    /// </summary>
    [ComImport]
    [Guid("BF94C121-5B05-4E6F-8000-BA598961414D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT GetStreamLimits(uint* pdwInputMinimum, uint* pdwInputMaximum, uint* pdwOutputMinimum, uint* pdwOutputMaximum);

        [PreserveSig]
        HRESULT GetStreamCount(uint* pcInputStreams, uint* pcOutputStreams);

        [PreserveSig]
        HRESULT GetStreamIDs(uint dwInputIDArraySize, uint* pdwInputIDs, uint dwOutputIDArraySize, uint* pdwOutputIDs);

        [PreserveSig]
        HRESULT GetInputStreamInfo(uint dwInputStreamID, MFT_INPUT_STREAM_INFO* pStreamInfo);

        [PreserveSig]
        HRESULT GetOutputStreamInfo(uint dwOutputStreamID, MFT_OUTPUT_STREAM_INFO* pStreamInfo);

        [PreserveSig]
        HRESULT GetAttributes(IMFAttributes** pAttributes);

        [PreserveSig]
        HRESULT GetInputStreamAttributes(uint dwInputStreamID, IMFAttributes** pAttributes);

        [PreserveSig]
        HRESULT GetOutputStreamAttributes(uint dwOutputStreamID, IMFAttributes** pAttributes);

        [PreserveSig]
        HRESULT DeleteInputStream(uint dwStreamID);

        [PreserveSig]
        HRESULT AddInputStreams(uint cStreams, uint* adwStreamIDs);

        [PreserveSig]
        HRESULT GetInputAvailableType(uint dwInputStreamID, uint dwTypeIndex, IMFMediaType** ppType);

        [PreserveSig]
        HRESULT GetOutputAvailableType(uint dwOutputStreamID, uint dwTypeIndex, IMFMediaType** ppType);

        [PreserveSig]
        HRESULT SetInputType(uint dwInputStreamID, IMFMediaType* pType, uint dwFlags);

        [PreserveSig]
        HRESULT SetOutputType(uint dwOutputStreamID, IMFMediaType* pType, uint dwFlags);

        [PreserveSig]
        HRESULT GetInputCurrentType(uint dwInputStreamID, IMFMediaType** ppType);

        [PreserveSig]
        HRESULT GetOutputCurrentType(uint dwOutputStreamID, IMFMediaType** ppType);

        [PreserveSig]
        HRESULT GetInputStatus(uint dwInputStreamID, uint* pdwFlags);

        [PreserveSig]
        HRESULT GetOutputStatus(uint* pdwFlags);

        [PreserveSig]
        HRESULT SetOutputBounds(long hnsLowerBound, long hnsUpperBound);

        [PreserveSig]
        HRESULT ProcessEvent(uint dwInputStreamID, IMFMediaEvent* pEvent);

        [PreserveSig]
        HRESULT ProcessMessage(MFT_MESSAGE_TYPE eMessage, nuint ulParam);

        [PreserveSig]
        HRESULT ProcessInput(uint dwInputStreamID, IMFSample* pSample, uint dwFlags);

        [PreserveSig]
        HRESULT ProcessOutput(uint dwFlags, uint cOutputBufferCount, MFT_OUTPUT_DATA_BUFFER* pOutputSamples, uint* pdwStatus);
    }
}
