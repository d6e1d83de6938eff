namespace Windows.Win32.Graphics.Dxgi.Common;

/// <summary>
/// Only the first NumGammaControlPoints of the 1025 positions are meaningful.
/// </summary>
internal partial struct DXGI_GAMMA_CONTROL_CAPABILITIES
{
    internal Windows.Win32.Foundation.BOOL ScaleAndOffsetSupported;

    internal float MaxConvertedValue;

    internal float MinConvertedValue;

    internal uint NumGammaControlPoints;

    internal __float_1025 ControlPointPositions;
}
