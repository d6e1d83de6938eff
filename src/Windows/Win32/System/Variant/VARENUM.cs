namespace Windows.Win32.System.Variant;

/// <summary>The type tag of a VARIANT or PROPVARIANT (wtypes.h).</summary>
internal enum VARENUM : ushort
{
    VT_EMPTY = 0,
    VT_I4 = 3,
    VT_BOOL = 11,
    VT_UI4 = 19,
    VT_I8 = 20,
    VT_UI8 = 21,
    VT_BLOB = 65,
}
