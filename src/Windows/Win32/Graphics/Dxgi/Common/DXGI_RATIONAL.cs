/*
 * A fraction; a 60 Hz rate is Numerator 60 over Denominator 1.
 */
namespace Windows.Win32.Graphics.Dxgi.Common;

internal partial struct DXGI_RATIONAL
{
    internal uint Numerator;

    internal uint Denominator;
}
