using System.CodeDom.Compiler;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IMMDeviceCollection_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT GetCount(this IMMDeviceCollection.Interface @this, out uint pcDevices)
    {
        fixed (uint* pcDevices_local = &pcDevices)
        {
            return @this.GetCount(pcDevices_local);
        }
    }
}
