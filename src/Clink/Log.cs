/*
 * Writes timestamped, level-tagged lines to one append-only file under a lock. Init opens or
 * reopens it, moves a file over 2 MB to .prev.log, and for the main log deletes dated leftovers.
 * Each write suppresses long runs of repeats, truncates long messages, marks day changes, checks
 * size every 200 lines to rotate past 4 MB, and then raises Line outside the lock. I/O failures
 * are swallowed and leave the writer null, so later writes are dropped.
 */
using System.IO;

namespace Clink;

/// <summary>
/// A small append-only log file in the app's data folder.
/// </summary>
internal static class Log
{
    public const string MainFile = "clink.log";
    public const string CliFile = "clink-cli.log";

    private const long RotateAtStart = 2000000;        // >2 MB at startup -> move to clink.prev.log
    private const long RotateWhileRunning = 4000000;   // >4 MB while running -> move to clink.prev.log

    /// <summary>
    /// Guards the writer, the path, the day and the line count; the repeat counters are updated
    /// before it is taken.
    /// </summary>
    private static readonly object s_gate = new();
    private static System.IO.StreamWriter? s_writer;
    private static DateTime s_day;
    private static int s_lines;
    private static int s_repeat;            // identical messages in a row
    private static string? s_lastMsg;

    /// <summary>
    /// Null until Init succeeds, and again after Init or a rotation fails.
    /// </summary>
    public static string? Path { get; private set; }

    /// <summary>
    /// Raised with each formatted line after it is written; not raised while no log is open.
    /// </summary>
    public static event Action<string>? Line;

    public static void Init(string dir, string file = MainFile)
    {
        lock (s_gate)
        {
            try
            {
                // A repeat Init closes the previous file first.
                s_writer?.Dispose();
                s_writer = null;
                Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, file);
                if (File.Exists(path) && new FileInfo(path).Length > RotateAtStart)
                    TryMove(path, PrevPath(path));
                System.IO.StreamWriter? writer = null;
                // The main log is retried 15 times, 100 ms apart, about 1.5 s in all; a 16th
                // failure, or any failure for other files, falls to the outer catch.
                for (var attempt = 0; writer == null; attempt++)
                {
                    try { writer = Open(path); }
                    // A copy that is still exiting may hold the main log; wait briefly for it.
                    catch (IOException) when (file == MainFile && attempt < 15) { Thread.Sleep(100); }
                }
                s_writer = writer;
                Path = path;
                s_day = DateTime.Now.Date;
                writer.WriteLine($"==== Clink {DateTime.Now:yyyy-MM-dd HH:mm:ss} pid {Environment.ProcessId} args: {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))} ====");
                if (file == MainFile)
                    DeleteStale(dir);
            }
            catch { s_writer = null; Path = null; }
        }
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERR ", msg);
    public static void Error(string msg, Exception? ex) => Write("ERR ", msg + ": " + ex);

    private static void Write(string level, string msg)
    {
        // Identical lines repeated more than 20 times in a row are no longer written.
        if (msg == s_lastMsg) { if (++s_repeat > 20) return; }
        else { s_repeat = 0; s_lastMsg = msg; }
        // Cut to 4000 characters plus an ellipsis.
        if (msg.Length > 4000) msg = msg[..4000] + " …";
        var now = DateTime.Now;
        var line = $"{now:HH:mm:ss.fff} {level} {msg}";
        lock (s_gate)
        {
            try
            {
                if (s_writer is null) return;
                // A separator line marks the first write after midnight.
                if (now.Date != s_day)
                {
                    s_day = now.Date;
                    s_writer.WriteLine($"---- {now:yyyy-MM-dd} ----");
                }
                s_writer.WriteLine(line);
                // The file length is checked only every 200 lines.
                if (++s_lines % 200 == 0 && s_writer.BaseStream.Length > RotateWhileRunning)
                    Rotate();
            }
            catch { }
        }
        // Raised outside the lock so a slow listener does not block other writers; listener
        // exceptions are ignored.
        try { Line?.Invoke(line); } catch { }
    }

    private static void Rotate()
    {
        var path = Path;
        if (path == null || s_writer == null) return;
        // Called from Write while the lock is held; the file is closed before it is moved.
        s_writer.Dispose(); s_writer = null;
        TryMove(path, PrevPath(path));
        // If reopening fails, Path becomes null and logging stops.
        try { s_writer = Open(path); s_writer.WriteLine($"==== Clink {DateTime.Now:yyyy-MM-dd HH:mm:ss} pid {Environment.ProcessId} (log continued) ===="); }
        catch { s_writer = null; Path = null; }
    }

    private static System.IO.StreamWriter Open(string path)
        => new(path, append: true, System.Text.Encoding.UTF8) { AutoFlush = true };

    /// <summary>
    /// clink.log becomes clink.prev.log, and clink-cli.log becomes clink-cli.prev.log.
    /// </summary>
    private static string PrevPath(string path) => System.IO.Path.ChangeExtension(path, ".prev.log");

    private static void TryMove(string from, string to) { try { File.Move(from, to, overwrite: true); } catch { } }

    /// <summary>
    /// Deletes dated log files left behind by older builds; the .prev.log file stays.
    /// </summary>
    private static void DeleteStale(string dir)
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "clink.*.log"))
            {
                // A date token only: the clink.prev.log file must survive.
                var name = System.IO.Path.GetFileNameWithoutExtension(f);
                // "clink." is six characters, so the name without extension is deleted only if the
                // rest is all digits: "clink.123" goes, "clink.prev" stays.
                if (name.Length > 6 && name[6..].All(char.IsAsciiDigit))
                    try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }
}
