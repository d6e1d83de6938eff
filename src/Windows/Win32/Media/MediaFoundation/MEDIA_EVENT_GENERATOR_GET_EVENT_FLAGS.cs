namespace Windows.Win32.Media.MediaFoundation;

/// <summary>Whether IMFMediaEventGenerator.GetEvent waits for an event (mfobjects.h).</summary>
internal enum MEDIA_EVENT_GENERATOR_GET_EVENT_FLAGS : uint
{
    MF_EVENT_FLAG_NONE = 0,
    MF_EVENT_FLAG_NO_WAIT = 1,
}
