using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct PCSTR : IEquatable<PCSTR>
{
    internal readonly byte* Value;

    internal PCSTR(byte* value)
    {
        this.Value = value;
    }

    public static implicit operator byte*(PCSTR value) => value.Value;

    public static explicit operator PCSTR(byte* value) => new PCSTR(value);

    public bool Equals(PCSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PCSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    internal int Length
    {
        get
        {
            byte* p = this.Value;
            if (p is null)
            {
                return 0;
            }

            while (*p != (byte)0)
            {
                p++;
            }

            return (int)(p - (byte*)this.Value);
        }
    }

    public override string? ToString()
    {
        return this.Value is null ? null : new string((sbyte*)this.Value, 0, this.Length, global::System.Text.Encoding.Default);
    }

    internal ReadOnlySpan<byte> AsSpan() => this.Value is not null
        ? new ReadOnlySpan<byte>(this.Value, this.Length)
        : default;

    private string DebuggerDisplay => this.ToString();
}
