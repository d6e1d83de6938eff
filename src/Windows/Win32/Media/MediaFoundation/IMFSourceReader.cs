using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.Media;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;
using HRESULT = Windows.Win32.Foundation.HRESULT;
using HANDLE = Windows.Win32.Foundation.HANDLE;
using Windows.Win32;
using static Windows.Win32.PInvoke;

namespace Windows.Win32.Media.MediaFoundation;

[Guid("70AE66F2-C809-4E4F-8915-BDCB406B7993")]
[SupportedOSPlatform("windows6.1")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct IMFSourceReader : IVTable<IMFSourceReader, IMFSourceReader.Vtbl>, IVTable, IComIID
{
    private unsafe void** lpVtbl;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("70AE66F2-C809-4E4F-8915-BDCB406B7993")]
    [SupportedOSPlatform("windows6.1")]
    internal unsafe interface Interface
    {
        [PreserveSig]
        HRESULT GetStreamSelection(uint dwStreamIndex, BOOL* pfSelected);
        [PreserveSig]
        HRESULT SetStreamSelection(uint dwStreamIndex, BOOL fSelected);
        [PreserveSig]
        HRESULT GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, IMFMediaType** ppMediaType);
        [PreserveSig]
        HRESULT GetCurrentMediaType(uint dwStreamIndex, IMFMediaType** ppMediaType);
        [PreserveSig]
        HRESULT SetCurrentMediaType(uint dwStreamIndex, [Optional] uint* pdwReserved, IMFMediaType* pMediaType);
        [PreserveSig]
        HRESULT SetCurrentPosition(Guid* guidTimeFormat, PROPVARIANT* varPosition);
        [PreserveSig]
        HRESULT ReadSample(uint dwStreamIndex, uint dwControlFlags, [Optional] uint* pdwActualStreamIndex, [Optional] uint* pdwStreamFlags, [Optional] long* pllTimestamp, [Optional] IMFSample** ppSample);
        [PreserveSig]
        HRESULT Flush(uint dwStreamIndex);
        [PreserveSig]
        HRESULT GetServiceForStream(uint dwStreamIndex, Guid* guidService, Guid* riid, void** ppvObject);
        [PreserveSig]
        HRESULT GetPresentationAttribute(uint dwStreamIndex, Guid* guidAttribute, PROPVARIANT* pvarAttribute);
    }

    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0x70AE66F2, 0xC809, 0x4E4F, 0x89, 0x15, 0xBD, 0xCB, 0x40, 0x6B, 0x79, 0x93);

    internal unsafe HRESULT QueryInterface<T>(
        out T* ppvObject)
        where T : unmanaged
    {
        Guid riid = typeof(T).GUID;
        void* _ppvObject;
        HRESULT _result = QueryInterface(
            (Guid*)Unsafe.AsPointer(ref riid),
            &_ppvObject);
        ppvObject = (T*)_ppvObject;
        return _result;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT GetStreamSelection(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        BOOL* pfSelected)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetStreamSelection(dwStreamIndex, pfSelected);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT SetStreamSelection(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        BOOL fSelected)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetStreamSelection(dwStreamIndex, fSelected);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT GetNativeMediaType(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        uint dwMediaTypeIndex,
        IMFMediaType** ppMediaType)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetNativeMediaType(dwStreamIndex, dwMediaTypeIndex, ppMediaType);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT GetCurrentMediaType(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        IMFMediaType** ppMediaType)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetCurrentMediaType(dwStreamIndex, ppMediaType);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT SetCurrentMediaType(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        [Optional] uint* pdwReserved,
        IMFMediaType* pMediaType)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetCurrentMediaType(dwStreamIndex, pdwReserved, pMediaType);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT SetCurrentPosition(
        IMFSourceReader* pThis,
        Guid* guidTimeFormat,
        PROPVARIANT* varPosition)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.SetCurrentPosition(guidTimeFormat, varPosition);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT ReadSample(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        uint dwControlFlags,
        [Optional] uint* pdwActualStreamIndex,
        [Optional] uint* pdwStreamFlags,
        [Optional] long* pllTimestamp,
        [Optional] IMFSample** ppSample)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.ReadSample(dwStreamIndex, dwControlFlags, pdwActualStreamIndex, pdwStreamFlags, pllTimestamp, ppSample);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT Flush(
        IMFSourceReader* pThis,
        uint dwStreamIndex)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.Flush(dwStreamIndex);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT GetServiceForStream(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        Guid* guidService,
        Guid* riid,
        void** ppvObject)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetServiceForStream(dwStreamIndex, guidService, riid, ppvObject);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT GetPresentationAttribute(
        IMFSourceReader* pThis,
        uint dwStreamIndex,
        Guid* guidAttribute,
        PROPVARIANT* pvarAttribute)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFSourceReader, IMFSourceReader.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetPresentationAttribute(dwStreamIndex, guidAttribute, pvarAttribute);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetStreamSelection(
        uint dwStreamIndex,
        out BOOL pfSelected)
    {
        fixed (BOOL* pfSelected_local = &pfSelected)
            return this.GetStreamSelection(dwStreamIndex, pfSelected_local);
    }

    internal unsafe HRESULT SetCurrentMediaType(
        uint dwStreamIndex,
        IMFMediaType* pMediaType)
        => this.SetCurrentMediaType(dwStreamIndex, null, pMediaType);

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT SetCurrentPosition(
        in Guid guidTimeFormat,
        in PROPVARIANT varPosition)
    {
        fixed (PROPVARIANT* varPosition_local = &varPosition)
        {
            fixed (Guid* guidTimeFormat_local = &guidTimeFormat)
                return this.SetCurrentPosition(guidTimeFormat_local, varPosition_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT ReadSample(
        uint dwStreamIndex,
        uint dwControlFlags,
        out uint pdwActualStreamIndex,
        out uint pdwStreamFlags,
        out long pllTimestamp,
        [Optional] IMFSample** ppSample)
    {
        fixed (long* pllTimestamp_local = &pllTimestamp)
        {
            fixed (uint* pdwStreamFlags_local = &pdwStreamFlags)
            {
                fixed (uint* pdwActualStreamIndex_local = &pdwActualStreamIndex)
                    return this.ReadSample(dwStreamIndex, dwControlFlags, pdwActualStreamIndex_local, pdwStreamFlags_local, pllTimestamp_local, ppSample);
            }
        }
    }

    internal unsafe HRESULT ReadSample(
        uint dwStreamIndex,
        uint dwControlFlags)
        => this.ReadSample(dwStreamIndex, dwControlFlags, null, null, null, null);

    internal unsafe HRESULT GetServiceForStream<T>(
        uint dwStreamIndex,
        in Guid guidService,
        out T* ppvObject)
        where T : unmanaged
    {
        fixed (Guid* guidService_local = &guidService)
        {
            Guid riid = typeof(T).GUID;
            void* _ppvObject;
            HRESULT _result = this.GetServiceForStream(
                dwStreamIndex,
                guidService_local,
                (Guid*)Unsafe.AsPointer(ref riid),
                &_ppvObject);
            ppvObject = (T*)_ppvObject;
            return _result;
        }
    }

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetPresentationAttribute(
        uint dwStreamIndex,
        in Guid guidAttribute,
        out PROPVARIANT pvarAttribute)
    {
        fixed (PROPVARIANT* pvarAttribute_local = &pvarAttribute)
        {
            fixed (Guid* guidAttribute_local = &guidAttribute)
                return this.GetPresentationAttribute(dwStreamIndex, guidAttribute_local, pvarAttribute_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, out IMFMediaType* ppMediaType)
    {
        fixed (IMFMediaType** ppMediaType_local = &ppMediaType)
            return this.GetNativeMediaType(dwStreamIndex, dwMediaTypeIndex, ppMediaType_local);
    }

    internal unsafe HRESULT ReadSample(uint dwStreamIndex, uint dwControlFlags, out uint pdwActualStreamIndex, out uint pdwStreamFlags, out long pllTimestamp, out IMFSample* ppSample)
    {
        fixed (IMFSample** ppSample_local = &ppSample)
            return this.ReadSample(dwStreamIndex, dwControlFlags, out pdwActualStreamIndex, out pdwStreamFlags, out pllTimestamp, ppSample_local);
    }

    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFSourceReader*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFSourceReader*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFSourceReader*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT GetStreamSelection(uint dwStreamIndex, BOOL* pfSelected)
        => ((Vtbl*)lpVtbl)->GetStreamSelection_4((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, pfSelected);

    internal unsafe HRESULT SetStreamSelection(uint dwStreamIndex, BOOL fSelected)
        => ((Vtbl*)lpVtbl)->SetStreamSelection_5((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, fSelected);

    internal unsafe HRESULT GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, IMFMediaType** ppMediaType)
        => ((Vtbl*)lpVtbl)->GetNativeMediaType_6((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, dwMediaTypeIndex, ppMediaType);

    internal unsafe HRESULT GetCurrentMediaType(uint dwStreamIndex, IMFMediaType** ppMediaType)
        => ((Vtbl*)lpVtbl)->GetCurrentMediaType_7((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, ppMediaType);

    internal unsafe HRESULT SetCurrentMediaType(uint dwStreamIndex, [Optional] uint* pdwReserved, IMFMediaType* pMediaType)
        => ((Vtbl*)lpVtbl)->SetCurrentMediaType_8((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, pdwReserved, pMediaType);

    internal unsafe HRESULT SetCurrentPosition(Guid* guidTimeFormat, PROPVARIANT* varPosition)
        => ((Vtbl*)lpVtbl)->SetCurrentPosition_9((IMFSourceReader*)Unsafe.AsPointer(ref this), guidTimeFormat, varPosition);

    internal unsafe HRESULT ReadSample(uint dwStreamIndex, uint dwControlFlags, [Optional] uint* pdwActualStreamIndex, [Optional] uint* pdwStreamFlags, [Optional] long* pllTimestamp, [Optional] IMFSample** ppSample)
        => ((Vtbl*)lpVtbl)->ReadSample_10((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, dwControlFlags, pdwActualStreamIndex, pdwStreamFlags, pllTimestamp, ppSample);

    internal unsafe HRESULT Flush(uint dwStreamIndex)
        => ((Vtbl*)lpVtbl)->Flush_11((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex);

    internal unsafe HRESULT GetServiceForStream(uint dwStreamIndex, Guid* guidService, Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->GetServiceForStream_12((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, guidService, riid, ppvObject);

    internal unsafe HRESULT GetPresentationAttribute(uint dwStreamIndex, Guid* guidAttribute, PROPVARIANT* pvarAttribute)
        => ((Vtbl*)lpVtbl)->GetPresentationAttribute_13((IMFSourceReader*)Unsafe.AsPointer(ref this), dwStreamIndex, guidAttribute, pvarAttribute);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->GetStreamSelection_4 = &GetStreamSelection;
        vtable->SetStreamSelection_5 = &SetStreamSelection;
        vtable->GetNativeMediaType_6 = &GetNativeMediaType;
        vtable->GetCurrentMediaType_7 = &GetCurrentMediaType;
        vtable->SetCurrentMediaType_8 = &SetCurrentMediaType;
        vtable->SetCurrentPosition_9 = &SetCurrentPosition;
        vtable->ReadSample_10 = &ReadSample;
        vtable->Flush_11 = &Flush;
        vtable->GetServiceForStream_12 = &GetServiceForStream;
        vtable->GetPresentationAttribute_13 = &GetPresentationAttribute;
    }

    internal struct Vtbl
    {
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, Guid*, void**, HRESULT> QueryInterface_1;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint> Release_3;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, BOOL*, HRESULT> GetStreamSelection_4;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, BOOL, HRESULT> SetStreamSelection_5;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, uint, IMFMediaType**, HRESULT> GetNativeMediaType_6;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, IMFMediaType**, HRESULT> GetCurrentMediaType_7;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, uint*, IMFMediaType*, HRESULT> SetCurrentMediaType_8;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, Guid*, PROPVARIANT*, HRESULT> SetCurrentPosition_9;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, uint, uint*, uint*, long*, IMFSample**, HRESULT> ReadSample_10;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, HRESULT> Flush_11;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, Guid*, Guid*, void**, HRESULT> GetServiceForStream_12;
        internal unsafe delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, Guid*, PROPVARIANT*, HRESULT> GetPresentationAttribute_13;
    }
}
