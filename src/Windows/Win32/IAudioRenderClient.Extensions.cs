using System.CodeDom.Compiler;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IAudioRenderClient_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT GetBuffer(this IAudioRenderClient.Interface @this, uint NumFramesRequested, out byte* ppData)
    {
        fixed (byte** ppData_local = &ppData)
        {
            return @this.GetBuffer(NumFramesRequested, ppData_local);
        }
    }
}
