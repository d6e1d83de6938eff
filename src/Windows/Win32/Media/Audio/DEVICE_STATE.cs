namespace Windows.Win32.Media.Audio;

/// <summary>The state of an audio endpoint device (mmdeviceapi.h); EnumAudioEndpoints takes an OR of them as its mask.</summary>
[Flags]
internal enum DEVICE_STATE : uint
{
    DEVICE_STATE_ACTIVE = 0x00000001,
    DEVICE_STATE_DISABLED = 0x00000002,
    DEVICE_STATE_NOTPRESENT = 0x00000004,
    DEVICE_STATE_UNPLUGGED = 0x00000008,
}
