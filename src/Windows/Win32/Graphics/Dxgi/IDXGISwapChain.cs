using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Guid("310D36A0-D2E7-4C0A-AA04-6A9D23B8886A")]
internal unsafe partial struct IDXGISwapChain : IComIID
{
    /// <summary>
    /// A native interface pointer points at this field, so it must stay the first instance field.
    /// The calls read the method table through it.
    /// </summary>
    private void** lpVtbl;

    /// <summary>
    /// This value matches the [Guid] attribute above and on Interface, so all three must change
    /// together.
    /// </summary>
    internal static readonly Guid IID_Guid = new Guid(0x310D36A0, 0xD2E7, 0x4C0A, 0xAA, 0x04, 0x6A, 0x9D, 0x23, 0xB8, 0x88, 0x6A);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGISwapChain*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGISwapChain*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGISwapChain*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGISwapChain*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGISwapChain*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGISwapChain*, uint> Release_3;
    }

    [ComImport]
    [Guid("310D36A0-D2E7-4C0A-AA04-6A9D23B8886A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIDeviceSubObject.Interface
    {
        /// <summary>
        /// PreserveSig keeps each failure as a returned HRESULT, not an exception. riid chooses
        /// which interface is written to ppSurface for the buffer at index Buffer.
        /// </summary>
        [PreserveSig]
        HRESULT GetBuffer(uint Buffer, Guid* riid, void** ppSurface);

        /// <summary>
        /// By COM rule, the output written to ppTarget carries a reference that the caller must
        /// release.
        /// </summary>
        [PreserveSig]
        HRESULT GetFullscreenState(Windows.Win32.Foundation.BOOL* pFullscreen, IDXGIOutput** ppTarget);

        [PreserveSig]
        HRESULT GetDesc(DXGI_SWAP_CHAIN_DESC* pDesc);

        [PreserveSig]
        HRESULT ResizeTarget(Windows.Win32.Graphics.Dxgi.Common.DXGI_MODE_DESC* pNewTargetParameters);

        [PreserveSig]
        HRESULT GetFrameStatistics(DXGI_FRAME_STATISTICS* pStats);

        [PreserveSig]
        HRESULT GetLastPresentCount(uint* pLastPresentCount);
    }
}
