namespace Windows.Win32.System.Ole;

/// <summary>A PARAMDESC's wParamFlags (oaidl.h).</summary>
[Flags]
internal enum PARAMFLAGS : ushort
{
    PARAMFLAG_NONE = 0x0,
    PARAMFLAG_FIN = 0x1,
    PARAMFLAG_FOUT = 0x2,
    PARAMFLAG_FLCID = 0x4,
    PARAMFLAG_FRETVAL = 0x8,
    PARAMFLAG_FOPT = 0x10,
    PARAMFLAG_FHASDEFAULT = 0x20,
    PARAMFLAG_FHASCUSTDATA = 0x40,
}
