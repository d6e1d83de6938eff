using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.System.Com;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Graphics_Dxgi_IDXGIResource_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateData(this IDXGIResource.Interface @this, in Guid Name, ReadOnlySpan<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateData(Name_local, (uint)pData.Length, pData_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this IDXGIResource.Interface @this, in Guid Name, [Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateDataInterface(Name_local, pUnknown);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetPrivateData(this IDXGIResource.Interface @this, in Guid Name, ref uint pDataSize, Span<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (uint* pDataSize_local = &pDataSize)
        fixed (Guid* Name_local = &Name)
        {
            return @this.GetPrivateData(Name_local, pDataSize_local, pData_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetParent<T>(this IDXGIResource.Interface @this, out T* ppParent)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppParent_local;
        var __result = @this.GetParent(&__iid, &ppParent_local);
        ppParent = (T*)ppParent_local;
        return __result;
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetDevice<T>(this IDXGIResource.Interface @this, out T* ppDevice)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppDevice_local;
        var __result = @this.GetDevice(&__iid, &ppDevice_local);
        ppDevice = (T*)ppDevice_local;
        return __result;
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetSharedHandle(this IDXGIResource.Interface @this, out global::Windows.Win32.Foundation.HANDLE pSharedHandle)
    {
        fixed (global::Windows.Win32.Foundation.HANDLE* pSharedHandle_local = &pSharedHandle)
        {
            return @this.GetSharedHandle(pSharedHandle_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetUsage(this IDXGIResource.Interface @this, out DXGI_USAGE pUsage)
    {
        fixed (DXGI_USAGE* pUsage_local = &pUsage)
        {
            return @this.GetUsage(pUsage_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetEvictionPriority(this IDXGIResource.Interface @this, out DXGI_RESOURCE_PRIORITY pEvictionPriority)
    {
        fixed (DXGI_RESOURCE_PRIORITY* pEvictionPriority_local = &pEvictionPriority)
        {
            return @this.GetEvictionPriority(pEvictionPriority_local);
        }
    }
}
