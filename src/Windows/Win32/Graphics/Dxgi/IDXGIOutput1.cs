/*
 * Lets managed code call a display-output COM object through its function-pointer table, and lets
 * a managed object answer the same calls from native code. The instance wrappers pin their ref,
 * in, out and span arguments with fixed and pass the raw pointers to same-named pointer overloads.
 * The private static methods go the other way: a native caller passes the object pointer,
 * ComHelpers.UnwrapCCW yields the managed Interface implementation, the call is forwarded, and
 * exceptions become HRESULT values. Interface and Vtbl list the same methods in the same slot
 * order, and IID_Guid identifies the interface, so the three must stay in step.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.Graphics.Dxgi;

#pragma warning disable IDE0011, IDE1006, IDE0079

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'InterfaceIsIUnknown' is unsupported on: 'ios', 'maccatalyst', 'tvos'

[Guid("00CDDEA8-939B-4B83-A340-A685226666CC")]
[SupportedOSPlatform("windows8.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct IDXGIOutput1 : IVTable<IDXGIOutput1, IDXGIOutput1.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Pointer to the object's function table. It must stay the first instance field so that a
    /// native object pointer and an IDXGIOutput1* address the same memory, which is what lets every
    /// method below take IDXGIOutput1* as the object pointer.
    /// </summary>
    private unsafe void** lpVtbl;

    /// <summary>
    /// Requests the interface whose IID is typeof(T).GUID, so T should be an interop struct
    /// carrying a Guid attribute like this one. The IID is copied into a local because the pointer
    /// overload needs its address, and the result goes through a void* local because that overload
    /// takes void**, not T**.
    /// </summary>
    internal unsafe HRESULT QueryInterface<T>(
        out T* ppvObject
    )
        where T : unmanaged
    {
        var _riid = typeof(T).GUID;
        void* _ppvObject;
        HRESULT hr = this.QueryInterface(
            &_riid,
            &_ppvObject
        );
        // ppvObject is assigned from the local whatever hr says, so callers must check hr before
        // using the pointer.
        ppvObject = (T*)_ppvObject;
        return hr;
    }

    /// <summary>
    /// Stores the bytes of pData under the key Name, sending the span's length as the size: a
    /// 16-byte span sends DataSize 16. An empty span pins to a null pointer with size 0.
    /// </summary>
    internal unsafe HRESULT SetPrivateData(
        in global::System.Guid Name,
        ReadOnlySpan<byte> pData
    )
    {
        // Both arguments stay pinned for the whole call so the garbage collector cannot move them
        // while native code reads through the pointers.
        fixed (byte* pSpanData = &pData.GetPinnableReference())
        fixed (global::System.Guid* _Name = &Name)
        {
            return this.SetPrivateData(
                _Name,
                (uint)pData.Length,
                pSpanData);
        }
    }

    /// <summary>
    /// Entry point for native callers. UnmanagedCallersOnly means it can only be reached through a
    /// function pointer, never called from C#. pThis is the object pointer the caller used, and the
    /// other arguments pass unchanged to the managed implementation.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetPrivateData(
        IDXGIOutput1* pThis,
        global::System.Guid* Name,
        uint DataSize,
        void* pData
    )
    {
        try
        {
            // UnwrapCCW maps pThis to the managed Interface implementation. If it fails, its
            // HRESULT goes back to the native caller as is and the implementation is not called.
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.SetPrivateData(
                Name,
                DataSize,
                pData
                );
        }
        catch (global::System.Exception e)
        {
            // An exception escaping an UnmanagedCallersOnly method would end the process, so each
            // one is caught here and reported as the code stored in Exception.HResult.
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Priority 1 makes the compiler choose this overload over the pointer overload whenever a call
    /// fits both. pUnknown is optional and passed through unchanged, so null is allowed here.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT SetPrivateDataInterface(
        in global::System.Guid Name,
        [Optional] Windows.Win32.System.Com.IUnknown* pUnknown
    )
    {
        // Only Name needs pinning; pUnknown is already a raw pointer.
        fixed (global::System.Guid* _Name = &Name)
        {
            return this.SetPrivateDataInterface(
                _Name,
                pUnknown);
        }
    }

    /// <summary>
    /// Native-callable counterpart that forwards Name and pUnknown untouched, so a null pUnknown
    /// reaches the implementation as null.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetPrivateDataInterface(
        IDXGIOutput1* pThis,
        global::System.Guid* Name,
        [Optional] Windows.Win32.System.Com.IUnknown* pUnknown
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.SetPrivateDataInterface(
                Name,
                pUnknown
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// pDataSize is in/out: it goes in as the capacity of pData and comes back as the stored size.
    /// The span's own length is never sent, so pDataSize must not exceed pData.Length; with an
    /// 8-byte span, pass 8, not 16.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetPrivateData(
        in global::System.Guid Name,
        ref uint pDataSize,
        Span<byte> pData
    )
    {
        // All three are pinned so the callee writes straight into the caller's span and uint, with
        // no copy back afterwards.
        fixed (byte* pSpanData = &pData.GetPinnableReference())
        fixed (uint* _pDataSize = &pDataSize)
        fixed (global::System.Guid* _Name = &Name)
        {
            return this.GetPrivateData(
                _Name,
                _pDataSize,
                pSpanData);
        }
    }

    /// <summary>
    /// pDataSize and pData are forwarded as raw pointers, so the implementation updates the native
    /// caller's memory directly.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetPrivateData(
        IDXGIOutput1* pThis,
        global::System.Guid* Name,
        uint* pDataSize,
        void* pData
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetPrivateData(
                Name,
                pDataSize,
                pData
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Same pattern as QueryInterface&lt;T&gt;: the IID comes from typeof(T).GUID, and the returned
    /// void* is cast to T*.
    /// </summary>
    internal unsafe HRESULT GetParent<T>(
        out T* ppParent
    )
        where T : unmanaged
    {
        var _riid = typeof(T).GUID;
        void* _ppParent;
        HRESULT hr = this.GetParent(
            &_riid,
            &_ppParent
        );
        // Assigned regardless of hr; check hr before using ppParent.
        ppParent = (T*)_ppParent;
        return hr;
    }

    /// <summary>
    /// riid and ppParent are forwarded as raw pointers. This method does not check them for null.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetParent(
        IDXGIOutput1* pThis,
        global::System.Guid* riid,
        void** ppParent
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetParent(
                riid,
                ppParent
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// pDesc is pinned and filled in place by the callee; read it only when hr reports success.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetDesc(
        out Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC pDesc
    )
    {
        fixed (DXGI_OUTPUT_DESC* _pDesc = &pDesc)
        {
            return this.GetDesc(
                _pDesc
            );
        }
    }

    /// <summary>
    /// Hands the native caller's DXGI_OUTPUT_DESC* to the implementation, which writes through it.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetDesc(
        IDXGIOutput1* pThis,
        global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC* pDesc
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetDesc(
                pDesc
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Used in two steps. First pass an empty span, which pins to a null pDesc, to learn the mode
    /// count in pNumModes. Then allocate that many entries and call again. If the first call sets
    /// pNumModes to 12, a second call with a 12-element span fills all 12. The span length is not
    /// sent, so pNumModes must not exceed pDesc.Length.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetDisplayModeList(
        Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat,
        Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags,
        ref uint pNumModes,
        [Optional] Span<Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC> pDesc
    )
    {
        // An empty span yields a null pointer here rather than throwing, which is what makes the
        // count-only call possible.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pSpanDesc = &pDesc.GetPinnableReference())
        fixed (uint* _pNumModes = &pNumModes)
        {
            return this.GetDisplayModeList(
                EnumFormat,
                Flags,
                _pNumModes,
                pSpanDesc);
        }
    }

    /// <summary>
    /// pNumModes and pDesc are forwarded as given; a null pDesc reaches the implementation as null.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetDisplayModeList(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat,
        Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags,
        uint* pNumModes,
        [Optional] Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetDisplayModeList(
                EnumFormat,
                Flags,
                pNumModes,
                pDesc
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// pModeToMatch is read and pClosestMatch is written, both through pinned pointers, so neither
    /// struct is copied on the way. pConcernedDevice is optional and may be null.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT FindClosestMatchingMode(
        in Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pModeToMatch,
        out Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pClosestMatch,
        [Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice
    )
    {
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pClosestMatch = &pClosestMatch)
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pModeToMatch = &pModeToMatch)
        {
            return this.FindClosestMatchingMode(
                _pModeToMatch,
                _pClosestMatch,
                pConcernedDevice);
        }
    }

    /// <summary>
    /// Forwards the two mode pointers and the optional device pointer unchanged to the
    /// implementation.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT FindClosestMatchingMode(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch,
        [Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.FindClosestMatchingMode(
                pModeToMatch,
                pClosestMatch,
                pConcernedDevice
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// The only argument is the object pointer, so this method just unwraps and returns the
    /// implementation's HRESULT.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT WaitForVBlank(
        IDXGIOutput1* pThis
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.WaitForVBlank(
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Exclusive is the four-byte Win32 BOOL, not a C# bool, so it passes through with no
    /// conversion.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT TakeOwnership(
        IDXGIOutput1* pThis,
        Windows.Win32.System.Com.IUnknown* pDevice,
        Windows.Win32.Foundation.BOOL Exclusive
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.TakeOwnership(
                pDevice,
                Exclusive
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Returns void, so there is no HRESULT to report a failed unwrap or an exception. A failed hr
    /// is raised as an exception instead, and anything reaching the catch ends the process.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe void ReleaseOwnership(
        IDXGIOutput1* pThis
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            // The failure is thrown rather than returned because this method has no return value
            // to carry it.
            hr.ThrowOnFailure(0);
            __target.ReleaseOwnership();
        }
        catch (global::System.Exception e)
        {
            // FailFast ends the process immediately, since no other route exists here to report
            // the error to the native caller.
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", e);
            throw;
        }
    }

    /// <summary>
    /// Pins the caller's capabilities struct so the callee fills it in place.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetGammaControlCapabilities(
        out Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps
    )
    {
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* _pGammaCaps = &pGammaCaps)
        {
            return this.GetGammaControlCapabilities(
                _pGammaCaps
            );
        }
    }

    /// <summary>
    /// Forwards the native caller's capabilities pointer to the implementation unchanged.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetGammaControlCapabilities(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetGammaControlCapabilities(
                pGammaCaps
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// pArray is an in parameter, so it is passed by address without copying the gamma table.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT SetGammaControl(
        in Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray
    )
    {
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* _pArray = &pArray)
        {
            return this.SetGammaControl(
                _pArray
            );
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetGammaControl(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.SetGammaControl(
                pArray
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Mirror of SetGammaControl with the same struct, but declared out, so the callee writes the
    /// current table into the caller's variable.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetGammaControl(
        out Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray
    )
    {
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* _pArray = &pArray)
        {
            return this.GetGammaControl(
                _pArray
            );
        }
    }

    /// <summary>
    /// Forwards the destination pointer unchanged; the implementation writes the table through it.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetGammaControl(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetGammaControl(
                pArray
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Forwards the surface pointer as is. This method does no reference counting, so any AddRef is
    /// left to the implementation.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetDisplaySurface(
        IDXGIOutput1* pThis,
        global::Windows.Win32.Graphics.Dxgi.IDXGISurface* pScanoutSurface
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.SetDisplaySurface(
                pScanoutSurface
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// pDestination is a surface the native caller supplies; the implementation writes into it and
    /// only the HRESULT comes back.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetDisplaySurfaceData(
        IDXGIOutput1* pThis,
        global::Windows.Win32.Graphics.Dxgi.IDXGISurface* pDestination
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetDisplaySurfaceData(
                pDestination
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Pins the caller's statistics struct so the callee fills it in place; read it only on
    /// success.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetFrameStatistics(
        out Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS pStats
    )
    {
        fixed (DXGI_FRAME_STATISTICS* _pStats = &pStats)
        {
            return this.GetFrameStatistics(
                _pStats
            );
        }
    }

    /// <summary>
    /// Forwards the native caller's statistics pointer to the implementation unchanged.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetFrameStatistics(
        IDXGIOutput1* pThis,
        global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* pStats
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetFrameStatistics(
                pStats
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Follows the same count-then-fill rules as GetDisplayModeList but fills DXGI_MODE_DESC1
    /// entries. An empty span again pins to null for the count-only call.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetDisplayModeList1(
        Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat,
        Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags,
        ref uint pNumModes,
        [Optional] Span<Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1> pDesc
    )
    {
        fixed (DXGI_MODE_DESC1* pSpanDesc = &pDesc.GetPinnableReference())
        fixed (uint* _pNumModes = &pNumModes)
        {
            return this.GetDisplayModeList1(
                EnumFormat,
                Flags,
                _pNumModes,
                pSpanDesc);
        }
    }

    /// <summary>
    /// Forwards the count pointer and the optional DXGI_MODE_DESC1 array pointer unchanged, so null
    /// stays null.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetDisplayModeList1(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat,
        Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags,
        uint* pNumModes,
        [Optional] Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetDisplayModeList1(
                EnumFormat,
                Flags,
                pNumModes,
                pDesc
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// DXGI_MODE_DESC1 variant of FindClosestMatchingMode, with the same pinning and an optional,
    /// nullable pConcernedDevice.
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT FindClosestMatchingMode1(
        in Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1 pModeToMatch,
        out Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1 pClosestMatch,
        [Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice
    )
    {
        fixed (DXGI_MODE_DESC1* _pClosestMatch = &pClosestMatch)
        fixed (DXGI_MODE_DESC1* _pModeToMatch = &pModeToMatch)
        {
            return this.FindClosestMatchingMode1(
                _pModeToMatch,
                _pClosestMatch,
                pConcernedDevice);
        }
    }

    /// <summary>
    /// Forwards both DXGI_MODE_DESC1 pointers and the optional device pointer to the
    /// implementation.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT FindClosestMatchingMode1(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch,
        Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch,
        [Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.FindClosestMatchingMode1(
                pModeToMatch,
                pClosestMatch,
                pConcernedDevice
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Same shape as GetDisplaySurfaceData, but the destination is an IDXGIResource* instead of a
    /// surface.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetDisplaySurfaceData1(
        IDXGIOutput1* pThis,
        Windows.Win32.Graphics.Dxgi.IDXGIResource* pDestination
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.GetDisplaySurfaceData1(
                pDestination
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// ppOutputDuplication points at the caller's pointer variable. The implementation stores the
    /// new duplication object there, and this wrapper neither reads nor releases it.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT DuplicateOutput(
        IDXGIOutput1* pThis,
        Windows.Win32.System.Com.IUnknown* pDevice,
        Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication
    )
    {
        try
        {
            var hr = ComHelpers.UnwrapCCW<IDXGIOutput1, IDXGIOutput1.Interface>(pThis, out var __target);
            if (hr.Failed)
                return hr;

            return __target.DuplicateOutput(
                pDevice,
                ppOutputDuplication
                );
        }
        catch (global::System.Exception e)
        {
            return (HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Built from the same components as the Guid attributes on this struct and on Interface. All
    /// three must change together, or lookups by this field and by typeof(T).GUID will disagree.
    /// </summary>
    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0x00CDDEA8, 0x939B, 0x4B83, 0xA3, 0x40, 0xA6, 0x85, 0x22, 0x66, 0x66, 0xCC);

    /// <summary>
    /// Managed shape of the interface. PreserveSig on each method keeps the HRESULT as a return
    /// value instead of turning failures into exceptions. The sixteen methods marked new are
    /// redeclared from the base interfaces because a ComImport interface's own declaration order
    /// sets the table layout; removing or reordering one would shift every later slot.
    /// </summary>
    [global::System.Runtime.InteropServices.Guid("00CDDEA8-939B-4B83-A340-A685226666CC")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
    [global::System.Runtime.InteropServices.ComImport()]
    internal interface Interface : IDXGIOutput.Interface, IDXGIObject.Interface
    {
        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT SetPrivateData(global::System.Guid* Name, uint DataSize, void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(global::System.Guid* Name, [Optional] Windows.Win32.System.Com.IUnknown* pUnknown);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetPrivateData(global::System.Guid* Name, uint* pDataSize, void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetParent(global::System.Guid* riid, void** ppParent);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetDesc(global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, [Optional] Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, [Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        new Windows.Win32.Foundation.HRESULT WaitForVBlank();

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT TakeOwnership(Windows.Win32.System.Com.IUnknown* pDevice, Windows.Win32.Foundation.BOOL Exclusive);

        /// <summary>
        /// Returns void even with PreserveSig, matching the void ReleaseOwnership_13 slot in Vtbl.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        new void ReleaseOwnership();

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT SetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT SetDisplaySurface(global::Windows.Win32.Graphics.Dxgi.IDXGISurface* pScanoutSurface);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetDisplaySurfaceData(global::Windows.Win32.Graphics.Dxgi.IDXGISurface* pDestination);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe new Windows.Win32.Foundation.HRESULT GetFrameStatistics(global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* pStats);

        /// <summary>
        /// The four methods from here on have no new modifier; they are the ones this interface
        /// adds, and they sit in slots 20 to 23 of Vtbl.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, [Optional] Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch, [Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT GetDisplaySurfaceData1(Windows.Win32.Graphics.Dxgi.IDXGIResource* pDestination);

        [global::System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe Windows.Win32.Foundation.HRESULT DuplicateOutput(Windows.Win32.System.Com.IUnknown* pDevice, Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication);
    }
    /// <summary>
    /// Function table in native slot order, where each field's numeric suffix is its 1-based slot
    /// position. Slots 1 to 3 are QueryInterface, AddRef and Release, which InterfaceIsIUnknown
    /// supplies implicitly for Interface. Slots 4 to 23 follow Interface's method order exactly.
    /// </summary>
    internal unsafe struct Vtbl
    {
        /// <summary>
        /// Every entry takes the object pointer first and uses stdcall, matching the
        /// UnmanagedCallersOnly methods above.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::System.Guid*, void**, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::System.Guid*, uint, void*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> SetPrivateData_4;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::System.Guid*, /* Optional */ Windows.Win32.System.Com.IUnknown*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> SetPrivateDataInterface_5;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::System.Guid*, uint*, void*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetPrivateData_6;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::System.Guid*, void**, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetParent_7;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetDesc_8;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES, uint*, /* Optional */ Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetDisplayModeList_9;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, /* Optional */ Windows.Win32.System.Com.IUnknown*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> FindClosestMatchingMode_10;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> WaitForVBlank_11;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.System.Com.IUnknown*, Windows.Win32.Foundation.BOOL, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> TakeOwnership_12;
        /// <summary>
        /// ReleaseOwnership_13 returns void, so its native-callable counterpart cannot return an
        /// error and fails fast instead.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, void> ReleaseOwnership_13;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetGammaControlCapabilities_14;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> SetGammaControl_15;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetGammaControl_16;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::Windows.Win32.Graphics.Dxgi.IDXGISurface*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> SetDisplaySurface_17;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::Windows.Win32.Graphics.Dxgi.IDXGISurface*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetDisplaySurfaceData_18;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetFrameStatistics_19;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES, uint*, /* Optional */ Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetDisplayModeList1_20;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1*, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1*, /* Optional */ Windows.Win32.System.Com.IUnknown*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> FindClosestMatchingMode1_21;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, global::Windows.Win32.Graphics.Dxgi.IDXGIResource*, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> GetDisplaySurfaceData1_22;
        /// <summary>
        /// New slots can only go after this one; inserting one earlier would move every following
        /// offset.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput1*, Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication**, /* PreserveSig */ Windows.Win32.Foundation.HRESULT> DuplicateOutput_23;
    }
}
