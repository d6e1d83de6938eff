/*
 * Bits for mapping a surface; read plus write combine as 1 | 2 = 3.
 */
namespace Windows.Win32.Graphics.Dxgi;

[global::System.Flags]
internal enum DXGI_MAP_FLAGS : uint
{
    DXGI_MAP_READ = 1,
    DXGI_MAP_WRITE = 2,
    DXGI_MAP_DISCARD = 4,
}
