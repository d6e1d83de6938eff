using System.CodeDom.Compiler;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IActivateAudioInterfaceAsyncOperation_Extensions
{
    internal static HRESULT GetActivateResult(this IActivateAudioInterfaceAsyncOperation.Interface @this, out HRESULT activateResult, IUnknown** activatedInterface)
    {
        fixed (HRESULT* activateResult_local = &activateResult)
        {
            return @this.GetActivateResult(activateResult_local, activatedInterface);
        }
    }
}
