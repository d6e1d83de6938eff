using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// Buffers and textures as the context copies, maps and views them; a texture or buffer pointer
/// is cast to this for those calls.
/// </summary>
[Guid("DC8E63F3-D12B-4952-B47B-5E45026A862D")]
internal unsafe partial struct ID3D11Resource : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xDC8E63F3, 0xD12B, 0x4952, 0xB4, 0x7B, 0x5E, 0x45, 0x02, 0x6A, 0x86, 0x2D);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11Resource*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11Resource*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11Resource*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11Resource*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11Resource*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11Resource*, uint> Release_3;
    }
}
