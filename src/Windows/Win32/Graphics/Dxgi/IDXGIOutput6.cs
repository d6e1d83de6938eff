/*
 * Wraps the DXGI output interface, version 6, in two directions. Code holding a native pointer
 * calls the instance overloads. These pin managed arguments such as spans, `in`/`out` structs and
 * refs into raw pointers, then forward them to the matching pointer-based overloads. For an object
 * implemented in managed code, the static UnmanagedCallersOnly methods are the native-facing entry
 * points: each resolves pThis to an Interface implementation through ComHelpers.UnwrapCCW,
 * forwards the call, and turns any failure into an HRESULT, or ends the process when the slot has
 * no HRESULT to return. Vtbl and the nested Interface both list every member in the native slot
 * order, which both directions depend on.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.System.Com;

namespace Windows.Win32.Graphics.Dxgi
{
    [Guid("068346E8-AAEC-4B84-ADD7-137F513F77A1")]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal unsafe partial struct IDXGIOutput6 : IVTable<IDXGIOutput6, IDXGIOutput6.Vtbl>, IVTable, IComIID
    {
        /// <summary>
        /// First field declared here, so a pointer to this struct is a pointer to a native COM
        /// object whose first word is its vtable pointer. Placing another field before it would
        /// break that layout and every call through it.
        /// </summary>
        private void** lpVtbl;

        /// <summary>
        /// Requests the interface that T stands for. The IID comes from typeof(T).GUID, so T should
        /// be an interface struct carrying a Guid attribute. For example,
        /// QueryInterface&lt;IDXGIOutput6&gt; would ask for the same value as IID_Guid.
        /// </summary>
        internal HRESULT QueryInterface<T>(out T* ppvObject)
            where T : unmanaged
        {
            // The GUID is copied into a local so its address can be passed directly; a local on
            // the stack needs no pinning.
            Guid __guid = typeof(T).GUID;
            void* __ppvObject;
            // Forwards to the pointer overload QueryInterface(Guid*, void**), which writes the
            // interface pointer into the local slot.
            HRESULT __result = QueryInterface(&__guid, &__ppvObject);
            // The pointer is cast and assigned whatever the HRESULT says, so callers must check
            // the result before dereferencing ppvObject.
            ppvObject = (T*)__ppvObject;
            return __result;
        }

        /// <summary>
        /// DataSize is taken from the span length rather than supplied separately. For example, a
        /// 16-byte span sends 16 and a pointer to its first byte, while an empty span pins to a
        /// null pointer and sends 0.
        /// </summary>
        internal unsafe HRESULT SetPrivateData(in Guid Name, ReadOnlySpan<byte> pData)
        {
            // Both the span data and the `in` GUID may sit in movable managed memory, so each is
            // pinned for exactly the duration of the native call.
            fixed (byte* _pData = &pData.GetPinnableReference())
            fixed (Guid* _Name = &Name)
            {
                return SetPrivateData(_Name, (uint)pData.Length, _pData);
            }
        }

        /// <summary>
        /// Native-callable entry point using stdcall to match the COM calling convention. A managed
        /// exception must not unwind into native frames, so every path inside returns an HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT SetPrivateData(IDXGIOutput6* pThis, Guid* Name, uint DataSize, void* pData)
        {
            try
            {
                // Resolves the native this-pointer to the managed Interface implementation behind
                // it. A failed lookup is returned to the caller unchanged, and the implementation
                // is then never called.
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // Whatever HRESULT the implementation returns, success or failure, goes back to
                // the native caller as is.
                return comObject.SetPrivateData(Name, DataSize, pData);
            }
            catch (Exception __exception)
            {
                // Any exception becomes its HResult value. For example, a NotImplementedException
                // thrown by the implementation reaches the native caller as E_NOTIMPL.
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Priority 1 makes this managed-friendly overload win when a call could also bind to a
        /// pointer overload with the same name.
        /// </summary>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT SetPrivateDataInterface(in Guid Name, [Optional] IUnknown* pUnknown)
        {
            fixed (Guid* _Name = &Name)
            {
                return SetPrivateDataInterface(_Name, pUnknown);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT SetPrivateDataInterface(IDXGIOutput6* pThis, Guid* Name, [Optional] IUnknown* pUnknown)
        {
            try
            {
                // Same unwrap-then-forward shape as the other entry points, so a failed unwrap
                // short-circuits before the implementation sees the interface pointer.
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // pUnknown is passed through untouched; this method itself neither AddRefs nor
                // Releases it.
                return comObject.SetPrivateDataInterface(Name, pUnknown);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetPrivateData(in Guid Name, ref uint pDataSize, Span<byte> pData)
        {
            // The three fixed statements pin the buffer, the size and the GUID together, so all
            // three addresses stay valid until the pointer overload returns.
            fixed (byte* _pData = &pData.GetPinnableReference())
            fixed (uint* _pDataSize = &pDataSize)
            fixed (Guid* _Name = &Name)
            {
                return GetPrivateData(_Name, _pDataSize, _pData);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetPrivateData(IDXGIOutput6* pThis, Guid* Name, uint* pDataSize, void* pData)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // The size pointer goes to the implementation as is, so whatever it writes through
                // pDataSize is what the native caller observes.
                return comObject.GetPrivateData(Name, pDataSize, pData);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Same pattern as QueryInterface&lt;T&gt;, except that the IID selects which interface of
        /// the parent object is returned.
        /// </summary>
        internal unsafe HRESULT GetParent<T>(out T* ppParent)
            where T : unmanaged
        {
            Guid __guid = typeof(T).GUID;
            void* __ppParent;
            HRESULT __result = GetParent(&__guid, &__ppParent);
            // ppParent is assigned even when the call fails, so only a success HRESULT makes it
            // usable.
            ppParent = (T*)__ppParent;
            return __result;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetParent(IDXGIOutput6* pThis, Guid* riid, void** ppParent)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // riid and ppParent come from the native caller and are forwarded without
                // inspection.
                return comObject.GetParent(riid, ppParent);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetDesc(out DXGI_OUTPUT_DESC pDesc)
        {
            fixed (DXGI_OUTPUT_DESC* _pDesc = &pDesc)
            {
                return GetDesc(_pDesc);
            }
        }

        /// <summary>
        /// Receives a pointer to caller-owned storage for the description; this method does not
        /// allocate it.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetDesc(IDXGIOutput6* pThis, DXGI_OUTPUT_DESC* pDesc)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetDesc(pDesc);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetDisplayModeList(DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [Optional] Span<DXGI_MODE_DESC> pDesc)
        {
            // An empty span yields a null pointer here, which is how the optional descriptor array
            // is omitted on the counting call.
            fixed (DXGI_MODE_DESC* _pDesc = &pDesc.GetPinnableReference())
            fixed (uint* _pNumModes = &pNumModes)
            {
                return GetDisplayModeList(EnumFormat, Flags, _pNumModes, _pDesc);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetDisplayModeList(IDXGIOutput6* pThis, DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [Optional] DXGI_MODE_DESC* pDesc)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // EnumFormat and Flags are forwarded unvalidated; any check is left to the
                // implementation.
                return comObject.GetDisplayModeList(EnumFormat, Flags, pNumModes, pDesc);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT FindClosestMatchingMode(in DXGI_MODE_DESC pModeToMatch, out DXGI_MODE_DESC pClosestMatch, [Optional] IUnknown* pConcernedDevice)
        {
            fixed (DXGI_MODE_DESC* _pClosestMatch = &pClosestMatch)
            fixed (DXGI_MODE_DESC* _pModeToMatch = &pModeToMatch)
            {
                return FindClosestMatchingMode(_pModeToMatch, _pClosestMatch, pConcernedDevice);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT FindClosestMatchingMode(IDXGIOutput6* pThis, DXGI_MODE_DESC* pModeToMatch, DXGI_MODE_DESC* pClosestMatch, [Optional] IUnknown* pConcernedDevice)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // All three pointers come straight from the native caller, so their lifetimes are
                // the caller's concern.
                return comObject.FindClosestMatchingMode(pModeToMatch, pClosestMatch, pConcernedDevice);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Takes only the object pointer. Apart from the implementation's own HRESULT, a failed
        /// unwrap or a thrown exception is the only way it can report an error.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT WaitForVBlank(IDXGIOutput6* pThis)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.WaitForVBlank();
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Exclusive is the Win32 32-bit BOOL and is passed to the implementation without
        /// conversion.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT TakeOwnership(IDXGIOutput6* pThis, IUnknown* pDevice, BOOL Exclusive)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.TakeOwnership(pDevice, Exclusive);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// This slot returns void, so there is no HRESULT to carry a failure. ThrowOnFailure turns
        /// a failed unwrap into an exception, and that exception, like any thrown by the
        /// implementation, is handled by the catch below.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static void ReleaseOwnership(IDXGIOutput6* pThis)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                hr.ThrowOnFailure();

                comObject.ReleaseOwnership();
            }
            catch (Exception __exception)
            {
                // FailFast terminates the process at once, recording the message and exception
                // without running finally blocks. This keeps the exception from propagating into
                // the native caller.
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
                throw;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetGammaControlCapabilities(out DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps)
        {
            fixed (DXGI_GAMMA_CONTROL_CAPABILITIES* _pGammaCaps = &pGammaCaps)
            {
                return GetGammaControlCapabilities(_pGammaCaps);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetGammaControlCapabilities(IDXGIOutput6* pThis, DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetGammaControlCapabilities(pGammaCaps);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT SetGammaControl(in DXGI_GAMMA_CONTROL pArray)
        {
            fixed (DXGI_GAMMA_CONTROL* _pArray = &pArray)
            {
                return SetGammaControl(_pArray);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT SetGammaControl(IDXGIOutput6* pThis, DXGI_GAMMA_CONTROL* pArray)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.SetGammaControl(pArray);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetGammaControl(out DXGI_GAMMA_CONTROL pArray)
        {
            fixed (DXGI_GAMMA_CONTROL* _pArray = &pArray)
            {
                return GetGammaControl(_pArray);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetGammaControl(IDXGIOutput6* pThis, DXGI_GAMMA_CONTROL* pArray)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetGammaControl(pArray);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// The scanout surface pointer is forwarded as-is; this method takes no reference on it.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT SetDisplaySurface(IDXGIOutput6* pThis, IDXGISurface* pScanoutSurface)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.SetDisplaySurface(pScanoutSurface);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// pDestination is a caller-supplied surface that the implementation writes into; ownership
        /// stays with the caller.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetDisplaySurfaceData(IDXGIOutput6* pThis, IDXGISurface* pDestination)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetDisplaySurfaceData(pDestination);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetFrameStatistics(out DXGI_FRAME_STATISTICS pStats)
        {
            fixed (DXGI_FRAME_STATISTICS* _pStats = &pStats)
            {
                return GetFrameStatistics(_pStats);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetFrameStatistics(IDXGIOutput6* pThis, DXGI_FRAME_STATISTICS* pStats)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetFrameStatistics(pStats);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetDisplayModeList1(DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, ref uint pNumModes, [Optional] Span<DXGI_MODE_DESC1> pDesc)
        {
            fixed (DXGI_MODE_DESC1* _pDesc = &pDesc.GetPinnableReference())
            fixed (uint* _pNumModes = &pNumModes)
            {
                return GetDisplayModeList1(EnumFormat, Flags, _pNumModes, _pDesc);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetDisplayModeList1(IDXGIOutput6* pThis, DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [Optional] DXGI_MODE_DESC1* pDesc)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetDisplayModeList1(EnumFormat, Flags, pNumModes, pDesc);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT FindClosestMatchingMode1(in DXGI_MODE_DESC1 pModeToMatch, out DXGI_MODE_DESC1 pClosestMatch, [Optional] IUnknown* pConcernedDevice)
        {
            fixed (DXGI_MODE_DESC1* _pClosestMatch = &pClosestMatch)
            fixed (DXGI_MODE_DESC1* _pModeToMatch = &pModeToMatch)
            {
                return FindClosestMatchingMode1(_pModeToMatch, _pClosestMatch, pConcernedDevice);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT FindClosestMatchingMode1(IDXGIOutput6* pThis, DXGI_MODE_DESC1* pModeToMatch, DXGI_MODE_DESC1* pClosestMatch, [Optional] IUnknown* pConcernedDevice)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.FindClosestMatchingMode1(pModeToMatch, pClosestMatch, pConcernedDevice);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Like GetDisplaySurfaceData, but the destination is an IDXGIResource pointer rather than
        /// a surface.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetDisplaySurfaceData1(IDXGIOutput6* pThis, IDXGIResource* pDestination)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetDisplaySurfaceData1(pDestination);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// The implementation writes a new interface pointer through ppOutputDuplication. By COM
        /// convention that reference belongs to the native caller, which must release it.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT DuplicateOutput(IDXGIOutput6* pThis, IUnknown* pDevice, IDXGIOutputDuplication** ppOutputDuplication)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.DuplicateOutput(pDevice, ppOutputDuplication);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Returns BOOL rather than HRESULT, so, as with ReleaseOwnership, a failed unwrap or any
        /// exception ends the process instead of being reported.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static BOOL SupportsOverlays(IDXGIOutput6* pThis)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                // ThrowOnFailure routes a failed unwrap into the catch, so that case also
                // terminates rather than returning a guessed BOOL.
                hr.ThrowOnFailure();

                return comObject.SupportsOverlays();
            }
            catch (Exception __exception)
            {
                global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
                // Not reached because FailFast does not return, but it gives this BOOL-returning
                // catch block an ending that needs no return value.
                throw;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT CheckOverlaySupport(DXGI_FORMAT EnumFormat, IUnknown* pConcernedDevice, out uint pFlags)
        {
            fixed (uint* _pFlags = &pFlags)
            {
                return CheckOverlaySupport(EnumFormat, pConcernedDevice, _pFlags);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT CheckOverlaySupport(IDXGIOutput6* pThis, DXGI_FORMAT EnumFormat, IUnknown* pConcernedDevice, uint* pFlags)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // The format, the device pointer and the flags pointer reach the implementation
                // exactly as the native caller supplied them.
                return comObject.CheckOverlaySupport(EnumFormat, pConcernedDevice, pFlags);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT CheckOverlayColorSpaceSupport(DXGI_FORMAT Format, DXGI_COLOR_SPACE_TYPE ColorSpace, IUnknown* pConcernedDevice, out uint pFlags)
        {
            fixed (uint* _pFlags = &pFlags)
            {
                return CheckOverlayColorSpaceSupport(Format, ColorSpace, pConcernedDevice, _pFlags);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT CheckOverlayColorSpaceSupport(IDXGIOutput6* pThis, DXGI_FORMAT Format, DXGI_COLOR_SPACE_TYPE ColorSpace, IUnknown* pConcernedDevice, uint* pFlags)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.CheckOverlayColorSpaceSupport(Format, ColorSpace, pConcernedDevice, pFlags);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// SupportedFormatsCount is taken from the span. For example, two formats send 2 and a
        /// pointer to the first, while an empty span sends 0 with a null pointer.
        /// ppOutputDuplication stays a raw pointer-to-pointer because the returned reference is
        /// owned by the caller.
        /// </summary>
        internal unsafe HRESULT DuplicateOutput1(IUnknown* pDevice, uint Flags, ReadOnlySpan<DXGI_FORMAT> pSupportedFormats, IDXGIOutputDuplication** ppOutputDuplication)
        {
            fixed (DXGI_FORMAT* _pSupportedFormats = &pSupportedFormats.GetPinnableReference())
            {
                // The length is cast to uint because the native count is unsigned; a span length
                // is never negative, so the cast keeps its value.
                return DuplicateOutput1(pDevice, Flags, (uint)pSupportedFormats.Length, _pSupportedFormats, ppOutputDuplication);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT DuplicateOutput1(IDXGIOutput6* pThis, IUnknown* pDevice, uint Flags, uint SupportedFormatsCount, DXGI_FORMAT* pSupportedFormats, IDXGIOutputDuplication** ppOutputDuplication)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                // The format count and array pointer are forwarded as a pair, so an implementation
                // must read no more than SupportedFormatsCount entries.
                return comObject.DuplicateOutput1(pDevice, Flags, SupportedFormatsCount, pSupportedFormats, ppOutputDuplication);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT GetDesc1(out DXGI_OUTPUT_DESC1 pDesc)
        {
            fixed (DXGI_OUTPUT_DESC1* _pDesc = &pDesc)
            {
                return GetDesc1(_pDesc);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT GetDesc1(IDXGIOutput6* pThis, DXGI_OUTPUT_DESC1* pDesc)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.GetDesc1(pDesc);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        internal unsafe HRESULT CheckHardwareCompositionSupport(out uint pFlags)
        {
            fixed (uint* _pFlags = &pFlags)
            {
                return CheckHardwareCompositionSupport(_pFlags);
            }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
        private static HRESULT CheckHardwareCompositionSupport(IDXGIOutput6* pThis, uint* pFlags)
        {
            try
            {
                HRESULT hr = ComHelpers.UnwrapCCW<IDXGIOutput6, Interface>(pThis, out var comObject);
                if (hr.Failed)
                    return hr;

                return comObject.CheckHardwareCompositionSupport(pFlags);
            }
            catch (Exception __exception)
            {
                return (HRESULT)__exception.HResult;
            }
        }

        /// <summary>
        /// Holds the same IID as the Guid attribute as a static field, so it can be passed by
        /// reference without reflection. The arguments follow the GUID layout: one 32-bit part, two
        /// 16-bit parts, then eight bytes.
        /// </summary>
        internal static readonly Guid IID_Guid = new(0x068346E8, 0xAAEC, 0x4B84, 0xAD, 0xD7, 0x13, 0x7F, 0x51, 0x3F, 0x77, 0xA1);

        /// <summary>
        /// ComImport with InterfaceIsIUnknown lets the runtime treat this as a COM interface whose
        /// slots follow IUnknown's three. Each inherited member is redeclared here in slot order,
        /// so reordering these declarations would shift every later slot.
        /// </summary>
        [ComImport]
        [Guid("068346E8-AAEC-4B84-ADD7-137F513F77A1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240")]
        internal interface Interface : IDXGIOutput5.Interface, IDXGIOutput4.Interface, IDXGIOutput3.Interface, IDXGIOutput2.Interface, IDXGIOutput1.Interface, IDXGIOutput.Interface, IDXGIObject.Interface
        {
            /// <summary>
            /// PreserveSig makes each method return the raw HRESULT instead of throwing, which is
            /// the value the static entry points hand back to native callers.
            /// </summary>
            [PreserveSig]
            HRESULT SetPrivateData(Guid* Name, uint DataSize, void* pData);

            [PreserveSig]
            HRESULT SetPrivateDataInterface(Guid* Name, [Optional] IUnknown* pUnknown);

            [PreserveSig]
            HRESULT GetPrivateData(Guid* Name, uint* pDataSize, void* pData);

            [PreserveSig]
            HRESULT GetParent(Guid* riid, void** ppParent);

            [PreserveSig]
            HRESULT GetDesc(DXGI_OUTPUT_DESC* pDesc);

            [PreserveSig]
            HRESULT GetDisplayModeList(DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [Optional] DXGI_MODE_DESC* pDesc);

            [PreserveSig]
            HRESULT FindClosestMatchingMode(DXGI_MODE_DESC* pModeToMatch, DXGI_MODE_DESC* pClosestMatch, [Optional] IUnknown* pConcernedDevice);

            [PreserveSig]
            HRESULT WaitForVBlank();

            [PreserveSig]
            HRESULT TakeOwnership(IUnknown* pDevice, BOOL Exclusive);

            /// <summary>
            /// One of only two members that do not return an HRESULT, together with
            /// SupportsOverlays; this is why their entry points use FailFast.
            /// </summary>
            [PreserveSig]
            void ReleaseOwnership();

            [PreserveSig]
            HRESULT GetGammaControlCapabilities(DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps);

            [PreserveSig]
            HRESULT SetGammaControl(DXGI_GAMMA_CONTROL* pArray);

            [PreserveSig]
            HRESULT GetGammaControl(DXGI_GAMMA_CONTROL* pArray);

            [PreserveSig]
            HRESULT SetDisplaySurface(IDXGISurface* pScanoutSurface);

            [PreserveSig]
            HRESULT GetDisplaySurfaceData(IDXGISurface* pDestination);

            [PreserveSig]
            HRESULT GetFrameStatistics(DXGI_FRAME_STATISTICS* pStats);

            [PreserveSig]
            HRESULT GetDisplayModeList1(DXGI_FORMAT EnumFormat, DXGI_ENUM_MODES Flags, uint* pNumModes, [Optional] DXGI_MODE_DESC1* pDesc);

            [PreserveSig]
            HRESULT FindClosestMatchingMode1(DXGI_MODE_DESC1* pModeToMatch, DXGI_MODE_DESC1* pClosestMatch, [Optional] IUnknown* pConcernedDevice);

            [PreserveSig]
            HRESULT GetDisplaySurfaceData1(IDXGIResource* pDestination);

            [PreserveSig]
            HRESULT DuplicateOutput(IUnknown* pDevice, IDXGIOutputDuplication** ppOutputDuplication);

            /// <summary>
            /// Returns the Win32 BOOL directly, with no HRESULT alongside it.
            /// </summary>
            [PreserveSig]
            BOOL SupportsOverlays();

            [PreserveSig]
            HRESULT CheckOverlaySupport(DXGI_FORMAT EnumFormat, IUnknown* pConcernedDevice, uint* pFlags);

            [PreserveSig]
            HRESULT CheckOverlayColorSpaceSupport(DXGI_FORMAT Format, DXGI_COLOR_SPACE_TYPE ColorSpace, IUnknown* pConcernedDevice, uint* pFlags);

            /// <summary>
            /// The format count and the array pointer travel separately here, matching the native
            /// signature that the span overload builds.
            /// </summary>
            [PreserveSig]
            HRESULT DuplicateOutput1(IUnknown* pDevice, uint Flags, uint SupportedFormatsCount, DXGI_FORMAT* pSupportedFormats, IDXGIOutputDuplication** ppOutputDuplication);

            [PreserveSig]
            HRESULT GetDesc1(DXGI_OUTPUT_DESC1* pDesc);

            [PreserveSig]
            HRESULT CheckHardwareCompositionSupport(uint* pFlags);
        }

        /// <summary>
        /// Mirrors the native function table slot for slot. The numeric suffix on each field is its
        /// 1-based slot number, and a field out of place would send calls to the wrong native
        /// function.
        /// </summary>
        internal struct Vtbl
        {
            /// <summary>
            /// Slots 1 to 3 are IUnknown's. Every function pointer takes the object pointer as its
            /// first argument.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, global::System.Guid*, void**, HRESULT> QueryInterface_1;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, uint> AddRef_2;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, uint> Release_3;

            /// <summary>
            /// Slots 4 to 7 are the IDXGIObject members for private data and the parent object.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, Guid*, uint, void*, HRESULT> SetPrivateData_4;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, Guid*, IUnknown*, HRESULT> SetPrivateDataInterface_5;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, Guid*, uint*, void*, HRESULT> GetPrivateData_6;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, Guid*, void**, HRESULT> GetParent_7;

            /// <summary>
            /// Slots 8 to 19 are the IDXGIOutput members, from GetDesc through GetFrameStatistics.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_OUTPUT_DESC*, HRESULT> GetDesc_8;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_FORMAT, DXGI_ENUM_MODES, uint*, DXGI_MODE_DESC*, HRESULT> GetDisplayModeList_9;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_MODE_DESC*, DXGI_MODE_DESC*, IUnknown*, HRESULT> FindClosestMatchingMode_10;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, HRESULT> WaitForVBlank_11;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, IUnknown*, BOOL, HRESULT> TakeOwnership_12;

            /// <summary>
            /// The only slot with a void return, matching the Interface declaration and the
            /// FailFast entry point.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, void> ReleaseOwnership_13;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_GAMMA_CONTROL_CAPABILITIES*, HRESULT> GetGammaControlCapabilities_14;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_GAMMA_CONTROL*, HRESULT> SetGammaControl_15;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_GAMMA_CONTROL*, HRESULT> GetGammaControl_16;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, IDXGISurface*, HRESULT> SetDisplaySurface_17;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, IDXGISurface*, HRESULT> GetDisplaySurfaceData_18;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_FRAME_STATISTICS*, HRESULT> GetFrameStatistics_19;

            /// <summary>
            /// Slots 20 to 23 are the IDXGIOutput1 additions: the DESC1 mode functions,
            /// GetDisplaySurfaceData1 and DuplicateOutput.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_FORMAT, DXGI_ENUM_MODES, uint*, DXGI_MODE_DESC1*, HRESULT> GetDisplayModeList1_20;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_MODE_DESC1*, DXGI_MODE_DESC1*, IUnknown*, HRESULT> FindClosestMatchingMode1_21;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, IDXGIResource*, HRESULT> GetDisplaySurfaceData1_22;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, IUnknown*, IDXGIOutputDuplication**, HRESULT> DuplicateOutput_23;

            /// <summary>
            /// Slots 24 to 27 come one each from IDXGIOutput2 through IDXGIOutput5, in that order.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, BOOL> SupportsOverlays_24;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_FORMAT, IUnknown*, uint*, HRESULT> CheckOverlaySupport_25;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_FORMAT, DXGI_COLOR_SPACE_TYPE, IUnknown*, uint*, HRESULT> CheckOverlayColorSpaceSupport_26;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, IUnknown*, uint, uint, DXGI_FORMAT*, IDXGIOutputDuplication**, HRESULT> DuplicateOutput1_27;

            /// <summary>
            /// Slots 28 and 29 are the two members IDXGIOutput6 adds on top of its bases.
            /// </summary>
            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, DXGI_OUTPUT_DESC1*, HRESULT> GetDesc1_28;

            internal unsafe delegate* unmanaged[Stdcall]<IDXGIOutput6*, uint*, HRESULT> CheckHardwareCompositionSupport_29;
        }
    }
}
