using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// The native calls made on IDXGISurface, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct IDXGISurface
{
    /// <summary>
    /// These calls pass the struct's own address as this, so they only work on the struct in place
    /// behind a native pointer. Slot numbers run 1 to 11, ending at Unmap_11.
    /// </summary>
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGISurface*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal HRESULT SetPrivateData(Guid* Name, uint DataSize, void* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateData_4((IDXGISurface*)Unsafe.AsPointer(ref this), Name, DataSize, pData);

    internal HRESULT SetPrivateDataInterface(Guid* Name, IUnknown* pUnknown)
        => ((Vtbl*)lpVtbl)->SetPrivateDataInterface_5((IDXGISurface*)Unsafe.AsPointer(ref this), Name, pUnknown);

    internal HRESULT GetPrivateData(Guid* Name, uint* pDataSize, void* pData)
        => ((Vtbl*)lpVtbl)->GetPrivateData_6((IDXGISurface*)Unsafe.AsPointer(ref this), Name, pDataSize, pData);

    internal HRESULT GetParent(Guid* riid, void** ppParent)
        => ((Vtbl*)lpVtbl)->GetParent_7((IDXGISurface*)Unsafe.AsPointer(ref this), riid, ppParent);

    internal HRESULT GetDevice(Guid* riid, void** ppDevice)
        => ((Vtbl*)lpVtbl)->GetDevice_8((IDXGISurface*)Unsafe.AsPointer(ref this), riid, ppDevice);

    internal HRESULT GetDesc(DXGI_SURFACE_DESC* pDesc)
        => ((Vtbl*)lpVtbl)->GetDesc_9((IDXGISurface*)Unsafe.AsPointer(ref this), pDesc);

    /// <summary>
    /// Map fills pLockedRect. Unmap has no call here, but slot 11 still gets its stub below.
    /// </summary>
    internal HRESULT Map(DXGI_MAPPED_RECT* pLockedRect, DXGI_MAP_FLAGS MapFlags)
        => ((Vtbl*)lpVtbl)->Map_10((IDXGISurface*)Unsafe.AsPointer(ref this), pLockedRect, MapFlags);

    /// <summary>
    /// Fills slots 4 to 11 and leaves 1 to 3 untouched. Each stub gets the managed object from
    /// pThis and returns that HRESULT if this fails. It also turns any exception into its HResult,
    /// so no exception unwinds into the native caller.
    /// </summary>
    static void IVTable<IDXGISurface, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        vtable->SetPrivateData_4 = &SetPrivateData;
        vtable->SetPrivateDataInterface_5 = &SetPrivateDataInterface;
        vtable->GetPrivateData_6 = &GetPrivateData;
        vtable->GetParent_7 = &GetParent;
        vtable->GetDevice_8 = &GetDevice;
        vtable->GetDesc_9 = &GetDesc;
        vtable->Map_10 = &Map;
        vtable->Unmap_11 = &Unmap;
    }
}
