/*
 * Wraps a native audio client COM object for calls in both directions. Managed code holding an
 * IAudioClient* calls the instance methods. Each reads the function pointer at the matching Vtbl
 * slot through lpVtbl and passes the object's own address as the first argument; the out and in
 * overloads pin their arguments and forward to those pointer forms. For the reverse direction,
 * PopulateVTable fills a Vtbl with the private static UnmanagedCallersOnly methods. Each of those
 * finds the managed object behind pThis with ComHelpers.UnwrapCCW, calls its Interface
 * implementation, and turns unwrap failures and exceptions into HRESULT values.
 */
using System;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.Audio;
[global::System.Runtime.InteropServices.Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct IAudioClient : IVTable<IAudioClient, IAudioClient.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Sole field, so the struct's address is the native object's address and its first
    /// pointer-sized word is the table pointer, as COM object layout requires; every instance call
    /// casts it to Vtbl* before reading a slot.
    /// </summary>
    private unsafe void** lpVtbl;

    /// <summary>
    /// Asks the object for another interface identified by T's Guid attribute and returns the
    /// native HRESULT unchanged; ppvObject receives whatever the native call wrote, so check the
    /// result before using the pointer.
    /// </summary>
    internal unsafe HRESULT QueryInterface<T>(out T* ppvObject) where T : unmanaged
    {
        // typeof(T).GUID reads the Guid attribute on T, so T must carry the attribute of the
        // interface wanted, as IAudioClient and IAudioRenderClient do.
        Guid __uuidof_T = typeof(T).GUID;
        void* __local_ppvObject;
        // The GUID is copied into a stack local so its address can be passed; stack locals do not
        // move, so no pinning is needed.
        HRESULT __result = QueryInterface(&__uuidof_T, &__local_ppvObject);
        // Only reinterprets the untyped result as T*; no AddRef or conversion happens here beyond
        // what the native call did.
        ppvObject = (T*)__local_ppvObject;

        return __result;
    }


    /// <summary>
    /// Native-facing entry that PopulateVTable places in the Initialize_4 slot;
    /// UnmanagedCallersOnly methods can be reached only through a function pointer, not called
    /// directly from C#, and the stdcall convention must match the slot's pointer type.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT Initialize
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        global::Windows.Win32.Media.Audio.AUDCLNT_SHAREMODE ShareMode,
        uint StreamFlags,
        long hnsBufferDuration,
        long hnsPeriodicity,
        global::Windows.Win32.Media.Audio.WAVEFORMATEX* pFormat,
        [global::System.Runtime.InteropServices.Optional] global::System.Guid* AudioSessionGuid
    )
    {
        // An exception must not escape an UnmanagedCallersOnly method, because unwinding into
        // native frames terminates the process, so the whole body is wrapped and every failure
        // leaves as an HRESULT.
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            // Recovers the managed object implementing Interface from the pointer the native
            // caller passed; the same unwrap, check and delegate steps repeat in every static slot
            // method of this struct.
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            // A failed unwrap is returned as-is before any managed implementation runs; for
            // example, a negative code from UnwrapCCW goes straight back to the native caller.
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            // All pointers pass through untouched, so the implementation reads pFormat and the
            // optional session GUID directly in native memory.
            return ____unwrapped.Initialize(ShareMode, StreamFlags, hnsBufferDuration, hnsPeriodicity, pFormat, AudioSessionGuid);
        }
        catch (global::System.Exception e)
        {
            // Maps an exception from the unwrap or from the implementation to its HResult, which
            // the native caller sees as the method's return value.
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Priority 1 steers overload resolution toward this out form wherever it and the pointer form
    /// could both apply.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetBufferSize(out uint pNumBufferFrames)
    {
        // fixed pins the caller's variable, so its address stays valid while native code writes
        // the frame count into it; the value is in the caller's variable when the call returns.
        fixed (uint* __local_pNumBufferFrames = &pNumBufferFrames)
        {
            return GetBufferSize(__local_pNumBufferFrames);
        }
    }


    /// <summary>
    /// Slot GetBufferSize_5; forwards the caller's output pointer unchanged, so the implementation
    /// writes the frame count straight into native memory.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetBufferSize
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        uint* pNumBufferFrames
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetBufferSize(pNumBufferFrames);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Out overload for the latency query; pins the long so the native side can write through its
    /// address.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetStreamLatency(out long phnsLatency)
    {
        fixed (long* __local_phnsLatency = &phnsLatency)
        {
            return GetStreamLatency(__local_phnsLatency);
        }
    }


    /// <summary>
    /// Slot GetStreamLatency_6; same unwrap and exception mapping as the other entries, with the
    /// output pointer handed over unchecked.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetStreamLatency
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        long* phnsLatency
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetStreamLatency(phnsLatency);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Out overload for the padding query; the native call writes one uint frame count into the
    /// pinned caller variable.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetCurrentPadding(out uint pNumPaddingFrames)
    {
        fixed (uint* __local_pNumPaddingFrames = &pNumPaddingFrames)
        {
            return GetCurrentPadding(__local_pNumPaddingFrames);
        }
    }


    /// <summary>
    /// Slot GetCurrentPadding_7; the implementation must write through pNumPaddingFrames, because
    /// nothing here sets a default.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetCurrentPadding
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        uint* pNumPaddingFrames
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetCurrentPadding(pNumPaddingFrames);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Pins both the input format and the out pointer variable, so the native side can read the
    /// caller's own WAVEFORMATEX (passed by reference, not copied) and store a closest-match
    /// pointer the caller then receives.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT IsFormatSupported(AUDCLNT_SHAREMODE ShareMode, in WAVEFORMATEX pFormat, out WAVEFORMATEX* ppClosestMatch)
    {
        // Two stacked fixed statements share one block, so both addresses stay pinned for the
        // single native call below.
        fixed (WAVEFORMATEX** __local_ppClosestMatch = &ppClosestMatch)
        fixed (WAVEFORMATEX* __local_pFormat = &pFormat)
        {
            return IsFormatSupported(ShareMode, __local_pFormat, __local_ppClosestMatch);
        }
    }

    /// <summary>
    /// For callers that want no closest match: passes null for the optional third argument, so only
    /// the HRESULT reports whether the format is accepted.
    /// </summary>
    internal unsafe HRESULT IsFormatSupported(AUDCLNT_SHAREMODE ShareMode, in WAVEFORMATEX pFormat)
    {
        fixed (WAVEFORMATEX* __local_pFormat = &pFormat)
        {
            return IsFormatSupported(ShareMode, __local_pFormat, null);
        }
    }


    /// <summary>
    /// Slot IsFormatSupported_8; ppClosestMatch is optional and may arrive as null, which is
    /// forwarded unchanged, so the implementation has to check it before writing.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT IsFormatSupported
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        global::Windows.Win32.Media.Audio.AUDCLNT_SHAREMODE ShareMode,
        global::Windows.Win32.Media.Audio.WAVEFORMATEX* pFormat,
        [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Media.Audio.WAVEFORMATEX** ppClosestMatch
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.IsFormatSupported(ShareMode, pFormat, ppClosestMatch);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Out overload for the mix format; the caller receives a WAVEFORMATEX* written by native code,
    /// and nothing in this struct frees it.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetMixFormat(out WAVEFORMATEX* ppDeviceFormat)
    {
        fixed (WAVEFORMATEX** __local_ppDeviceFormat = &ppDeviceFormat)
        {
            return GetMixFormat(__local_ppDeviceFormat);
        }
    }


    /// <summary>
    /// Slot GetMixFormat_9; the double pointer goes to the implementation as-is, so it can store a
    /// format address into the caller's storage.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetMixFormat
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        global::Windows.Win32.Media.Audio.WAVEFORMATEX** ppDeviceFormat
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetMixFormat(ppDeviceFormat);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Pins both out longs; the fixed order differs from the argument order, which is harmless
    /// because both are pinned before the call.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetDevicePeriod(out long phnsDefaultDevicePeriod, out long phnsMinimumDevicePeriod)
    {
        fixed (long* __local_phnsMinimumDevicePeriod = &phnsMinimumDevicePeriod)
        fixed (long* __local_phnsDefaultDevicePeriod = &phnsDefaultDevicePeriod)
        {
            return GetDevicePeriod(__local_phnsDefaultDevicePeriod, __local_phnsMinimumDevicePeriod);
        }
    }

    /// <summary>
    /// Passes null for both optional outputs, so the call writes nothing back and only its HRESULT
    /// is returned.
    /// </summary>
    internal unsafe HRESULT GetDevicePeriod()
    {
        return GetDevicePeriod(null, null);
    }


    /// <summary>
    /// Slot GetDevicePeriod_10; either output pointer may be null, since both are optional, and
    /// each is forwarded without a check.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetDevicePeriod
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        [global::System.Runtime.InteropServices.Optional] long* phnsDefaultDevicePeriod,
        [global::System.Runtime.InteropServices.Optional] long* phnsMinimumDevicePeriod
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetDevicePeriod(phnsDefaultDevicePeriod, phnsMinimumDevicePeriod);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Slot Start_11; takes only pThis, so after unwrapping the call carries no data and the
    /// HRESULT is the whole result.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT Start
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.Start();
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Slot Stop_12, shaped exactly like Start: unwrap, delegate, map exceptions.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT Stop
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.Stop();
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Slot Reset_13, again with no arguments beyond the object pointer.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT Reset
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.Reset();
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Slot SetEventHandle_14; the HANDLE travels by value, and nothing in this wrapper duplicates
    /// or closes it.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT SetEventHandle
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        global::Windows.Win32.Foundation.HANDLE eventHandle
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.SetEventHandle(eventHandle);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Typed form of GetService: T's Guid attribute names the requested interface. For example,
    /// GetService&lt;IAudioRenderClient&gt;(out var p) sends the GUID from IAudioRenderClient's
    /// attribute and casts the returned pointer to IAudioRenderClient*.
    /// </summary>
    internal unsafe HRESULT GetService<T>(out T* ppv) where T : unmanaged
    {
        Guid __uuidof_T = typeof(T).GUID;
        void* __local_ppv;
        // Same local-then-cast steps as QueryInterface<T>; ppv gets whatever the native call
        // stored, so the HRESULT must be checked first.
        HRESULT __result = GetService(&__uuidof_T, &__local_ppv);
        ppv = (T*)__local_ppv;

        return __result;
    }


    /// <summary>
    /// Slot GetService_15; riid and ppv are forwarded untouched, so the implementation decides
    /// which pointer, if any, to write.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetService
    (
        global::Windows.Win32.Media.Audio.IAudioClient* pThis,
        global::System.Guid* riid,
        void** ppv
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioClient, global::Windows.Win32.Media.Audio.IAudioClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetService(riid, ppv);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }


    /// <summary>
    /// Holds the same value as the struct's Guid attribute, written as constructor parts so no
    /// string is parsed at run time.
    /// </summary>
    internal static readonly Guid IID_Guid = new(0x1CB9AD4C, 0xDBFA, 0x4C32, 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2);

    /// <summary>
    /// Managed contract for the same interface: objects implementing it can be exposed through
    /// PopulateVTable, and UnwrapCCW returns it to the static slot methods. Its method order
    /// follows the native slots after the IUnknown ones.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal interface Interface
    {
        /// <summary>
        /// PreserveSig keeps HRESULT as a plain return value rather than turning failures into
        /// exceptions, which lets the static slot methods pass results straight back.
        /// </summary>
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT Initialize(AUDCLNT_SHAREMODE ShareMode, uint StreamFlags, long hnsBufferDuration, long hnsPeriodicity, WAVEFORMATEX* pFormat, [global::System.Runtime.InteropServices.Optional] global::System.Guid* AudioSessionGuid);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetBufferSize(uint* pNumBufferFrames);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetStreamLatency(long* phnsLatency);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetCurrentPadding(uint* pNumPaddingFrames);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT IsFormatSupported(AUDCLNT_SHAREMODE ShareMode, WAVEFORMATEX* pFormat, [global::System.Runtime.InteropServices.Optional] WAVEFORMATEX** ppClosestMatch);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetMixFormat(WAVEFORMATEX** ppDeviceFormat);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetDevicePeriod([global::System.Runtime.InteropServices.Optional] long* phnsDefaultDevicePeriod, [global::System.Runtime.InteropServices.Optional] long* phnsMinimumDevicePeriod);
        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT Start();
        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT Stop();
        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT Reset();
        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT SetEventHandle(global::Windows.Win32.Foundation.HANDLE eventHandle);
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetService(global::System.Guid* riid, void** ppv);
    }

    /// <summary>
    /// Slot 1, IUnknown QueryInterface. Unsafe.AsPointer(ref this) gives the struct's own address,
    /// which is the native object only when the struct is reached through a native pointer rather
    /// than copied into a local.
    /// </summary>
    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), riid, ppvObject);

    /// <summary>
    /// Slot 2; raises the native reference count and returns the count the object reports.
    /// </summary>
    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    /// <summary>
    /// Slot 3; each successful QueryInterface or AddRef needs one matching Release, and the pointer
    /// must not be used after the last one.
    /// </summary>
    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    /// <summary>
    /// Calls slot 4 on the native object and is the path managed callers use; the private static
    /// Initialize of the same name is the native-facing entry, told apart by its leading pThis
    /// parameter.
    /// </summary>
    internal unsafe global::Windows.Win32.Foundation.HRESULT Initialize(global::Windows.Win32.Media.Audio.AUDCLNT_SHAREMODE ShareMode, uint StreamFlags, long hnsBufferDuration, long hnsPeriodicity, global::Windows.Win32.Media.Audio.WAVEFORMATEX* pFormat, [global::System.Runtime.InteropServices.Optional] global::System.Guid* AudioSessionGuid)
        => ((Vtbl*)lpVtbl)->Initialize_4((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), ShareMode, StreamFlags, hnsBufferDuration, hnsPeriodicity, pFormat, AudioSessionGuid);

    internal unsafe global::Windows.Win32.Foundation.HRESULT GetBufferSize(uint* pNumBufferFrames)
        => ((Vtbl*)lpVtbl)->GetBufferSize_5((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), pNumBufferFrames);

    internal unsafe global::Windows.Win32.Foundation.HRESULT GetStreamLatency(long* phnsLatency)
        => ((Vtbl*)lpVtbl)->GetStreamLatency_6((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), phnsLatency);

    internal unsafe global::Windows.Win32.Foundation.HRESULT GetCurrentPadding(uint* pNumPaddingFrames)
        => ((Vtbl*)lpVtbl)->GetCurrentPadding_7((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), pNumPaddingFrames);

    /// <summary>
    /// Pointer form of the format check; both overloads above funnel into this one, which calls
    /// slot 8.
    /// </summary>
    internal unsafe global::Windows.Win32.Foundation.HRESULT IsFormatSupported(global::Windows.Win32.Media.Audio.AUDCLNT_SHAREMODE ShareMode, global::Windows.Win32.Media.Audio.WAVEFORMATEX* pFormat, [global::System.Runtime.InteropServices.Optional] global::Windows.Win32.Media.Audio.WAVEFORMATEX** ppClosestMatch)
        => ((Vtbl*)lpVtbl)->IsFormatSupported_8((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), ShareMode, pFormat, ppClosestMatch);

    internal unsafe global::Windows.Win32.Foundation.HRESULT GetMixFormat(global::Windows.Win32.Media.Audio.WAVEFORMATEX** ppDeviceFormat)
        => ((Vtbl*)lpVtbl)->GetMixFormat_9((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), ppDeviceFormat);

    /// <summary>
    /// Either pointer may be null, as the parameterless overload shows by passing null for both.
    /// </summary>
    internal unsafe global::Windows.Win32.Foundation.HRESULT GetDevicePeriod([global::System.Runtime.InteropServices.Optional] long* phnsDefaultDevicePeriod, [global::System.Runtime.InteropServices.Optional] long* phnsMinimumDevicePeriod)
        => ((Vtbl*)lpVtbl)->GetDevicePeriod_10((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), phnsDefaultDevicePeriod, phnsMinimumDevicePeriod);

    internal unsafe global::Windows.Win32.Foundation.HRESULT Start()
        => ((Vtbl*)lpVtbl)->Start_11((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    internal unsafe global::Windows.Win32.Foundation.HRESULT Stop()
        => ((Vtbl*)lpVtbl)->Stop_12((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    internal unsafe global::Windows.Win32.Foundation.HRESULT Reset()
        => ((Vtbl*)lpVtbl)->Reset_13((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    internal unsafe global::Windows.Win32.Foundation.HRESULT SetEventHandle(global::Windows.Win32.Foundation.HANDLE eventHandle)
        => ((Vtbl*)lpVtbl)->SetEventHandle_14((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), eventHandle);

    internal unsafe global::Windows.Win32.Foundation.HRESULT GetService(global::System.Guid* riid, void** ppv)
        => ((Vtbl*)lpVtbl)->GetService_15((IAudioClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), riid, ppv);

    /// <summary>
    /// Fills a table for exposing a managed Interface to native code. It sets only slots 4 through
    /// 15 and leaves QueryInterface_1, AddRef_2 and Release_3 as they were, so those must be set
    /// separately before the table is usable.
    /// </summary>
    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        // &Initialize resolves to the static UnmanagedCallersOnly overload, because only it
        // matches the field's unmanaged stdcall pointer type.
        vtable->Initialize_4 = &Initialize;
        vtable->GetBufferSize_5 = &GetBufferSize;
        vtable->GetStreamLatency_6 = &GetStreamLatency;
        vtable->GetCurrentPadding_7 = &GetCurrentPadding;
        vtable->IsFormatSupported_8 = &IsFormatSupported;
        vtable->GetMixFormat_9 = &GetMixFormat;
        vtable->GetDevicePeriod_10 = &GetDevicePeriod;
        vtable->Start_11 = &Start;
        vtable->Stop_12 = &Stop;
        vtable->Reset_13 = &Reset;
        vtable->SetEventHandle_14 = &SetEventHandle;
        vtable->GetService_15 = &GetService;
    }

    /// <summary>
    /// Field order is the native slot order and must not change: the numeric suffix on each name is
    /// its 1-based position, so GetBufferSize_5 is the fifth pointer-sized entry.
    /// </summary>
    internal unsafe struct Vtbl
    {
        /// <summary>
        /// The three IUnknown slots come first. Every slot takes the object pointer followed by the
        /// method's own arguments and returns HRESULT, except AddRef and Release, which return
        /// uint.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, global::System.Guid*, void**, HRESULT> QueryInterface_1;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, uint> Release_3;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, global::Windows.Win32.Media.Audio.AUDCLNT_SHAREMODE, uint, long, long, global::Windows.Win32.Media.Audio.WAVEFORMATEX*, global::System.Guid*, HRESULT> Initialize_4;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, uint*, HRESULT> GetBufferSize_5;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, long*, HRESULT> GetStreamLatency_6;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, uint*, HRESULT> GetCurrentPadding_7;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, global::Windows.Win32.Media.Audio.AUDCLNT_SHAREMODE, global::Windows.Win32.Media.Audio.WAVEFORMATEX*, global::Windows.Win32.Media.Audio.WAVEFORMATEX**, HRESULT> IsFormatSupported_8;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, global::Windows.Win32.Media.Audio.WAVEFORMATEX**, HRESULT> GetMixFormat_9;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, long*, long*, HRESULT> GetDevicePeriod_10;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, HRESULT> Start_11;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, HRESULT> Stop_12;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, HRESULT> Reset_13;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, global::Windows.Win32.Foundation.HANDLE, HRESULT> SetEventHandle_14;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioClient*, global::System.Guid*, void**, HRESULT> GetService_15;
    }
}
