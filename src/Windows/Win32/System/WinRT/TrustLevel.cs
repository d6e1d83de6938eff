/*
 * WinRT trust levels, ordered from base (0) through partial to full (2).
 */
namespace Windows.Win32.System.WinRT;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum TrustLevel : int
{
    BaseTrust = 0,
    PartialTrust = 1,
    FullTrust = 2,
}
