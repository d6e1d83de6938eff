using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Clink.Services;

/// <summary>
/// How this app's files are kept from being left half-written, and how one that can't be read back
/// is kept aside and an earlier copy used instead. A file is written to a temp file and only then
/// put in place, with the file it replaces kept as <c>&lt;name&gt;.bak</c>; and when a file can't be
/// read the way it's used, that <c>.bak</c> is read instead - except a test run's, which never
/// touches anything outside its location.
/// </summary>
internal static class AtomicFile
{
    /// <summary>the earlier copy kept next to <paramref name="path"/></summary>
    public static string BackupPath(string path) => path + ".bak";

    /// <summary>
    /// writes <paramref name="text"/> so the file is either its old self or the new one,
    /// never part-blanked - and if a second copy of what it replaces is kept, that's done
    /// at the same moment (File.Replace), so a crash can't leave the two saying different
    /// things.
    /// </summary>
    public static void WriteAllText(string path, string text)
    {
        // The guard runs before anything is created, so a test run's path never gets even a .tmp
        // file.
        TestGuard.Check(path);
        string temp = path + ".tmp";
        string backup = BackupPath(path);

        using (var stream = new FileStream(temp, FileMode.Create,
                   FileAccess.Write, FileShare.None, 64 * 1024))
        {
            // No byte-order mark is written; the file starts with its first character.
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // all the way to the disk, not just out of the OS's hands, or a power cut in
            // the next instant leaves the file gone - which is what this is stopping
            stream.Flush(flushToDisk: true);
        }

        // File.Replace needs an existing destination, so a first save goes straight to the move
        // below.
        if (File.Exists(path))
        {
            try
            {
                // keeps the file it replaces as the .bak, and does both in one step
                File.Replace(temp, path, backup, ignoreMetadataErrors: true);
            }
            catch (Exception ex)
            {
                // replacing failed - still put the new file in place, even if it means
                // no fresh .bak this time
                Log.Warn($"{Path.GetFileName(path)}: replace failed ({ex.Message}), "
                    + "moving instead");
                // Overwriting here leaves any earlier .bak as it was, so it can be older than the
                // file just replaced.
                File.Move(temp, path, overwrite: true);
            }
            // Returning keeps the move below from running on a temp file that is already gone.
            return;
        }

        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// reads a file through <paramref name="parse"/>, and if it won't read keeps a copy
    /// aside as <c>.unreadable</c> (never deletes what couldn't be read) and tries the
    /// earlier copy kept as .bak instead. If neither reads, the first failure is thrown
    /// again; if there is no file at all, null.
    /// </summary>
    /// <remarks>
    /// <paramref name="unreadable"/> is called (if given) with a plain-language
    /// reason. Only reached when the file existed but wouldn't do what was wanted.
    /// </remarks>
    public static T? ReadWithFallback<T>(string path,
        Func<string, T> parse,
        Action<string>? unreadable = null) where T : class
    {
        Exception? firstFailure = null;

        if (File.Exists(path))
        {
            try
            {
                return parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                // Kept so that, if the .bak won't read either, the caller sees why the main file
                // failed rather than the backup's error.
                firstFailure = ex;
                Log.Warn($"{Path.GetFileName(path)}: {ex.Message}; "
                    + $"trying the backup");

                // JsonException's line number counts from zero, so a failure on the first line
                // reads "error on line 1".
                string reason = ex is JsonException { LineNumber: { } line }
                   ? $"error on line {line + 1}"
                   : ex.Message;
                try
                {
                    // The .unreadable copy is written outside the guarded write path, so it gets
                    // its own check.
                    TestGuard.Check(path + ".unreadable");
                    // Overwrite means only the most recent unreadable file is kept; the main file
                    // stays in place for the .bak to replace on the next save.
                    File.Copy(path, path + ".unreadable", overwrite: true);
                    reason += $"; kept as {Path.GetFileName(path)}.unreadable";
                }
                catch (Exception keepEx)
                {
                    Log.Warn($"{Path.GetFileName(path)}: could not keep a copy: {keepEx.Message}");
                }
                // Called once the reason is final, so it says whether the copy was kept; it runs
                // before the .bak is tried, even when the .bak then reads.
                unreadable?.Invoke(reason);
            }
        }

        string backup = BackupPath(path);
        // Also reached when the main file is missing, so a crash between a replace and a move can
        // still be recovered from the .bak.
        if (File.Exists(backup))
        {
            try
            {
                T value = parse(File.ReadAllText(backup));
                if (firstFailure != null)
                {
                    Log.Warn($"{Path.GetFileName(path)}: recovered from "
                        + $"{Path.GetFileName(backup)}");
                }
                return value;
            }
            catch (Exception ex)
            {
                Log.Warn($"{Path.GetFileName(backup)}: {ex.Message}");
            }
        }

        // A backup that read is returned above; a backup that fails after a good main file is
        // never tried.
        if (firstFailure != null) throw firstFailure;
        // Null only when neither file exists, so callers can tell "never saved" from "couldn't
        // read".
        return null;
    }
}
