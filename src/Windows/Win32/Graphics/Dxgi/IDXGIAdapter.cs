using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// EnumOutputs fails with DXGI_ERROR_NOT_FOUND past the last output, which ends an enumeration.
/// </summary>
[Guid("2411E7E1-12AC-4CCF-BD14-9798E8534DC0")]
internal unsafe partial struct IDXGIAdapter : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x2411E7E1, 0x12AC, 0x4CCF, 0xBD, 0x14, 0x97, 0x98, 0xE8, 0x53, 0x4D, 0xC0);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIAdapter*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIAdapter*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIAdapter*)Unsafe.AsPointer(ref this));

    internal HRESULT EnumOutputs(uint Output, IDXGIOutput** ppOutput)
        => ((Vtbl*)lpVtbl)->EnumOutputs_8((IDXGIAdapter*)Unsafe.AsPointer(ref this), Output, ppOutput);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter*, uint> Release_3;
        internal void* SetPrivateData_4;
        internal void* SetPrivateDataInterface_5;
        internal void* GetPrivateData_6;
        internal void* GetParent_7;
        internal delegate* unmanaged[Stdcall]<IDXGIAdapter*, uint, IDXGIOutput**, HRESULT> EnumOutputs_8;
    }

    [ComImport]
    [Guid("2411E7E1-12AC-4CCF-BD14-9798E8534DC0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : IDXGIObject.Interface
    {
        [PreserveSig]
        HRESULT GetDesc(DXGI_ADAPTER_DESC* pDesc);

        [PreserveSig]
        HRESULT CheckInterfaceSupport(Guid* InterfaceName, long* pUMDVersion);
    }
}
