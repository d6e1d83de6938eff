/*
 * Pulls events from a native Media Foundation event source through its vtable. Only the
 * synchronous GetEvent slot is typed. The nested Interface adds QueueEvent and the asynchronous
 * BeginGetEvent/EndGetEvent pair, which take IMFAsyncCallback and IMFAsyncResult.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>Hands out the events of an object (mfobjects.h); an asynchronous transform asks for input and gives output through them.</summary>
[Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D")]
internal unsafe partial struct IMFMediaEventGenerator : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x2CD0BD52, 0xBCD5, 0x4B89, 0xB6, 0x2C, 0xEA, 0xDC, 0x0C, 0x03, 0x1E, 0x7D);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IMFMediaEventGenerator*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IMFMediaEventGenerator*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IMFMediaEventGenerator*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Without the no-wait flag the call blocks until an event is queued. With it, an empty queue
    /// returns a failure HRESULT instead. On success *ppEvent holds a reference that the caller
    /// must Release after reading the type and status.
    /// </summary>
    internal HRESULT GetEvent(MEDIA_EVENT_GENERATOR_GET_EVENT_FLAGS dwFlags, IMFMediaEvent** ppEvent)
        => ((Vtbl*)lpVtbl)->GetEvent_4((IMFMediaEventGenerator*)Unsafe.AsPointer(ref this), dwFlags, ppEvent);

    /// <summary>
    /// Pins the out pointer and forwards to the pointer overload, so callers can write
    /// GetEvent(flags, out IMFMediaEvent* e).
    /// </summary>
    [OverloadResolutionPriority(1)]
    internal HRESULT GetEvent(MEDIA_EVENT_GENERATOR_GET_EVENT_FLAGS dwFlags, out IMFMediaEvent* ppEvent)
    {
        fixed (IMFMediaEvent** ppEvent_local = &ppEvent)
            return this.GetEvent(dwFlags, ppEvent_local);
    }

    /// <summary>
    /// GetEvent is slot 4, the first slot after IUnknown. The later generator methods are not laid
    /// out here.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IMFMediaEventGenerator*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IMFMediaEventGenerator*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IMFMediaEventGenerator*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IMFMediaEventGenerator*, MEDIA_EVENT_GENERATOR_GET_EVENT_FLAGS, IMFMediaEvent**, HRESULT> GetEvent_4;
    }

    [ComImport]
    [Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT GetEvent(MEDIA_EVENT_GENERATOR_GET_EVENT_FLAGS dwFlags, IMFMediaEvent** ppEvent);

        [PreserveSig]
        HRESULT BeginGetEvent(IMFAsyncCallback* pCallback, IUnknown* punkState);

        [PreserveSig]
        HRESULT EndGetEvent(IMFAsyncResult* pResult, IMFMediaEvent** ppEvent);

        [PreserveSig]
        HRESULT QueueEvent(uint met, Guid* guidExtendedType, HRESULT hrStatus, PROPVARIANT* pvValue);
    }
}
