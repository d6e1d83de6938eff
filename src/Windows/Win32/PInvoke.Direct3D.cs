using System.Text;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct3D;

namespace Windows.Win32;

internal static partial class PInvoke
{
    /// <summary>
    /// Compiles HLSL source held in memory. The names (source, entry point, target) go to the
    /// compiler as null-terminated ANSI strings; ppErrorMsgs, when not null, receives the compiler's
    /// messages, which the caller releases.
    /// </summary>
    internal static unsafe HRESULT D3DCompile(ReadOnlySpan<byte> pSrcData, string? pSourceName, D3D_SHADER_MACRO* pDefines,
        ID3DInclude* pInclude, string? pEntrypoint, string pTarget, uint Flags1, uint Flags2, ID3DBlob** ppCode, ID3DBlob** ppErrorMsgs)
    {
        fixed (byte* src = pSrcData)
        fixed (byte* name = AnsiZ(pSourceName))
        fixed (byte* entry = AnsiZ(pEntrypoint))
        fixed (byte* target = AnsiZ(pTarget))
        {
            return D3DCompile(src, (nuint)pSrcData.Length, (PCSTR)name, pDefines, pInclude, (PCSTR)entry, (PCSTR)target,
                Flags1, Flags2, ppCode, ppErrorMsgs);
        }
    }

    // A null string stays a null pointer, which the compiler reads as "not given".
    private static byte[]? AnsiZ(string? s) => s is null ? null : Encoding.ASCII.GetBytes(s + '\0');
}
