using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

/// <summary>
/// The head of every DisplayConfigGetDeviceInfo packet (wingdi.h): what to fill, the whole packet's size,
/// and the adapter and source or target it is about.
/// </summary>
internal partial struct DISPLAYCONFIG_DEVICE_INFO_HEADER
{
    internal DISPLAYCONFIG_DEVICE_INFO_TYPE type;
    internal uint size;
    internal LUID adapterId;
    internal uint id;
}
