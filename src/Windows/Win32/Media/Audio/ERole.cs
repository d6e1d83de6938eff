namespace Windows.Win32.Media.Audio;

/// <summary>The role a default audio endpoint is chosen for (mmdeviceapi.h).</summary>
internal enum ERole : int
{
    eConsole = 0,
    eMultimedia = 1,
    eCommunications = 2,
    ERole_enum_count = 3,
}
