using System.CodeDom.Compiler;
using Windows.Win32.Foundation;

namespace Windows.Win32.Security;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal unsafe struct SECURITY_ATTRIBUTES
{
    public uint nLength;

    public void* lpSecurityDescriptor;

    public BOOL bInheritHandle;
}
