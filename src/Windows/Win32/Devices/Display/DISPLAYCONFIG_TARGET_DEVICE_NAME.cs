using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32.Devices.Display;

/// <summary>The names of a path's target monitor (wingdi.h): its friendly name from the EDID and its device path.</summary>
internal partial struct DISPLAYCONFIG_TARGET_DEVICE_NAME
{
    internal DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    // DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS: bit 0 friendly name from EDID, bit 1 forced, bit 2 EDID ids valid.
    internal uint flags;
    // A DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY value.
    internal uint outputTechnology;
    internal ushort edidManufactureId;
    internal ushort edidProductCodeId;
    internal uint connectorInstance;
    internal __char_64 monitorFriendlyDeviceName;
    internal __char_128 monitorDevicePath;

    /// <summary>A null-terminated name of at most 64 characters, read back as a string.</summary>
    [InlineArray(64)]
    internal struct __char_64
    {
        private char _0;

        public override readonly string ToString()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in _0), 64).SliceAtNull().ToString();
    }

    /// <summary>A null-terminated path of at most 128 characters, read back as a string.</summary>
    [InlineArray(128)]
    internal struct __char_128
    {
        private char _0;

        public override readonly string ToString()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in _0), 128).SliceAtNull().ToString();
    }
}
