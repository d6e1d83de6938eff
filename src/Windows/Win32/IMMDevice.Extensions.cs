using System.CodeDom.Compiler;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IMMDevice_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT GetId(this IMMDevice.Interface @this, out global::Windows.Win32.Foundation.PWSTR ppstrId)
    {
        fixed (global::Windows.Win32.Foundation.PWSTR* ppstrId_local = &ppstrId)
        {
            return @this.GetId(ppstrId_local);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT GetState(this IMMDevice.Interface @this, out DEVICE_STATE pdwState)
    {
        fixed (DEVICE_STATE* pdwState_local = &pdwState)
        {
            return @this.GetState(pdwState_local);
        }
    }
}
