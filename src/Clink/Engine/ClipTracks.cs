/*
 * Holds a clip's marked flag, audio tracks and audio edit box values.
 */
namespace Clink.Engine;

/// <summary>
/// Record equality compares both arrays by reference, not element by element.
/// </summary>
internal sealed record ClipTracks(bool Marked, AudioTrackInfo[] Audio, long[] AudioEditBoxes)
{
}
