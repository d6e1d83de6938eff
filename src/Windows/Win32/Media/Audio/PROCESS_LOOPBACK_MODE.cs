namespace Windows.Win32.Media.Audio;

/// <summary>Whether process loopback captures the target process tree or everything but it (audioclientactivationparams.h).</summary>
internal enum PROCESS_LOOPBACK_MODE
{
    PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0,
    PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1,
}
