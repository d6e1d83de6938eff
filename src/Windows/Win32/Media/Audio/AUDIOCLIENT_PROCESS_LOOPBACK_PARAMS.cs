namespace Windows.Win32.Media.Audio;

/// <summary>The process whose audio a process loopback client captures or leaves out (audioclientactivationparams.h).</summary>
internal partial struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
{
    internal uint TargetProcessId;
    internal PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
}
