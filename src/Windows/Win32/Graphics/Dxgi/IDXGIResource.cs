using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Guid("035F3AB4-482E-4E50-B41F-8A7F8BD8960B")]
internal unsafe partial struct IDXGIResource : IComIID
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
    internal static readonly Guid IID_Guid = new Guid(0x035F3AB4, 0x482E, 0x4E50, 0xB4, 0x1F, 0x8A, 0x7F, 0x8B, 0xD8, 0x96, 0x0B);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIResource*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIResource*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIResource*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIResource*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIResource*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIResource*, uint> Release_3;
    }

    [ComImport]
    [Guid("035F3AB4-482E-4E50-B41F-8A7F8BD8960B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIDeviceSubObject.Interface
    {
        /// <summary>
        /// With PreserveSig, a failure comes back as the returned HRESULT instead of a thrown
        /// exception, so callers must check it themselves. pSharedHandle receives the handle.
        /// </summary>
        [PreserveSig]
        HRESULT GetSharedHandle(Windows.Win32.Foundation.HANDLE* pSharedHandle);

        [PreserveSig]
        HRESULT GetUsage(DXGI_USAGE* pUsage);

        [PreserveSig]
        HRESULT GetEvictionPriority(DXGI_RESOURCE_PRIORITY* pEvictionPriority);
    }
}
