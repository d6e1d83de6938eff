using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// Its one slot (CheckOverlaySupport, after the 24 of IDXGIOutput2) is called only through the
/// IDXGIOutput4 to IDXGIOutput6 structs, which carry the full table.
/// </summary>
[Guid("8A6BB301-7E7E-41F4-A8E0-5B32F7F99B18")]
internal unsafe partial struct IDXGIOutput3 : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x8A6BB301, 0x7E7E, 0x41F4, 0xA8, 0xE0, 0x5B, 0x32, 0xF7, 0xF9, 0x9B, 0x18);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIOutput3*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIOutput3*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIOutput3*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIOutput3*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput3*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIOutput3*, uint> Release_3;
    }

    [ComImport]
    [Guid("8A6BB301-7E7E-41F4-A8E0-5B32F7F99B18")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIOutput2.Interface
    {
        [PreserveSig]
        HRESULT CheckOverlaySupport(Windows.Win32.Graphics.Dxgi.Common.DXGI_FORMAT EnumFormat, Windows.Win32.System.Com.IUnknown* pConcernedDevice, uint* pFlags);
    }
}
