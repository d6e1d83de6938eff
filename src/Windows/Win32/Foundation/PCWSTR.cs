using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct PCWSTR : IEquatable<PCWSTR>
{
    internal readonly char* Value;

    internal PCWSTR(char* value)
    {
        this.Value = value;
    }

    public static explicit operator char*(PCWSTR value) => value.Value;

    public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

    public bool Equals(PCWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PCWSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    internal int Length
    {
        get
        {
            char* p = this.Value;
            if (p is null)
            {
                return 0;
            }

            while (*p != (char)0)
            {
                p++;
            }

            return (int)(p - (char*)this.Value);
        }
    }

    public override string? ToString()
    {
        return this.Value is null ? null : new string(this.Value);
    }

    internal ReadOnlySpan<char> AsSpan() => this.Value is not null
        ? new ReadOnlySpan<char>(this.Value, this.Length)
        : default;

    private string DebuggerDisplay => this.ToString();
}
