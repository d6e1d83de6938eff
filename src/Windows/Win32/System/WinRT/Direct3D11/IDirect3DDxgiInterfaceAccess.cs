using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.WinRT.Direct3D11;

/// <summary>
/// Queried from a WinRT Direct3D surface or device, it hands out the DXGI or Direct3D 11 object
/// behind it (a captured frame's texture, say), with a reference the caller releases.
/// </summary>
[Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
internal unsafe partial struct IDirect3DDxgiInterfaceAccess : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0xA9B3D012, 0x3DF2, 0x4EE3, 0xB8, 0xD1, 0x86, 0x95, 0xF4, 0x57, 0xD3, 0xC1);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDirect3DDxgiInterfaceAccess*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDirect3DDxgiInterfaceAccess*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDirect3DDxgiInterfaceAccess*)Unsafe.AsPointer(ref this));

    internal HRESULT GetInterface(Guid* iid, void** p)
        => ((Vtbl*)lpVtbl)->GetInterface_4((IDirect3DDxgiInterfaceAccess*)Unsafe.AsPointer(ref this), iid, p);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDirect3DDxgiInterfaceAccess*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDirect3DDxgiInterfaceAccess*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDirect3DDxgiInterfaceAccess*, uint> Release_3;
        internal delegate* unmanaged[Stdcall]<IDirect3DDxgiInterfaceAccess*, Guid*, void**, HRESULT> GetInterface_4;
    }
}
