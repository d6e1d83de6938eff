using System.Runtime.InteropServices;
using Clink.Native;
using Windows.Graphics.Capture;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.WinRT.Graphics.Capture;
using WinRT;

namespace Clink.Capture;

unsafe internal sealed partial class MonitorCapture
{
    /// <summary>A capture item for the whole monitor, made through IGraphicsCaptureItemInterop.</summary>
    static GraphicsCaptureItem CreateItemForMonitor(nint hmonitor)
    {
        var name = ComUtil.CreateHString("Windows.Graphics.Capture.GraphicsCaptureItem");
        IGraphicsCaptureItemInterop* interop = null;
        try
        {
            var iid = typeof(IGraphicsCaptureItemInterop).GUID;
            void* factory;
            ComUtil.Check(PInvoke.RoGetActivationFactory(name, &iid, &factory), "RoGetActivationFactory(GraphicsCaptureItem)");
            interop = (IGraphicsCaptureItemInterop*)factory;
            var itemIid = IID_GraphicsCaptureItem;
            void* item;
            ComUtil.Check(interop->CreateForMonitor((HMONITOR)hmonitor, &itemIid, &item), "IGraphicsCaptureItemInterop.CreateForMonitor");
            try { return MarshalInterface<GraphicsCaptureItem>.FromAbi((nint)item); }
            finally { Marshal.Release((nint)item); }
        }
        finally
        {
            ComUtil.Release(ref interop);
            PInvoke.WindowsDeleteString(name);
        }
    }
}
