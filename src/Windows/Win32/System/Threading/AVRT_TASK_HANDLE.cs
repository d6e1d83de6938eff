using System.Diagnostics;

namespace Windows.Win32.System.Threading;

/// <summary>The MMCSS task handle of a thread (avrt.h); AvSetMmThreadCharacteristics gives it, null on failure.</summary>
[DebuggerDisplay("{Value}")]
internal readonly partial struct AVRT_TASK_HANDLE : IEquatable<AVRT_TASK_HANDLE>
{
    internal readonly nint Value;

    internal AVRT_TASK_HANDLE(nint value) => this.Value = value;

    internal static AVRT_TASK_HANDLE Null => default;

    internal bool IsNull => this.Value == default;

    public static implicit operator nint(AVRT_TASK_HANDLE value) => value.Value;

    public static explicit operator AVRT_TASK_HANDLE(nint value) => new AVRT_TASK_HANDLE(value);

    public static bool operator ==(AVRT_TASK_HANDLE left, AVRT_TASK_HANDLE right) => left.Value == right.Value;

    public static bool operator !=(AVRT_TASK_HANDLE left, AVRT_TASK_HANDLE right) => !(left == right);

    public bool Equals(AVRT_TASK_HANDLE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is AVRT_TASK_HANDLE other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();
}
