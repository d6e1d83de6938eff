using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.WinRT.Graphics.Capture;

/// <summary>
/// The activation factory of Windows.Graphics.Capture.GraphicsCaptureItem, queried for this
/// interface, makes a capture item for a monitor handle; riid is IGraphicsCaptureItem's IID.
/// </summary>
[Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
internal unsafe partial struct IGraphicsCaptureItemInterop : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x3628E81B, 0x3CAC, 0x4C60, 0xB7, 0xF4, 0x23, 0xCE, 0x0E, 0x0C, 0x33, 0x56);

    internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
        => ((Vtbl*)lpVtbl)->QueryInterface_1((IGraphicsCaptureItemInterop*)Unsafe.AsPointer(ref this), riid, ppvObject);

    internal uint AddRef()
        => ((Vtbl*)lpVtbl)->AddRef_2((IGraphicsCaptureItemInterop*)Unsafe.AsPointer(ref this));

    internal uint Release()
        => ((Vtbl*)lpVtbl)->Release_3((IGraphicsCaptureItemInterop*)Unsafe.AsPointer(ref this));

    internal HRESULT CreateForMonitor(Windows.Win32.Graphics.Gdi.HMONITOR monitor, Guid* riid, void** result)
        => ((Vtbl*)lpVtbl)->CreateForMonitor_5((IGraphicsCaptureItemInterop*)Unsafe.AsPointer(ref this), monitor, riid, result);

    /// <summary>
    /// The method table in the order of the SDK header. Slots that nothing here calls are kept as
    /// plain pointers, so the ones after them keep their places.
    /// </summary>
    internal struct Vtbl
    {
        internal delegate* unmanaged[Stdcall]<IGraphicsCaptureItemInterop*, Guid*, void**, HRESULT> QueryInterface_1;
        internal delegate* unmanaged[Stdcall]<IGraphicsCaptureItemInterop*, uint> AddRef_2;
        internal delegate* unmanaged[Stdcall]<IGraphicsCaptureItemInterop*, uint> Release_3;
        internal void* CreateForWindow_4;
        internal delegate* unmanaged[Stdcall]<IGraphicsCaptureItemInterop*, Windows.Win32.Graphics.Gdi.HMONITOR, Guid*, void**, HRESULT> CreateForMonitor_5;
    }
}
