using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[Guid("03823EFB-8D8F-4E1C-9AA2-F64BB2CBFDF1")]
internal unsafe partial struct ID3D11DepthStencilState : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x03823EFB, 0x8D8F, 0x4E1C, 0x9A, 0xA2, 0xF6, 0x4B, 0xB2, 0xCB, 0xFD, 0xF1);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11DepthStencilState*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11DepthStencilState*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11DepthStencilState*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11DepthStencilState*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11DepthStencilState*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11DepthStencilState*, uint> Release_3;
    }

    [ComImport]
    [Guid("03823EFB-8D8F-4E1C-9AA2-F64BB2CBFDF1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : ID3D11DeviceChild.Interface
    {
        [PreserveSig]
        void GetDesc(D3D11_DEPTH_STENCIL_DESC* pDesc);
    }
}
