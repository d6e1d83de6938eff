/*
 * Exposes a DXGI adapter two ways: as a struct over the native object that calls EnumOutputs and
 * GetDesc1 through fixed table slots, and as a ComImport interface that inherits the base
 * adapter's methods. The struct path reads outputs by index and fills a DXGI_ADAPTER_DESC1, whose
 * AdapterLuid can find the same GPU again.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

[Guid("29038F61-3839-4626-91FD-086879011A05")]
internal unsafe partial struct IDXGIAdapter1 : IComIID
{
    /// <summary>
    /// Must remain the first and only field, as the native object's table pointer is read from
    /// offset zero.
    /// </summary>
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x29038F61, 0x3839, 0x4626, 0x91, 0xFD, 0x08, 0x68, 0x79, 0x01, 0x1A, 0x05);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIAdapter1*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIAdapter1*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIAdapter1*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// Each output it returns holds a reference that the caller ends with Release.
    /// </summary>
    internal HRESULT EnumOutputs(uint Output, IDXGIOutput** ppOutput)
        => ((Vtbl*)lpVtbl)->EnumOutputs_8((IDXGIAdapter1*)Unsafe.AsPointer(ref this), Output, ppOutput);

    internal HRESULT GetDesc1(DXGI_ADAPTER_DESC1* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc1_11((IDXGIAdapter1*)Unsafe.AsPointer(ref this), pDesc);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter1*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter1*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter1*, uint> Release_3;
        internal void* SetPrivateData_4;
        internal void* SetPrivateDataInterface_5;
        internal void* GetPrivateData_6;
        internal void* GetParent_7;
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter1*, uint, IDXGIOutput**, HRESULT> EnumOutputs_8;
        internal void* GetDesc_9;
        internal void* CheckInterfaceSupport_10;
        /// <summary>
        /// Slot 11 follows GetDesc_9 and CheckInterfaceSupport_10, the base adapter's two methods,
        /// so this table extends the IDXGIAdapter table rather than replacing it.
        /// </summary>
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter1*, DXGI_ADAPTER_DESC1*, HRESULT> GetDesc1_11;
    }

    [ComImport]
    [Guid("29038F61-3839-4626-91FD-086879011A05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIAdapter.Interface
    {
        [PreserveSig]
        HRESULT GetDesc1(DXGI_ADAPTER_DESC1* pDesc);
    }
}
