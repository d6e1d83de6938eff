/*
 * The values match oaidl.h and are compared as raw numbers read from type info.
 */
namespace Windows.Win32.System.Com;

/// <summary>A FUNCDESC's calling convention (oaidl.h).</summary>
internal enum CALLCONV : int
{
    CC_FASTCALL = 0,
    CC_CDECL = 1,
    CC_MSCPASCAL = 2,
    /// <summary>
    /// CC_PASCAL and CC_MSCPASCAL share the value 2, so a switch over this enum can hold a case for
    /// only one of them.
    /// </summary>
    CC_PASCAL = 2,
    CC_MACPASCAL = 3,
    CC_STDCALL = 4,
    CC_FPFASTCALL = 5,
    CC_SYSCALL = 6,
    CC_MPWCDECL = 7,
    CC_MPWPASCAL = 8,
}
