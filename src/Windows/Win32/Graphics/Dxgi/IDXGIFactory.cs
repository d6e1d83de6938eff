/*
 * Gives the base DXGI factory two faces: a struct over the native object that can only query, add
 * and release references through the three IUnknown slots, and a ComImport interface declaring
 * GetWindowAssociation and CreateSwapChain after the IDXGIObject methods it inherits. The
 * interface is the base that the IDXGIFactory1 interface extends.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Guid("7B7166EC-21C7-44AE-B21A-C9AE321AE369")]
internal unsafe partial struct IDXGIFactory : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x7B7166EC, 0x21C7, 0x44AE, 0xB2, 0x1A, 0xC9, 0xAE, 0x32, 0x1A, 0xE3, 0x69);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIFactory*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIFactory*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIFactory*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIFactory*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIFactory*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIFactory*, uint> Release_3;
    }

    /// <summary>
    /// For ComImport interfaces the runtime takes the slot order from declaration order, inherited
    /// methods first, so inserting or reordering a method here shifts every later slot.
    /// </summary>
    [ComImport]
    [Guid("7B7166EC-21C7-44AE-B21A-C9AE321AE369")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIObject.Interface
    {
        [PreserveSig]
        HRESULT GetWindowAssociation(Windows.Win32.Foundation.HWND* pWindowHandle);

        [PreserveSig]
        HRESULT CreateSwapChain(Windows.Win32.System.Com.IUnknown* pDevice, DXGI_SWAP_CHAIN_DESC* pDesc, IDXGISwapChain** ppSwapChain);
    }
}
