namespace Windows.Win32.System.Com;

/// <summary>The kind of type a TYPEATTR describes (oaidl.h).</summary>
internal enum TYPEKIND : int
{
    TKIND_ENUM = 0,
    TKIND_RECORD = 1,
    TKIND_MODULE = 2,
    TKIND_INTERFACE = 3,
    TKIND_DISPATCH = 4,
    TKIND_COCLASS = 5,
    TKIND_ALIAS = 6,
    TKIND_UNION = 7,
}
