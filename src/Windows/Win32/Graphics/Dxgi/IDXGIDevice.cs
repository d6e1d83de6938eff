using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The DXGI side of a Direct3D device: queried from the device, it sets the GPU thread priority
/// (-7 to 7) and is what the WinRT device wraps.
/// </summary>
[Guid("54EC77FA-1377-44E6-8C32-88FD5F44C84C")]
internal unsafe partial struct IDXGIDevice : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x54EC77FA, 0x1377, 0x44E6, 0x8C, 0x32, 0x88, 0xFD, 0x5F, 0x44, 0xC8, 0x4C);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIDevice*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIDevice*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIDevice*)Unsafe.AsPointer(ref this));

    internal HRESULT SetGPUThreadPriority(int Priority)
        => ((Vtbl*)lpVtbl)->SetGPUThreadPriority_11((IDXGIDevice*)Unsafe.AsPointer(ref this), Priority);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIDevice*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIDevice*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIDevice*, uint> Release_3;
        internal void* SetPrivateData_4;
        internal void* SetPrivateDataInterface_5;
        internal void* GetPrivateData_6;
        internal void* GetParent_7;
        internal void* GetAdapter_8;
        internal void* CreateSurface_9;
        internal void* QueryResourceResidency_10;
        internal delegate* unmanaged[Stdcall]<IDXGIDevice*, int, HRESULT> SetGPUThreadPriority_11;
    }

    [ComImport]
    [Guid("54EC77FA-1377-44E6-8C32-88FD5F44C84C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIObject.Interface
    {
        [PreserveSig]
        HRESULT QueryResourceResidency(Windows.Win32.System.Com.IUnknown** ppResources, DXGI_RESIDENCY* pResidencyStatus, uint NumResources);

        [PreserveSig]
        HRESULT GetGPUThreadPriority(int* pPriority);
    }
}
