/*
 * Carries a TrimAlignmentRefusal; the exception message depends only on whether the kind is
 * Untrusted, and Kind lets callers tell the refusals apart.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Clink.Engine;

internal sealed class TrimAlignmentException(TrimAlignmentRefusal kind) : InvalidOperationException(kind == TrimAlignmentRefusal.Untrusted
    ? "This Windows reads clips differently: sources cannot be changed inside All audio"
    : "Recorded or trimmed by an older Clink: sources cannot be changed inside All audio")
{
    public TrimAlignmentRefusal Kind { get; } = kind;
}
