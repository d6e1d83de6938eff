using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D;

/// <summary>
/// A block of bytes from the shader compiler: the bytecode, or the text of its messages (not
/// null-terminated, so its size bounds it).
/// </summary>
[Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102")]
internal unsafe partial struct ID3DBlob : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x8BA5FB08, 0x5195, 0x40E2, 0xAC, 0x58, 0x0D, 0x98, 0x9C, 0x3A, 0x01, 0x02);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3DBlob*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3DBlob*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3DBlob*)Unsafe.AsPointer(ref this));

    internal void* GetBufferPointer()
        => ((Vtbl*)lpVtbl)->GetBufferPointer_4((ID3DBlob*)Unsafe.AsPointer(ref this));

    internal nuint GetBufferSize()
        => ((Vtbl*)lpVtbl)->GetBufferSize_5((ID3DBlob*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3DBlob*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3DBlob*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3DBlob*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<ID3DBlob*, void*> GetBufferPointer_4;
        internal delegate* unmanaged[Stdcall]<ID3DBlob*, nuint> GetBufferSize_5;
    }
}
