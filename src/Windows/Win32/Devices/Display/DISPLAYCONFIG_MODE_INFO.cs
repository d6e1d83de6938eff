using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

/// <summary>
/// One source or target mode that the paths point to (wingdi.h); 64 bytes. The mode itself is a union of
/// the target mode (a video signal), the source mode and the desktop image info, the largest 48 bytes and
/// 8-byte aligned; no caller reads it, so it is kept as raw storage of that size.
/// </summary>
internal unsafe partial struct DISPLAYCONFIG_MODE_INFO
{
    // DISPLAYCONFIG_MODE_INFO_TYPE: 1 source, 2 target, 3 desktop image.
    internal int infoType;
    internal uint id;
    internal LUID adapterId;
    private fixed ulong _mode[6];
}
