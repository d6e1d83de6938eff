using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Guid("3D3E0379-F9DE-4D58-BB6C-18D62992F1A6")]
internal unsafe partial struct IDXGIDeviceSubObject : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x3D3E0379, 0xF9DE, 0x4D58, 0xBB, 0x6C, 0x18, 0xD6, 0x29, 0x92, 0xF1, 0xA6);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIDeviceSubObject*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIDeviceSubObject*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIDeviceSubObject*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIDeviceSubObject*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIDeviceSubObject*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIDeviceSubObject*, uint> Release_3;
    }

    [ComImport]
    [Guid("3D3E0379-F9DE-4D58-BB6C-18D62992F1A6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIObject.Interface
    {
        [PreserveSig]
        HRESULT GetDevice(Guid* riid, void** ppDevice);
    }
}
