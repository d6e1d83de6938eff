using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

#nullable enable
namespace Windows.Win32.Graphics.Direct3D11;
[Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct ID3D11Multithread : IVTable<ID3D11Multithread, ID3D11Multithread.Vtbl>, IVTable, IComIID
{
    internal static readonly Guid IID_Guid = new Guid(0x9B7E4E00, 0x342C, 0x4106, 0xA1, 0x9F, 0x4F, 0x27, 0x04, 0xF6, 0x89, 0xF0);

    private void** lpVtbl;

    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        var __uuid = typeof(T).GUID;
        void* __ppvObject_native;
        var __result = QueryInterface(&__uuid, &__ppvObject_native);
        ppvObject = (T*)__ppvObject_native;
        return __result;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void Enter(ID3D11Multithread* pThis)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11Multithread, Interface>(pThis, out Interface? __target);
            __hr.ThrowOnFailure();
            __target.Enter();
        }
        catch (Exception ex)
        {
            Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", ex);
            throw;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void Leave(ID3D11Multithread* pThis)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11Multithread, Interface>(pThis, out Interface? __target);
            __hr.ThrowOnFailure();
            __target.Leave();
        }
        catch (Exception ex)
        {
            Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", ex);
            throw;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static Windows.Win32.Foundation.BOOL SetMultithreadProtected(ID3D11Multithread* pThis, Windows.Win32.Foundation.BOOL bMTProtect)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11Multithread, Interface>(pThis, out Interface? __target);
            __hr.ThrowOnFailure();
            return __target.SetMultithreadProtected(bMTProtect);
        }
        catch (Exception ex)
        {
            Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", ex);
            throw;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static Windows.Win32.Foundation.BOOL GetMultithreadProtected(ID3D11Multithread* pThis)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11Multithread, Interface>(pThis, out Interface? __target);
            __hr.ThrowOnFailure();
            return __target.GetMultithreadProtected();
        }
        catch (Exception ex)
        {
            Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", ex);
            throw;
        }
    }

    [ComImport]
    [Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        void Enter();

        [PreserveSig]
        void Leave();

        [PreserveSig]
        Windows.Win32.Foundation.BOOL SetMultithreadProtected(Windows.Win32.Foundation.BOOL bMTProtect);

        [PreserveSig]
        Windows.Win32.Foundation.BOOL GetMultithreadProtected();
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, void> Enter_4;
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, void> Leave_5;
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, Windows.Win32.Foundation.BOOL, Windows.Win32.Foundation.BOOL> SetMultithreadProtected_6;
        internal delegate* unmanaged[Stdcall]<ID3D11Multithread*, Windows.Win32.Foundation.BOOL> GetMultithreadProtected_7;
    }
}
