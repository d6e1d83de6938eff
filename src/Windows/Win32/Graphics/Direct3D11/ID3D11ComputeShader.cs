using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Direct3D11;

[Guid("4F5B196E-C2BD-495E-BD01-1FDED38E4969")]
internal unsafe partial struct ID3D11ComputeShader : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x4F5B196E, 0xC2BD, 0x495E, 0xBD, 0x01, 0x1F, 0xDE, 0xD3, 0x8E, 0x49, 0x69);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((ID3D11ComputeShader*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((ID3D11ComputeShader*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((ID3D11ComputeShader*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<ID3D11ComputeShader*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<ID3D11ComputeShader*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<ID3D11ComputeShader*, uint> Release_3;
    }

    [ComImport]
    [Guid("4F5B196E-C2BD-495E-BD01-1FDED38E4969")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface : ID3D11DeviceChild.Interface
    {
    }
}
