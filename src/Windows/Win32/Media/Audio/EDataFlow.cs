namespace Windows.Win32.Media.Audio;

/// <summary>The direction of an audio endpoint (mmdeviceapi.h): playback, capture or both.</summary>
internal enum EDataFlow : int
{
    eRender = 0,
    eCapture = 1,
    eAll = 2,
    EDataFlow_enum_count = 3,
}
