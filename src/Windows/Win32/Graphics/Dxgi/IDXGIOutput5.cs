/*
 * Lets managed code call a COM display-output interface through raw pointers, and lets a managed
 * object be called as one. The struct is only a pointer to a function table, and Vtbl types that
 * table's slots. Internal overloads take refs, in and out values and spans, pin them with fixed,
 * and pass the raw addresses to the same-named overloads that take pointers. The private static
 * UnmanagedCallersOnly methods handle the other direction. Native code enters them with pThis, and
 * ComHelpers.UnwrapCCW finds the managed Interface implementation behind that pointer. The call is
 * then forwarded, and any exception becomes an HRESULT, or ends the process in the two methods
 * that return no HRESULT.
 */
namespace Windows.Win32.Graphics.Dxgi;

[global::System.Runtime.InteropServices.Guid("80A07424-AB52-42eb-833C-0C42FD282D98")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct IDXGIOutput5 : IVTable<IDXGIOutput5, IDXGIOutput5.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// This is the only field, so a pointer to this struct is itself the COM interface pointer. Its
    /// first pointer-sized word holds the address of the function table whose slots Vtbl describes.
    /// Placing any field ahead of it would move the table address and break every native call
    /// through the struct.
    /// </summary>
    private unsafe void** lpVtbl;

    /// <summary>
    /// The interface ID comes from typeof(T).GUID, so T should be a struct with a Guid attribute,
    /// as this one has. ppvObject is assigned from the local even when the call fails, so read it
    /// only after the returned HRESULT shows success.
    /// </summary>
    internal unsafe Windows.Win32.Foundation.HRESULT QueryInterface<T>(out T* ppvObject) where T : unmanaged { global::System.Guid __riid = typeof(T).GUID; void* __ppvObject; var __retVal = QueryInterface(&__riid, &__ppvObject); ppvObject = (T*)__ppvObject; return __retVal; }

    /// <inheritdoc cref="IDXGIObject.SetPrivateData" />
    internal unsafe Windows.Win32.Foundation.HRESULT SetPrivateData(in global::System.Guid Name, global::System.ReadOnlySpan<byte> pData)
    {
        // Pinning an empty span gives a null pointer, because GetPinnableReference returns a null
        // reference for it. With a length of 0, the native side then receives no data. A 16-byte
        // span passes DataSize 16 and the address of its first byte.
        fixed (byte* __pData = &pData.GetPinnableReference())
        fixed (global::System.Guid* _Name = &Name)
        {
            // The cast to uint loses nothing, because a span length is never negative. Both pins
            // hold only inside this block, so the native method must not keep the Name or data
            // addresses after it returns.
            return this.SetPrivateData(_Name, (uint)pData.Length, __pData);
        }
    }

    /// <inheritdoc cref="IDXGIOutput5.SetPrivateData" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetPrivateData(IDXGIOutput5* pThis, global::System.Guid* Name, uint DataSize, void* pData)
    {
        // An exception must not leave an UnmanagedCallersOnly method into native code, so the
        // whole body is guarded. Every outcome, success or failure, ends in a returned HRESULT.
        try
        {
            // Maps the raw pThis that native code passed in back to the managed object that
            // implements Interface. If that lookup fails, its HRESULT goes straight back to the
            // caller and no implementation method runs.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // Name and pData are the native caller's pointers and are forwarded as they are.
            // DataSize is also passed unchanged, so only the implementation can check it against
            // the buffer behind pData.
            return comObject.SetPrivateData(Name, DataSize, pData);
        }
        catch (global::System.Exception __exception)
        {
            // Exception.HResult supplies the code that native code sees. For example, a thrown
            // ArgumentException reports E_INVALIDARG, so the caller gets a failed HRESULT instead
            // of an exception crossing the boundary.
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIObject.SetPrivateDataInterface" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(in global::System.Guid Name, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        // Only Name needs pinning here. pUnknown is already a raw pointer, and because it is
        // marked Optional it may be null.
        fixed (global::System.Guid* _Name = &Name)
        {
            return this.SetPrivateDataInterface(_Name, pUnknown);
        }
    }

    /// <inheritdoc cref="IDXGIOutput5.SetPrivateDataInterface" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(IDXGIOutput5* pThis, global::System.Guid* Name, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pUnknown)
    {
        try
        {
            // Uses the same unwrap step as every entry point in this struct; on a failed lookup
            // the returned code is that lookup's HRESULT.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // This method does no reference counting on pUnknown itself; it only forwards the
            // pointer it received to the implementation.
            return comObject.SetPrivateDataInterface(Name, pUnknown);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIObject.GetPrivateData" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetPrivateData(in global::System.Guid Name, ref uint pDataSize, global::System.Span<byte> pData)
    {
        // pDataSize is pinned apart from pData and is not derived from pData.Length. The caller
        // must therefore set it no larger than the span before the call, and the native side may
        // write a size back through it.
        fixed (byte* __pData = &pData.GetPinnableReference())
        fixed (uint* _pDataSize = &pDataSize)
        fixed (global::System.Guid* _Name = &Name)
        {
            // All three addresses are valid only inside the fixed block, so the callee must finish
            // with them before it returns.
            return this.GetPrivateData(_Name, _pDataSize, __pData);
        }
    }

    /// <inheritdoc cref="IDXGIOutput5.GetPrivateData" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetPrivateData(IDXGIOutput5* pThis, global::System.Guid* Name, uint* pDataSize, void* pData)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pDataSize is passed as a pointer, not a value, so the implementation can both read
            // the capacity it was given and write back the size it used.
            return comObject.GetPrivateData(Name, pDataSize, pData);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIObject.GetParent" />
    internal unsafe Windows.Win32.Foundation.HRESULT GetParent<T>(out T* ppParent) where T : unmanaged { global::System.Guid __riid = typeof(T).GUID; void* __ppParent; var __retVal = this.GetParent(&__riid, &__ppParent); ppParent = (T*)__ppParent; return __retVal; }

    /// <inheritdoc cref="IDXGIOutput5.GetParent" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetParent(IDXGIOutput5* pThis, global::System.Guid* riid, void** ppParent)
    {
        try
        {
            // Unwraps pThis before any use of riid or ppParent, so a failed lookup leaves
            // *ppParent untouched by this method.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // riid selects which interface the implementation writes into ppParent; both stay
            // native pointers owned by the caller.
            return comObject.GetParent(riid, ppParent);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetDesc" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetDesc(out Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC pDesc)
    {
        // The native call fills DXGI_OUTPUT_DESC through the pinned address of the out parameter.
        // pDesc is meaningful only when the returned HRESULT shows success.
        fixed (DXGI_OUTPUT_DESC* _pDesc = &pDesc)
        {
            return this.GetDesc(_pDesc);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetDesc" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetDesc(IDXGIOutput5* pThis, DXGI_OUTPUT_DESC* pDesc)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pDesc points into the native caller's memory, and the implementation writes the
            // description there directly.
            return comObject.GetDesc(pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetDisplayModeList" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC> pDesc)
    {
        // An empty span pins to a null pDesc, which asks only for the count. For example, a first
        // call leaves pNumModes at 12; the caller then allocates 12 DXGI_MODE_DESC entries and
        // calls again with pNumModes still 12. Nothing here ties pNumModes to pDesc.Length, so the
        // caller keeps the count within the span.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* __pDesc = &pDesc.GetPinnableReference())
        fixed (uint* _pNumModes = &pNumModes)
        {
            return this.GetDisplayModeList(EnumFormat, Flags, _pNumModes, __pDesc);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetDisplayModeList" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // EnumFormat and Flags are plain values copied into the call; only pNumModes and pDesc
            // refer to the caller's memory.
            return comObject.GetDisplayModeList(EnumFormat, Flags, pNumModes, pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.FindClosestMatchingMode" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(in Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pModeToMatch, out Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC pClosestMatch, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        // The native call reads pModeToMatch and writes pClosestMatch. Pinning both fixes their
        // addresses for the length of the call, and pConcernedDevice may be null because it is
        // Optional.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pClosestMatch = &pClosestMatch)
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* _pModeToMatch = &pModeToMatch)
        {
            return this.FindClosestMatchingMode(_pModeToMatch, _pClosestMatch, pConcernedDevice);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.FindClosestMatchingMode" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // Forwards the three pointers in the order the native signature declares: the mode to
            // match, then the output slot, then the device.
            return comObject.FindClosestMatchingMode(pModeToMatch, pClosestMatch, pConcernedDevice);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.WaitForVBlank" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT WaitForVBlank(IDXGIOutput5* pThis)
    {
        // Only pThis is passed, so there is nothing to pin or check. Any blocking happens inside
        // the implementation's WaitForVBlank.
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            return comObject.WaitForVBlank();
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.TakeOwnership" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT TakeOwnership(IDXGIOutput5* pThis, Windows.Win32.System.Com.IUnknown* pDevice, Windows.Win32.Foundation.BOOL Exclusive)
    {
        try
        {
            // Unwraps pThis before passing on the device pointer, so a failed lookup returns
            // before ownership is touched.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // Exclusive is a Win32 BOOL, a 4-byte integer, and is passed as is. pDevice is
            // forwarded without any reference counting in this method.
            return comObject.TakeOwnership(pDevice, Exclusive);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.ReleaseOwnership" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe void ReleaseOwnership(IDXGIOutput5* pThis)
    {
        // The native signature returns void, so this method has no code through which to report a
        // failure.
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            // A failed unwrap is turned into an exception here, which the catch below converts
            // into process termination.
            __HRESULT.ThrowOnFailure();

            // Runs only after the unwrap has succeeded.
            comObject.ReleaseOwnership();
        }
        catch (global::System.Exception __exception)
        {
            // With no HRESULT to report through, any exception ends the process at once with this
            // message rather than unwinding into native code.
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
            // This line is not reached, because FailFast does not return.
            throw;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetGammaControlCapabilities" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(out Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES pGammaCaps)
    {
        // The capabilities structure is written through the pinned out parameter, so check the
        // HRESULT before reading it.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* _pGammaCaps = &pGammaCaps)
        {
            return this.GetGammaControlCapabilities(_pGammaCaps);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetGammaControlCapabilities" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pGammaCaps is the caller's buffer, and the implementation fills it in place.
            return comObject.GetGammaControlCapabilities(pGammaCaps);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.SetGammaControl" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT SetGammaControl(in Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray)
    {
        // in passes the gamma structure by reference, so only its address is pinned and passed,
        // and the value is not copied onto the native stack.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* _pArray = &pArray)
        {
            return this.SetGammaControl(_pArray);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.SetGammaControl" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetGammaControl(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pArray is forwarded as the native caller's pointer; the implementation reads the
            // ramp from it.
            return comObject.SetGammaControl(pArray);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetGammaControl" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetGammaControl(out Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL pArray)
    {
        // Pins the out parameter so the native call can write the current gamma settings into it;
        // the contents are valid only on success.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* _pArray = &pArray)
        {
            return this.GetGammaControl(_pArray);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetGammaControl" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetGammaControl(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // The implementation writes the current gamma settings into the memory behind pArray.
            return comObject.GetGammaControl(pArray);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.SetDisplaySurface" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT SetDisplaySurface(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.IDXGISurface* pScanoutSurface)
    {
        try
        {
            // Unwraps pThis before passing on the surface pointer, so a failed lookup returns
            // without calling anything.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pScanoutSurface is passed as a raw IDXGISurface pointer, with no reference counting
            // in this method.
            return comObject.SetDisplaySurface(pScanoutSurface);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetDisplaySurfaceData" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetDisplaySurfaceData(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.IDXGISurface* pDestination)
    {
        try
        {
            // Unwraps pThis first, so a failed lookup returns its HRESULT without calling
            // GetDisplaySurfaceData.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pDestination is a surface owned by the caller; the implementation copies the display
            // contents into it.
            return comObject.GetDisplaySurfaceData(pDestination);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetFrameStatistics" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetFrameStatistics(out Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS pStats)
    {
        // DXGI_FRAME_STATISTICS is filled through the pinned out parameter, so its fields are
        // meaningful only after a successful HRESULT.
        fixed (DXGI_FRAME_STATISTICS* _pStats = &pStats)
        {
            return this.GetFrameStatistics(_pStats);
        }
    }

    /// <inheritdoc cref="IDXGIOutput.GetFrameStatistics" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetFrameStatistics(IDXGIOutput5* pThis, DXGI_FRAME_STATISTICS* pStats)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // pStats points into the native caller's memory, and the statistics are written there.
            return comObject.GetFrameStatistics(pStats);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.GetDisplayModeList1" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, ref uint pNumModes, [global::System.Runtime.InteropServices.Optional] global::System.Span<Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1> pDesc)
    {
        // Works like GetDisplayModeList but with DXGI_MODE_DESC1 entries. For example, pNumModes 5
        // with a 5-element span lets the callee fill up to 5 entries; an empty span pins to null
        // and asks only for the count.
        fixed (Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* __pDesc = &pDesc.GetPinnableReference())
        fixed (uint* _pNumModes = &pNumModes)
        {
            return this.GetDisplayModeList1(EnumFormat, Flags, _pNumModes, __pDesc);
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.GetDisplayModeList1" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList1(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // Forwards the format and flags by value and the count and array as pointers into the
            // caller's memory.
            return comObject.GetDisplayModeList1(EnumFormat, Flags, pNumModes, pDesc);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.FindClosestMatchingMode1" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(in Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1 pModeToMatch, out Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1 pClosestMatch, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        // Pins the input mode for reading and the out parameter for writing. pConcernedDevice
        // needs no pinning because it is already a raw pointer and may be null.
        fixed (Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* _pClosestMatch = &pClosestMatch)
        fixed (Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* _pModeToMatch = &pModeToMatch)
        {
            return this.FindClosestMatchingMode1(_pModeToMatch, _pClosestMatch, pConcernedDevice);
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.FindClosestMatchingMode1" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // The implementation writes its chosen DXGI_MODE_DESC1 through pClosestMatch.
            return comObject.FindClosestMatchingMode1(pModeToMatch, pClosestMatch, pConcernedDevice);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.GetDisplaySurfaceData1" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT GetDisplaySurfaceData1(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.IDXGIResource* pDestination)
    {
        try
        {
            // Unwraps pThis before touching the resource pointer, so a failed lookup returns its
            // code unchanged.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // This variant takes an IDXGIResource rather than an IDXGISurface as its destination;
            // it is otherwise forwarded the same way.
            return comObject.GetDisplaySurfaceData1(pDestination);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.DuplicateOutput" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT DuplicateOutput(IDXGIOutput5* pThis, Windows.Win32.System.Com.IUnknown* pDevice, Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication)
    {
        try
        {
            // Unwraps pThis before forwarding the two pointers, so a failed lookup leaves the
            // output slot untouched by this method.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // ppOutputDuplication is the address of the caller's interface-pointer slot, and the
            // implementation stores the new duplication object there.
            return comObject.DuplicateOutput(pDevice, ppOutputDuplication);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.SupportsOverlays" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.BOOL SupportsOverlays(IDXGIOutput5* pThis)
    {
        // The BOOL return cannot carry an error code, so failures here end the process instead of
        // being returned.
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            // A failed unwrap becomes an exception, which the catch below turns into FailFast,
            // because no return value can signal it.
            __HRESULT.ThrowOnFailure();

            // The implementation's BOOL goes back to native code unchanged.
            return comObject.SupportsOverlays();
        }
        catch (global::System.Exception __exception)
        {
            // No HRESULT can be returned through a BOOL result, so any exception terminates the
            // process rather than crossing into native code.
            global::System.Environment.FailFast("COM object threw an exception from a non-HRESULT returning method.", __exception);
            // This line is never reached, but it gives the catch block a statement that ends the
            // non-void method.
            throw;
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.CheckOverlaySupport" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CheckOverlaySupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.System.Com.IUnknown* pConcernedDevice, out uint pFlags)
    {
        // Only pFlags needs pinning; the native call writes the overlay support flags into it.
        // Unlike several other methods, pConcernedDevice is not marked Optional here.
        fixed (uint* _pFlags = &pFlags)
        {
            return this.CheckOverlaySupport(EnumFormat, pConcernedDevice, _pFlags);
        }
    }

    /// <inheritdoc cref="IDXGIOutput1.CheckOverlaySupport" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CheckOverlaySupport(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // The format and device are passed through as given, and pFlags receives the result
            // bits.
            return comObject.CheckOverlaySupport(EnumFormat, pConcernedDevice, pFlags);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput2.CheckOverlayColorSpaceSupport" />
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe Windows.Win32.Foundation.HRESULT CheckOverlayColorSpaceSupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, Windows.Win32.System.Com.IUnknown* pConcernedDevice, out uint pFlags)
    {
        // Pins pFlags so the native call can write the support flags for this format and color
        // space; Format and ColorSpace are passed by value.
        fixed (uint* _pFlags = &pFlags)
        {
            return this.CheckOverlayColorSpaceSupport(Format, ColorSpace, pConcernedDevice, _pFlags);
        }
    }

    /// <inheritdoc cref="IDXGIOutput2.CheckOverlayColorSpaceSupport" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT CheckOverlayColorSpaceSupport(IDXGIOutput5* pThis, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags)
    {
        try
        {
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // All four arguments are forwarded unchanged, and the result flags are written through
            // pFlags.
            return comObject.CheckOverlayColorSpaceSupport(Format, ColorSpace, pConcernedDevice, pFlags);
        }
        catch (global::System.Exception __exception)
        {
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <inheritdoc cref="IDXGIOutput5.DuplicateOutput1" />
    internal unsafe Windows.Win32.Foundation.HRESULT DuplicateOutput1(Windows.Win32.System.Com.IUnknown* pDevice, uint Flags, global::System.ReadOnlySpan<Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT> pSupportedFormats, Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication)
    {
        // An empty span pins to a null pointer, which is passed together with a count of 0.
        fixed (Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT* _pSupportedFormats = &pSupportedFormats.GetPinnableReference())
        {
            // The count comes from the span length. For example, a span of 3 formats passes
            // SupportedFormatsCount 3 and the address of its first element. Flags and
            // ppOutputDuplication are passed through untouched.
            return this.DuplicateOutput1(pDevice, Flags, (uint)pSupportedFormats.Length, _pSupportedFormats, ppOutputDuplication);
        }
    }

    /// <inheritdoc cref="IDXGIOutput5.DuplicateOutput1" />
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe Windows.Win32.Foundation.HRESULT DuplicateOutput1(IDXGIOutput5* pThis, Windows.Win32.System.Com.IUnknown* pDevice, uint Flags, uint SupportedFormatsCount, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT* pSupportedFormats, Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication)
    {
        try
        {
            // Unwraps pThis first, so a failed lookup returns before the format list is read.
            var __HRESULT = ComHelpers.UnwrapCCW<IDXGIOutput5, Windows.Win32.Graphics.Dxgi.IDXGIOutput5.Interface>(pThis, out var comObject);
            if (__HRESULT.Failed)
            {
                return __HRESULT;
            }

            // SupportedFormatsCount and pSupportedFormats arrive as separate values, so the
            // implementation relies on the native caller to keep them consistent.
            return comObject.DuplicateOutput1(pDevice, Flags, SupportedFormatsCount, pSupportedFormats, ppOutputDuplication);
        }
        catch (global::System.Exception __exception)
        {
            // As in the other HRESULT entry points, the exception's HResult is the only failure
            // detail native code receives.
            return (Windows.Win32.Foundation.HRESULT)__exception.HResult;
        }
    }

    /// <summary>
    /// Holds the same identifier as the Guid attribute on this struct, so typeof(IDXGIOutput5).GUID
    /// and IID_Guid agree. Change both together, or QueryInterface calls and IID checks will
    /// disagree.
    /// </summary>
    internal readonly static global::System.Guid IID_Guid = new global::System.Guid(0x80a07424, 0xab52, 0x42eb, 0x83, 0x3c, 0x0c, 0x42, 0xfd, 0x28, 0x2d, 0x98);

    /// <summary>
    /// The managed type that defines the ABI of <see cref="IDXGIOutput5" />.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("80A07424-AB52-42eb-833C-0C42FD282D98")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240")]
    internal interface Interface : IDXGIOutput4.Interface
    {
        /// <summary>
        /// Members are declared in the same order as Vtbl slots 4 through 27. PreserveSig keeps
        /// each declared HRESULT as the return value, so failures come back as codes instead of
        /// runtime exceptions.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT SetPrivateData(global::System.Guid* Name, uint DataSize, void* pData);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT SetPrivateDataInterface(global::System.Guid* Name, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pUnknown);

        /// <summary>
        /// pDataSize is a pointer, so the implementation can write the stored size back to the
        /// caller.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetPrivateData(global::System.Guid* Name, uint* pDataSize, void* pData);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetParent(global::System.Guid* riid, void** ppParent);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetDesc(Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC* pDesc);

        /// <summary>
        /// pDesc is Optional, so an implementation must accept a null pointer, as passed by a
        /// count-only query.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pDesc);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode(Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pModeToMatch, Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pClosestMatch, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        /// <summary>
        /// This member has no pointer parameters, so it is not declared unsafe.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        Windows.Win32.Foundation.HRESULT WaitForVBlank();

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT TakeOwnership(Windows.Win32.System.Com.IUnknown* pDevice, Windows.Win32.Foundation.BOOL Exclusive);

        /// <summary>
        /// A void return leaves no channel for errors, which is why its entry point fails fast on
        /// any exception.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        void ReleaseOwnership();

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetGammaControlCapabilities(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES* pGammaCaps);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT SetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetGammaControl(Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL* pArray);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT SetDisplaySurface(Windows.Win32.Graphics.Dxgi.IDXGISurface* pScanoutSurface);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetDisplaySurfaceData(Windows.Win32.Graphics.Dxgi.IDXGISurface* pDestination);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetFrameStatistics(Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS* pStats);

        /// <summary>
        /// Has the same shape as GetDisplayModeList but uses DXGI_MODE_DESC1 entries.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetDisplayModeList1(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES Flags, uint* pNumModes, [global::System.Runtime.InteropServices.Optional] Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pDesc);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT FindClosestMatchingMode1(Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pModeToMatch, Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1* pClosestMatch, [global::System.Runtime.InteropServices.Optional] Windows.Win32.System.Com.IUnknown* pConcernedDevice);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT GetDisplaySurfaceData1(Windows.Win32.Graphics.Dxgi.IDXGIResource* pDestination);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT DuplicateOutput(Windows.Win32.System.Com.IUnknown* pDevice, Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication);

        /// <summary>
        /// Returns a Win32 BOOL rather than an HRESULT, so its entry point also fails fast on any
        /// exception.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        Windows.Win32.Foundation.BOOL SupportsOverlays();

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT CheckOverlaySupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags);

        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT CheckOverlayColorSpaceSupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT Format, Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE ColorSpace, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags);

        /// <summary>
        /// SupportedFormatsCount gives the number of DXGI_FORMAT values behind pSupportedFormats.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe Windows.Win32.Foundation.HRESULT DuplicateOutput1(Windows.Win32.System.Com.IUnknown* pDevice, uint Flags, uint SupportedFormatsCount, Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT* pSupportedFormats, Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication** ppOutputDuplication);
    }


    /// <summary>
    /// Provides a virtual function table for the managed representation of <see cref="IDXGIOutput5" />.
    /// </summary>
    internal struct Vtbl
    {
        /// <summary>
        /// Each field is an unmanaged stdcall function pointer whose first argument is the object
        /// pointer, and its numeric suffix is its 1-based slot position. Native code indexes the
        /// table by position, so the fields must stay in this order.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::System.Guid*, void**, global::Windows.Win32.Foundation.HRESULT> QueryInterface_1;
        /// <summary>
        /// AddRef and Release return the reference count as a uint rather than an HRESULT.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, uint> Release_3;
        /// <summary>
        /// From this slot on, each signature matches the entry point of the same name above, with
        /// pThis typed as IDXGIOutput5*.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::System.Guid*, uint, void*, global::Windows.Win32.Foundation.HRESULT> SetPrivateData_4;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::System.Guid*, global::Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Foundation.HRESULT> SetPrivateDataInterface_5;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::System.Guid*, uint*, void*, global::Windows.Win32.Foundation.HRESULT> GetPrivateData_6;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::System.Guid*, void**, global::Windows.Win32.Foundation.HRESULT> GetParent_7;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.DXGI_OUTPUT_DESC*, global::Windows.Win32.Foundation.HRESULT> GetDesc_8;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, global::Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES, uint*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, global::Windows.Win32.Foundation.HRESULT> GetDisplayModeList_9;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC*, global::Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Foundation.HRESULT> FindClosestMatchingMode_10;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Foundation.HRESULT> WaitForVBlank_11;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Foundation.BOOL, global::Windows.Win32.Foundation.HRESULT> TakeOwnership_12;
        /// <summary>
        /// This slot returns void, matching the ReleaseOwnership entry point.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, void> ReleaseOwnership_13;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL_CAPABILITIES*, global::Windows.Win32.Foundation.HRESULT> GetGammaControlCapabilities_14;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, global::Windows.Win32.Foundation.HRESULT> SetGammaControl_15;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_GAMMA_CONTROL*, global::Windows.Win32.Foundation.HRESULT> GetGammaControl_16;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.IDXGISurface*, global::Windows.Win32.Foundation.HRESULT> SetDisplaySurface_17;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.IDXGISurface*, global::Windows.Win32.Foundation.HRESULT> GetDisplaySurfaceData_18;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.DXGI_FRAME_STATISTICS*, global::Windows.Win32.Foundation.HRESULT> GetFrameStatistics_19;
        /// <summary>
        /// The suffixes continue without gaps, so this is the twentieth pointer-sized entry in the
        /// table.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, global::Windows.Win32.Graphics.Dxgi.DXGI_ENUM_MODES, uint*, global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1*, global::Windows.Win32.Foundation.HRESULT> GetDisplayModeList1_20;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1*, global::Windows.Win32.Graphics.Dxgi.DXGI_MODE_DESC1*, global::Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Foundation.HRESULT> FindClosestMatchingMode1_21;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.IDXGIResource*, global::Windows.Win32.Foundation.HRESULT> GetDisplaySurfaceData1_22;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.System.Com.IUnknown*, global::Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication**, global::Windows.Win32.Foundation.HRESULT> DuplicateOutput_23;
        /// <summary>
        /// This slot returns BOOL, matching the SupportsOverlays entry point.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Foundation.BOOL> SupportsOverlays_24;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, global::Windows.Win32.System.Com.IUnknown*, uint*, global::Windows.Win32.Foundation.HRESULT> CheckOverlaySupport_25;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_COLOR_SPACE_TYPE, global::Windows.Win32.System.Com.IUnknown*, uint*, global::Windows.Win32.Foundation.HRESULT> CheckOverlayColorSpaceSupport_26;
        /// <summary>
        /// This is the last slot. Its four arguments after pThis follow the order of the
        /// DuplicateOutput1 entry point: device, flags, count, then the formats pointer and the
        /// output slot.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Graphics.Dxgi.IDXGIOutput5*, global::Windows.Win32.System.Com.IUnknown*, uint, uint, global::Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT*, global::Windows.Win32.Graphics.Dxgi.IDXGIOutputDuplication**, global::Windows.Win32.Foundation.HRESULT> DuplicateOutput1_27;
    }
}
