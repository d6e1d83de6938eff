using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.Display;

/// <summary>One display path, from a source (a desktop view) to a target (a monitor) (wingdi.h); 72 bytes.</summary>
internal partial struct DISPLAYCONFIG_PATH_INFO
{
    internal DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
    internal DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
    internal uint flags;
}

/// <summary>The source end of a display path (wingdi.h).</summary>
internal partial struct DISPLAYCONFIG_PATH_SOURCE_INFO
{
    internal LUID adapterId;
    internal uint id;
    // A union in the header: the mode index, or the clone group and source mode bit fields.
    internal uint modeInfoIdx;
    internal uint statusFlags;
}

/// <summary>
/// The target end of a display path (wingdi.h). outputTechnology, rotation, scaling and scanLineOrdering
/// hold the values of the DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY, _ROTATION, _SCALING and _SCANLINE_ORDERING enums.
/// </summary>
internal partial struct DISPLAYCONFIG_PATH_TARGET_INFO
{
    internal LUID adapterId;
    internal uint id;
    // A union in the header: the mode index, or the desktop and target mode bit fields.
    internal uint modeInfoIdx;
    internal uint outputTechnology;
    internal uint rotation;
    internal uint scaling;
    internal DISPLAYCONFIG_RATIONAL refreshRate;
    internal uint scanLineOrdering;
    internal BOOL targetAvailable;
    internal uint statusFlags;
}

/// <summary>A fraction, such as a refresh rate (wingdi.h).</summary>
internal partial struct DISPLAYCONFIG_RATIONAL
{
    internal uint Numerator;
    internal uint Denominator;
}
