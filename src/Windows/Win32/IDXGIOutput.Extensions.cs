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
internal static unsafe partial class Graphics_Dxgi_IDXGIOutput_Extensions
{
    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateData(this IDXGIOutput.Interface @this, in Guid Name, ReadOnlySpan<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateData(Name_local, (uint)pData.Length, pData_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(this IDXGIOutput.Interface @this, in Guid Name, [Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        fixed (Guid* Name_local = &Name)
        {
            return @this.SetPrivateDataInterface(Name_local, pUnknown);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetPrivateData(this IDXGIOutput.Interface @this, in Guid Name, ref uint pDataSize, Span<byte> pData)
    {
        fixed (byte* pData_local = &pData.GetPinnableReference())
        fixed (uint* pDataSize_local = &pDataSize)
        fixed (Guid* Name_local = &Name)
        {
            return @this.GetPrivateData(Name_local, pDataSize_local, pData_local);
        }
    }

    [OverloadResolutionPriority(1)]
    internal static global::Windows.Win32.Foundation.HRESULT GetParent<T>(this IDXGIOutput.Interface @this, out T* ppParent)
        where T : unmanaged
    {
        Guid __iid = typeof(T).GUID;
        void* ppParent_local;
        var __result = @this.GetParent(&__iid, &ppParent_local);
        ppParent = (T*)ppParent_local;
        return __result;
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetDesc(this IDXGIOutput.Interface @this, out DXGI_OUTPUT_DESC pDesc)
    {
        fixed (DXGI_OUTPUT_DESC* pDesc_local = &pDesc)
        {
            return @this.GetDesc(pDesc_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetDisplayModeList(this IDXGIOutput.Interface @this, DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [Optional] Span<DXGI_MODE_DESC> pDesc)
    {
        fixed (DXGI_MODE_DESC* pDesc_local = &pDesc.GetPinnableReference())
        fixed (uint* pNumModes_local = &pNumModes)
        {
            return @this.GetDisplayModeList(EnumFormat, Flags, pNumModes_local, pDesc_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(this IDXGIOutput.Interface @this, in DXGI_MODE_DESC pModeToMatch, out DXGI_MODE_DESC pClosestMatch, [Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        fixed (DXGI_MODE_DESC* pClosestMatch_local = &pClosestMatch)
        fixed (DXGI_MODE_DESC* pModeToMatch_local = &pModeToMatch)
        {
            return @this.FindClosestMatchingMode(pModeToMatch_local, pClosestMatch_local, pConcernedDevice);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(this IDXGIOutput.Interface @this, out DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps)
    {
        fixed (DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps_local = &pGammaCaps)
        {
            return @this.GetGammaControlCapabilities(pGammaCaps_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT SetGammaControl(this IDXGIOutput.Interface @this, in DXGI_GAMMA_CONTROL pArray)
    {
        fixed (DXGI_GAMMA_CONTROL* pArray_local = &pArray)
        {
            return @this.SetGammaControl(pArray_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetGammaControl(this IDXGIOutput.Interface @this, out DXGI_GAMMA_CONTROL pArray)
    {
        fixed (DXGI_GAMMA_CONTROL* pArray_local = &pArray)
        {
            return @this.GetGammaControl(pArray_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetFrameStatistics(this IDXGIOutput.Interface @this, out DXGI_FRAME_STATISTICS pStats)
    {
        fixed (DXGI_FRAME_STATISTICS* pStats_local = &pStats)
        {
            return @this.GetFrameStatistics(pStats_local);
        }
    }
}
