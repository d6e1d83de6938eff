namespace Windows.Win32.Devices.Display;

/// <summary>
/// The SDR white level of a target (wingdi.h), in thousandths of 80 nits: 1000 is 80 nits.
/// </summary>
internal partial struct DISPLAYCONFIG_SDR_WHITE_LEVEL
{
    internal DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    internal uint SDRWhiteLevel;
}
