/*
 * Chooses Win32-style (0) or native device-style (1) paths for process image names.
 */
namespace Windows.Win32.System.Threading;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal enum PROCESS_NAME_FORMAT : uint
{
    PROCESS_NAME_WIN32 = 0u,
    PROCESS_NAME_NATIVE = 1u,
}
