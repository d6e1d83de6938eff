using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[Guid("DFDBA067-0B8D-4865-875B-D7B4516CC164")]
internal unsafe partial struct ID3D11RenderTargetView : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xDFDBA067, 0x0B8D, 0x4865, 0x87, 0x5B, 0xD7, 0xB4, 0x51, 0x6C, 0xC1, 0x64);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11RenderTargetView*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11RenderTargetView*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11RenderTargetView*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11RenderTargetView*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11RenderTargetView*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11RenderTargetView*, uint> Release_3;
    }
}
