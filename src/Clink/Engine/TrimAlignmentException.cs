using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Clink.Engine;

/// <summary>
/// Carries the refusal kind so callers can tell why trimming and aligning was refused.
/// </summary>
internal sealed class TrimAlignmentException : InvalidOperationException
{
    public TrimAlignmentRefusal Kind { get; }
}
