using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.System.Com;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Graphics_Dxgi_IDXGISwapChain_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateData(this IDXGISwapChain.Interface @this, in Guid Name, ReadOnlySpan<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateData(Name_local, (uint)pData.Length, pData_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this IDXGISwapChain.Interface @this, in Guid Name, [Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateDataInterface(Name_local, pUnknown);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetPrivateData(this IDXGISwapChain.Interface @this, in Guid Name, ref uint pDataSize, Span<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (uint* pDataSize_local = &pDataSize)
        fixed (Guid* Name_local = &Name)
        {
            return @this.GetPrivateData(Name_local, pDataSize_local, pData_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetParent<T>(this IDXGISwapChain.Interface @this, out T* ppParent)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppParent_local;
        var __result = @this.GetParent(&__iid, &ppParent_local);
        ppParent = (T*)ppParent_local;
        return __result;
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetDevice<T>(this IDXGISwapChain.Interface @this, out T* ppDevice)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppDevice_local;
        var __result = @this.GetDevice(&__iid, &ppDevice_local);
        ppDevice = (T*)ppDevice_local;
        return __result;
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetBuffer<T>(this IDXGISwapChain.Interface @this, uint Buffer, out T* ppSurface)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppSurface_local;
        var __result = @this.GetBuffer(Buffer, &__iid, &ppSurface_local);
        ppSurface = (T*)ppSurface_local;
        return __result;
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetFullscreenState(this IDXGISwapChain.Interface @this, out global::Windows.Win32.Foundation.BOOL pFullscreen, [Optional] IDXGIOutput** ppTarget)
    {
        fixed (global::Windows.Win32.Foundation.BOOL* pFullscreen_local = &pFullscreen)
        {
            return @this.GetFullscreenState(pFullscreen_local, ppTarget);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetFullscreenState(this IDXGISwapChain.Interface @this)
    {
        return @this.GetFullscreenState(null, null);
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetDesc(this IDXGISwapChain.Interface @this, out DXGI_SWAP_CHAIN_DESC pDesc)
    {
        fixed (DXGI_SWAP_CHAIN_DESC* pDesc_local = &pDesc)
        {
            return @this.GetDesc(pDesc_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT ResizeTarget(this IDXGISwapChain.Interface @this, in DXGI_MODE_DESC pNewTargetParameters)
    {
        fixed (DXGI_MODE_DESC* pNewTargetParameters_local = &pNewTargetParameters)
        {
            return @this.ResizeTarget(pNewTargetParameters_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetFrameStatistics(this IDXGISwapChain.Interface @this, out DXGI_FRAME_STATISTICS pStats)
    {
        fixed (DXGI_FRAME_STATISTICS* pStats_local = &pStats)
        {
            return @this.GetFrameStatistics(pStats_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetLastPresentCount(this IDXGISwapChain.Interface @this, out uint pLastPresentCount)
    {
        fixed (uint* pLastPresentCount_local = &pLastPresentCount)
        {
            return @this.GetLastPresentCount(pLastPresentCount_local);
        }
    }
}
