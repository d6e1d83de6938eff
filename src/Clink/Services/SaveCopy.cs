using System.IO;

namespace Clink.Services;

/// <summary>
/// Saving a copy of a clip somewhere else: where the save dialog starts, which destinations are
/// refused, and the copy itself, written through a <c>.clinkpart</c> scratch file.
/// </summary>
internal static class SaveCopy
{
    /// <summary>
    /// Limit on how many times CopyUniqueAsync retries after its chosen name is taken by the time
    /// of the move.
    /// </summary>
    public const int MaxNameTries = 20;

    /// <summary>
    /// The reason the own-file rule and its hint share.
    /// </summary>
    private static Note OwnFileNote => Note.Of("That is the clip's own file");

    public static string OwnFileText => OwnFileNote.Shown;

    /// <summary>
    /// Refuses destinations inside Clink's clips folder.
    /// </summary>
    private static Note InsideClipsNote => Note.Of("Choose a folder outside Clink's clips folder");

    public static string InsideClipsText => InsideClipsNote.Shown;

    /// <summary>
    /// The name a save dialog proposes: the clip's own file name.
    /// </summary>
    public static string DefaultFileName(string clipPath)
    {
        return System.IO.Path.GetFileName(clipPath);
    }

    /// <summary>
    /// Where the save dialog starts: the remembered folder while it still exists, otherwise the fallback.
    /// </summary>
    public static string InitialFolder(string? remembered, string fallbackMyVideos)
    {
        return string.IsNullOrWhiteSpace(remembered) || !Directory.Exists(remembered)
            ? fallbackMyVideos
            : remembered;
    }

    /// <summary>
    /// Why a destination can never be adopted. Null when the target may be adopted.
    /// </summary>
    public static string? TargetProblem(string target, string source, string? clipsFolder)
    {
        return TargetProblemNote(target, source, clipsFolder)?.Shown;
    }

    /// <summary>
    /// Why a destination can never be adopted, as a note. Null when the target may be adopted.
    /// </summary>
    public static Note? TargetProblemNote(string target, string source, string? clipsFolder)
    {
        // Both paths are resolved to full form first, so relative paths and "." or ".." segments
        // can't hide a match.
        string newFull;
        string itsFull;
        try
        {
            newFull = Path.GetFullPath(target);
            itsFull = Path.GetFullPath(source);
        }
        catch (Exception)
        {
            return Note.Of("That is not a valid file name");
        }
        // The comparison ignores case to match Windows paths.
        if (string.Equals(newFull, itsFull, StringComparison.OrdinalIgnoreCase))
            return OwnFileNote;
        if (!string.IsNullOrWhiteSpace(clipsFolder))
        {
            string prefix;
            try
            {
                // The trailing separator keeps a sibling like "Clips2" from matching the folder
                // "Clips".
                prefix = Path.GetFullPath(clipsFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch (Exception)
            {
                // A clips folder that can't be resolved places no limit on the target.
                return null;
            }
            if (newFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return InsideClipsNote;
        }
        return null;
    }

    /// <summary>
    /// Copies the whole file into a <c>.clinkpart</c> scratch sibling and renames it into place only
    /// once the data is flushed; the scratch is removed if anything ends the copy first.
    /// </summary>
    public static async Task CopyAsync(string src, string dst, IProgress<double>? progress = null, CancellationToken ct = default, bool overwrite = true)
    {
        // The scratch file sits next to dst, so the final move stays within one volume.
        string part = dst + ".clinkpart";
        TestGuard.Check(dst);
        try
        {
            FileStream input = new(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using (input.ConfigureAwait(false))
            {
                FileStream output = new(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);
                await using (output.ConfigureAwait(false))
                {
                    long total = input.Length;
                    long done = 0;
                    byte[] buffer = new byte[1 << 20];
                    progress?.Report(0);
                    int n;
                    while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                        done += n;
                        // A fraction is reported only while the copy is partly done; 1 is reported
                        // after the move, so 1 always means the file is in place.
                        if (total > 0 && done < total)
                            progress?.Report((double)done / total);
                    }
                    await output.FlushAsync(ct).ConfigureAwait(false);
                    // Flush(true) forces the data to disk before the rename, so a crash can't
                    // leave a renamed but partly written file.
                    output.Flush(true);
                }
            }
            // A cancelled copy is never moved into place.
            ct.ThrowIfCancellationRequested();
            // When overwrite is false and dst exists, this throws IOException. The catch below
            // then deletes the scratch file.
            File.Move(part, dst, overwrite);
            progress?.Report(1);
        }
        catch
        {
            try { File.Delete(part); } catch { /* best effort */ }
            throw;
        }
    }

    /// <summary>
    /// <see cref="CopyAsync"/>, retried under another free name when the target was taken between
    /// the free-name probe and the move into place.
    /// </summary>
    public static async Task<string> CopyUniqueAsync(string src, string folder, string fileName, HashSet<string> taken, IProgress<double>? progress, CancellationToken ct, Func<string, bool>? exists = null)
    {
        // Without an exists callback, the same disk check is used as in the retry filter.
        exists ??= Taken;
        int attempt = 0;
        while (true)
        {
            // A fresh free name is picked on every attempt.
            string target = Path.Combine(folder, BulkActions.UniqueName(folder, fileName, exists, taken));
            try
            {
                await CopyAsync(src, target, progress, ct, false).ConfigureAwait(false);
                return target;
            }
            catch (IOException) when (attempt < MaxNameTries && Taken(target))
            {
                attempt++;
            }
        }
    }

    /// <summary>
    /// Whether a file or folder exists at the path; false when that cannot be determined.
    /// </summary>
    private static bool Taken(string path)
    {
        try
        {
            return File.Exists(path) || Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
