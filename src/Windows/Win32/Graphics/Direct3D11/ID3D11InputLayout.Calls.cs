using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// The native calls made on ID3D11InputLayout, each through its slot of Vtbl, and
/// PopulateVTable, which points the slots of a managed implementation at its forwarding stubs.
/// </summary>
internal unsafe partial struct ID3D11InputLayout
{
    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11InputLayout*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal HRESULT GetPrivateData(Guid* guid, uint* pDataSize, void* pData)
        => ((Vtbl*)lpVtbl)->GetPrivateData_5((ID3D11InputLayout*)Unsafe.AsPointer(ref this), guid, pDataSize, pData);

    internal HRESULT SetPrivateData(Guid* guid, uint DataSize, void* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateData_6((ID3D11InputLayout*)Unsafe.AsPointer(ref this), guid, DataSize, pData);

    internal HRESULT SetPrivateDataInterface(Guid* guid, Windows.Win32.System.Com.IUnknown* pData)
        => ((Vtbl*)lpVtbl)->SetPrivateDataInterface_7((ID3D11InputLayout*)Unsafe.AsPointer(ref this), guid, pData);

    static void IVTable<ID3D11InputLayout, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        vtable->GetDevice_4 = &GetDevice;
        vtable->GetPrivateData_5 = &GetPrivateData;
        vtable->SetPrivateData_6 = &SetPrivateData;
        vtable->SetPrivateDataInterface_7 = &SetPrivateDataInterface;
    }
}
