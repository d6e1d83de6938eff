/*
 * Wraps the native render client interface, whose two methods hand out and take back a region of
 * audio buffer memory. Managed callers use GetBuffer and ReleaseBuffer through lpVtbl slots 4 and
 * 5, with an out overload that pins the data pointer. PopulateVTable instead fills those slots
 * with static entries that unwrap the managed Interface implementation and turn failures or
 * exceptions into HRESULT values.
 */
using System;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.Audio;

[global::System.Runtime.InteropServices.Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2")]
[global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal partial struct IAudioRenderClient : IVTable<IAudioRenderClient, IAudioRenderClient.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// Only field, so a pointer to this struct is the native object pointer and the table pointer
    /// sits at its start.
    /// </summary>
    private unsafe void** lpVtbl;

    /// <summary>
    /// Requests the interface named by T's Guid attribute and casts the untyped result; check the
    /// HRESULT before using the pointer.
    /// </summary>
    internal unsafe HRESULT QueryInterface<T>(out T* ppvObject) where T : unmanaged
    {
        Guid __uuidof_T = typeof(T).GUID;
        void* __local_ppvObject;
        HRESULT __result = QueryInterface(&__uuidof_T, &__local_ppvObject);
        ppvObject = (T*)__local_ppvObject;

        return __result;
    }

    /// <summary>
    /// Preferred out overload; the caller receives a byte pointer written by the native call, and
    /// nothing here copies or frees the bytes it points to.
    /// </summary>
    [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    internal unsafe HRESULT GetBuffer(uint NumFramesRequested, out byte* ppData)
    {
        // Pins the caller's pointer variable so the native call can store the buffer address into
        // it.
        fixed (byte** __local_ppData = &ppData)
        {
            return GetBuffer(NumFramesRequested, __local_ppData);
        }
    }


    /// <summary>
    /// Native entry for slot GetBuffer_4; no exception may cross back into native code, so unwrap
    /// failures and thrown exceptions both become HRESULT returns.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT GetBuffer
    (
        global::Windows.Win32.Media.Audio.IAudioRenderClient* pThis,
        uint NumFramesRequested,
        byte** ppData
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioRenderClient.Interface ____unwrapped;
            // Finds the managed Interface behind pThis; a failed unwrap returns its code without
            // calling the implementation.
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioRenderClient, global::Windows.Win32.Media.Audio.IAudioRenderClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.GetBuffer(NumFramesRequested, ppData);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }

    /// <summary>
    /// Native entry for slot ReleaseBuffer_5; both arguments are plain values forwarded unchanged,
    /// so dwFlags is not checked here.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = [typeof(global::System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe global::Windows.Win32.Foundation.HRESULT ReleaseBuffer
    (
        global::Windows.Win32.Media.Audio.IAudioRenderClient* pThis,
        uint NumFramesWritten,
        uint dwFlags
    )
    {
        try
        {
            global::Windows.Win32.Foundation.HRESULT unwrapResult;
            global::Windows.Win32.Media.Audio.IAudioRenderClient.Interface ____unwrapped;
            unwrapResult = ComHelpers.UnwrapCCW<global::Windows.Win32.Media.Audio.IAudioRenderClient, global::Windows.Win32.Media.Audio.IAudioRenderClient.Interface>(pThis, out ____unwrapped);
            if (unwrapResult.Failed)
            {
                return unwrapResult;
            }
            return ____unwrapped.ReleaseBuffer(NumFramesWritten, dwFlags);
        }
        catch (global::System.Exception e)
        {
            return (global::Windows.Win32.Foundation.HRESULT)e.HResult;
        }
    }


    /// <summary>
    /// Matches the struct's Guid attribute, built from numeric parts instead of a string.
    /// </summary>
    internal static readonly Guid IID_Guid = new(0xF294ACFC, 0x3146, 0x4483, 0xA7, 0xBF, 0xAD, 0xDC, 0xA7, 0xC2, 0x60, 0xE2);

    /// <summary>
    /// Managed contract whose method order follows the native slots after IUnknown; PreserveSig
    /// keeps HRESULT returns instead of exceptions.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
    internal interface Interface
    {
        [global::System.Runtime.InteropServices.PreserveSig]
        unsafe HRESULT GetBuffer(uint NumFramesRequested, byte** ppData);
        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT ReleaseBuffer(uint NumFramesWritten, uint dwFlags);
    }

    /// <summary>
    /// Slot 1; AsPointer(ref this) is the native object address only when the struct is accessed
    /// through a native pointer, not a copy.
    /// </summary>
    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IAudioRenderClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), riid, ppvObject);

    internal unsafe uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IAudioRenderClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    internal unsafe uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IAudioRenderClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this));

    /// <summary>
    /// Pointer form that the out overload calls; invokes slot 4 with the object address first.
    /// </summary>
    internal unsafe global::Windows.Win32.Foundation.HRESULT GetBuffer(uint NumFramesRequested, byte** ppData)
        => ((Vtbl*)lpVtbl)->GetBuffer_4((IAudioRenderClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), NumFramesRequested, ppData);

    internal unsafe global::Windows.Win32.Foundation.HRESULT ReleaseBuffer(uint NumFramesWritten, uint dwFlags)
        => ((Vtbl*)lpVtbl)->ReleaseBuffer_5((IAudioRenderClient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref this), NumFramesWritten, dwFlags);

    /// <summary>
    /// Sets only the two interface-specific slots; IUnknown slots 1 to 3 are left untouched and
    /// must be filled elsewhere.
    /// </summary>
    public static unsafe void PopulateVTable(Vtbl* vtable)
    {
        vtable->GetBuffer_4 = &GetBuffer;
        vtable->ReleaseBuffer_5 = &ReleaseBuffer;
    }

    /// <summary>
    /// Field order is binary layout: each suffix gives the slot's 1-based position, and the fields
    /// must stay in that order to match the native table.
    /// </summary>
    internal unsafe struct Vtbl
    {
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioRenderClient*, global::System.Guid*, void**, HRESULT> QueryInterface_1;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioRenderClient*, uint> AddRef_2;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioRenderClient*, uint> Release_3;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioRenderClient*, uint, byte**, HRESULT> GetBuffer_4;
        internal unsafe delegate* unmanaged[Stdcall]<global::Windows.Win32.Media.Audio.IAudioRenderClient*, uint, uint, HRESULT> ReleaseBuffer_5;
    }
}
