/*
 * Flags combine by OR: interlaced plus scaling is 1 | 2 = 3.
 */
namespace Windows.Win32.Graphics.Dxgi;

[global::System.Flags]
internal enum DXGI_ENUM_MODES : uint
{
    DXGI_ENUM_MODES_INTERLACED = 1,
    DXGI_ENUM_MODES_SCALING = 2,
    DXGI_ENUM_MODES_STEREO = 4,
    DXGI_ENUM_MODES_DISABLED_STEREO = 8,
}
