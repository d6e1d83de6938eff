using System;
using System.CodeDom.Compiler;
using Windows.Win32.Foundation;
using Windows.Win32.System.Ole;
using Windows.Win32.System.Variant;

namespace Windows.Win32.System.Com;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct BINDPTR
{
    [global::System.Runtime.InteropServices.FieldOffset(0)]
    public FUNCDESC* lpfuncdesc;
    [global::System.Runtime.InteropServices.FieldOffset(0)]
    public VARDESC* lpvardesc;
    [global::System.Runtime.InteropServices.FieldOffset(0)]
    public ITypeComp* lptcomp;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct BIND_OPTS
{
    public uint cbStruct;

    public uint grfFlags;

    public uint grfMode;

    public uint dwTickCountDeadline;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct BLOB
{
    public uint cbSize;

    public byte* pBlobData;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[Flags]
internal enum CLSCTX : uint
{
    CLSCTX_INPROC_SERVER = 0x1U,
    CLSCTX_INPROC_HANDLER = 0x2U,
    CLSCTX_LOCAL_SERVER = 0x4U,
    CLSCTX_INPROC_SERVER16 = 0x8U,
    CLSCTX_REMOTE_SERVER = 0x10U,
    CLSCTX_INPROC_HANDLER16 = 0x20U,
    CLSCTX_RESERVED1 = 0x40U,
    CLSCTX_RESERVED2 = 0x80U,
    CLSCTX_RESERVED3 = 0x100U,
    CLSCTX_RESERVED4 = 0x200U,
    CLSCTX_NO_CODE_DOWNLOAD = 0x400U,
    CLSCTX_RESERVED5 = 0x800U,
    CLSCTX_NO_CUSTOM_MARSHAL = 0x1000U,
    CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000U,
    CLSCTX_NO_FAILURE_LOG = 0x4000U,
    CLSCTX_DISABLE_AAA = 0x8000U,
    CLSCTX_ENABLE_AAA = 0x10000U,
    CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000U,
    CLSCTX_ACTIVATE_X86_SERVER = 0x40000U,
    CLSCTX_ACTIVATE_32_BIT_SERVER = CLSCTX_ACTIVATE_X86_SERVER,
    CLSCTX_ACTIVATE_64_BIT_SERVER = 0x80000U,
    CLSCTX_ENABLE_CLOAKING = 0x100000U,
    CLSCTX_APPCONTAINER = 0x400000U,
    CLSCTX_ACTIVATE_AAA_AS_IU = 0x800000U,
    CLSCTX_RESERVED6 = 0x1000000U,
    CLSCTX_ACTIVATE_ARM32_SERVER = 0x2000000U,
    CLSCTX_ALLOW_LOWER_TRUST_REGISTRATION = 0x4000000U,
    CLSCTX_SERVER_MUST_BE_EQUAL_OR_GREATER_PRIVILEGE = 0x8000000U,
    CLSCTX_DO_NOT_ELEVATE_SERVER = 0x10000000U,
    CLSCTX_PS_DLL = 0x80000000U,
    CLSCTX_ALL = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
    CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER
}

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CY
{
    [global::System.Runtime.InteropServices.FieldOffset(0)]
    public CY._Anonymous_e__Struct Anonymous;

    [global::System.Runtime.InteropServices.FieldOffset(0)]
    public long int64;

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    internal struct _Anonymous_e__Struct
    {
        public uint Lo;

        public int Hi;
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum DESCKIND
{
    DESCKIND_NONE,
    DESCKIND_FUNCDESC,
    DESCKIND_VARDESC,
    DESCKIND_TYPECOMP,
    DESCKIND_IMPLICITAPPOBJ,
    DESCKIND_MAX
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[Flags]
internal enum DISPATCH_FLAGS : ushort
{
    DISPATCH_METHOD = 0x1,
    DISPATCH_PROPERTYGET = 0x2,
    DISPATCH_PROPERTYPUT = 0x4,
    DISPATCH_PROPERTYPUTREF = 0x8
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct DISPPARAMS
{
    public VARIANT* rgvarg;

    public int* rgdispidNamedArgs;

    public uint cArgs;

    public uint cNamedArgs;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct ELEMDESC
{
    public TYPEDESC tdesc;

    public _Anonymous_e__Union Anonymous;

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    public struct _Anonymous_e__Union
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public IDLDESC idldesc;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public PARAMDESC paramdesc;
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct EXCEPINFO
{
    public ushort wCode;

    public ushort wReserved;

    public BSTR bstrSource;

    public BSTR bstrDescription;

    public BSTR bstrHelpFile;

    public uint dwHelpContext;

    public void* pvReserved;

    public delegate* unmanaged[Stdcall]<EXCEPINFO*, HRESULT> pfnDeferredFillIn;

    public int scode;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct FUNCDESC
{
    public int memid;

    public int* lprgscode;

    public ELEMDESC* lprgelemdescParam;

    public FUNCKIND funckind;

    public INVOKEKIND invkind;

    public CALLCONV callconv;

    public short cParams;

    public short cParamsOpt;

    public short oVft;

    public short cScodes;

    public ELEMDESC elemdescFunc;

    public FUNCFLAGS wFuncFlags;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum FUNCKIND
{
    FUNC_VIRTUAL,
    FUNC_PUREVIRTUAL,
    FUNC_NONVIRTUAL,
    FUNC_STATIC,
    FUNC_DISPATCH
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct IDLDESC
{
    public nuint dwReserved;

    public IDLFLAGS wIDLFlags;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[Flags]
internal enum IDLFLAGS : ushort
{
    IDLFLAG_NONE = 0x0,
    IDLFLAG_FIN = 0x1,
    IDLFLAG_FOUT = 0x2,
    IDLFLAG_FLCID = 0x4,
    IDLFLAG_FRETVAL = 0x8
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[Flags]
internal enum IMPLTYPEFLAGS
{
    IMPLTYPEFLAG_FDEFAULT = 0x1,
    IMPLTYPEFLAG_FSOURCE = 0x2,
    IMPLTYPEFLAG_FRESTRICTED = 0x4,
    IMPLTYPEFLAG_FDEFAULTVTABLE = 0x8
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum INVOKEKIND
{
    INVOKE_FUNC = 0x1,
    INVOKE_PROPERTYGET = 0x2,
    INVOKE_PROPERTYPUT = 0x4,
    INVOKE_PROPERTYPUTREF = 0x8
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum LOCKTYPE
{
    LOCK_WRITE = 0x1,
    LOCK_EXCLUSIVE = 0x2,
    LOCK_ONLYONCE = 0x4
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
[Flags]
internal enum ROT_FLAGS : uint
{
    ROTFLAGS_REGISTRATIONKEEPSALIVE = 0x1U,
    ROTFLAGS_ALLOWANYCLIENT = 0x2U
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct SAFEARRAYBOUND
{
    public uint cElements;

    public int lLbound;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum STGTY
{
    STGTY_STORAGE = 1,
    STGTY_STREAM,
    STGTY_LOCKBYTES,
    STGTY_PROPERTY
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum SYSKIND
{
    SYS_WIN16,
    SYS_WIN32,
    SYS_MAC,
    SYS_WIN64
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct TLIBATTR
{
    public Guid guid;

    public uint lcid;

    public SYSKIND syskind;

    public ushort wMajorVerNum;

    public ushort wMinorVerNum;

    public ushort wLibFlags;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct TYPEATTR
{
    public Guid guid;

    public uint lcid;

    public uint dwReserved;

    public int memidConstructor;

    public int memidDestructor;

    public PWSTR lpstrSchema;

    public uint cbSizeInstance;

    public TYPEKIND typekind;

    public ushort cFuncs;

    public ushort cVars;

    public ushort cImplTypes;

    public ushort cbSizeVft;

    public ushort cbAlignment;

    public ushort wTypeFlags;

    public ushort wMajorVerNum;

    public ushort wMinorVerNum;

    public TYPEDESC tdescAlias;

    public IDLDESC idldescType;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct TYPEDESC
{
    public _Anonymous_e__Union Anonymous;

    public VARENUM vt;

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    public unsafe struct _Anonymous_e__Union
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public TYPEDESC* lptdesc;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public ARRAYDESC* lpadesc;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public uint hreftype;
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct VARDESC
{
    public int memid;

    public PWSTR lpstrSchema;

    public _Anonymous_e__Union Anonymous;

    public ELEMDESC elemdescVar;

    public VARFLAGS wVarFlags;

    public VARKIND varkind;

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
    public unsafe struct _Anonymous_e__Union
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public uint oInst;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public VARIANT* lpvarValue;
    }
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum VARKIND
{
    VAR_PERINSTANCE,
    VAR_STATIC,
    VAR_CONST,
    VAR_DISPATCH
}
