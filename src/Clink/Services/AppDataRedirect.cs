using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;

namespace Clink.Services;

/// Finds out where Windows really keeps the settings folder.
///
/// Clink started from inside a packaged app can get that app's private copy
/// of AppData instead of the real one. Clink started from Explorer or the
/// Start menu does not see this copy, so the two never match up.
/// Writing a file and asking Windows where it really went gives the real
/// location. When that location lies in a package's LocalCache, AppData is
/// redirected.

internal static class AppDataRedirect {
    // Win32 CreateFile and related values.
    private const uint FILE_NAME_OPENED = 0x8;               // GetFinalPathNameByHandle flags: just the path
    private const uint SECURITY_SQOS_PRESENT = 0x00100000;   // CreateFile flags (winbase.h)
    private const uint SECURITY_IDENTIFICATION = 0x00010000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint DELETE = 0x00010000;
    private const uint FILE_SHARE_ALL = 0x7;
    private const uint CREATE_NEW = 1;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000; // open a folder as well as a file
    private const uint FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;  // remove it as soon as the handle closes
    private const nint InvalidHandle = -1;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFile(string fileName, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(nint file, [Out] StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// Package name of the app whose copy Clink is using, when redirection
    /// has been confirmed. Null when AppData is as the shell reports it.
    public static string? Package { get; private set; }
    public static string? FriendlyName { get; private set; }
    public static string? FinalFolder { get; private set; }

    public static string? Notice => NoticeNote?.Shown;

    internal static Note? NoticeNote
        => Package is null ? null : NoticeNoteFor(FriendlyName ?? Package!);

    public static string NoticeFor(string friendlyName) => NoticeNoteFor(friendlyName).Shown;

    // The held form keeps the app's own name out of every later translation .
    internal static Note NoticeNoteFor(string friendlyName)
        => Note.Of("Clink was started from inside {app}: Windows keeps a "
          + "private copy of its settings for that app, so changes made now "
          + "are not seen by Clink started from Explorer or the Start menu",
            ("app", Note.Isolate(friendlyName)));

    /// Returns true when AppData is redirected. Each call asks again from
    /// scratch.
    public static bool Detect() {
        // Asked from scratch rather than trusted to what an earlier test left behind .
        FinalFolder = null;
        FriendlyName = null;
        Package = null;
        Unknown = false;

        try {
            string shellDir = Settings.Dir;   // AppData as the shell reports it, before resolving it
            TestGuard.Check(shellDir);
            Directory.CreateDirectory(shellDir);

            string? final = FinalFolderOf(shellDir);
            // A null final folder leaves Unknown set rather than reporting "not redirected", so
            // callers can tell a failed test from a clean answer.
            if (final is null) { Unknown = true; Log.Warn("settings: could not tell whether AppData is redirected (" + shellDir + ")"); return false; }

            // The trailing backslash lets the pattern match when the final folder is the
            // LocalCache Roaming or Local folder itself, since the pattern needs a separator after
            // it.
            string? package = PackageFromFinalPath(final + @"\");
            if (package is null) {
                // Not inside a package's private copy: nothing to amend.
                return false;
            }

            Package = package;
            FriendlyName = FriendlyNameOf(package);
            FinalFolder = final;
            Log.Warn($"settings: {shellDir} is really {final}: Windows keeps a private copy of AppData for {package}, and Clink started from Explorer or the Start menu does not see it");
            return true;
        } catch (Exception ex) {
            // Leave the answer open so a later call can try again.
            Unknown = true;
            Log.Warn("settings: could not tell whether AppData is redirected (" + Settings.Dir + "): " + ex.Message);
            return false;
        }
    }

    /// Asks the question again from scratch. Tests only, so each one can
    /// lay down a different answer without a process boundary between them.
    internal static void Reset() { FinalFolder = null; FriendlyName = null; Package = null; Unknown = false; }

    /// True when Detect did not get as far as an answer.
    public static bool Unknown { get; private set; }

    static readonly Regex s_package = new(
        @"\\AppData\\Local\\Packages\\(?<pkg>[^\\]+)\\LocalCache\\(?:Roaming|Local)\\",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static string? PackageFromFinalPath(string finalPath)
    {
        var m = s_package.Match(finalPath ?? "");
        return m.Success ? m.Groups["pkg"].Value : null;
    }

    /// "Microsoft.WindowsNotepad_8wekyb3d8bbwe" -> "WindowsNotepad"
    public static string FriendlyNameOf(string package)
    {
        // An underscore at index zero is ignored, so the whole name is kept as the head.
        int underscore = package.IndexOf('_');
        string head = underscore > 0 ? package.Substring(0, underscore) : package;

        // The vendor prefix is a dotted part too, so the last part that
        // holds a letter is taken.
        foreach (string part in Enumerable.Reverse(head.Split('.')))
        {
            if (part.Any(char.IsLetter)) return part;
        }
        // Reached only when no dotted part has a letter, such as "1.2"; the package name is the
        // fallback when the head is empty.
        return head.Length > 0 ? head : package;
    }

    /// Where the real file winds up: open the probe with
    /// FILE_FLAG_DELETE_ON_CLOSE, read its path back, close the handle.
    /// The folder is one level up from where the probe itself was created.
    internal static string? FinalFolderOf(string dir) {
        string probeDir = dir;
        string prefix = ".clink-probe-";
        // A fresh GUID name with CREATE_NEW never opens an existing file, and delete-on-close
        // removes the probe even if this process dies before closing the handle.
        nint handle = CreateFileExt(Path.Combine(probeDir, prefix + Guid.NewGuid().ToString("N")), GENERIC_WRITE | DELETE,
            FILE_SHARE_ALL, 0, CREATE_NEW, FILE_FLAG_DELETE_ON_CLOSE | FILE_ATTRIBUTE_NORMAL, 0);
        // GetFinalPathNameByHandle names the probe file, so its parent is the folder Windows
        // really wrote into.
        if (handle != InvalidHandle) { try { return ParentOf(FinalPathOf(handle)); } finally { CloseHandle(handle); } }

        // The probe could not be created, but the settings file could be there.
        string probe = Path.Combine(dir, "settings.json");
        if (File.Exists(probe))
        {
            var viaExisting = ParentOf(FinalPathOfExisting(probe));
            if (viaExisting is not null) return viaExisting;
        }

        // Cannot write, and no settings file yet. Ask about the folder itself
        // instead. A failure here is reported as null, which means unknown.
        return FinalPathOfExisting(dir);
    }

    /// Resolves the part of a path that exists to where Windows really keeps
    /// it, and appends the parts that do not exist yet unchanged. Null when
    /// it cannot be resolved.
    internal static string? ResolvedPath(string path) {
        try {
            string path_ = Path.GetFullPath(path);
            Stack<string> tail = new();
            // Walks up to the nearest existing folder, pushing each missing name; popping the
            // stack later restores them in their original order.
            while (!Directory.Exists(path_)) {
                // Past the volume root there is nothing left to walk up to.
                string? parent = Path.GetDirectoryName(path_);
                if (string.IsNullOrEmpty(parent)) return null;
                tail.Push(Path.GetFileName(path_));
                path_ = parent;
            }
            string? final = FinalPathOfExisting(path_);
            if (final is null) return null;
            // The "\\?\" prefix that GetFinalPathNameByHandle adds is taken
            // off again, and "\\?\UNC\" goes back to the plain UNC form.
            if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) final = @"\\" + final.Substring(8);
            else if (final.StartsWith(@"\\?\", StringComparison.Ordinal)) final = final.Substring(4);
            foreach (string part in tail) final = Path.Combine(final, part);
            return final;
        } catch (Exception) { return null; }
    }

    static string? ParentOf(string? path) {
        if (path is null) return null;
        int i = path.LastIndexOf('\\');
        // A path with no backslash, or one only at position zero, is returned whole rather than
        // cut to an empty string.
        return i > 0 ? path.Substring(0, i) : path;   // "X:\" is already a root - do not cut it to nothing
    }

    /// FinalPathOf but for a path that exists already - take it as it is,
    /// do not add anything of our own. Handles both files and folders.
    static string? FinalPathOfExisting(string path) {
        // Zero access is enough to ask for the final path, and backup semantics lets the same call
        // open a folder as well as a file.
        nint handle = CreateFileExt(path, 0, FILE_SHARE_ALL, 0, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, 0);
        if (handle == InvalidHandle) return null;
        try { return FinalPathOf(handle); } finally { CloseHandle(handle); }
    }

    //
    // Path length handling
    //

    /// Path that kernel32 will accept for > MAX_PATH inputs.
    /// Leaves device-form paths alone - they already bypass the limit.
    internal static string? ExtendedPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path;

        // Decide by the original text first, then by the full path as well.
        if (IsDeviceForm(path)) return path;
        string full = Path.GetFullPath(path!);
        // GetFullPath can turn a relative or forward-slash text into a device form, and that
        // result must not get a second prefix.
        if (IsDeviceForm(full)) return full;

        if (!full.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\" + full;

        // UNC: \\server\share\... -> \\?\UNC\server\share\...
        return @"\\?\UNC\" + full.Substring(2);
    }

    /// True when the full path holds a colon after its root, as a path that
    /// names an alternate data stream does.
    internal static bool HasStreamColon(string? path) {
        try {
            string full = Path.GetFullPath(path!.Trim());
            string root = Path.GetPathRoot(full) ?? "";
            // The root is skipped so the drive colon in "C:\" does not count; "C:\a\b.txt:s"
            // returns true.
            return full.Substring(root.Length).Contains(':');
        }
        catch (Exception ex) when (ex is ArgumentException
                or NotSupportedException
                or PathTooLongException) { return false; }
    }

    static bool IsDeviceForm(string path)
        => path.StartsWith("\\\\?\\",  StringComparison.Ordinal)
        || path.StartsWith("\\\\.\\", StringComparison.Ordinal)
        || path.StartsWith("\\??\\",  StringComparison.Ordinal);

    /// True for any device form, "\\?\", "\\.\" or "\??\", in the text as
    /// given or in its full path, with forward slashes read as backslashes.
    internal static bool IsDevicePath(string path) {
        try {
            // Both the text as given and its full path are checked, so a form that only appears
            // after normalising is still caught.
            foreach (string candidate in new[] { path.Trim(), Path.GetFullPath(path.Trim()) }) {
            string p = candidate.Replace('/', '\\');
            if (p.StartsWith(@"\\?\",  StringComparison.Ordinal)
             || p.StartsWith(@"\\.\",  StringComparison.Ordinal)
             || p.StartsWith(@"\??\",  StringComparison.Ordinal)) return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException
                or NotSupportedException
                or PathTooLongException) { return false; }
    }

    static nint CreateFileExt(string path, uint access, uint share,
        nint security, uint disposition, uint flags, nint template)
    {
        string full;
        // A path that GetFullPath rejects becomes the invalid handle, so callers treat it like any
        // failed open.
        try { full = ExtendedPath(path)!; }
        catch (Exception ex) when (ex is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        { return InvalidHandle; }

        // Always asks for identification-level impersonation only.
        return CreateFile(full, access, share, security,
            disposition, flags | SECURITY_SQOS_PRESENT | SECURITY_IDENTIFICATION,
            template);
    }

    private static string? FinalPathOf(nint handle) {
        // Normalized name first, the opened name as a fallback.
        return   FinalPathOf(handle, 0)
              ?? FinalPathOf(handle, FILE_NAME_OPENED);
    }

    private static string? FinalPathOf(nint handle, uint flags) {
        var sb = new StringBuilder(512);
        uint len = GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, flags);
        // When the buffer is too small the call returns the needed size including the terminator,
        // so a value above capacity means retry rather than success.
        if (len > sb.Capacity) {           // buffer too small - retry at the reported size
            sb = new StringBuilder((int)len + 1);
            len = GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, flags);
        }
        // Zero means failure, and a length still above capacity after the retry is treated as
        // failure too.
        return len > 0 && len <= sb.Capacity ? sb.ToString() : null;
    }
}
