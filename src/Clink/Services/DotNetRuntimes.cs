using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Clink.Services;

/// <summary>Which .NET desktop runtimes are installed on this machine, and whether Clink's own minimum is among them.
///
/// <para>Reading the registry and a directory listing is cheap and writes nothing.</para>
///
/// <para>A lookup that fails contributes nothing and throws nothing: the answer is then the running runtime alone.</para></summary>
internal static class DotNetRuntimes {
    /// <summary>Tests seed this instead of reading the machine.</summary>
    internal static IReadOnlyList<Version>? Override { get; set; }

    /// <summary>Every installed desktop runtime, in no particular order.</summary>
    internal static IReadOnlyList<Version> InstalledDesktop() {
        // A seeded list is returned as is, without the running runtime folded in.
        if (Override is { } seeded) return seeded;
        try {
            return ScanDesktop(DefaultRoots(),
                PackagingInfo.Current.Packaging == Packaging.Framework ? Environment.Version : null);
        }
        catch { return Array.Empty<Version>(); }
    }

    /// <summary>Where the x64 .NET install registered its root. null when absent.</summary>
    internal static string? ReadInstallLocation() {
        try {
            // The 32-bit view is where the x64 install location is registered, so the lookup goes
            // through it even from a 64-bit process.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            using var key = root.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64", false);
            return key?.GetValue("InstallLocation") as string;
        }
        catch { return null; }
    }

    /// <summary>Registry first, then an explicit <c>Program Files</c>.</summary>
    internal static IReadOnlyList<string> DefaultRoots(Func<string?>? installLocation = null) {
        var roots = new List<string>();
        // An empty registry value is dropped rather than producing a relative root.
        try { if ((installLocation ?? ReadInstallLocation).Invoke() is { Length: > 0 } r) roots.Add(r); } catch { }
        try { roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")); } catch { }
        return roots;
    }

    /// <summary>The seam: everything here is a fact about the given roots, so a test seeds a temp folder.
    /// <paramref name="running"/> is folded in when given.</summary>
    internal static IReadOnlyList<Version> ScanDesktop(IEnumerable<string> roots, Version? running) {
        var found = new List<Version>();
        if (running is not null) found.Add(running);
        // The registry root and the Program Files guess are often the same folder; it is read once.
        IEnumerable<string> unique;
        // Duplicates are compared ignoring case because Windows paths are case-insensitive.
        try { unique = roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
        catch { return found; }
        // Each root fails on its own; one unreadable root does not hide versions found under
        // another.
        foreach (var root in unique) {
            try {
                var dir = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
                if (!Directory.Exists(dir)) continue;
                foreach (var d in Directory.EnumerateDirectories(dir)) {
                    if (ParseVersion(Path.GetFileName(d)) is { } v) found.Add(v);
                }
            } catch { }
        }
        // The list may hold duplicates, for example the running version also found on disk.
        return found;
    }

    /// <summary>A directory name into a comparable version. Preview tails ("-preview.3") and a leading "v" are stripped;
    /// anything that still will not parse is skipped rather than guessed at.</summary>
    internal static Version? ParseVersion(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim().TrimStart('v', 'V');
        // For "8.0.1-preview.3" the cut leaves "8.0.1"; build metadata after "+" is dropped the
        // same way.
        var cut = s.IndexOfAny(new[] { '-', '+' });
        if (cut >= 0) s = s[..cut];
        return Version.TryParse(s, out var v) ? v : null;
    }

    /// <summary>Whether any installed runtime meets Clink's minimum. A runtime on another major version does not count;
    /// a missing or unreadable minimum is always met.</summary>
    internal static bool MeetsMinimum(string? minRuntime, IEnumerable<Version> installed) {
        if (string.IsNullOrWhiteSpace(minRuntime) || ParseVersion(minRuntime) is not { } min) return true;
        // With a minimum of 8.0.5, 8.0.7 counts but 9.0.0 does not, since major versions do not
        // roll forward here.
        return installed.Any(v => v.Major == min.Major && v >= min);
    }
}
