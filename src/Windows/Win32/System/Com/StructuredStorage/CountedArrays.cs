using System.CodeDom.Compiler;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;

namespace Windows.Win32.System.Com.StructuredStorage;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct BSTRBLOB
{
    public uint cbSize;

    public byte* pData;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAC
{
    public uint cElems;

    public PSTR pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAUB
{
    public uint cElems;

    public byte* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAI
{
    public uint cElems;

    public short* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAUI
{
    public uint cElems;

    public ushort* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAL
{
    public uint cElems;

    public int* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAUL
{
    public uint cElems;

    public uint* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAH
{
    public uint cElems;

    public long* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAUH
{
    public uint cElems;

    public ulong* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAFLT
{
    public uint cElems;

    public float* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CADBL
{
    public uint cElems;

    public double* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CABOOL
{
    public uint cElems;

    public VARIANT_BOOL* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAPROPVARIANT
{
    public uint cElems;

    public PROPVARIANT* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CACY
{
    public uint cElems;

    public CY* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CADATE
{
    public uint cElems;

    public double* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CAFILETIME
{
    public uint cElems;

    public global::System.Runtime.InteropServices.ComTypes.FILETIME* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CACLSID
{
    public uint cElems;

    public global::System.Guid* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CASCODE
{
    public uint cElems;

    public int* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CACLIPDATA
{
    public uint cElems;

    public CLIPDATA* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CABSTR
{
    public uint cElems;

    public BSTR* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CABSTRBLOB
{
    public uint cElems;

    public BSTRBLOB* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CALPSTR
{
    public uint cElems;

    public PSTR* pElems;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CALPWSTR
{
    public uint cElems;

    public PWSTR* pElems;
}
