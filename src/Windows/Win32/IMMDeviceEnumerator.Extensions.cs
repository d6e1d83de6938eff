using System.CodeDom.Compiler;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IMMDeviceEnumerator_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT GetDevice(this IMMDeviceEnumerator.Interface @this, string pwstrId, IMMDevice** ppDevice)
    {
        fixed (char* pwstrId_ptr = pwstrId)
        {
            return @this.GetDevice(pwstrId_ptr, ppDevice);
        }
    }
}
