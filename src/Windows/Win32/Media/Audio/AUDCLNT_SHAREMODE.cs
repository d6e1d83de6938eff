namespace Windows.Win32.Media.Audio;

/// <summary>Whether an audio stream shares the device with others (audiosessiontypes.h).</summary>
internal enum AUDCLNT_SHAREMODE : int
{
    AUDCLNT_SHAREMODE_SHARED = 0,
    AUDCLNT_SHAREMODE_EXCLUSIVE = 1,
}
