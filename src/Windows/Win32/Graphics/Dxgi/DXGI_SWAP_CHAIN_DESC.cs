/*
 * Settings handed to CreateSwapChain: the buffer mode, sampling, usage and count, the target
 * window, windowed state, swap effect and flags.
 */
using Windows.Win32.Graphics.Dxgi.Common;

namespace Windows.Win32.Graphics.Dxgi;

internal partial struct DXGI_SWAP_CHAIN_DESC
{
    internal DXGI_MODE_DESC BufferDesc;

    internal DXGI_SAMPLE_DESC SampleDesc;

    internal DXGI_USAGE BufferUsage;

    internal uint BufferCount;

    internal Windows.Win32.Foundation.HWND OutputWindow;

    internal Windows.Win32.Foundation.BOOL Windowed;

    internal DXGI_SWAP_EFFECT SwapEffect;

    internal uint Flags;
}
