/*
 * Wraps one byte so a one-byte Win32 boolean reads and writes as a C# bool.
 */
using System.Diagnostics;

namespace Windows.Win32.Foundation;

/// <summary>The Win32 one-byte boolean (winnt.h), as FILE_DISPOSITION_INFO holds it.</summary>
[DebuggerDisplay("{Value}")]
internal readonly partial struct BOOLEAN
{
    internal readonly byte Value;

    internal BOOLEAN(byte value) => this.Value = value;

    /// <summary>
    /// Any non-zero byte reads as true; true is written back as 1.
    /// </summary>
    public static implicit operator bool(BOOLEAN value) => value.Value != 0;

    public static implicit operator BOOLEAN(bool value) => new BOOLEAN(value ? (byte)1 : (byte)0);
}
