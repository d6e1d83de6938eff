namespace Windows.Win32.Media.MediaFoundation;

/// <summary>
/// The type of a Media Foundation event (mfobjects.h), as IMFMediaEvent.GetType reports it; here the
/// generic error and the events an asynchronous transform sends.
/// </summary>
internal enum MediaEventType
{
    MEUnknown = 0,
    MEError = 1,
    METransformUnknown = 600,
    METransformNeedInput = 601,
    METransformHaveOutput = 602,
    METransformDrainComplete = 603,
    METransformMarker = 604,
    METransformInputStreamStateChanged = 605,
}
