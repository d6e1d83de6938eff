using System;
using System.Runtime.InteropServices;

namespace Clink.Engine;

/// <summary>
/// Describes an audio track in the <c>trak</c> box of an MP4 clip file.
/// </summary>
/// <param name="Name">Overriden track name, if any.</param>
/// <param name="StartOffset">Where the track starts, in 100 ns ticks.</param>
/// <remarks>
/// Equality is determined when all members are the same, including the name.
/// </remarks>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct AudioTrackInfo(string Name, long StartOffset)
{
    /// <summary>
    /// The calculated frame offset (audio standard samples per second).
    /// </summary>
    public long StartFrames => (long)Math.Round(StartOffset * 0.0048, MidpointRounding.AwayFromZero);
}
