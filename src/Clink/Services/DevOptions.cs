using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Clink.Services;

/// <summary>
/// Safe, explicit developer/test isolation: when the exe is started with
/// <c>--dev [folder]</c>, Clink's settings, clips folder and log live entirely inside that
/// folder, so a test run can never touch a real user's data. A relative folder is resolved
/// against the current directory once at startup; with no folder, <see cref="DefaultFolder"/> is used.
/// </summary>
internal sealed record DevOptions(string Folder, bool BindHotkeys)
{
    private const string Dev = "--dev";
    private const string DevEquals = "--dev=";
    private const string Hotkeys = "--dev-hotkeys";
    private const string Token = "--dev-token";
    private const string Record_ = "--dev-record";
    private const string Quiet_ = "--dev-quiet";
    private const string QuietRecord_ = "--dev-quiet-record";
    private const string NoMarker_ = "--dev-no-marker";
    private const string DemoStatus_ = "--dev-demo-status";
    private const string Language_ = "--dev-language";
    private const string AcceptImport_ = "--dev-accept-import";
    // Read by the first run (FirstRunInputs.DevFirstRun); here it only has to pass as a dev switch.
    private const string FirstRun_ = "--dev-first-run";
    private const string PackagesRoot_ = "--packages-root";

    /// <summary>The fake Packages folder given with --packages-root (the real one is refused).</summary>
    public string PackagesRoot { get; init; }

    /// <summary>Set by --dev-accept-import.</summary>
    public bool AcceptImport { get; init; }

    /// <summary>Keep the Sydalor token (set by --dev-token); otherwise <see cref="Isolate"/> drops it.</summary>
    public bool AllowToken { get; init; }

    /// <summary>Set by --dev-record.</summary>
    public bool Record { get; init; }

    /// <summary>Set by --dev-quiet.</summary>
    public bool Quiet { get; init; }

    /// <summary>Set by --dev-quiet-record; cannot be combined with --dev-no-marker.</summary>
    public bool QuietRecord { get; init; }

    /// <summary>
    /// Set by --dev-no-marker. Only works together with --dev-quiet and never with --dev-quiet-record
    /// (a recording instance must keep its TEST marker).
    /// </summary>
    public bool NoMarker { get; init; }

    /// <summary>The game name given with --dev-demo-status (needs --dev-quiet).</summary>
    public string DemoStatus { get; init; }

    /// <summary>Force Clink's display language to this canonical code for this instance only.</summary>
    public string Language { get; init; }

    internal static string CanonicalLanguage(string code)
    {
        // This trims spaces and turns '_' into '-', so "en_US" is read as "en-US". The two
        // pseudo-locales are answered here, in a fixed spelling, before L.CanonicalCode sees them.
        var clean = code.Trim().Replace('_', '-');
        if (clean.Equals("qps-ploc", StringComparison.OrdinalIgnoreCase)) return "qps-ploc";
        if (clean.Equals("qps-plocm", StringComparison.OrdinalIgnoreCase)) return "qps-plocm";
        return Clink.Services.Localization.L.CanonicalCode(clean);
    }

    /// <summary>
    /// This is a fixed name under the user's temp folder, so every run without a folder shares it,
    /// together with its instance suffix.
    /// </summary>
    public static string DefaultFolder => Path.Combine(Path.GetTempPath(), "clink-dev");

    /// <summary>
    /// This is a whole-argument match that ignores case; the "--dev=" prefix form is tested
    /// separately.
    /// </summary>
    private static bool Is(string arg, string name) =>
        arg.Equals(name, StringComparison.OrdinalIgnoreCase);

    // Level dashes (hyphen, non-breaking hyphen, figure dash, en dash, em dash
    // and the related ones) are treated as the ordinary hyphen, so a switch typed "–dev" or
    // "—dev" is accepted as "-dev". Looking alike is not enough: the unicode control and format
    // characters (zero width space, word joiner, BOM and the other Cc and Cf ones) are not
    // characters anyone sees and are stripped first, so "–​dev" reads as "-dev" too.
    private static bool IsDash(char c) => c is '-' or '‐' or '\u2011' or '‒' or '–' or '—' or '―' or '−' or '\uFE58' or '﹣' or '－';

    private static string Plain(string arg)
    {
        var sb = new StringBuilder(arg.Length);
        foreach (var c in arg)
        {
            var unseen = char.GetUnicodeCategory(c) is UnicodeCategory.Control or UnicodeCategory.Format;
            if (!unseen)
                sb.Append(IsDash(c) ? '-' : c);   // surrogates kept (emoji are valid folder names), only Cc and Cf stripped
        }
        // The trim runs after stripping, so spaces that sat next to removed characters go too.
        return sb.ToString().Trim();
    }

    // the dash-normalized form of a switch for comparison and for the error message:
    // the switch we would show and the bytes we compare must be the same string
    private static string Normalized(string arg) =>
        Plain(arg).TrimStart(' ', '-', '/', '"', '\'');

    // "dev" with any dash (or slash) in front counts as a switch: "–dev" must never become the
    // data folder
    private static bool LooksLikeDevSwitch(string arg)
    {
        // This is a prefix test, so "--devices" also counts as a dev switch, and so does a bare
        // folder name like devdata. Written as .\devdata it starts with '.', not "dev", and is
        // taken as a folder.
        var s = Normalized(arg);
        return s.StartsWith("dev", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("packages-root", StringComparison.OrdinalIgnoreCase);
    }

    // a value (folder, game, language): not there when the next token is empty, a switch
    // ("--dev" is not a folder, "--dev --dev-no-marker" must fail) or looks like one
    private static bool IsValue(string arg) =>
        Plain(arg) is { Length: > 0 } p && p[0] != '-' && !LooksLikeDevSwitch(arg);

    // a switch as one may read it: anything without an unambiguous ASCII spelling
    // (control characters, a space or a line separator a Cf sweep left in,
    // emoji) becomes printable escapes, so the message names it without putting
    // an invisible character between it and the backtick
    private static string Shown(string arg)
    {
        var sb = new StringBuilder("'");
        foreach (var c in arg)
            if (c is < ' ' or > '~') sb.Append($"\\u{(int)c:X4}"); else sb.Append(c);
        return sb.Append('\'').ToString();
    }

    /// <summary>
    /// Spaces are trimmed first, then every leading and trailing quote, while spaces inside stay:
    /// "\" x \"" gives " x ".
    /// </summary>
    private static string Unquote(string value) => value.Trim().Trim('"');

    /// <summary>
    /// Reads the dev switches: null when --dev is not given. Throws <see cref="ArgumentException"/> for a
    /// misused switch or a folder a --dev instance must not take over.
    /// </summary>
    public static DevOptions Parse(string[] args)
    {
        var devSeen = false;
        var hotkeys = false;
        var token = false;
        var record = false;
        var acceptImport = false;
        var firstRun = false;
        var packagesRootSeen = false;
        var quiet = false;
        var quietRecord = false;
        var noMarker = false;
        var demoStatusSeen = false;
        string folder = null;
        string packagesRoot = null;
        string demoStatus = null;
        var languageSeen = false;
        string language = null;
        string raw;

        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (Is(a, Dev))
            {
                // Any mix of the two forms counts as a repeat, for example "--dev a" and
                // "--dev=b".
                if (devSeen) throw new ArgumentException("--dev is given more than once");
                devSeen = true;
                if (i + 1 < args.Length && IsValue(args[i + 1])) folder = args[++i];
                // a folder written empty or written only as spaces ("--dev \"\"",
                // "--dev \"   \"") is "no folder", not one: a blank folder would otherwise
                // resolve to the current folder, i.e. possibly the real user's data
            }
            else if (a.StartsWith(DevEquals, StringComparison.OrdinalIgnoreCase))
            {
                if (devSeen) throw new ArgumentException("--dev is given more than once");
                devSeen = true;
                // The text after '=' is taken as written, without the IsValue test; only a blank
                // one (after quotes and spaces are trimmed) is refused.
                folder = a[DevEquals.Length..];
                if (Unquote(folder).Length == 0)
                    throw new ArgumentException("--dev= needs a folder after the =");
            }
            else if (Is(a, Hotkeys)) hotkeys = true;
            else if (Is(a, Token)) token = true;
            else if (Is(a, Record_)) record = true;
            else if (Is(a, Quiet_)) quiet = true;
            else if (Is(a, QuietRecord_)) quietRecord = true;
            else if (Is(a, NoMarker_)) noMarker = true;
            else if (Is(a, DemoStatus_))
            {
                demoStatusSeen = true;
                if (i + 1 < args.Length && IsValue(args[i + 1])) demoStatus = Unquote(args[++i]);
                if (string.IsNullOrWhiteSpace(demoStatus))
                    throw new ArgumentException("--dev-demo-status needs a game name after it");
            }
            else if (Is(a, Language_))
            {
                languageSeen = true;
                if (i + 1 < args.Length && IsValue(args[i + 1])) language = Unquote(args[++i]);
                // An unknown code is refused the same way as a missing one, because
                // CanonicalLanguage gives null for it.
                if (string.IsNullOrWhiteSpace(language) || CanonicalLanguage(language) is null)
                    throw new ArgumentException("--dev-language needs a language code after it: qps-plocm, qps-ploc, or one of " +
                        string.Join(", ", Clink.Services.Localization.L.Known.Select(k => k.Code)));
            }
            else if (Is(a, AcceptImport_)) acceptImport = true;
            else if (Is(a, FirstRun_)) firstRun = true;
            else if (Is(a, PackagesRoot_))
            {
                // Without a value no fake root is used and nothing is thrown. The seen flag still
                // makes the switch count as one that needs --dev.
                packagesRootSeen = true;
                if (i + 1 < args.Length && IsValue(args[i + 1])) packagesRoot = args[++i];
            }
            else if (LooksLikeDevSwitch(a))
            {
                // written with level dashes or anything else around it, a switch must not
                // pass as a folder or be ignored: say it, the user wrote two plain hyphens
                throw new ArgumentException(Shown(a) + " is not a dev switch (they are --dev [folder] or --dev=<folder>, --dev-hotkeys, --dev-record, --dev-quiet, --dev-quiet-record, --dev-no-marker, --dev-demo-status <game>, --dev-language <code>, --dev-token, --dev-accept-import, --dev-first-run and --packages-root <folder>, written with two plain hyphens and nothing around them; a folder is written with its path, like .\\devdata)");
            }
        }

        if (!devSeen)
        {
            // switches that only work with --dev must not pass silently as normal launches
            if (hotkeys || token || record || acceptImport || firstRun || packagesRootSeen || quiet || quietRecord || noMarker || demoStatusSeen || languageSeen)
                throw new ArgumentException("--dev-hotkeys, --dev-record, --dev-quiet, --dev-quiet-record, --dev-no-marker, --dev-demo-status, --dev-language, --dev-token, --dev-accept-import, --dev-first-run and --packages-root only work together with --dev [folder]");
            // Null means a normal launch, not a dev one.
            return null;
        }

        // The combination rules are checked before any folder work, so a misused switch is
        // reported even when the folder would also be refused.
        if ((noMarker || demoStatusSeen) && !quiet)
            throw new ArgumentException("--dev-no-marker and --dev-demo-status only work together with --dev [folder] and --dev-quiet");
        if (noMarker && quietRecord)
            throw new ArgumentException("--dev-no-marker cannot be used with --dev-quiet-record: a recording instance must keep its TEST marker");

        raw = folder is null ? DefaultFolder : Unquote(folder);
        // a device path (\\?\..., \\.\..., \??\...) names NO drive and no package:
        // Windows resolves "\\?\C:\" to C:\, so isolation refusals that compare a
        // drive's root with the folder would all miss it. Refused by form, with the reason.
        if (AppDataRedirect.IsDevicePath(raw))
            throw new ArgumentException($"the data folder '{raw}' is written in the device form (\\\\?\\, \\\\.\\, \\??\\): that says nothing about where it is, so use a plain path like .\\devdata");
        if (AppDataRedirect.HasStreamColon(raw))
            throw new ArgumentException($"the data folder '{raw}' has a ':' after the drive (an alternate data stream, not a folder): use a plain path");
        // Only these exception types become the "not a valid path" message; any other exception
        // passes through unchanged.
        try { raw = Path.GetFullPath(raw); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new ArgumentException($"the data folder '{raw}' is not a valid path"); }
        // The refusals run on the full path, so a relative folder is judged where it really
        // resolves.
        RefuseUnsafeFolder(raw);

        // a fake Packages root keeps the test away from the real one; the real
        // %LOCALAPPDATA%\Packages itself is refused
        string packages = null;
        if (packagesRoot is not null)
        {
            // This path is only compared with the real Packages folder. It does not go through
            // RefuseUnsafeFolder and does not have to exist.
            try { packages = Path.GetFullPath(Unquote(packagesRoot)); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            { throw new ArgumentException($"--packages-root '{packagesRoot}' is not a valid path"); }
            var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            if (SamePath(packages, real))
                throw new ArgumentException("--packages-root is the real %LOCALAPPDATA%\\Packages: a test must not take over the settings of whoever owns this machine (make a fake folder)");
        }

        // The folder is the resolved full path, and the language is stored in its canonical
        // spelling.
        return new DevOptions(raw, hotkeys) { PackagesRoot = packages, AcceptImport = acceptImport, AllowToken = token, Record = record, Quiet = quiet, QuietRecord = quietRecord, NoMarker = noMarker, DemoStatus = demoStatus, Language = language is null ? null : CanonicalLanguage(language) };
    }

    /// <summary>
    /// The comparison ignores case and a trailing separator, so C:\x\ and c:\X are the same path.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The separator is added before the prefix test so that C:\dev2 is not counted as inside
    /// C:\dev. For a drive root, "C:\" trims to "C:" and the test becomes "C:\", which still works.
    /// Only '\' is tested, because GetFullPath on Windows has already turned '/' into '\'.
    /// </summary>
    private static bool Within(string child, string parent)
    {
        var c = Path.GetFullPath(child).TrimEnd('\\', '/');
        var p = Path.GetFullPath(parent).TrimEnd('\\', '/');
        return c.Equals(p, StringComparison.OrdinalIgnoreCase)
            || c.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRoot(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        // GetFullPath("E:://") = "E:\", so a trailing slash must not slip the drive check
        return root is not null && full.TrimEnd('\\', '/').Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The real locations that must never lie inside a --dev folder, each paired with a human-readable
    /// description for the refusal. Paths that cannot be resolved are left out.
    /// </summary>
    internal static List<(string Path, string What)> RealPlaces()
    {
        var places = new List<(string Path, string What)>();

        void Add(string path, string what)
        {
            // A blank entry is skipped, and the try below drops any path that cannot be resolved,
            // so one bad saved location does not stop the list.
            if (string.IsNullOrWhiteSpace(path)) return;
            try { places.Add((Path.GetFullPath(path), what)); }
            catch (Exception) { }
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        Add(Settings.RealDir, "the real Clink's settings folder");
        // GetFolderPath gives an empty string when the folder is not available. Path.Combine("",
        // "Clink") would then be the relative path "Clink", and GetFullPath would turn it into a
        // folder under the current directory.
        if (local.Length > 0)
        {
            Add(Path.Combine(local, "Clink"), "the real Clink's local data folder");
            Add(Path.Combine(local, "Packages"), "%LOCALAPPDATA%\\Packages");
        }
        if (videos.Length > 0) Add(Path.Combine(videos, "Clink"), "the default clips folder");

        // a real user's saved clips / archive locations, as written in the real Clink's settings
        var (clips, archive) = SettingsImport.SavedLocations(Path.Combine(Settings.RealDir, "settings.json"));
        Add(clips, "the real clips folder");
        Add(archive, "the real archive folder");
        return places;
    }

    /// <summary>
    /// Throws if the folder is one that --dev must never take over: one Windows cannot resolve, the real settings
    /// folder, anything under %LOCALAPPDATA%\Packages or a package's private AppData copy, a drive root, the user
    /// profile, a folder that holds any of the real Clink's places, or a folder that already holds other files.
    /// </summary>
    private static void RefuseUnsafeFolder(string folder)
    {
        // the folder is checked both as written and as Windows resolves it
        // (through junctions and symbolic links)
        var resolved = AppDataRedirect.ResolvedPath(folder);
        if (resolved is null)
            throw new ArgumentException($"the data folder {folder} cannot be checked: Windows will not say where it really is (its drive or a junction or symbolic link in it does not lead anywhere): use another folder");
        var tokens = new List<string> { folder };
        // The resolved path is checked only when it differs, so the same refusal is not raised
        // twice. Every check below runs on both the written and the resolved form.
        if (resolved is not null && !SamePath(resolved, folder)) tokens.Add(resolved);

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var places = RealPlaces();

        foreach (var token in tokens)
        {
            var label = token == folder
                ? $"the data folder {folder}"
                : $"the data folder {folder} (really {token})";

            if (SamePath(token, Settings.RealDir))
                throw new ArgumentException(token == folder
                    ? $"the data folder is the real Clink's settings folder ({Settings.RealDir}): a --dev instance needs a folder of its own"
                    : $"{label} is the real Clink's settings folder ({Settings.RealDir}): a --dev instance needs a folder of its own");

            // under the real Packages folder, where packaged apps get their private copies of AppData
            if (local.Length > 0 && Within(token, Path.Combine(local, "Packages")))
                throw new ArgumentException($"{label} is under %LOCALAPPDATA%\\Packages, where Windows keeps the private copies of AppData that packaged apps (an MSIX/Store desktop app, say) get: a --dev instance needs a folder of its own somewhere else");

            // a folder that Windows maps into a package's private copy of AppData
            var pkg = AppDataRedirect.PackageFromFinalPath(token + "\\");
            if (pkg is not null)
                throw new ArgumentException($"{label} is inside {pkg}'s private copy of AppData: a --dev instance needs a folder of its own somewhere else (the Temp folder is fine)");

            if (IsRoot(token))
                throw new ArgumentException($"{label} is a drive's root: a --dev instance keeps its settings, clips and log in its folder, so it needs one of its own (like {DefaultFolder})");

            if (profile.Length > 0 && SamePath(token, profile))
                throw new ArgumentException($"{label} is your user profile folder: a --dev instance keeps its settings, clips and log in its folder, so it needs one of its own (like {DefaultFolder})");

            // The direction is place within token: the dev folder must not contain a real place,
            // and equal paths count too. For example, taking the Videos folder is refused because
            // Videos\Clink lies inside it.
            foreach (var (place, what) in places)
                if (Within(place, token))
                    throw new ArgumentException(
                        $"{label} holds {what} ({place}): a --dev instance treats everything in its folder as its own, so it needs a folder that holds nothing of the real Clink's (like {DefaultFolder})");
        }

        // a folder that already holds other files and no Clink data is not taken over
        if (HoldsOtherFiles(folder))
            throw new ArgumentException($"the data folder {folder} already holds other files and no Clink data: a --dev instance keeps its settings, clips and log in its folder, so use a new or an empty one (or one an earlier --dev run made)");
    }

    /// <summary>True when the folder holds entries but none of Clink's own data items.</summary>
    private static bool HoldsOtherFiles(string folder)
    {
        try
        {
            // A folder that does not exist yet is accepted; the instance will create it.
            if (!Directory.Exists(folder)) return false;
            var any = false;
            foreach (var e in Directory.EnumerateFileSystemEntries(folder))
            {
                any = true;
                var name = Path.GetFileName(e);

                // Clink's own files: the settings file with its temporaries and snapshots,
                // the clips list and folder, and the clink*.log files
                if (name.StartsWith("settings.json", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("settings.pre-", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("clips.json", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("clips", StringComparison.OrdinalIgnoreCase) ||
                    (name.StartsWith("clink", StringComparison.OrdinalIgnoreCase) && name.Contains(".log", StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            return any;   // an empty folder holds nothing
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// True when <paramref name="path"/> is the data folder itself or anything inside it.
    /// </summary>
    internal bool IsInsideFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Folder is already a full path from Parse, so only the argument needs resolving; a
            // relative one is resolved against the current directory. Junctions are not followed
            // here.
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var baseFull = Folder.TrimEnd('\\', '/');
            return full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(baseFull + "\\", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Forces an isolated state: a --dev instance must not depend on the developer's own Clink settings.
    /// Drops the Sydalor token unless --dev-token was given.
    /// Also switches off the "Recording started" toast when <paramref name="fresh"/> is true (a brand new
    /// folder with no settings file); an existing folder that already has a <c>settings.json</c> keeps whatever
    /// the test wrote there. Returns a note for every change.
    /// </summary>
    public List<string> Isolate(Settings s, bool fresh = false)
    {
        var notes = new List<string>();
        // A note is added only when a setting really changes.
        if (s.AutoUpdate) { s.AutoUpdate = false; notes.Add("automatic updates off"); }
        if (s.RunAtStartup) { s.RunAtStartup = false; notes.Add("run at startup off"); }
        // An empty or missing clips folder is also not inside, so it is set to Folder\clips as
        // well.
        if (!IsInsideFolder(s.ClipsFolder))
        {
            // a clips folder outside the dev folder (the real Clink's, unrelated data, the drive root) is
            // overridden rather than trusted: a recording test must write inside its own folder
            notes.Add($"clips folder {Path.Combine(Folder, "clips")} instead of {s.ClipsFolder}");
            s.ClipsFolder = Path.Combine(Folder, "clips");
        }
        // A blank screenshots folder is left as it is; only a set one outside the dev folder is
        // cleared.
        if (!string.IsNullOrWhiteSpace(s.ScreenshotsFolder) && !IsInsideFolder(s.ScreenshotsFolder))
        {
            // a --dev instance has no reason to follow a screenshots folder outside its own
            notes.Add("screenshots folder reset (it is outside the dev folder)");
            s.ScreenshotsFolder = null;
        }
        // the archive must never write outside the isolated folder either: when its location is
        // outside, archiving goes off and the location is cleared
        var archiveTarget = s.ArchivePath;
        // A blank archive path counts as outside, so archiving is always off unless its path lies
        // inside the dev folder. The note appears only when something was actually on or set.
        if (!IsInsideFolder(archiveTarget))
        {
            if (s.ArchiveEnabled || !string.IsNullOrWhiteSpace(archiveTarget))
                notes.Add("archive off and its location cleared (it is outside the dev folder)");
            s.ArchiveEnabled = false;
            s.ArchivePath = null;
        }
        if (!AllowToken && s.SydalorTokenProtected is not null)
        {
            s.SetSydalorToken(null, null, false);
            notes.Add("no Sydalor token (--dev-token keeps it)");
        }
        // only a brand new folder gets the "Recording started" toast switched off; a folder
        // that already has a settings.json keeps what the test wrote there
        if (fresh && s.ToastRecording.Enabled)
        {
            s.ToastRecording.Enabled = false;
            notes.Add("\"Recording started\" toast off");
        }
        return notes;
    }

    /// <summary>The per-folder suffix the single-instance channel is named by.</summary>
    public string InstanceSuffix
    {
        get
        {
            // The path is lowercased and its trailing separator trimmed, so C:\Dev\ and c:\dev
            // share one channel. This matches the case-insensitive comparisons used for the folder
            // elsewhere.
            var key = Folder.TrimEnd('\\', '/').ToLowerInvariant();
            // Only the first 4 bytes of the SHA-256 are used, giving 8 lowercase hex characters,
            // so the suffix reads ".dev." plus 8 hex digits.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 4).ToLowerInvariant();
            return ".dev." + hash;
        }
    }

    /// <summary>
    /// The switches that rebuild these options for a relaunch, so it keeps the folder, hotkeys, recording
    /// state and the other dev modes instead of dropping back to a normal instance. --dev-accept-import
    /// is left out on purpose: that switch only makes sense on its own run.
    /// </summary>
    public static List<string> Switches(string folder, bool hotkeys, bool record, bool token, string packagesRoot, bool quiet = false, bool quietRecord = false, bool noMarker = false, string demoStatus = null, string language = null)
    {
        // The folder goes in as its own argument after --dev, not in the "--dev=" form.
        // --dev-accept-import and --dev-first-run are never added back.
        var list = new List<string> { Dev, folder };
        if (hotkeys) list.Add(Hotkeys);
        if (record) list.Add(Record_);
        if (token) list.Add(Token);
        if (quiet) list.Add(Quiet_);
        if (quietRecord) list.Add(QuietRecord_);
        if (noMarker) list.Add(NoMarker_);
        if (demoStatus is not null) { list.Add(DemoStatus_); list.Add(demoStatus); }
        if (language is not null) { list.Add(Language_); list.Add(language); }
        if (packagesRoot is not null) { list.Add(PackagesRoot_); list.Add(packagesRoot); }
        return list;
    }

    /// <summary>
    /// The arguments with the dev switches removed, so a relaunch can add them again through <see cref="Switches"/>.
    /// A switch followed by a folder, a game or a language is removed with that value; a value that is not there
    /// (another switch next, or nothing at all) leaves the next argument alone.
    /// </summary>
    public static List<string> WithoutSwitches(IEnumerable<string> args)
    {
        var list = new List<string>();
        var items = args.ToList();
        for (var i = 0; i < items.Count; i++)
        {
            var a = items[i];
            // This consumes a value with the same IsValue test Parse uses, so a token Parse read
            // as a value is dropped here and one it left alone is kept. A new switch that takes a
            // value has to be added both here and in Parse.
            if (Is(a, Dev) || Is(a, PackagesRoot_) || Is(a, DemoStatus_) || Is(a, Language_))
            {
                if (i + 1 < items.Count && IsValue(items[i + 1])) i++;
                continue;
            }
            if (a.StartsWith(DevEquals, StringComparison.OrdinalIgnoreCase) ||
                Is(a, Hotkeys) || Is(a, Token) || Is(a, Record_) ||
                Is(a, Quiet_) || Is(a, QuietRecord_) || Is(a, NoMarker_) || Is(a, AcceptImport_) || Is(a, FirstRun_))
                continue;
            // Everything that is not a dev switch passes through unchanged and in its original
            // order.
            list.Add(a);
        }
        return list;
    }
}
