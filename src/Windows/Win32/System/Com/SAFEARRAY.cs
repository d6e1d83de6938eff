namespace Windows.Win32.System.Com;

/// <summary>An OLE automation array descriptor (oaidl.h).</summary>
internal unsafe partial struct SAFEARRAY
{
    internal ushort cDims;
    internal ushort fFeatures;
    internal uint cbElements;
    internal uint cLocks;
    internal void* pvData;

    // The first of cDims bounds; the rest follow it in memory.
    internal SAFEARRAYBOUND rgsabound;
}
