using System.CodeDom.Compiler;

namespace Windows.Win32.System.Com.StructuredStorage;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct CLIPDATA
{
    public uint cbSize;
    public int ulClipFmt;
    public byte* pClipData;
}
