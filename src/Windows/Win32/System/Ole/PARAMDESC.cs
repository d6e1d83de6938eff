/*
 * Describes a parameter's flags and, through pparamdescex, an extended record whose cBytes sizes
 * it and whose VARIANT holds the default value.
 */
namespace Windows.Win32.System.Ole;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct PARAMDESC
{
    internal unsafe PARAMDESCEX* pparamdescex;

    internal PARAMFLAGS wParamFlags;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal struct PARAMDESCEX
{
    internal uint cBytes;

    internal global::Windows.Win32.System.Variant.VARIANT varDefaultValue;
}
