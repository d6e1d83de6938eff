namespace Clink.Engine;

/// <summary>
/// Details about a created clip.
/// </summary>
/// <param name="Path">The absolute path of the saved clip file.</param>
/// <param name="DurationSeconds">The duration of the clip in seconds.</param>
/// <param name="SizeBytes">The size of the clip file in bytes.</param>
/// <param name="Game">The game the clip was taken in.</param>
/// <param name="AudioTracks">The names of the clip's audio tracks.</param>
internal sealed record ClipResult(string Path, double DurationSeconds, long SizeBytes, string Game,
    string[] AudioTracks);
