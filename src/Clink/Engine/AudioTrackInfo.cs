using System;
using System.Runtime.InteropServices;

namespace Clink.Engine;

/// <summary>
/// Describes information a track in the <c>Track</c> structure of a DDS Clip file.
/// </summary>
/// <param name="Name">Overriden track name, if any.</param>
/// <param name="StartOffset">The sample at which the track starts.</param>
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
