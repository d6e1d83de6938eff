using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// The native calls made on ID3D11Multithread, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct ID3D11Multithread
{
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11Multithread*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal Windows.Win32.Foundation.BOOL SetMultithreadProtected(Windows.Win32.Foundation.BOOL bMTProtect)
        => ((Vtbl*)lpVtbl)->SetMultithreadProtected_6((ID3D11Multithread*)Unsafe.AsPointer(ref this), bMTProtect);

    static void IVTable<ID3D11Multithread, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        vtable->Enter_4 = &Enter;
        vtable->Leave_5 = &Leave;
        vtable->SetMultithreadProtected_6 = &SetMultithreadProtected;
        vtable->GetMultithreadProtected_7 = &GetMultithreadProtected;
    }
}
