using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Guid("DC7DCA35-2196-414D-9F53-617884032A60")]
[SupportedOSPlatform("windows10.0.10240")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct IDXGIOutput4 : IVTable<IDXGIOutput4, IDXGIOutput4.Vtbl>, IVTable, IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xDC7DCA35, 0x2196, 0x414D, 0x9F, 0x53, 0x61, 0x78, 0x84, 0x03, 0x2A, 0x60);

    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        var __iid = typeof(T).GUID;
        void* __ppvObject;
        var __result = this.QueryInterface(&__iid, &__ppvObject);
        ppvObject = (T*)__ppvObject;
        return __result;
    }

    internal HRESULT SetPrivateData(in Guid Name, ReadOnlySpan<byte> pData)
    {
        fixed (byte* __pinned__pData = &pData.GetPinnableReference())
        fixed (Guid* peName = &Name)
        {
            return this.SetPrivateData(peName, (uint)(pData.Length), __pinned__pData);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetPrivateData(IDXGIOutput4* pThis, Guid* Name, uint DataSize, void* pData)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.SetPrivateData(Name, DataSize, pData);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT SetPrivateDataInterface(in Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        fixed (Guid* peName = &Name)
        {
            return this.SetPrivateDataInterface(peName, pUnknown);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetPrivateDataInterface(IDXGIOutput4* pThis, Guid* Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.SetPrivateDataInterface(Name, pUnknown);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetPrivateData(in Guid Name, ref uint pDataSize, global::System.Span<byte> pData)
    {
        fixed (byte* __pinned__pData = &pData.GetPinnableReference())
        fixed (uint* __pinned__pDataSize = &pDataSize)
        fixed (Guid* peName = &Name)
        {
            return this.GetPrivateData(peName, __pinned__pDataSize, __pinned__pData);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetPrivateData(IDXGIOutput4* pThis, Guid* Name, uint* pDataSize, void* pData)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetPrivateData(Name, pDataSize, pData);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    internal HRESULT GetParent<T>(out T* ppParent)
        where T : unmanaged
    {
        var __iid = typeof(T).GUID;
        void* __ppParent;
        var __result = this.GetParent(&__iid, &__ppParent);
        ppParent = (T*)__ppParent;
        return __result;
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetParent(IDXGIOutput4* pThis, Guid* riid, void** ppParent)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetParent(riid, ppParent);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetDesc(out DXGI_OUTPUT_DESC pDesc)
    {
        fixed (DXGI_OUTPUT_DESC* peDesc = &pDesc)
        {
            return this.GetDesc(peDesc);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetDesc(IDXGIOutput4* pThis, DXGI_OUTPUT_DESC* pDesc)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetDesc(pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetDisplayModeList(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC> pDesc)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* __pinned__pDesc = &pDesc.GetPinnableReference())
        fixed (uint* __pinned__pNumModes = &pNumModes)
        {
            return this.GetDisplayModeList(EnumFormat, Flags, __pinned__pNumModes, __pinned__pDesc);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetDisplayModeList(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetDisplayModeList(EnumFormat, Flags, pNumModes, pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT FindClosestMatchingMode(in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pModeToMatch, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* __pinned__pClosestMatch = &pClosestMatch)
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* peModeToMatch = &pModeToMatch)
        {
            return this.FindClosestMatchingMode(peModeToMatch, __pinned__pClosestMatch, pConcernedDevice);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT FindClosestMatchingMode(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.FindClosestMatchingMode(pModeToMatch, pClosestMatch, pConcernedDevice);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT WaitForVBlank(IDXGIOutput4* pThis)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.WaitForVBlank();
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT TakeOwnership(IDXGIOutput4* pThis, global::Windows.Win32.System.Com.IUnknown* pDevice, BOOL Exclusive)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.TakeOwnership(pDevice, Exclusive);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static void ReleaseOwnership(IDXGIOutput4* pThis)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            __result.ThrowOnFailure();
            __managedThis.ReleaseOwnership();
        }
        catch (global::System.Exception __exception)
        {
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
            throw;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetGammaControlCapabilities(out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* peGammaCaps = &pGammaCaps)
        {
            return this.GetGammaControlCapabilities(peGammaCaps);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetGammaControlCapabilities(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetGammaControlCapabilities(pGammaCaps);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT SetGammaControl(in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* peArray = &pArray)
        {
            return this.SetGammaControl(peArray);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetGammaControl(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.SetGammaControl(pArray);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetGammaControl(out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* peArray = &pArray)
        {
            return this.GetGammaControl(peArray);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetGammaControl(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetGammaControl(pArray);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT SetDisplaySurface(IDXGIOutput4* pThis, IDXGISurface* pScanoutSurface)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.SetDisplaySurface(pScanoutSurface);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetDisplaySurfaceData(IDXGIOutput4* pThis, IDXGISurface* pDestination)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetDisplaySurfaceData(pDestination);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetFrameStatistics(out DXGI_FRAME_STATISTICS pStats)
    {
        fixed (DXGI_FRAME_STATISTICS* peStats = &pStats)
        {
            return this.GetFrameStatistics(peStats);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetFrameStatistics(IDXGIOutput4* pThis, DXGI_FRAME_STATISTICS* pStats)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetFrameStatistics(pStats);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetDisplayModeList1(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<DXGI_MODE_DESC1> pDesc)
    {
        fixed (DXGI_MODE_DESC1* __pinned__pDesc = &pDesc.GetPinnableReference())
        fixed (uint* __pinned__pNumModes = &pNumModes)
        {
            return this.GetDisplayModeList1(EnumFormat, Flags, __pinned__pNumModes, __pinned__pDesc);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetDisplayModeList1(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] DXGI_MODE_DESC1* pDesc)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetDisplayModeList1(EnumFormat, Flags, pNumModes, pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT FindClosestMatchingMode1(in DXGI_MODE_DESC1 pModeToMatch, out DXGI_MODE_DESC1 pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        fixed (DXGI_MODE_DESC1* peClosestMatch = &pClosestMatch)
        fixed (DXGI_MODE_DESC1* peModeToMatch = &pModeToMatch)
        {
            return this.FindClosestMatchingMode1(peModeToMatch, peClosestMatch, pConcernedDevice);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT FindClosestMatchingMode1(IDXGIOutput4* pThis, DXGI_MODE_DESC1* pModeToMatch, DXGI_MODE_DESC1* pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.FindClosestMatchingMode1(pModeToMatch, pClosestMatch, pConcernedDevice);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT GetDisplaySurfaceData1(IDXGIOutput4* pThis, IDXGIResource* pDestination)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.GetDisplaySurfaceData1(pDestination);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT DuplicateOutput(IDXGIOutput4* pThis, global::Windows.Win32.System.Com.IUnknown* pDevice, IDXGIOutputDuplication** ppOutputDuplication)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.DuplicateOutput(pDevice, ppOutputDuplication);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static BOOL SupportsOverlays(IDXGIOutput4* pThis)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            __result.ThrowOnFailure();
            return __managedThis.SupportsOverlays();
        }
        catch (global::System.Exception __exception)
        {
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
            throw;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT CheckOverlaySupport(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, out uint pFlags)
    {
        fixed (uint* peFlags = &pFlags)
        {
            return this.CheckOverlaySupport(EnumFormat, pConcernedDevice, peFlags);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT CheckOverlaySupport(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.CheckOverlaySupport(EnumFormat, pConcernedDevice, pFlags);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT CheckOverlayColorSpaceSupport(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, out uint pFlags)
    {
        fixed (uint* peFlags = &pFlags)
        {
            return this.CheckOverlayColorSpaceSupport(Format, ColorSpace, pConcernedDevice, peFlags);
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static HRESULT CheckOverlayColorSpaceSupport(IDXGIOutput4* pThis, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput4, Interface>(pThis, out var __managedThis);
            if (__result.Failed)
            {
                return __result;
            }

            return __managedThis.CheckOverlayColorSpaceSupport(Format, ColorSpace, pConcernedDevice, pFlags);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("DC7DCA35-2196-414D-9F53-617884032A60")]
    [global::System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240")]
    internal unsafe interface Interface : IDXGIOutput3.Interface, IDXGIOutput2.Interface, IDXGIOutput1.Interface, IDXGIOutput.Interface, IDXGIObject.Interface
    {
        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT SetPrivateData(Guid* Name, uint DataSize, void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT SetPrivateDataInterface(Guid* Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetPrivateData(Guid* Name, uint* pDataSize, void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetParent(Guid* riid, void** ppParent);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetDesc(DXGI_OUTPUT_DESC* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetDisplayModeList(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT FindClosestMatchingMode(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT WaitForVBlank();

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT TakeOwnership(global::Windows.Win32.System.Com.IUnknown* pDevice, BOOL Exclusive);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        new void ReleaseOwnership();

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetGammaControlCapabilities(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT SetGammaControl(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetGammaControl(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT SetDisplaySurface(IDXGISurface* pScanoutSurface);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetDisplaySurfaceData(IDXGISurface* pDestination);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetFrameStatistics(DXGI_FRAME_STATISTICS* pStats);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetDisplayModeList1(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] DXGI_MODE_DESC1* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT FindClosestMatchingMode1(DXGI_MODE_DESC1* pModeToMatch, DXGI_MODE_DESC1* pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT GetDisplaySurfaceData1(IDXGIResource* pDestination);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT DuplicateOutput(global::Windows.Win32.System.Com.IUnknown* pDevice, IDXGIOutputDuplication** ppOutputDuplication);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        BOOL SupportsOverlays();

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT CheckOverlaySupport(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT CheckOverlayColorSpaceSupport(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, global::Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags);
    }

    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, global::System.Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Guid*, uint, void*, HRESULT> SetPrivateData_4;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Guid*, Windows.Win32.System.Com.IUnknown*, HRESULT> SetPrivateDataInterface_5;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Guid*, uint*, void*, HRESULT> GetPrivateData_6;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Guid*, void**, HRESULT> GetParent_7;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, DXGI_OUTPUT_DESC*, HRESULT> GetDesc_8;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, DXGI_ENUM_MODES, uint*, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, HRESULT> GetDisplayModeList_9;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, Windows.Win32.System.Com.IUnknown*, HRESULT> FindClosestMatchingMode_10;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, HRESULT> WaitForVBlank_11;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.System.Com.IUnknown*, BOOL, HRESULT> TakeOwnership_12;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, void> ReleaseOwnership_13;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES*, HRESULT> GetGammaControlCapabilities_14;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, HRESULT> SetGammaControl_15;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, HRESULT> GetGammaControl_16;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, IDXGISurface*, HRESULT> SetDisplaySurface_17;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, IDXGISurface*, HRESULT> GetDisplaySurfaceData_18;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, DXGI_FRAME_STATISTICS*, HRESULT> GetFrameStatistics_19;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, DXGI_ENUM_MODES, uint*, DXGI_MODE_DESC1*, HRESULT> GetDisplayModeList1_20;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, DXGI_MODE_DESC1*, DXGI_MODE_DESC1*, Windows.Win32.System.Com.IUnknown*, HRESULT> FindClosestMatchingMode1_21;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, IDXGIResource*, HRESULT> GetDisplaySurfaceData1_22;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.System.Com.IUnknown*, IDXGIOutputDuplication**, HRESULT> DuplicateOutput_23;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, BOOL> SupportsOverlays_24;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, Windows.Win32.System.Com.IUnknown*, uint*, HRESULT> CheckOverlaySupport_25;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput4*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE, Windows.Win32.System.Com.IUnknown*, uint*, HRESULT> CheckOverlayColorSpaceSupport_26;
    }
}
