using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// Derives from ID3D11Asynchronous, whose one slot (GetDataSize) comes before GetDesc.
/// </summary>
[Guid("6E8C49FB-A371-4770-B440-29086022B741")]
internal unsafe partial struct ID3D11Counter : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x6E8C49FB, 0xA371, 0x4770, 0xB4, 0x40, 0x29, 0x08, 0x60, 0x22, 0xB7, 0x41);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11Counter*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11Counter*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11Counter*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11Counter*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11Counter*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11Counter*, uint> Release_3;
    }

    [ComImport]
    [Guid("6E8C49FB-A371-4770-B440-29086022B741")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : ID3D11DeviceChild.Interface
    {
        [PreserveSig]
        void GetDesc(D3D11_COUNTER_DESC* pDesc);
    }
}
