using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

#nullable enable
namespace Windows.Win32.Graphics.Direct3D11;
[Guid("E4819DDC-4CF0-4025-BD26-5DE82A3E07B7")]
[SupportedOSPlatform("windows6.1")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct ID3D11InputLayout : IVTable<ID3D11InputLayout, ID3D11InputLayout.Vtbl>, IVTable, IComIID
{
    internal static readonly Guid IID_Guid = new Guid(0xE4819DDC, 0x4CF0, 0x4025, 0xBD, 0x26, 0x5D, 0xE8, 0x2A, 0x3E, 0x07, 0xB7);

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
    private static void GetDevice(ID3D11InputLayout* pThis, ID3D11Device** ppDevice)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11InputLayout, Interface>(pThis, out Interface? __target);
            __hr.ThrowOnFailure();
            __target.GetDevice(ppDevice);
        }
        catch (Exception ex)
        {
            Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", ex);
            throw;
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT GetPrivateData(in Guid guid, ref uint pDataSize, Span<byte> pData = default)
    {
        fixed (byte* __localPData = &pData.GetPinnableReference())
        fixed (uint* __localPDataSize = &pDataSize)
        fixed (Guid* __localGuid = &guid)
        {
            var __result = this.GetPrivateData(__localGuid, __localPDataSize, __localPData);
            return __result;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT GetPrivateData(ID3D11InputLayout* pThis, Guid* guid, uint* pDataSize, [Optional] void* pData)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11InputLayout, Interface>(pThis, out Interface? __target);
            if(__hr.Failed)
            {
                return __hr;
            }
            return __target.GetPrivateData(guid, pDataSize, pData);
        }
        catch(Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    internal HRESULT SetPrivateData(in Guid guid, ReadOnlySpan<byte> pData = default)
    {
        fixed (byte* __localPData = &pData.GetPinnableReference())
        fixed (Guid* __localGuid = &guid)
        {
            var __result = this.SetPrivateData(__localGuid, (uint)pData.Length, __localPData);
            return __result;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetPrivateData(ID3D11InputLayout* pThis, Guid* guid, uint DataSize, [Optional] void* pData)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11InputLayout, Interface>(pThis, out Interface? __target);
            if(__hr.Failed)
            {
                return __hr;
            }
            return __target.SetPrivateData(guid, DataSize, pData);
        }
        catch(Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [OverloadResolutionPriority(1)]
    internal HRESULT SetPrivateDataInterface(in Guid guid, Windows.Win32.System.Com.IUnknown* pData = default)
    {
        fixed (Guid* __localGuid = &guid)
        {
            var __result = this.SetPrivateDataInterface(__localGuid, pData);
            return __result;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static HRESULT SetPrivateDataInterface(ID3D11InputLayout* pThis, Guid* guid, [Optional] Windows.Win32.System.Com.IUnknown* pData)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11InputLayout, Interface>(pThis, out Interface? __target);
            if(__hr.Failed)
            {
                return __hr;
            }
            return __target.SetPrivateDataInterface(guid, pData);
        }
        catch(Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [ComImport]
    [Guid("E4819DDC-4CF0-4025-BD26-5DE82A3E07B7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SupportedOSPlatform("windows6.1")]
    internal interface Interface : ID3D11DeviceChild.Interface
    {
        [PreserveSig]
        void GetDevice(ID3D11Device** ppDevice);

        [PreserveSig]
        HRESULT GetPrivateData(Guid* guid, uint* pDataSize, [Optional] void* pData);

        [PreserveSig]
        HRESULT SetPrivateData(Guid* guid, uint DataSize, [Optional] void* pData);

        [PreserveSig]
        HRESULT SetPrivateDataInterface(Guid* guid, [Optional] Windows.Win32.System.Com.IUnknown* pData);
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, ID3D11Device**, void> GetDevice_4;
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, Guid*, uint*, void*, HRESULT> GetPrivateData_5;
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, Guid*, uint, void*, HRESULT> SetPrivateData_6;
        internal delegate* unmanaged[Stdcall]<ID3D11InputLayout*, Guid*, Windows.Win32.System.Com.IUnknown*, HRESULT> SetPrivateDataInterface_7;
    }
}
