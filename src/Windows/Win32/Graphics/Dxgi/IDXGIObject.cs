using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The base of the DXGI interfaces: private data and the parent object.
/// </summary>
[Guid("AEC22FB8-76F3-4639-9BE0-28EB43A67A2E")]
internal unsafe partial struct IDXGIObject : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xAEC22FB8, 0x76F3, 0x4639, 0x9B, 0xE0, 0x28, 0xEB, 0x43, 0xA6, 0x7A, 0x2E);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIObject*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIObject*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIObject*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIObject*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIObject*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIObject*, uint> Release_3;
    }

    [ComImport]
    [Guid("AEC22FB8-76F3-4639-9BE0-28EB43A67A2E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT SetPrivateData(Guid* Name, uint DataSize, void* pData);

        [PreserveSig]
        HRESULT SetPrivateDataInterface(Guid* Name, Windows.Win32.System.Com.IUnknown* pUnknown);

        [PreserveSig]
        HRESULT GetPrivateData(Guid* Name, uint* pDataSize, void* pData);

        [PreserveSig]
        HRESULT GetParent(Guid* riid, void** ppParent);
    }
}
