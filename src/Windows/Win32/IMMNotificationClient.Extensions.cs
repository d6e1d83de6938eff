using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Windows.Win32;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal static unsafe partial class Media_Audio_IMMNotificationClient_Extensions
{
    internal static global::Windows.Win32.Foundation.HRESULT OnDeviceStateChanged(this IMMNotificationClient.Interface @this, string pwstrDeviceId, DEVICE_STATE dwNewState)
    {
        fixed (char* pwstrDeviceId_ptr = pwstrDeviceId)
        {
            return @this.OnDeviceStateChanged(pwstrDeviceId_ptr, dwNewState);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT OnDeviceAdded(this IMMNotificationClient.Interface @this, string pwstrDeviceId)
    {
        fixed (char* pwstrDeviceId_ptr = pwstrDeviceId)
        {
            return @this.OnDeviceAdded(pwstrDeviceId_ptr);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT OnDeviceRemoved(this IMMNotificationClient.Interface @this, string pwstrDeviceId)
    {
        fixed (char* pwstrDeviceId_ptr = pwstrDeviceId)
        {
            return @this.OnDeviceRemoved(pwstrDeviceId_ptr);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT OnDefaultDeviceChanged(this IMMNotificationClient.Interface @this, EDataFlow flow, ERole role, [Optional] string pwstrDefaultDeviceId)
    {
        fixed (char* pwstrDefaultDeviceId_ptr = pwstrDefaultDeviceId)
        {
            return @this.OnDefaultDeviceChanged(flow, role, pwstrDefaultDeviceId_ptr);
        }
    }

    internal static global::Windows.Win32.Foundation.HRESULT OnPropertyValueChanged(this IMMNotificationClient.Interface @this, string pwstrDeviceId, PROPERTYKEY key)
    {
        fixed (char* pwstrDeviceId_ptr = pwstrDeviceId)
        {
            return @this.OnPropertyValueChanged(pwstrDeviceId_ptr, key);
        }
    }
}
