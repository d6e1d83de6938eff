using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

#nullable enable
namespace Windows.Win32.Graphics.Direct3D11;
[Guid("EA82E40D-51DC-4F33-93D4-DB7C9125AE8C")]
[SupportedOSPlatform("windows6.1")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct ID3D11PixelShader : IVTable<ID3D11PixelShader, ID3D11PixelShader.Vtbl>, IVTable, IComIID
{
    internal static readonly Guid IID_Guid = new Guid(0xEA82E40D, 0x51DC, 0x4F33, 0x93, 0xD4, 0xDB, 0x7C, 0x91, 0x25, 0xAE, 0x8C);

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
    private static void GetDevice(ID3D11PixelShader* pThis, ID3D11Device** ppDevice)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11PixelShader, Interface>(pThis, out Interface? __target);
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
    private static HRESULT GetPrivateData(ID3D11PixelShader* pThis, Guid* guid, uint* pDataSize, [Optional] void* pData)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11PixelShader, Interface>(pThis, out Interface? __target);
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
    private static HRESULT SetPrivateData(ID3D11PixelShader* pThis, Guid* guid, uint DataSize, [Optional] void* pData)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11PixelShader, Interface>(pThis, out Interface? __target);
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
    private static HRESULT SetPrivateDataInterface(ID3D11PixelShader* pThis, Guid* guid, [Optional] Windows.Win32.System.Com.IUnknown* pData)
    {
        try
        {
            HRESULT __hr = ComHelpers.UnwrapCCW<ID3D11PixelShader, Interface>(pThis, out Interface? __target);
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
    [Guid("EA82E40D-51DC-4F33-93D4-DB7C9125AE8C")]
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
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, ID3D11Device**, void> GetDevice_4;
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, Guid*, uint*, void*, HRESULT> GetPrivateData_5;
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, Guid*, uint, void*, HRESULT> SetPrivateData_6;
        internal delegate* unmanaged[Stdcall]<ID3D11PixelShader*, Guid*, Windows.Win32.System.Com.IUnknown*, HRESULT> SetPrivateDataInterface_7;
    }
}
