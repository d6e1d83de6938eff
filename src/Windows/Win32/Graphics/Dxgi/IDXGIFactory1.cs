using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// EnumAdapters1 fails with DXGI_ERROR_NOT_FOUND past the last adapter, which ends an
/// enumeration.
/// </summary>
[Guid("770AAE78-F26F-4DBA-A829-253C83D1B387")]
internal unsafe partial struct IDXGIFactory1 : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x770AAE78, 0xF26F, 0x4DBA, 0xA8, 0x29, 0x25, 0x3C, 0x83, 0xD1, 0xB3, 0x87);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIFactory1*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIFactory1*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIFactory1*)Unsafe.AsPointer(ref this));

    internal HRESULT EnumAdapters1(uint Adapter, IDXGIAdapter1** ppAdapter)
        => ((Vtbl*)lpVtbl)->EnumAdapters1_13((IDXGIFactory1*)Unsafe.AsPointer(ref this), Adapter, ppAdapter);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIFactory1*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIFactory1*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIFactory1*, uint> Release_3;
        internal void* SetPrivateData_4;
        internal void* SetPrivateDataInterface_5;
        internal void* GetPrivateData_6;
        internal void* GetParent_7;
        internal void* EnumAdapters_8;
        internal void* MakeWindowAssociation_9;
        internal void* GetWindowAssociation_10;
        internal void* CreateSwapChain_11;
        internal void* CreateSoftwareAdapter_12;
        internal delegate* unmanaged[Stdcall]<IDXGIFactory1*, uint, IDXGIAdapter1**, HRESULT> EnumAdapters1_13;
    }

    [ComImport]
    [Guid("770AAE78-F26F-4DBA-A829-253C83D1B387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIFactory.Interface
    {
    }
}
