namespace Windows.Win32.Foundation;

/// <summary>A locally unique identifier (winnt.h), such as a graphics adapter's.</summary>
internal partial struct LUID
{
    internal uint LowPart;
    internal int HighPart;
}
