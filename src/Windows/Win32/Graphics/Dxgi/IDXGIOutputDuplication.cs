using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// Desktop duplication of one output, as IDXGIOutput1.DuplicateOutput returns it.
/// </summary>
[Guid("191CFAC3-A341-470D-B26E-A864F428319C")]
internal unsafe partial struct IDXGIOutputDuplication : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x191CFAC3, 0xA341, 0x470D, 0xB2, 0x6E, 0xA8, 0x64, 0xF4, 0x28, 0x31, 0x9C);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IDXGIOutputDuplication*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IDXGIOutputDuplication*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IDXGIOutputDuplication*)Unsafe.AsPointer(ref this));

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IDXGIOutputDuplication*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IDXGIOutputDuplication*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IDXGIOutputDuplication*, uint> Release_3;
    }
}
