using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

/// <summary>
/// The base of every object a device creates: the device that made it and private data.
/// </summary>
[Guid("1841E5C8-16B0-489B-BCC8-44CFB0D5DEAE")]
internal unsafe partial struct ID3D11DeviceChild : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x1841E5C8, 0x16B0, 0x489B, 0xBC, 0xC8, 0x44, 0xCF, 0xB0, 0xD5, 0xDE, 0xAE);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11DeviceChild*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11DeviceChild*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11DeviceChild*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceChild*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceChild*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11DeviceChild*, uint> Release_3;
    }

    [ComImport]
    [Guid("1841E5C8-16B0-489B-BCC8-44CFB0D5DEAE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        [PreserveSig]
        HRESULT GetPrivateData(Guid* guid, uint* pDataSize, void* pData);

        [PreserveSig]
        HRESULT SetPrivateData(Guid* guid, uint DataSize, void* pData);

        [PreserveSig]
        HRESULT SetPrivateDataInterface(Guid* guid, Windows.Win32.System.Com.IUnknown* pData);
    }
}
