namespace Windows.Win32.Media.Audio;

/// <summary>What ActivateAudioInterfaceAsync activates (audioclientactivationparams.h).</summary>
internal enum AUDIOCLIENT_ACTIVATION_TYPE
{
    AUDIOCLIENT_ACTIVATION_TYPE_DEFAULT = 0,
    AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1,
}
