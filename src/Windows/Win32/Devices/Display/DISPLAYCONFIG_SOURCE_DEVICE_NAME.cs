using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32.Devices.Display;

/// <summary>The GDI device name of a path's source, such as \\.\DISPLAY1 (wingdi.h).</summary>
internal partial struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
{
    internal DISPLAYCONFIG_DEVICE_INFO_HEADER header;
    internal __char_32 viewGdiDeviceName;

    /// <summary>A null-terminated name of at most 32 characters, read back as a string.</summary>
    [InlineArray(32)]
    internal struct __char_32
    {
        private char _0;

        public override readonly string ToString()
            => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in _0), 32).SliceAtNull().ToString();
    }
}
