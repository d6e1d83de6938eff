using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[Guid("9FDAC92A-1876-48C3-AFAD-25B94F84A9B6")]
internal unsafe partial struct ID3D11DepthStencilView : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x9FDAC92A, 0x1876, 0x48C3, 0xAF, 0xAD, 0x25, 0xB9, 0x4F, 0x84, 0xA9, 0xB6);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11DepthStencilView*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11DepthStencilView*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11DepthStencilView*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11DepthStencilView*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11DepthStencilView*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11DepthStencilView*, uint> Release_3;
    }

    [ComImport]
    [Guid("9FDAC92A-1876-48C3-AFAD-25B94F84A9B6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : ID3D11DeviceChild.Interface
    {
        [PreserveSig]
        void GetDesc(D3D11_DEPTH_STENCIL_VIEW_DESC* pDesc);
    }
}
