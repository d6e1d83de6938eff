namespace Windows.Win32.System.Com;

/// <summary>A C-style array type in a type description (oaidl.h).</summary>
internal partial struct ARRAYDESC
{
    internal TYPEDESC tdescElem;
    internal ushort cDims;

    // The first of cDims bounds; the rest follow it in memory.
    internal SAFEARRAYBOUND rgbounds;
}
