using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;
using static Windows.Win32.PInvoke;

namespace Windows.Win32.Media.MediaFoundation;

[Guid("97EC2EA4-0E42-4937-97AC-9D6D328824E1")]
[SupportedOSPlatform("windows6.0.6000")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct IMFShutdown : IVTable<IMFShutdown, IMFShutdown.Vtbl>, IVTable, IComIID
{
    private unsafe void** lpVtbl;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("97EC2EA4-0E42-4937-97AC-9D6D328824E1")]
    [SupportedOSPlatform("windows6.0.6000")]
    internal unsafe interface Interface
    {
        [PreserveSig]
        HRESULT Shutdown();
        [PreserveSig]
        HRESULT GetShutdownStatus(MFSHUTDOWN_STATUS* pStatus);
    }

    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0x97EC2EA4, 0x0E42, 0x4937, 0x97, 0xAC, 0x9D, 0x6D, 0x32, 0x88, 0x24, 0xE1);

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
    private static unsafe HRESULT Shutdown(
        IMFShutdown* pThis)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFShutdown, IMFShutdown.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.Shutdown();
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe HRESULT GetShutdownStatus(
        IMFShutdown* pThis,
        MFSHUTDOWN_STATUS* pStatus)
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IMFShutdown, IMFShutdown.Interface>(pThis, out var unwrapped);
            if (hr.Failed)
            {
                return hr;
            }

            return unwrapped.GetShutdownStatus(pStatus);
        }
        catch (Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetShutdownStatus(out MFSHUTDOWN_STATUS pStatus)
    {
        fixed (MFSHUTDOWN_STATUS* pStatus_local = &pStatus)
            return this.GetShutdownStatus(pStatus_local);
    }

    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFShutdown*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFShutdown*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFShutdown*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT Shutdown()
        => ((Vtbl*)lpVtbl)->Shutdown_4((IMFShutdown*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT GetShutdownStatus(MFSHUTDOWN_STATUS* pStatus)
        => ((Vtbl*)lpVtbl)->GetShutdownStatus_5((IMFShutdown*)Unsafe.AsPointer(ref this), pStatus);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->Shutdown_4 = &Shutdown;
        vtable->GetShutdownStatus_5 = &GetShutdownStatus;
    }

    internal struct Vtbl
    {
        internal unsafe delegate* unmanaged[Stdcall]<IMFShutdown*, Guid*, void**, HRESULT> QueryInterface_1;
        internal unsafe delegate* unmanaged[Stdcall]<IMFShutdown*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<IMFShutdown*, uint> Release_3;
        internal unsafe delegate* unmanaged[Stdcall]<IMFShutdown*, HRESULT> Shutdown_4;
        internal unsafe delegate* unmanaged[Stdcall]<IMFShutdown*, MFSHUTDOWN_STATUS*, HRESULT> GetShutdownStatus_5;
    }
}
