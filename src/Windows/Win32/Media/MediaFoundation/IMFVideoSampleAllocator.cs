namespace Windows.Win32.Media.MediaFoundation;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;

using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

/// <summary>
/// Provides the Media Foundation <see cref="IMFVideoSampleAllocator"/> interface that allocates video samples.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
[Guid("86CBC910-E533-4751-8E3B-F19B5B806A03")]
internal unsafe partial struct IMFVideoSampleAllocator : IVTable<IMFVideoSampleAllocator, IMFVideoSampleAllocator.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Pointer to the interface VTable.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Provides the <see cref="IMFVideoSampleAllocator"/> COM interface GUID.
    /// </summary>
    internal static readonly Guid IID_Guid = new(0x86CBC910U, 0xE533, 0x4751, 0x8E, 0x3B, 0xF1, 0x9B, 0x5B, 0x80, 0x6A, 0x03);

    /// <summary>
    /// Provides the interface definition for the interface <see cref="IMFVideoSampleAllocator.Interface"/>.
    /// </summary>
    [ComImport]
    [Guid("86CBC910-E533-4751-8E3B-F19B5B806A03")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal interface Interface
    {
        /// <summary>
        /// Associates a DirectX device manager with the allocator.
        /// </summary>
        /// <param name="pManager">DirectX device manager instance pointer.</param>
        /// <returns>HRESULT operation flag.</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe HRESULT SetDirectXManager(IUnknown* pManager);

        /// <summary>
        /// Releases all samples held by the allocator.
        /// </summary>
        /// <returns>HRESULT operation flag.</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        HRESULT UninitializeSampleAllocator();

        /// <summary>
        /// Prepares the allocator pool for the given number of samples and media type.
        /// </summary>
        /// <param name="cRequestedFrames">Number of samples to allocate.</param>
        /// <param name="pMediaType">Media type of the samples.</param>
        /// <returns>HRESULT operation flag.</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe HRESULT InitializeSampleAllocator(uint cRequestedFrames, IMFMediaType* pMediaType);

        /// <summary>
        /// Takes a video sample from the allocator pool.
        /// </summary>
        /// <param name="ppSample">Receives the allocated sample.</param>
        /// <returns>HRESULT operation flag.</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe HRESULT AllocateSample(IMFSample** ppSample);
    }

    /// <inheritdoc cref="IUnknown.QueryInterface(Guid*, void**)"/>
    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        Guid guid = typeof(T).GUID;
        void* local_ppvObject;
        HRESULT __result = this.QueryInterface(&guid, &local_ppvObject);
        ppvObject = (T*)local_ppvObject;
        return __result;
    }

    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT SetDirectXManager(IUnknown* pManager)
        => ((Vtbl*)lpVtbl)->SetDirectXManager_4((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this), pManager);

    internal unsafe HRESULT UninitializeSampleAllocator()
        => ((Vtbl*)lpVtbl)->UninitializeSampleAllocator_5((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT InitializeSampleAllocator(uint cRequestedFrames, IMFMediaType* pMediaType)
        => ((Vtbl*)lpVtbl)->InitializeSampleAllocator_6((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this), cRequestedFrames, pMediaType);

    internal unsafe HRESULT AllocateSample(IMFSample** ppSample)
        => ((Vtbl*)lpVtbl)->AllocateSample_7((IMFVideoSampleAllocator*)Unsafe.AsPointer(ref this), ppSample);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->SetDirectXManager_4 = &SetDirectXManager;
        vtable->UninitializeSampleAllocator_5 = &UninitializeSampleAllocator;
        vtable->InitializeSampleAllocator_6 = &InitializeSampleAllocator;
        vtable->AllocateSample_7 = &AllocateSample;
    }

    // VTable layout for the interface.
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, Guid*, void**, HRESULT> QueryInterface_1;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, uint> AddRef_2;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, uint> Release_3;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, IUnknown*, HRESULT> SetDirectXManager_4;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, HRESULT> UninitializeSampleAllocator_5;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, uint, IMFMediaType*, HRESULT> InitializeSampleAllocator_6;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocator*, IMFSample**, HRESULT> AllocateSample_7;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT SetDirectXManager(IMFVideoSampleAllocator* pThis, IUnknown* pManager)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocator, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.SetDirectXManager(pManager);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT UninitializeSampleAllocator(IMFVideoSampleAllocator* pThis)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocator, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.UninitializeSampleAllocator();
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT InitializeSampleAllocator(IMFVideoSampleAllocator* pThis, uint cRequestedFrames, IMFMediaType* pMediaType)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocator, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.InitializeSampleAllocator(cRequestedFrames, pMediaType);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT AllocateSample(IMFVideoSampleAllocator* pThis, IMFSample** ppSample)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocator, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.AllocateSample(ppSample);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }
}

/// <summary>
/// Provides the Media Foundation <see cref="IMFVideoSampleAllocatorEx"/> interface with extended pool initialization.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
[Guid("545B3A48-3283-4F62-866F-A62D8F598F9F")]
internal unsafe partial struct IMFVideoSampleAllocatorEx : IVTable<IMFVideoSampleAllocatorEx, IMFVideoSampleAllocatorEx.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Pointer to the interface VTable.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// Provides the <see cref="IMFVideoSampleAllocatorEx"/> COM interface GUID.
    /// </summary>
    internal static readonly Guid IID_Guid = new(0x545B3A48U, 0x3283, 0x4F62, 0x86, 0x6F, 0xA6, 0x2D, 0x8F, 0x59, 0x8F, 0x9F);

    /// <summary>
    /// Provides the interface definition for the interface <see cref="IMFVideoSampleAllocatorEx.Interface"/>.
    /// </summary>
    [ComImport]
    [Guid("545B3A48-3283-4F62-866F-A62D8F598F9F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows8.0")]
    internal interface Interface : IMFVideoSampleAllocator.Interface
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        new unsafe HRESULT SetDirectXManager(IUnknown* pManager);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        new HRESULT UninitializeSampleAllocator();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        new unsafe HRESULT InitializeSampleAllocator(uint cRequestedFrames, IMFMediaType* pMediaType);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        new unsafe HRESULT AllocateSample(IMFSample** ppSample);

        /// <summary>
        /// Prepares the allocator pool with an initial and a maximum number of samples.
        /// </summary>
        /// <param name="cInitialSamples">Initial number of samples.</param>
        /// <param name="cMaximumSamples">Maximum number of samples.</param>
        /// <param name="pAttributes">Optional allocator attributes.</param>
        /// <param name="pMediaType">Media type of the samples.</param>
        /// <returns>HRESULT operation flag.</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        unsafe HRESULT InitializeSampleAllocatorEx(uint cInitialSamples, uint cMaximumSamples, [Optional] IMFAttributes* pAttributes, IMFMediaType* pMediaType);
    }

    /// <inheritdoc cref="IUnknown.QueryInterface(Guid*, void**)"/>
    internal HRESULT QueryInterface<T>(out T* ppvObject)
        where T : unmanaged
    {
        Guid guid = typeof(T).GUID;
        void* local_ppvObject;
        HRESULT __result = this.QueryInterface(&guid, &local_ppvObject);
        ppvObject = (T*)local_ppvObject;
        return __result;
    }

    [OverloadResolutionPriority(1)]
    internal unsafe HRESULT AllocateSample(out IMFSample* ppSample)
    {
        fixed (IMFSample** ppSample_local = &ppSample)
            return this.AllocateSample(ppSample_local);
    }

    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT SetDirectXManager(IUnknown* pManager)
        => ((Vtbl*)lpVtbl)->SetDirectXManager_4((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this), pManager);

    internal unsafe HRESULT UninitializeSampleAllocator()
        => ((Vtbl*)lpVtbl)->UninitializeSampleAllocator_5((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this));

    internal unsafe HRESULT InitializeSampleAllocator(uint cRequestedFrames, IMFMediaType* pMediaType)
        => ((Vtbl*)lpVtbl)->InitializeSampleAllocator_6((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this), cRequestedFrames, pMediaType);

    internal unsafe HRESULT AllocateSample(IMFSample** ppSample)
        => ((Vtbl*)lpVtbl)->AllocateSample_7((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this), ppSample);

    internal unsafe HRESULT InitializeSampleAllocatorEx(uint cInitialSamples, uint cMaximumSamples, [Optional] IMFAttributes* pAttributes, IMFMediaType* pMediaType)
        => ((Vtbl*)lpVtbl)->InitializeSampleAllocatorEx_8((IMFVideoSampleAllocatorEx*)Unsafe.AsPointer(ref this), cInitialSamples, cMaximumSamples, pAttributes, pMediaType);

    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->SetDirectXManager_4 = &SetDirectXManager;
        vtable->UninitializeSampleAllocator_5 = &UninitializeSampleAllocator;
        vtable->InitializeSampleAllocator_6 = &InitializeSampleAllocator;
        vtable->AllocateSample_7 = &AllocateSample;
        vtable->InitializeSampleAllocatorEx_8 = &InitializeSampleAllocatorEx;
    }

    // VTable layout for the interface.
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, Guid*, void**, HRESULT> QueryInterface_1;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, uint> AddRef_2;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, uint> Release_3;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, IUnknown*, HRESULT> SetDirectXManager_4;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, HRESULT> UninitializeSampleAllocator_5;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, uint, IMFMediaType*, HRESULT> InitializeSampleAllocator_6;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, IMFSample**, HRESULT> AllocateSample_7;

        internal delegate* unmanaged[Stdcall]<IMFVideoSampleAllocatorEx*, uint, uint, IMFAttributes*, IMFMediaType*, HRESULT> InitializeSampleAllocatorEx_8;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT SetDirectXManager(IMFVideoSampleAllocatorEx* pThis, IUnknown* pManager)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocatorEx, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.SetDirectXManager(pManager);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT UninitializeSampleAllocator(IMFVideoSampleAllocatorEx* pThis)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocatorEx, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.UninitializeSampleAllocator();
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT InitializeSampleAllocator(IMFVideoSampleAllocatorEx* pThis, uint cRequestedFrames, IMFMediaType* pMediaType)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocatorEx, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.InitializeSampleAllocator(cRequestedFrames, pMediaType);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT AllocateSample(IMFVideoSampleAllocatorEx* pThis, IMFSample** ppSample)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocatorEx, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.AllocateSample(ppSample);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static HRESULT InitializeSampleAllocatorEx(IMFVideoSampleAllocatorEx* pThis, uint cInitialSamples, uint cMaximumSamples, [Optional] IMFAttributes* pAttributes, IMFMediaType* pMediaType)
    {
        try
        {
            HRESULT unwrapResult = ComHelpers.UnwrapCCW<IMFVideoSampleAllocatorEx, Interface>(pThis, out Interface thisValue);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }

            return thisValue.InitializeSampleAllocatorEx(cInitialSamples, cMaximumSamples, pAttributes, pMediaType);
        }
        catch (Exception ex)
        {
            return (HRESULT)ex.HResult;
        }
    }
}
