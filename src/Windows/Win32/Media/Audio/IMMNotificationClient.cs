/*
 * Declares the COM callback that Windows uses to report audio endpoint changes: devices added or
 * removed, state changes, new defaults and property changes. Only the managed Interface is
 * declared, for code that implements these callbacks.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Media.Audio;

/// <summary>Audio endpoint change notifications (mmdeviceapi.h), which a client registers with IMMDeviceEnumerator.</summary>
[Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0")]
internal unsafe partial struct IMMNotificationClient : IComIID
{
    private void** lpVtbl;

    internal static readonly Guid IID_Guid = new Guid(0x7991EEC9, 0x7E89, 0x4D85, 0x83, 0x90, 0x6C, 0x70, 0x3C, 0xEC, 0x60, 0xC0);

    [ComImport]
    [Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface Interface
    {
        /// <summary>
        /// [PreserveSig] returns each HRESULT as it stands instead of turning a failure into an
        /// exception.
        /// </summary>
        [PreserveSig]
        HRESULT OnDeviceStateChanged(PCWSTR pwstrDeviceId, DEVICE_STATE dwNewState);

        [PreserveSig]
        HRESULT OnDeviceAdded(PCWSTR pwstrDeviceId);

        [PreserveSig]
        HRESULT OnDeviceRemoved(PCWSTR pwstrDeviceId);

        [PreserveSig]
        HRESULT OnDefaultDeviceChanged(EDataFlow flow, ERole role, PCWSTR pwstrDefaultDeviceId);

        [PreserveSig]
        HRESULT OnPropertyValueChanged(PCWSTR pwstrDeviceId, PROPERTYKEY key);
    }
}
