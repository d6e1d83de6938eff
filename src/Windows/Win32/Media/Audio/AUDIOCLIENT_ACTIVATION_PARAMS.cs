using System.Runtime.InteropServices;

namespace Windows.Win32.Media.Audio;

/// <summary>
/// The activation parameters ActivateAudioInterfaceAsync takes as a VT_BLOB PROPVARIANT
/// (audioclientactivationparams.h); for process loopback the union holds the process parameters.
/// </summary>
internal partial struct AUDIOCLIENT_ACTIVATION_PARAMS
{
    internal AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
    internal _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal partial struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
    }
}
