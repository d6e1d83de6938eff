/*
 * Lets managed code call a DXGI output COM interface through a raw vtable pointer, and lets a
 * managed object serve that interface to native callers. Callers holding an IDXGIOutput2* use the
 * internal overloads. These pin their in, out, ref and span arguments and pass the resulting
 * pointers to the pointer-taking overloads of the same name. In the other direction, the private
 * static UnmanagedCallersOnly methods are stdcall entry points for native code. Each one recovers
 * the managed Interface object behind pThis with ComHelpers.UnwrapCCW, forwards the call, and
 * turns failures and exceptions into HRESULTs where the method returns one. Vtbl fixes the
 * position of all 24 function pointers, which must agree with Interface and with the native
 * layout.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[global::System.Runtime.InteropServices.Guid("595E39D1-2724-4663-99B1-DA969DE28364")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows8.1")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe partial struct IDXGIOutput2 : IVTable<IDXGIOutput2, IDXGIOutput2.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Points at a table laid out like Vtbl. As the only field it sits at offset 0, which is where
    /// COM expects an object's table pointer, so an IDXGIOutput2* can be a native interface
    /// pointer.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Asks for the interface whose IID is T's type GUID. For example, T = IDXGIOutput2 requests
    /// 595E39D1-2724-4663-99B1-DA969DE28364 from the attribute above. The untyped result is cast to
    /// T* whatever the HRESULT, so check the result before using ppvObject.
    /// </summary>
    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        // typeof(T).GUID reads the type's Guid attribute, so the request names the intended
        // interface only when T carries one, as these interface structs do.
        Guid __guid = typeof(T).GUID;
        void* __ppvObject;
        // Native code writes into the local; the typed out parameter is set from it afterwards, on
        // success and failure alike.
        var __result = QueryInterface(&__guid, &__ppvObject);
        ppvObject = (T*)__ppvObject;
        return __result;
    }

    /// <summary>
    /// Stores pData under the key Name, with the byte count taken from pData.Length. A 16-byte span
    /// sends DataSize 16. An empty span sends 0 with a null data pointer, because
    /// GetPinnableReference of an empty span is a null reference.
    /// </summary>
    internal HRESULT SetPrivateData(in Guid Name, global::System.ReadOnlySpan<byte> pData)
    {
        // The fixed statements keep the span memory and the Name copy from moving while native
        // code reads them; the pointers are valid only inside this block.
        fixed (byte* _pData_local = &pData.GetPinnableReference())
        fixed (Guid* _Name_local = &Name)
        {
            // The uint cast is lossless because span lengths are never negative.
            var __result = SetPrivateData(_Name_local, (uint)pData.Length, _pData_local);
            return __result;
        }
    }

    /// <summary>
    /// Stdcall entry point that native code reaches through a function pointer when a managed
    /// Interface implementation stands behind the object. pThis is the native object pointer handed
    /// in by the caller, not managed state. C# cannot call this method directly.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT SetPrivateData(
        IDXGIOutput2* pThis,
        global::System.Guid* Name,
        uint DataSize,
        void* pData
    )
    {
        try
        {
            // UnwrapCCW looks up the managed object behind pThis. If that fails, its HRESULT goes
            // back unchanged and the implementation is never called.
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            // Name and pData stay raw pointers owned by the native caller; nothing is copied or
            // pinned here.
            return __object.SetPrivateData(Name, DataSize, pData);
        }
        catch (global::System.Exception __exception)
        {
            // Exceptions must not unwind into native frames, so any exception is returned as its
            // HResult. For example, an ArgumentException comes back as 0x80070057 (E_INVALIDARG).
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Priority 1 makes overload resolution prefer this in-parameter form over the pointer overload
    /// of the same name when an argument fits both. pUnknown is passed as is and may be null, as
    /// the Optional attribute allows.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT SetPrivateDataInterface(in Guid Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        // Only Name needs pinning, since pUnknown is already a pointer.
        fixed (Guid* _Name_local = &Name)
        {
            var __result = SetPrivateDataInterface(_Name_local, pUnknown);
            return __result;
        }
    }

    /// <summary>
    /// Same unwrap-and-forward shape as the SetPrivateData entry point, here for an interface
    /// pointer stored under Name.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT SetPrivateDataInterface(
        IDXGIOutput2* pThis,
        global::System.Guid* Name,
        [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            // pUnknown is forwarded without touching its reference count.
            return __object.SetPrivateDataInterface(Name, pUnknown);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// pDataSize is in and out. On entry it gives native code the capacity of pData; on return it
    /// holds the data size. It is passed as given, not taken from pData.Length, so keep it no
    /// larger than the span. An empty span passes a null data pointer.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetPrivateData(in Guid Name, ref uint pDataSize, global::System.Span<byte> pData)
    {
        // All three pins are held together so every pointer stays valid for the whole native call.
        fixed (byte* _pData_local = &pData.GetPinnableReference())
        fixed (uint* _pDataSize_local = &pDataSize)
        fixed (Guid* _Name_local = &Name)
        {
            var __result = GetPrivateData(_Name_local, _pDataSize_local, _pData_local);
            return __result;
        }
    }

    /// <summary>
    /// Entry point for native GetPrivateData calls. pDataSize and pData belong to the caller and
    /// are forwarded without checks.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetPrivateData(
        IDXGIOutput2* pThis,
        global::System.Guid* Name,
        uint* pDataSize,
        void* pData
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetPrivateData(Name, pDataSize, pData);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Like QueryInterface&lt;T&gt;, this requests the parent as the interface named by T's GUID
    /// and casts the untyped result. The pointer is meaningful only when the HRESULT succeeds.
    /// </summary>
    internal HRESULT GetParent<T>(out T* ppParent)
        where T : unmanaged
    {
        Guid __guid = typeof(T).GUID;
        void* __ppParent;
        var __result = GetParent(&__guid, &__ppParent);
        ppParent = (T*)__ppParent;
        return __result;
    }

    /// <summary>
    /// riid comes straight from the native caller; the managed implementation decides what to write
    /// into ppParent.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetParent(
        IDXGIOutput2* pThis,
        global::System.Guid* riid,
        void** ppParent
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetParent(riid, ppParent);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// The out struct is pinned in place, so native code writes the DXGI_OUTPUT_DESC directly into
    /// the caller's variable with no copy.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetDesc(out DXGI_OUTPUT_DESC pDesc)
    {
        fixed (DXGI_OUTPUT_DESC* _pDesc_local = &pDesc)
        {
            var __result = GetDesc(_pDesc_local);
            return __result;
        }
    }

    /// <summary>
    /// Lets native code read the description from a managed implementation through the same
    /// unwrap-and-forward path.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetDesc(
        IDXGIOutput2* pThis,
        DXGI_OUTPUT_DESC* pDesc
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetDesc(pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Usually called twice. First pass an empty span, which pins to a null pointer, so DXGI
    /// reports only the count in pNumModes. Then size a span to that count, set pNumModes to its
    /// length and call again. For example, a first call yielding 12 is followed by a 12-element
    /// span. pNumModes is not derived from pDesc.Length, so it must not exceed the span.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC> pDesc)
    {
        // Pins both the mode array and the count so native code can write each of them.
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pDesc_local = &pDesc.GetPinnableReference())
        fixed (uint* _pNumModes_local = &pNumModes)
        {
            var __result = GetDisplayModeList(EnumFormat, Flags, _pNumModes_local, _pDesc_local);
            return __result;
        }
    }

    /// <summary>
    /// pDesc may arrive null from native callers, matching the Optional attribute, and reaches the
    /// implementation as is.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetDisplayModeList(
        IDXGIOutput2* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat,
        DXGI_ENUM_MODES Flags,
        uint* pNumModes,
        [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetDisplayModeList(EnumFormat, Flags, pNumModes, pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// pModeToMatch is read and pClosestMatch written, both in the caller's own storage.
    /// pConcernedDevice may be null.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT FindClosestMatchingMode(in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pModeToMatch, out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pClosestMatch_local = &pClosestMatch)
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pModeToMatch_local = &pModeToMatch)
        {
            // Arguments go in the pointer overload's order: the mode to match first, then the
            // output slot.
            var __result = FindClosestMatchingMode(_pModeToMatch_local, _pClosestMatch_local, pConcernedDevice);
            return __result;
        }
    }

    /// <summary>
    /// Native entry point for mode matching; the three pointers are forwarded unchanged.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT FindClosestMatchingMode(
        IDXGIOutput2* pThis,
        global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch,
        global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch,
        [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.FindClosestMatchingMode(pModeToMatch, pClosestMatch, pConcernedDevice);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Takes nothing but pThis; the implementation's HRESULT is returned as is.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT WaitForVBlank(
        IDXGIOutput2* pThis
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.WaitForVBlank();
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Exclusive is a Win32 BOOL, a 4-byte integer where any nonzero value means true.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT TakeOwnership(
        IDXGIOutput2* pThis,
        global::Windows.Win32.System.Com.IUnknown* pDevice,
        global::Windows.Win32.Foundation.BOOL Exclusive
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            // The raw BOOL is forwarded without conversion to a C# bool.
            return __object.TakeOwnership(pDevice, Exclusive);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Returns void, so there is no HRESULT to carry a failure back to native code.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe void ReleaseOwnership(
        IDXGIOutput2* pThis
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            // Unlike the HRESULT-returning entry points, a failed unwrap throws here. The
            // exception lands in the catch below and ends the process.
            __result.ThrowOnFailure();
            __object.ReleaseOwnership();
        }
        catch (global::System.Exception __exception)
        {
            // FailFast ends the process immediately without running finally blocks, so no
            // exception escapes into native frames.
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
            throw;
        }
    }

    /// <summary>
    /// Native code fills the caller's capabilities variable in place.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetGammaControlCapabilities(out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* _pGammaCaps_local = &pGammaCaps)
        {
            var __result = GetGammaControlCapabilities(_pGammaCaps_local);
            return __result;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetGammaControlCapabilities(
        IDXGIOutput2* pThis,
        global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetGammaControlCapabilities(pGammaCaps);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// The in parameter passes a reference to the caller's gamma table without copying it; pinning
    /// that reference gives the pointer native code reads.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT SetGammaControl(in global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* _pArray_local = &pArray)
        {
            var __result = SetGammaControl(_pArray_local);
            return __result;
        }
    }

    /// <summary>
    /// Forwards a native caller's gamma table pointer to the managed implementation.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT SetGammaControl(
        IDXGIOutput2* pThis,
        global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.SetGammaControl(pArray);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Native code fills the caller's DXGI_GAMMA_CONTROL in place.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetGammaControl(out global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray)
    {
        fixed (global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* _pArray_local = &pArray)
        {
            var __result = GetGammaControl(_pArray_local);
            return __result;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetGammaControl(
        IDXGIOutput2* pThis,
        global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetGammaControl(pArray);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// pScanoutSurface is forwarded as a raw interface pointer. This entry point neither adds nor
    /// drops references on it.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT SetDisplaySurface(
        IDXGIOutput2* pThis,
        IDXGISurface* pScanoutSurface
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.SetDisplaySurface(pScanoutSurface);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// The destination surface belongs to the native caller and is handed to the implementation
    /// unchanged.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetDisplaySurfaceData(
        IDXGIOutput2* pThis,
        IDXGISurface* pDestination
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetDisplaySurfaceData(pDestination);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Native code writes the statistics straight into the caller's variable.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetFrameStatistics(out DXGI_FRAME_STATISTICS pStats)
    {
        fixed (DXGI_FRAME_STATISTICS* _pStats_local = &pStats)
        {
            var __result = GetFrameStatistics(_pStats_local);
            return __result;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetFrameStatistics(
        IDXGIOutput2* pThis,
        DXGI_FRAME_STATISTICS* pStats
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetFrameStatistics(pStats);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Same count-then-fill protocol as GetDisplayModeList, but with DXGI_MODE_DESC1 elements. The
    /// span's element type must match, and pNumModes again must not exceed its length.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<DXGI_MODE_DESC1> pDesc)
    {
        fixed (DXGI_MODE_DESC1* _pDesc_local = &pDesc.GetPinnableReference())
        fixed (uint* _pNumModes_local = &pNumModes)
        {
            var __result = GetDisplayModeList1(EnumFormat, Flags, _pNumModes_local, _pDesc_local);
            return __result;
        }
    }

    /// <summary>
    /// pDesc may be null here as well, in which case only the count is expected back.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetDisplayModeList1(
        IDXGIOutput2* pThis,
        Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat,
        DXGI_ENUM_MODES Flags,
        uint* pNumModes,
        [global::System.Runtime.InteropServices.Optional] DXGI_MODE_DESC1* pDesc)
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetDisplayModeList1(EnumFormat, Flags, pNumModes, pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// DXGI_MODE_DESC1 counterpart of FindClosestMatchingMode; both descriptors are pinned in the
    /// caller's storage.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal HRESULT FindClosestMatchingMode1(in DXGI_MODE_DESC1 pModeToMatch, out DXGI_MODE_DESC1 pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        fixed (DXGI_MODE_DESC1* _pClosestMatch_local = &pClosestMatch)
        fixed (DXGI_MODE_DESC1* _pModeToMatch_local = &pModeToMatch)
        {
            var __result = FindClosestMatchingMode1(_pModeToMatch_local, _pClosestMatch_local, pConcernedDevice);
            return __result;
        }
    }

    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT FindClosestMatchingMode1(
        IDXGIOutput2* pThis,
        DXGI_MODE_DESC1* pModeToMatch,
        DXGI_MODE_DESC1* pClosestMatch,
        [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.FindClosestMatchingMode1(pModeToMatch, pClosestMatch, pConcernedDevice);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Takes an IDXGIResource destination instead of an IDXGISurface and forwards it unchanged.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT GetDisplaySurfaceData1(
        IDXGIOutput2* pThis,
        IDXGIResource* pDestination
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.GetDisplaySurfaceData1(pDestination);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// ppOutputDuplication is the native caller's out slot. Under COM rules, the implementation
    /// must hand back a pointer that already carries its own reference.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe HRESULT DuplicateOutput(
        IDXGIOutput2* pThis,
        global::Windows.Win32.System.Com.IUnknown* pDevice,
        IDXGIOutputDuplication** ppOutputDuplication
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            if (__result.Failed) { return __result; }
            return __object.DuplicateOutput(pDevice, ppOutputDuplication);
        }
        catch (global::System.Exception __exception)
        {
            return (HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Returns BOOL rather than HRESULT. Like ReleaseOwnership, it has no error channel, so any
    /// failure, including a failed unwrap, ends the process.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe global::Windows.Win32.Foundation.BOOL SupportsOverlays(
        IDXGIOutput2* pThis
    )
    {
        try
        {
            var __result = ComHelpers.UnwrapCCW<IDXGIOutput2, Interface>(pThis, out var __object);
            __result.ThrowOnFailure();
            // An exception from the implementation also reaches the FailFast below, since a BOOL
            // cannot carry an error.
            return __object.SupportsOverlays();
        }
        catch (global::System.Exception __exception)
        {
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
            // Never reached, because FailFast does not return, but C# requires this path to end in
            // a return or throw.
            throw;
        }
    }

    /// <summary>
    /// Same value as the Guid attributes on the struct and on Interface, built from numeric parts
    /// so no string parsing runs. All three must stay equal.
    /// </summary>
    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0x595E39D1, 0x2724, 0x4663, 0x99, 0xB1, 0xDA, 0x96, 0x9D, 0xE2, 0x83, 0x64);

    /// <summary>
    /// Managed view of the interface. UnwrapCCW yields an object of this type, and the entry points
    /// call its methods. PreserveSig keeps HRESULTs as return values instead of exceptions. The
    /// base interfaces' methods are declared again in slot order because a ComImport interface lays
    /// out its slots only from its own declarations.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("595E39D1-2724-4663-99B1-DA969DE28364")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.1")]
    internal unsafe interface Interface : Windows.Win32.Graphics.Dxgi.IDXGIOutput1.Interface, Windows.Win32.Graphics.Dxgi.IDXGIOutput.Interface, Windows.Win32.Graphics.Dxgi.IDXGIObject.Interface
    {
        /// <summary>
        /// These declarations follow Vtbl in order from SetPrivateData_4 on. The three IUnknown
        /// slots come from the InterfaceIsIUnknown setting.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT SetPrivateData(global::System.Guid* Name, uint DataSize, void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT SetPrivateDataInterface(global::System.Guid* Name, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pUnknown);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetPrivateData(global::System.Guid* Name, uint* pDataSize, void* pData);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetParent(global::System.Guid* riid, void** ppParent);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetDesc(DXGI_OUTPUT_DESC* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT FindClosestMatchingMode(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT WaitForVBlank();

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT TakeOwnership(global::Windows.Win32.System.Com.IUnknown* pDevice, global::Windows.Win32.Foundation.BOOL Exclusive);

        /// <summary>
        /// With PreserveSig and void, the native method returns nothing at all, not an HRESULT.
        /// That is why its entry point cannot report failure.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        void ReleaseOwnership();

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetGammaControlCapabilities(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT SetGammaControl(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetGammaControl(global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT SetDisplaySurface(IDXGISurface* pScanoutSurface);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetDisplaySurfaceData(IDXGISurface* pDestination);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetFrameStatistics(DXGI_FRAME_STATISTICS* pStats);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] DXGI_MODE_DESC1* pDesc);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT FindClosestMatchingMode1(DXGI_MODE_DESC1* pModeToMatch, DXGI_MODE_DESC1* pClosestMatch, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT GetDisplaySurfaceData1(IDXGIResource* pDestination);

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        HRESULT DuplicateOutput(global::Windows.Win32.System.Com.IUnknown* pDevice, IDXGIOutputDuplication** ppOutputDuplication);

        /// <summary>
        /// The BOOL is the answer itself, not a status code.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        global::Windows.Win32.Foundation.BOOL SupportsOverlays();
    }

    /// <summary>
    /// Function-pointer table in native slot order. Each name's suffix is its 1-based slot, so the
    /// 0-based entry 23 is SupportsOverlays_24. Native code and lpVtbl index these by position, so
    /// fields must not be reordered, inserted or removed.
    /// </summary>
    internal unsafe struct Vtbl
    {
        /// <summary>
        /// The three IUnknown slots come first.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::System.Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, uint> Release_3;
        /// <summary>
        /// From here the slots follow Interface's declaration order.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::System.Guid*, uint, void*, HRESULT> SetPrivateData_4;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::System.Guid*, global::Windows.Win32.System.Com.IUnknown*, HRESULT> SetPrivateDataInterface_5;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::System.Guid*, uint*, void*, HRESULT> GetPrivateData_6;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::System.Guid*, void**, HRESULT> GetParent_7;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, DXGI_OUTPUT_DESC*, HRESULT> GetDesc_8;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, DXGI_ENUM_MODES, uint*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, HRESULT> GetDisplayModeList_9;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, global::Windows.Win32.System.Com.IUnknown*, HRESULT> FindClosestMatchingMode_10;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, HRESULT> WaitForVBlank_11;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Foundation.BOOL, HRESULT> TakeOwnership_12;
        /// <summary>
        /// Void return, matching the entry point that fails fast instead of returning an HRESULT.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, void> ReleaseOwnership_13;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES*, HRESULT> GetGammaControlCapabilities_14;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, HRESULT> SetGammaControl_15;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, HRESULT> GetGammaControl_16;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, IDXGISurface*, HRESULT> SetDisplaySurface_17;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, IDXGISurface*, HRESULT> GetDisplaySurfaceData_18;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, DXGI_FRAME_STATISTICS*, HRESULT> GetFrameStatistics_19;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, DXGI_ENUM_MODES, uint*, DXGI_MODE_DESC1*, HRESULT> GetDisplayModeList1_20;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, DXGI_MODE_DESC1*, DXGI_MODE_DESC1*, global::Windows.Win32.System.Com.IUnknown*, HRESULT> FindClosestMatchingMode1_21;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, IDXGIResource*, HRESULT> GetDisplaySurfaceData1_22;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.System.Com.IUnknown*, IDXGIOutputDuplication**, HRESULT> DuplicateOutput_23;
        /// <summary>
        /// One of four slots that do not return HRESULT, along with AddRef_2, Release_3 and
        /// ReleaseOwnership_13.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIOutput2*, global::Windows.Win32.Foundation.BOOL> SupportsOverlays_24;
    }
}
