using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay}")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.366+a54876f658.RR")]
internal readonly unsafe struct PCZZWSTR : IEquatable<PCZZWSTR>
{
    internal readonly char* Value;

    internal PCZZWSTR(char* value)
    {
        this.Value = value;
    }

    public static explicit operator char*(PCZZWSTR value) => value.Value;

    public static implicit operator PCZZWSTR(char* value) => new PCZZWSTR(value);

    public bool Equals(PCZZWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PCZZWSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    internal int Length
    {
        get
        {
            var ptr = new PCWSTR(Value);
            while (true)
            {
                var len = ptr.Length;
                if (len <= 0)
                {
                    break;
                }

                ptr = new(&ptr.Value[len + 1]);
            }

            return (int)(ptr.Value - this.Value);
        }
    }

    public override string? ToString()
    {
        return this.Value is null ? null : new string(this.Value, 0, this.Length);
    }

    internal ReadOnlySpan<char> AsSpan() => this.Value is not null
        ? new ReadOnlySpan<char>(this.Value, this.Length)
        : default;

    private string DebuggerDisplay => this.ToString();
}
