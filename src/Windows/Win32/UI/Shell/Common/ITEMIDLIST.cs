using System.Runtime.InteropServices;

namespace Windows.Win32.UI.Shell.Common;

/// <summary>A shell item ID list (shtypes.h): item IDs back to back, ended by a zero cb.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal partial struct ITEMIDLIST
{
    internal SHITEMID mkid;
}

/// <summary>One shell item ID (shtypes.h): cb counts itself and the data that follows.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe partial struct SHITEMID
{
    internal ushort cb;
    internal fixed byte abID[1];
}
