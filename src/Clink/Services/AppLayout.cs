using System;
using System.IO;

namespace Clink.Services;

// Which of the three shapes Clink.exe is running from, decided once at start.
//
//    Dev         -- a development build.
//    Installed   -- %LOCALAPPDATA%\Programs\Clink.
//    Standalone  -- any other folder.
internal enum AppMode { Dev, Installed, Standalone }

internal sealed record AppLayout(AppMode Mode, string? ExeDir, string? UpdatesDir)
{
    public static AppLayout Resolve(string? exePath, bool isDev, string? localAppData)
    {
        // A relative or empty %LOCALAPPDATA% would make the updates
        // folder relative to whatever the working directory happened to
        // be: normalise to one way of saying it, or none at all.
        static string? Rooted(string? p)
        {
            string? trimmed = (p is null || string.IsNullOrWhiteSpace(p)) ? null : p.Trim();
            return (trimmed is not null && Path.IsPathFullyQualified(trimmed)) ? trimmed : null;
        }
        localAppData = Rooted(localAppData);

        // Built even for Dev and Standalone, so every mode gets an updates folder when
        // %LOCALAPPDATA% is usable.
        string? updates = localAppData is null ? null : Path.Combine(localAppData, "Clink", "updates");

        string? exeDir = ExeDirOf(exePath);

        if (isDev)
            return new AppLayout(AppMode.Dev, exeDir, updates);

        // Installed-vs-standalone is settled from the two paths alone.
        if (exeDir is null || localAppData is null)
            return new AppLayout(AppMode.Standalone, exeDir, updates);

        string installed;
        // Normalized the same way as exeDir, so a trailing separator or relative segment cannot
        // break the equality test; a failure counts as standalone.
        try { installed = Normalize(Path.Combine(localAppData, "Programs", "Clink")); }
        catch { return new AppLayout(AppMode.Standalone, exeDir, updates); }

        // Windows paths are case-insensitive, so "...\programs\clink" still counts as installed.
        return new AppLayout(
            string.Equals(exeDir, installed, StringComparison.OrdinalIgnoreCase)
                ? AppMode.Installed
                : AppMode.Standalone,
            exeDir, updates);
    }

    public static AppLayout ForCurrentProcess(bool isDev) =>
        Resolve(Environment.ProcessPath,
                isDev,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    private static string? ExeDirOf(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return null;
        try {
            // The full path is taken first so a relative exe path resolves against the working
            // directory before its folder is read.
            var d = Path.GetDirectoryName(Path.GetFullPath(exePath.Trim()));
            return string.IsNullOrEmpty(d) ? null : Normalize(d);
        }
        catch { return null; }
    }

    // Trailing separators off (a drive root keeps its own):
    // "...\Clink" and "...\Clink\" are the same directory and must
    // compare equal.
    internal static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        // A root such as "C:\" is never shorter than its root, so it keeps its separator;
        // "C:\Apps\Clink\" becomes "C:\Apps\Clink".
        return (full.Length <= root.Length) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
