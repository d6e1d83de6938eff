using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.System.Com;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Graphics_Dxgi_IDXGISurface_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateData(this IDXGISurface.Interface @this, in Guid Name, ReadOnlySpan<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateData(Name_local, (uint)pData.Length, pData_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this IDXGISurface.Interface @this, in Guid Name, [Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateDataInterface(Name_local, pUnknown);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetPrivateData(this IDXGISurface.Interface @this, in Guid Name, ref uint pDataSize, Span<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (uint* pDataSize_local = &pDataSize)
        fixed (Guid* Name_local = &Name)
        {
            return @this.GetPrivateData(Name_local, pDataSize_local, pData_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetParent<T>(this IDXGISurface.Interface @this, out T* ppParent)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppParent_local;
        var __result = @this.GetParent(&__iid, &ppParent_local);
        ppParent = (T*)ppParent_local;
        return __result;
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetDevice<T>(this IDXGISurface.Interface @this, out T* ppDevice)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppDevice_local;
        var __result = @this.GetDevice(&__iid, &ppDevice_local);
        ppDevice = (T*)ppDevice_local;
        return __result;
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetDesc(this IDXGISurface.Interface @this, out DXGI_SURFACE_DESC pDesc)
    {
        fixed (DXGI_SURFACE_DESC* pDesc_local = &pDesc)
        {
            return @this.GetDesc(pDesc_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT Map(this IDXGISurface.Interface @this, out DXGI_MAPPED_RECT pLockedRect, DXGI_MAP_FLAGS MapFlags)
    {
        fixed (DXGI_MAPPED_RECT* pLockedRect_local = &pLockedRect)
        {
            return @this.Map(pLockedRect_local, MapFlags);
        }
    }
}
