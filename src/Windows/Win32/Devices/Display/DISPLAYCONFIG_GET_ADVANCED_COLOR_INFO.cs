namespace Windows.Win32.Devices.Display;

/// <summary>
/// The advanced color (HDR) state of a target (wingdi.h). value packs the bit fields advancedColorSupported
/// (bit 0), advancedColorEnabled (bit 1), wideColorEnforced (bit 2) and advancedColorForceDisabled (bit 3).
/// </summary>
internal partial struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
{
    internal DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    internal uint value;
    // A DISPLAYCONFIG_COLOR_ENCODING value: 0 RGB, 1 YCbCr 4:4:4, 2 4:2:2, 3 4:2:0, 4 intensity.
    internal int colorEncoding;
    internal uint bitsPerColorChannel;

    internal readonly bool advancedColorEnabled => (this.value & 0x2) != 0;
}
