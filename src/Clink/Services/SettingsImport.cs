/*
 * Looks in every package folder for a settings.json, compares each one with the current settings,
 * and offers or applies one of them. Scan runs FindForeignCopies and Differences on a background
 * task and publishes the newest copy that really differs as Pending, which raises PendingChanged
 * on the UI thread. Import rebuilds the incoming JSON with KeepOurOwn, copies the current file
 * aside, writes the result atomically, then merges the clip index. Two one-shot notices, one for
 * network folders kept back and one for a failed clip merge, survive until shown: the first in a
 * file, the second in a static field plus a marker file that RetryPendingClipMerge uses to try the
 * merge again later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Clink.Services.Localization;
using Clink.Screenshots;

namespace Clink.Services;

/// <summary>
/// Finding other copies of the settings and taking one over.
///
/// A Microsoft Store build keeps its settings under
/// %LOCALAPPDATA%\Packages\&lt;package&gt;\LocalCache\Roaming\Clink, so a store build and a normal
/// build hold two different copies.  This finds those copies, tells how they differ from the
/// settings in use, and lets one of them take over.
///
/// When a copy takes over:
///   - only settings are taken over; the clip list of the other copy is merged into this one;
///   - the values that belong to this copy (window, updates, consent and similar) are put back;
///   - a network folder in the other copy is never taken over silently;
///   - a token that this machine cannot unlock does not replace the one linked here;
///   - the replaced settings are kept as a settings.pre-import file.
/// </summary>
internal static class SettingsImport
{
    /// <summary>
    /// Cap on the size of any settings or clip file read here. Bytes shows it as "4,000,000" in log
    /// lines and notices.
    /// </summary>
    private const long MaxFileBytes = 4000000L;
    /// <summary>
    /// Written from the Scan task and read on the UI thread, so it is only touched through
    /// Interlocked.Exchange and Volatile.Read.
    /// </summary>
    private static ForeignSettings s_pending;
    /// <summary>
    /// Where the incoming copy could not be given a token because this machine's Windows
    /// will not unlock it.
    /// </summary>
    internal const string UnusableTokenNote = "the incoming Sydalor token cannot be used on this machine";

    /// <summary>The difference an import lists for a token this machine can't unlock (UnusableTokenNote).</summary>
    internal const string LockedTokenDifference = UnusableTokenNote;
    /// <summary>What the "something else" group of <see cref="Differences"/> is called.</summary>
    private const string OtherLabel = "other settings";
    /// <summary>
    /// Holds a render function, not text, so the clip notice is put in whatever language is active
    /// when it is finally shown; taking it sets the field back to null.
    /// </summary>
    private static Func<string> s_clipsNotice;

    /// <summary>
    /// Digits grouped with invariant commas, so 4000000 becomes "4,000,000" whatever the machine's
    /// culture.
    /// </summary>
    private static string Bytes(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// When set, replaces %LOCALAPPDATA%\Packages as the folder searched if no root is passed, and
    /// it is also what lets dev builds offer or take over settings at all.
    /// </summary>
    internal static string PackagesRoot { get; set; }

    /// <summary>
    /// Copied by Scan before it starts its task and then applied to each incoming Settings inside
    /// Differences before anything is compared.
    /// </summary>
    internal static Action<Settings> ForeignGuard { get; set; }

    public static ForeignSettings Pending => Volatile.Read(ref s_pending);

    public static event Action PendingChanged;

    /// <summary>
    /// A copy counts only if &lt;package&gt;\LocalCache\Roaming\Clink\settings.json exists, is not
    /// empty and is at most MaxFileBytes. Errors in a single package are logged and that package is
    /// skipped; an error listing the folder ends the search with what has been found so far.
    /// Results come newest first by file write time, and their Differences start empty.
    /// </summary>
    public static IReadOnlyList<ForeignSettings> FindForeignCopies(string localAppDataRoot = null)
    {
        var found = new List<ForeignSettings>();
        try
        {
            string packages = localAppDataRoot == null
                ? PackagesRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages")
                : Path.Combine(localAppDataRoot, "Packages");
            if (!Directory.Exists(packages))
                return found;
            foreach (string package in Directory.EnumerateDirectories(packages))
            {
                try
                {
                    string folder = Path.Combine(package, "LocalCache", "Roaming", "Clink");
                    var file = new FileInfo(Path.Combine(folder, "settings.json"));
                    if (!file.Exists || file.Length == 0)
                        continue;
                    if (file.Length > MaxFileBytes)
                    {
                        Log.Warn($"import: the settings.json in {folder} is {Bytes(file.Length)} bytes, more than the {Bytes(MaxFileBytes)} that are read: skipped");
                        continue;
                    }
                    found.Add(new ForeignSettings(Path.GetFileName(package), folder, file.LastWriteTimeUtc, Array.Empty<string>()));
                }
                catch (Exception ex)
                {
                    Log.Warn("import: cannot look at " + package + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("import: cannot look for other copies of the settings: " + ex.Message);
        }
        return found.OrderByDescending(f => f.SavedUtc).ToList();
    }

    /// <summary>
    /// A null locale means the current UI language; callers pass "en" when the text is meant for
    /// the log.
    /// </summary>
    private static string Tr(string locale, string key, params (string, object)[] args) =>
        locale != null ? L.TIn(locale, key, args) : L.T(key, args);

    internal static string LabelText(string label, string locale = null) => Tr(locale, "setting|" + label);

    /// <summary>
    /// Both the list separator and each label go through translation, so the joined text follows
    /// the language that is used.
    /// </summary>
    internal static string LabelList(IEnumerable<string> labels, string locale = null) =>
        string.Join(Tr(locale, "list-separator|, "), labels.Select(l => LabelText(l, locale)));

    /// <summary>
    /// Keys that stay with this installation whatever the other copy holds. Prefix matches cover
    /// whole families, so any key beginning with Window, PendingUpdate, FeedFloor, SydalorConsent
    /// or SydalorNudge counts. Matching ignores case.
    /// </summary>
    internal static bool IsOwnKey(string key) =>
        key.StartsWith("Window", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("PendingUpdate", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("FeedFloor", StringComparison.OrdinalIgnoreCase)
        || key.Equals("LastUpdateCheck", StringComparison.OrdinalIgnoreCase)
        || key.Equals("UpdateRepo", StringComparison.OrdinalIgnoreCase)
        || key.Equals("UseDevBuilds", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorImageUploadUrl", StringComparison.OrdinalIgnoreCase)
        || key.Equals("ImportDeclined", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SaveCopyFolder", StringComparison.OrdinalIgnoreCase)
        || key.Equals("EncoderExperiment", StringComparison.OrdinalIgnoreCase)
        || key.Equals("CloudSharingEnabled", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("SydalorConsent", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("SydalorNudge", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorWelcomeShown", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorTokenName", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorAutoUploadNoticeShown", StringComparison.OrdinalIgnoreCase)
        || key.Equals("ScreenshotEditorExcludeFromCapture", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Works on parsed Settings and is used only by Differences, so the preview matches what
    /// KeepOurOwn does to the raw JSON. A folder is put back to ours only when theirs is a network
    /// folder that differs from ours after trimming and ignoring case; the names of the folders put
    /// back are returned.
    /// </summary>
    private static List<string> KeepOurNetworkPaths(Settings ours, Settings theirs)
    {
        var kept = new List<string>();

        void Keep(string name, string mine, string their, Action<string> set)
        {
            if (!ScreenshotService.IsNetworkFolder(their))
                return;
            if (string.Equals(mine?.Trim(), their.Trim(), StringComparison.OrdinalIgnoreCase))
                return;
            set(mine);
            kept.Add(name);
        }

        Keep("ScreenshotsFolder", ours.ScreenshotsFolder, theirs.ScreenshotsFolder, v => theirs.ScreenshotsFolder = v);
        Keep("ClipsFolder", ours.ClipsFolder, theirs.ClipsFolder, v => theirs.ClipsFolder = v ?? ours.ClipsFolder);
        Keep("ArchivePath", ours.ArchivePath, theirs.ArchivePath, v => theirs.ArchivePath = v);
        return kept;
    }

    /// <summary>
    /// Turns a folder key into the label text looked up through LabelList; an unknown key is passed
    /// on as it stands.
    /// </summary>
    private static string FriendlyFolder(string key) => key switch
    {
        "ScreenshotsFolder" => "screenshots folder",
        "ClipsFolder" => "clips folder",
        "ArchivePath" => "archive location",
        _ => key,
    };

    /// <summary>
    /// The folder names are translated through the setting labels, so the notice can be built again
    /// in any language from just the stored key names.
    /// </summary>
    internal static string NetworkPathsNoticeFor(IReadOnlyList<string> kept, string locale = null) =>
        Tr(locale,
            "Settings imported; a network folder in the other copy is never taken over silently, so your own stayed: {folders} (set a network folder yourself under Settings if you want one)",
            ("folders", LabelList(kept.Select(FriendlyFolder), locale)));

    /// <summary>
    /// Written by Import and deleted by TakeNetworkPathsNoticeNote, so the notice about folders
    /// kept back lasts across a restart until it is shown once.
    /// </summary>
    internal static string NetworkPathsNoticePath => Path.Combine(Settings.Dir, "import-paths.notice");

    public static string TakeNetworkPathsNotice() => TakeNetworkPathsNoticeNote()?.Shown;

    /// <summary>
    /// The file is deleted as soon as it is read, so the notice is shown at most once, even if its
    /// content is then thrown away. A JSON array is read as setting names: only exact matches to
    /// s_folderKeys are kept, the rest are counted and logged, and a list with nothing left gives
    /// no note. Any other text is shown verbatim. Any failure is logged and gives null.
    /// </summary>
    public static Note TakeNetworkPathsNoticeNote()
    {
        try
        {
            string path = NetworkPathsNoticePath;
            if (!File.Exists(path))
                return null;
            string text = File.ReadAllText(path).Trim();
            TestGuard.Check(path);
            File.Delete(path);
            if (text.Length == 0)
                return null;
            if (text.StartsWith('['))
            {
                List<string> names;
                try
                {
                    names = JsonSerializer.Deserialize<List<string>>(text);
                }
                catch (JsonException ex)
                {
                    Log.Warn("import: the note about network folders is not a list of setting names and is not shown: " + ex.Message);
                    return null;
                }
                var kept = new List<string>();
                int unknown = 0;
                foreach (string name in names ?? new List<string>())
                {
                    if (name != null && s_folderKeys.Contains(name))
                        kept.Add(name);
                    else
                        unknown++;
                }
                if (unknown > 0)
                    Log.Warn($"import: the note about network folders names {unknown} unknown setting(s), left out");
                // Built from the key names through a closure so it renders in the language active
                // at display time.
                return kept.Count > 0 ? Note.Build(() => NetworkPathsNoticeFor(kept)) : null;
            }
            return Note.Verbatim(text);
        }
        catch (Exception ex)
        {
            Log.Warn("import: the note about network folders cannot be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A stored protected token with no unlocked SydalorToken means this machine could not unlock
    /// it.
    /// </summary>
    internal static bool IsTokenUnusable(Settings s) =>
        !string.IsNullOrEmpty(s.SydalorTokenProtected) && s.SydalorToken == null;

    /// <summary>
    /// Keys that Differences never reports: every own key, plus state such as schema version, seen
    /// and dismissed flags, and the stored token fields, which are handled separately through
    /// IsTokenUnusable and the token comparison.
    /// </summary>
    private static bool IsVolatile(string key) =>
        IsOwnKey(key)
        || key.Equals("BitrateChosen", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase)
        || key.Equals("AudioSetupSeen", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SeededHotkeyDefaults", StringComparison.OrdinalIgnoreCase)
        || key.Equals("ScreenshotEditor", StringComparison.OrdinalIgnoreCase)
        || key.Equals("CaptureBorderNoticeDismissed", StringComparison.OrdinalIgnoreCase)
        || key.Equals("ClipDeleteConfirmDismissed", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorTokenProtected", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorAccountName", StringComparison.OrdinalIgnoreCase)
        || key.Equals("SydalorLinkedViaConnect", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the key is either left out of the comparison or grouped under a named label,
    /// meaning it would not end up under "other settings".
    /// </summary>
    internal static bool HasLabelOrIsVolatile(string key) =>
        IsVolatile(key) || s_labels.Any(l => l.Keys.Contains(key, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Both JSON texts are parsed into Settings, adjusted, then serialized back with ToElement so
    /// the two sides are compared property by property. The result is the list of label names whose
    /// values differ and is empty when an import would change nothing visible. Parsing errors are
    /// not caught here; Scan catches them and skips that copy.
    /// </summary>
    public static IReadOnlyList<string> Differences(string ourJson, string theirJson, Action<Settings> guard = null)
    {
        Settings ours = Settings.FromJson(ourJson);
        Settings theirs = Settings.FromJson(theirJson);
        guard?.Invoke(theirs);
        // These lines make the same changes Import makes through KeepOurOwn. That way the
        // differences shown are only the ones an import would really bring: consent stays ours,
        // uploading is off without it, Sydalor+ stays ours when their token is unusable, and
        // network folders stay ours.
        theirs.SydalorConsent = ours.SydalorConsent;
        if (!theirs.SydalorConsent)
            theirs.ScreenshotUpload = false;
        if (IsTokenUnusable(theirs))
            theirs.SydalorPlus = ours.SydalorPlus;
        KeepOurNetworkPaths(ours, theirs);

        // Case-insensitive dictionaries, so "fps" in one file and "Fps" in the other count as the
        // same setting.
        var ourValues = ours.ToElement().EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var theirValues = theirs.ToElement().EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);

        var changed = new HashSet<string>();
        // Keys from both sides are walked once. A key present on only one side counts as changed
        // through the TryGetValue checks below.
        foreach (string key in ourValues.Keys.Concat(theirValues.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // KeepOurOwn keeps their CloudSharingEnabled only when it is false, so the only change
            // an import can make is turning sharing off while ours is on.
            if (key.Equals("CloudSharingEnabled", StringComparison.OrdinalIgnoreCase))
            {
                if (ours.CloudSharingEnabled && !theirs.CloudSharingEnabled)
                    changed.Add("cloud sharing");
            }
            else if (!IsVolatile(key))
            {
                if (!ourValues.TryGetValue(key, out JsonElement mine)
                    || !theirValues.TryGetValue(key, out JsonElement their)
                    || !JsonSame(mine, their))
                {
                    // When no label claims the key, FirstOrDefault returns a tuple whose Label is
                    // null, and the key falls into OtherLabel.
                    changed.Add(s_labels.FirstOrDefault(l => l.Keys.Contains(key, StringComparer.OrdinalIgnoreCase)).Label ?? OtherLabel);
                }
            }
        }

        // An unusable token is not a change on its own: KeepOurOwn keeps ours in that case, so the
        // note is added only beside other differences. With a usable token, any difference in the
        // unlocked values, null counting as empty, is reported.
        if (IsTokenUnusable(theirs))
        {
            if (changed.Count > 0)
                changed.Add(UnusableTokenNote);
        }
        else if (!string.Equals(ours.SydalorToken ?? "", theirs.SydalorToken ?? "", StringComparison.Ordinal))
        {
            changed.Add("Sydalor token");
        }

        // Results follow the order of s_labels, with "other settings" always last. Labels not in
        // s_labels, other than OtherLabel, are dropped. That is why "Sydalor token" and the
        // unusable-token note also appear in s_labels.
        List<string> result = s_labels.Select(l => l.Label).Where(changed.Contains).ToList();
        if (changed.Contains(OtherLabel))
            result.Add(OtherLabel);
        return result;
    }

    /// <summary>
    /// Deep JSON equality. Object property names match without regard to case and the counts must
    /// match too, so an extra property on either side makes them different. Arrays compare item by
    /// item in order. Numbers compare as doubles, so 30 and 30.0 are equal. True, false and null
    /// are equal whenever their kinds match, which the first check already requires.
    /// </summary>
    private static bool JsonSame(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind)
            return false;
        switch (a.ValueKind)
        {
            case JsonValueKind.Object:
                var other = b.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                int count = 0;
                foreach (JsonProperty property in a.EnumerateObject())
                {
                    count++;
                    if (!other.TryGetValue(property.Name, out JsonElement value) || !JsonSame(property.Value, value))
                        return false;
                }
                return count == other.Count;
            case JsonValueKind.Array:
                var left = a.EnumerateArray().ToList();
                var right = b.EnumerateArray().ToList();
                return left.Count == right.Count && left.Zip(right).All(x => JsonSame(x.First, x.Second));
            case JsonValueKind.String:
                return a.GetString() == b.GetString();
            case JsonValueKind.Number:
                return a.GetDouble() == b.GetDouble();
            default:
                return true;
        }
    }

    /// <summary>
    /// The current settings, the decline list and the guard are captured on the calling thread
    /// before the task starts, so later changes to ours do not affect this scan. Copies are tried
    /// newest first; declined, unreadable, unparsable or identical ones are skipped. The first copy
    /// with differences becomes Pending with its Differences filled in, and if none qualifies,
    /// Pending is cleared. A failure outside a single copy is logged and leaves Pending as it was.
    /// </summary>
    public static Task Scan(Settings ours)
    {
        string ourJson = ours.ToJson();
        string declined = ours.ImportDeclined ?? "";
        Action<Settings> guard = ForeignGuard;
        return Task.Run(() =>
        {
            try
            {
                foreach (ForeignSettings copy in FindForeignCopies())
                {
                    if (IsDeclined(declined, copy))
                        continue;
                    string json = ReadCapped(copy.SettingsPath);
                    if (json == null)
                        continue;
                    IReadOnlyList<string> differences;
                    try
                    {
                        differences = Differences(ourJson, json, guard);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"import: the settings in {copy.Package} cannot be read ({ex.Message})");
                        continue;
                    }
                    if (differences.Count == 0)
                        continue;
                    ForeignSettings offered = copy with { Differences = differences };
                    Log.Info($"import: the settings saved {offered.SavedLocalText} inside {offered.Package} differ from these in: {string.Join(", ", differences)}");
                    SetPending(offered);
                    return;
                }
                SetPending(null);
            }
            catch (Exception ex)
            {
                Log.Warn("import: looking for other copies of the settings failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Sets a copy as Pending directly, without scanning or comparing.
    /// </summary>
    internal static void Offer(ForeignSettings copy) => SetPending(copy);

    /// <summary>
    /// The exchange returns the previous value; when its DeclineKey matches the new one, including
    /// when both are null, nothing is raised. Otherwise the event fires right away if there is no
    /// WPF application or the caller is already on its dispatcher thread, and is queued to the
    /// dispatcher otherwise.
    /// </summary>
    private static void SetPending(ForeignSettings value)
    {
        if (Interlocked.Exchange(ref s_pending, value)?.DeclineKey == value?.DeclineKey)
            return;
        Action handler = PendingChanged;
        if (handler == null)
            return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            handler();
            return;
        }
        dispatcher.BeginInvoke(handler);
    }

    /// <summary>
    /// The decline list is a ';'-separated string of DeclineKey values compared without regard to
    /// case; an empty or null list declines nothing.
    /// </summary>
    internal static bool IsDeclined(string declined, ForeignSettings copy) =>
        !string.IsNullOrEmpty(declined)
        && declined.Split(';', StringSplitOptions.RemoveEmptyEntries).Contains(copy.DeclineKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries that start with this copy's package name followed by '|' are dropped before its
    /// DeclineKey is appended, so a package's earlier declines are replaced by the new one. A null
    /// list is treated as empty.
    /// </summary>
    internal static string AddDecline(string declined, ForeignSettings copy)
    {
        List<string> keys = (declined ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(k => !k.StartsWith(copy.Package + "|", StringComparison.OrdinalIgnoreCase))
            .ToList();
        keys.Add(copy.DeclineKey);
        return string.Join(";", keys);
    }

    /// <summary>
    /// The settings are saved at once so the decline holds after a restart. Pending is cleared only
    /// if it is this same copy.
    /// </summary>
    public static void Decline(Settings ours, ForeignSettings copy)
    {
        ours.ImportDeclined = AddDecline(ours.ImportDeclined, copy);
        ours.Save();
        if (Pending?.DeclineKey == copy.DeclineKey)
            SetPending(null);
        Log.Info($"import: the settings saved {copy.SavedLocalText} inside {copy.Package} were turned down");
    }

    /// <summary>
    /// Copies are tried newest first; the first one that Import handles without throwing is
    /// returned. Each failure is logged and the next copy is tried, and null means none could be
    /// imported.
    /// </summary>
    public static ForeignSettings ImportNewest()
    {
        foreach (ForeignSettings copy in FindForeignCopies())
        {
            try
            {
                Import(copy);
                return copy;
            }
            catch (Exception ex)
            {
                Log.Warn($"import: the settings in {copy.Package} cannot be used ({ex.Message})");
            }
        }
        return null;
    }

    /// <summary>
    /// Throws before anything is written if the file is missing, too big or cannot be parsed into
    /// Settings, or if the current file cannot be copied aside. Everything after the settings are
    /// written, meaning the network note and the clip merge, reports its problems instead of
    /// throwing.
    /// </summary>
    public static ImportResult Import(ForeignSettings copy)
    {
        string json = ReadCapped(copy.SettingsPath);
        if (json == null)
            throw new IOException("settings.json is missing or too big");
        // Parsed only to learn whether the incoming token is unusable on this machine; the text
        // that is written comes from KeepOurOwn, not from this object.
        Settings incoming = Settings.FromJson(json);
        string dir = Settings.Dir;
        TestGuard.Check(dir);
        Directory.CreateDirectory(dir);

        var networkPathsKept = new List<string>();
        // The merge is built from the current file before KeepCurrentSettings and the write touch
        // it. A null from ReadOurSettings means no own values can be put back.
        string merged = KeepOurOwn(json, ReadOurSettings(), IsTokenUnusable(incoming), networkPathsKept);
        string keptAs = File.Exists(Settings.FilePath) ? KeepCurrentSettings(dir) : null;
        AtomicFile.WriteAllText(Settings.FilePath, merged);

        if (networkPathsKept.Count > 0)
        {
            // Always logged in English, whatever the UI language; the file keeps only the key
            // names so the notice can be rendered later in the language the user has then.
            Log.Warn("import: " + NetworkPathsNoticeFor(networkPathsKept, "en"));
            try
            {
                TestGuard.Check(NetworkPathsNoticePath);
                File.WriteAllText(NetworkPathsNoticePath, JsonSerializer.Serialize(networkPathsKept));
            }
            catch (Exception ex)
            {
                Log.Warn("import: could not note the network folders that were kept: " + ex.Message);
            }
        }

        // Runs after the settings are written, so a clip problem never undoes the settings import;
        // it is returned, logged and left for RetryPendingClipMerge.
        var (clipsProblem, clipsNotice) = MergeClipIndex(copy.Folder);
        if (Pending?.DeclineKey == copy.DeclineKey)
            SetPending(null);
        Log.Info("import: took over the settings saved " + copy.SavedLocalText + " inside " + copy.Package
            + (copy.Differences.Count > 0 ? " (changes: " + string.Join(", ", copy.Differences) + ")" : "")
            + (keptAs != null ? "; the replaced settings are kept as " + Path.GetFileName(keptAs) : "")
            + (clipsProblem != null ? "; the clip list was not merged" : ""));
        return new ImportResult(keptAs, clipsProblem, networkPathsKept, clipsNotice);
    }

    /// <summary>
    /// Returns the current settings text only if it parses as a JSON object, with comments and
    /// trailing commas allowed. The read goes through AtomicFile.ReadWithFallback with that check
    /// as validator. On failure it logs and returns null.
    /// </summary>
    private static string ReadOurSettings()
    {
        try
        {
            return AtomicFile.ReadWithFallback<string>(Settings.FilePath, text =>
            {
                using JsonDocument document = JsonDocument.Parse(text, s_lenient);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new JsonException("not a JSON object");
                return text;
            }, null);
        }
        catch (Exception ex)
        {
            Log.Warn("import: the current settings cannot be read, so none of their values are kept back: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Linear scan that ignores case, because the two files may spell a key differently. A null
    /// object gives no match, which lets callers pass a missing "ours" without checking.
    /// </summary>
    private static KeyValuePair<string, JsonNode>? Find(JsonObject obj, string key)
    {
        if (obj == null)
            return null;
        foreach (KeyValuePair<string, JsonNode> pair in obj)
        {
            if (pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                return pair;
        }
        return null;
    }

    /// <summary>
    /// Edits their JSON text directly instead of going through Settings, so keys Settings does not
    /// know survive the import. If their text is not a JSON object it is returned unchanged. Our
    /// text that does not parse as an object is ignored, as if there were none. If nothing changes,
    /// their original text is returned as it was, comments and layout included; otherwise the
    /// result is re-serialized with indentation.
    /// </summary>
    internal static string KeepOurOwn(string theirs, string ours, bool keepOurToken = false, List<string> networkPathsKept = null)
    {
        if (JsonNode.Parse(theirs, null, s_lenient) is not JsonObject result)
            return theirs;
        JsonObject mine = null;
        if (ours != null)
        {
            try
            {
                mine = JsonNode.Parse(ours, null, s_lenient) as JsonObject;
            }
            catch (JsonException)
            {
            }
        }
        string before = result.ToJsonString();

        // Each own key in theirs takes our value, or is removed when we have none.
        // CloudSharingEnabled is the one exception: a false in theirs is kept, so an import can
        // switch sharing off but never on. The keys are copied to a list first because the object
        // is changed inside the loop.
        foreach (string key in result.Select(p => p.Key).Where(IsOwnKey).ToList())
        {
            if (key.Equals("CloudSharingEnabled", StringComparison.OrdinalIgnoreCase)
                && result[key] is JsonValue sharing && sharing.TryGetValue(out bool enabled) && !enabled)
                continue;
            var own = Find(mine, key);
            if (own.HasValue)
                result[key] = own.Value.Value?.DeepClone();
            else
                result.Remove(key);
        }

        // Own keys that only we have are added back, so a value such as our window placement is
        // not lost just because theirs lacks it.
        if (mine != null)
        {
            foreach (KeyValuePair<string, JsonNode> pair in mine.ToList().Where(p => IsOwnKey(p.Key)))
            {
                if (!Find(result, pair.Key).HasValue)
                    result[pair.Key] = pair.Value?.DeepClone();
            }
        }

        // A network path in one of the three folder keys is kept only if it equals ours after
        // trimming and ignoring case; otherwise ours goes in its place, or the key is removed so
        // the default applies. The canonical spelling from s_folderKeys is recorded for the
        // notice.
        foreach (string key in result.Select(p => p.Key).Where(k => s_folderKeys.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            if (result[key] is not JsonValue value || !value.TryGetValue(out string path) || !ScreenshotService.IsNetworkFolder(path))
                continue;
            var own = Find(mine, key);
            if (own.HasValue && own.Value.Value is JsonValue ownValue && ownValue.TryGetValue(out string ownPath)
                && string.Equals(ownPath?.Trim(), path.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            if (own.HasValue && own.Value.Value != null)
                result[key] = own.Value.Value.DeepClone();
            else
                result.Remove(key);
            networkPathsKept?.Add(s_folderKeys.First(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)));
        }

        // SydalorConsent is an own key and has already been taken from ours; this reads our value
        // so that, unless our consent is a real true, an incoming ScreenshotUpload of true is set
        // to false.
        var consent = Find(mine, "SydalorConsent");
        bool consented = consent.HasValue && consent.Value.Value is JsonValue consentValue
            && consentValue.TryGetValue(out bool consentGiven) && consentGiven;
        if (!consented)
        {
            var upload = Find(result, "ScreenshotUpload");
            if (upload.HasValue && upload.Value.Value is JsonValue uploadValue && uploadValue.TryGetValue(out bool uploading) && uploading)
                result[upload.Value.Key] = false;
        }

        // When their token cannot be unlocked here, all four token and account keys in theirs are
        // removed and ours are copied back under our spelling, so the link and Sydalor+ state on
        // this machine stay as they are.
        if (keepOurToken)
        {
            foreach (string tokenKey in new[] { "SydalorTokenProtected", "SydalorAccountName", "SydalorLinkedViaConnect", "SydalorPlus" })
            {
                foreach (string key in result.Select(p => p.Key).Where(k => k.Equals(tokenKey, StringComparison.OrdinalIgnoreCase)).ToList())
                    result.Remove(key);
                var own = Find(mine, tokenKey);
                if (own.HasValue && own.Value.Value != null)
                    result[own.Value.Key] = own.Value.Value.DeepClone();
            }
        }

        if (result.ToJsonString() != before)
            return result.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        return theirs;
    }

    /// <summary>
    /// The first free name is used: settings.pre-import.json, then settings.pre-import.1.json up to
    /// .999. File.Copy never overwrites, so if another process takes a name in the meantime, the
    /// IOException with the file now present moves on to the next. Any other failure, or all 1000
    /// names taken, throws, which stops Import before it writes.
    /// </summary>
    private static string KeepCurrentSettings(string dir)
    {
        for (int i = 0; i < 1000; i++)
        {
            string path = Path.Combine(dir, i == 0 ? "settings.pre-import.json" : $"settings.pre-import.{i}.json");
            if (File.Exists(path))
                continue;
            try
            {
                TestGuard.Check(path);
                File.Copy(Settings.FilePath, path, false);
                return path;
            }
            catch (IOException) when (File.Exists(path))
            {
                continue;
            }
            catch (Exception ex)
            {
                throw new IOException("the current settings could not be kept first: " + ex.Message, ex);
            }
        }
        throw new IOException("there are too many settings.pre-import files in " + dir);
    }

    internal static string ClipsNoticeFor(string problem) =>
        L.T("Settings imported; the clip list could not be merged: {reason}", ("reason", problem));

    /// <summary>
    /// Taking the notice empties the field, so it is rendered and shown once; later calls get null
    /// until a new clip merge fails.
    /// </summary>
    public static string TakeClipsNotice() => Interlocked.Exchange(ref s_clipsNotice, null)?.Invoke();

    public static Note TakeClipsNoticeNote()
    {
        Func<string> render = Interlocked.Exchange(ref s_clipsNotice, null);
        return render == null ? null : Note.Build(render);
    }

    /// <summary>
    /// Marker file holding the source folder, the English reason and an attempt count for a clip
    /// merge that has not yet worked.
    /// </summary>
    internal static string ClipsMarkerPath => Path.Combine(Settings.Dir, "clips-merge.pending");

    /// <summary>
    /// A marker that cannot be read, or whose From is blank, is deleted, so a broken file does not
    /// block later retries.
    /// </summary>
    private static ClipsMarker ReadClipsMarker()
    {
        try
        {
            if (!File.Exists(ClipsMarkerPath))
                return null;
            ClipsMarker marker = JsonSerializer.Deserialize<ClipsMarker>(File.ReadAllText(ClipsMarkerPath));
            if (marker != null && !string.IsNullOrWhiteSpace(marker.From))
                return marker;
        }
        catch (Exception ex)
        {
            Log.Warn("import: the note about a pending clip merge cannot be read: " + ex.Message);
        }
        ForgetPendingClipMerge();
        return null;
    }

    /// <summary>
    /// Failure to write the marker is only logged: the notice in s_clipsNotice still appears, but
    /// no retry will happen after a restart.
    /// </summary>
    private static void WriteClipsMarker(ClipsMarker marker)
    {
        try
        {
            TestGuard.Check(ClipsMarkerPath);
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(ClipsMarkerPath, JsonSerializer.Serialize(marker));
        }
        catch (Exception ex)
        {
            Log.Warn("import: could not note the pending clip merge: " + ex.Message);
        }
    }

    internal static void ForgetPendingClipMerge()
    {
        try
        {
            if (File.Exists(ClipsMarkerPath))
            {
                TestGuard.Check(ClipsMarkerPath);
                File.Delete(ClipsMarkerPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("import: could not remove the note about a pending clip merge: " + ex.Message);
        }
    }

    /// <summary>
    /// Exposes the marker as a tuple, or null when there is no usable marker; reading an invalid
    /// marker deletes it.
    /// </summary>
    internal static (string From, string Reason, int Attempts)? PendingClipMerge()
    {
        ClipsMarker marker = ReadClipsMarker();
        if (marker == null)
            return null;
        return (marker.From, marker.Reason, marker.Attempts);
    }

    /// <summary>
    /// On success any older marker is removed. On failure the marker starts at attempt 1 with the
    /// English reason, falling back to the rendered text, and the notice is stored for the UI. The
    /// returned problem is in the current language and ends up in ImportResult.
    /// </summary>
    private static (string Problem, Func<string> Render) MergeClipIndex(string folder)
    {
        var (render, english) = TryMergeClipsCore(folder);
        if (render == null)
        {
            ForgetPendingClipMerge();
            return (null, null);
        }
        string problem = render();
        WriteClipsMarker(new ClipsMarker(folder, english ?? problem, 1));
        Interlocked.Exchange<Func<string>>(ref s_clipsNotice, () => ClipsNoticeFor(render()));
        return (problem, render);
    }

    /// <summary>
    /// Tries again the merge that the marker names. A source that no longer has clips.json, or a
    /// merge that works this time, removes the marker. On another failure the notice is only set
    /// again while Attempts is still 1: after the import leaves Attempts at 1, the first failed
    /// retry shows the notice and saves 2, and later failures stay silent while the count keeps
    /// rising.
    /// </summary>
    public static void RetryPendingClipMerge()
    {
        ClipsMarker marker = ReadClipsMarker();
        if (marker == null)
            return;
        if (!File.Exists(Path.Combine(marker.From, "clips.json")))
        {
            Log.Info("import: " + marker.From + " has no clip list any more: no clip merge left to finish");
            ForgetPendingClipMerge();
            return;
        }
        var (render, english) = TryMergeClipsCore(marker.From);
        if (render == null)
        {
            Log.Info("import: finished the clip merge from " + marker.From + " that was pending");
            ForgetPendingClipMerge();
            return;
        }
        if (marker.Attempts <= 1)
            Interlocked.Exchange<Func<string>>(ref s_clipsNotice, () => ClipsNoticeFor(render()));
        WriteClipsMarker(marker with { Reason = english ?? render(), Attempts = marker.Attempts + 1 });
    }

    internal static string TryMergeClips(string folder) => TryMergeClipsBoth(folder).Shown;

    /// <summary>
    /// Shown is the problem in the current language and English is the same problem for logs; both
    /// are null when the merge worked or there was nothing to merge.
    /// </summary>
    internal static (string Shown, string English) TryMergeClipsBoth(string folder)
    {
        var (render, english) = TryMergeClipsCore(folder);
        return (render?.Invoke(), english);
    }

    /// <summary>
    /// Their clip list is read and checked first, so a bad source is reported before our file is
    /// touched. Ours is read through AtomicFile.ReadWithFallback with ClipObjects as the validator,
    /// and the merged list is written atomically. A missing clips.json on their side counts as
    /// success with nothing to do.
    /// </summary>
    private static (Func<string> Render, string English) TryMergeClipsCore(string folder)
    {
        string theirPath = Path.Combine(folder, "clips.json");
        string theirs;
        try
        {
            var file = new FileInfo(theirPath);
            if (!file.Exists)
            {
                Log.Info("import: the other copy has no clip list: nothing to merge");
                return (null, null);
            }
            if (file.Length > MaxFileBytes)
                return Failed("the other copy's clip list is too big ({size} bytes; more than {limit} is not read)",
                    ("size", Bytes(file.Length)), ("limit", Bytes(MaxFileBytes)));
            theirs = File.ReadAllText(theirPath);
            // Parsed only to check that it is a JSON array; the result is thrown away and
            // MergeClips parses it again.
            ClipObjects(theirs, null, "");
        }
        catch (Exception ex)
        {
            return FailedWith("the other copy's clip list cannot be read ({error})", ex);
        }

        // IndexPathOverride, when set, sends the merge to another index file instead of clips.json
        // in the settings folder.
        string ourPath = ClipLibrary.IndexPathOverride ?? Path.Combine(Settings.Dir, "clips.json");
        string ours;
        try
        {
            ours = AtomicFile.ReadWithFallback<string>(ourPath, text =>
            {
                ClipObjects(text, null, "");
                return text;
            }, null);
        }
        catch (Exception ex)
        {
            return FailedWith("your clip list cannot be read, nor its backup ({error})", ex);
        }

        var notes = new List<string>();
        string merged;
        try
        {
            merged = MergeClips(ours, theirs, notes);
        }
        catch (Exception ex)
        {
            return FailedWith("the clip lists could not be combined ({error})", ex);
        }
        foreach (string note in notes)
            Log.Info("import: clip list: " + note);

        try
        {
            TestGuard.Check(ourPath);
            Directory.CreateDirectory(Path.GetDirectoryName(ourPath) ?? Settings.Dir);
            AtomicFile.WriteAllText(ourPath, merged);
        }
        catch (Exception ex)
        {
            return FailedWith("your clip list cannot be written ({error})", ex);
        }
        return (null, null);
    }

    private static string Describe(Exception ex, string locale = null)
    {
        if (ex is JsonException json && json.LineNumber is long line)
            return Tr(locale, "not valid JSON: error on line {line}", ("line", line + 1));
        return ex.Message;
    }

    /// <summary>
    /// Our entries come first and keep their order. A second entry of ours with the same normalized
    /// path is dropped, while ours without a path are all kept. Their entries without a path are
    /// dropped. One with a path we already have only fills our fields that IsEmpty finds empty, and
    /// one with a new path is appended. For example, our Title "" with theirs "Win" for
    /// "C:/Clips/a.mp4" and "c:\clips\A.mp4" gives that single clip the title "Win". Notes for the
    /// log are added to skipped only when it is given.
    /// </summary>
    internal static string MergeClips(string ours, string theirs, List<string> skipped = null)
    {
        var merged = new JsonArray();
        var byPath = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        int repeats = 0;
        int pathless = 0;

        foreach (JsonObject clip in ClipObjects(ours, skipped, "your clip list"))
        {
            string key = KeyOf(clip);
            if (key == null)
            {
                merged.Add(clip.DeepClone());
            }
            else if (byPath.ContainsKey(key))
            {
                repeats++;
            }
            else
            {
                JsonObject copy = clip.DeepClone().AsObject();
                byPath[key] = copy;
                merged.Add(copy);
            }
        }
        if (repeats > 0 && skipped != null)
            skipped.Add($"your clip list names {repeats} clip{(repeats == 1 ? "" : "s")} twice: the repeats are dropped");

        foreach (JsonObject clip in ClipObjects(theirs, skipped, "the other copy's clip list"))
        {
            string key = KeyOf(clip);
            if (key == null)
            {
                pathless++;
                continue;
            }
            if (byPath.TryGetValue(key, out JsonObject existing))
            {
                foreach (KeyValuePair<string, JsonNode> pair in clip)
                {
                    if (pair.Value != null && IsEmpty(existing[pair.Key]) && !IsEmpty(pair.Value))
                        existing[pair.Key] = pair.Value.DeepClone();
                }
                continue;
            }
            JsonObject added = clip.DeepClone().AsObject();
            byPath[key] = added;
            merged.Add(added);
        }
        if (pathless > 0 && skipped != null)
            skipped.Add($"the other copy's clip list has {pathless} entr{(pathless == 1 ? "y" : "ies")} without a path: left out");

        return merged.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Blank text counts as an empty list. Anything that is not a JSON array throws, and array
    /// items that are not objects are counted into skipped and left out.
    /// </summary>
    private static List<JsonObject> ClipObjects(string json, List<string> skipped, string whose)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<JsonObject>();
        if (JsonNode.Parse(json, null, s_lenient) is not JsonArray array)
            throw new JsonException("a clip index is a JSON array");
        List<JsonObject> clips = array.OfType<JsonObject>().ToList();
        int others = array.Count - clips.Count;
        if (others > 0 && skipped != null)
            skipped.Add($"{whose} has {others} entr{(others == 1 ? "y" : "ies")} that {(others == 1 ? "is" : "are")} not a clip: left out");
        return clips;
    }

    /// <summary>
    /// The Path property is found without regard to case; a missing, non-string or blank value
    /// gives null, meaning the clip has no key.
    /// </summary>
    private static string KeyOf(JsonObject clip)
    {
        if (clip.FirstOrDefault(p => p.Key.Equals("Path", StringComparison.OrdinalIgnoreCase)).Value is not JsonValue value
            || !value.TryGetValue(out string path)
            || string.IsNullOrWhiteSpace(path))
            return null;
        return NormalizePath(path);
    }

    /// <summary>
    /// Makes one form for the same file: the \\?\ and \\?\UNC\ prefixes are removed, forward
    /// slashes become backslashes, and the path is made full. A trailing backslash is trimmed
    /// except on a bare root, so "\\?\UNC\host\share\x\" becomes "\\host\share\x" while "C:\" stays
    /// as it is.
    /// </summary>
    internal static string NormalizePath(string path)
    {
        string normal = path.Trim();
        if (normal.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            normal = @"\\" + normal.Substring(8);
        else if (normal.StartsWith(@"\\?\", StringComparison.Ordinal))
            normal = normal.Substring(4);
        normal = normal.Replace('/', '\\');
        try
        {
            normal = Path.GetFullPath(normal);
        }
        catch (Exception)
        {
            // a path that cannot be made full is compared as written
        }
        string root = Path.GetPathRoot(normal) ?? "";
        return normal.Length <= root.Length ? normal : normal.TrimEnd('\\');
    }

    /// <summary>
    /// What counts as empty when filling a clip from their copy: null, an empty array or object,
    /// false, an empty string, a date string starting 0001-01-01 as a default DateTime serializes,
    /// and the number zero. Any other value counts as filled.
    /// </summary>
    private static bool IsEmpty(JsonNode node)
    {
        switch (node)
        {
            case null:
                return true;
            case JsonArray array:
                return array.Count == 0;
            case JsonObject obj:
                return obj.Count == 0;
            case JsonValue value:
                if (value.TryGetValue(out bool flag))
                    return !flag;
                if (value.TryGetValue(out string text))
                    return text.Length == 0 || text.StartsWith("0001-01-01", StringComparison.Ordinal);
                if (value.TryGetValue(out double number))
                    return number == 0d;
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns null for a missing file, one above MaxFileBytes or a read error, logging the last
    /// two, so callers only need a null check.
    /// </summary>
    internal static string ReadCapped(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
                return null;
            if (file.Length > MaxFileBytes)
            {
                Log.Warn($"import: {Path.GetFileName(path)} in {Path.GetDirectoryName(path)} is {Bytes(file.Length)} bytes, more than the {Bytes(MaxFileBytes)} that are read: skipped");
                return null;
            }
            return File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            Log.Warn("import: cannot read " + Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads only the clips folder and archive path from a settings file; a missing, too large or
    /// unreadable file gives (null, null) without logging.
    /// </summary>
    internal static (string ClipsFolder, string ArchivePath) SavedLocations(string settingsPath)
    {
        try
        {
            var file = new FileInfo(settingsPath);
            if (!file.Exists || file.Length > MaxFileBytes)
                return (null, null);
            Settings saved = Settings.FromJson(File.ReadAllText(settingsPath));
            return (saved.ClipsFolder, saved.ArchivePath);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Taking over at start needs a fresh store flag, no package reported by AppDataRedirect and
    /// AppDataRedirect.Unknown false; a dev build also needs PackagesRoot set.
    /// </summary>
    internal static bool CanTakeOverAtStart(bool freshStore, bool isDev) =>
        freshStore && AppDataRedirect.Package == null && !AppDataRedirect.Unknown && (!isDev || PackagesRoot != null);

    /// <summary>
    /// An offer needs settings that were loaded from a file and never imported, plus the same
    /// package and dev-build conditions as a takeover at start.
    /// </summary>
    internal static bool CanOffer(Settings settings, bool isDev) =>
        AppDataRedirect.Package == null && settings.LoadedFromFile && settings.ImportedFrom == null && (!isDev || PackagesRoot != null);

    /// <summary>
    /// Clears all static state without raising PendingChanged and without touching the notice or
    /// marker files.
    /// </summary>
    internal static void Reset()
    {
        PackagesRoot = null;
        ForeignGuard = null;
        Interlocked.Exchange(ref s_pending, null);
        Interlocked.Exchange(ref s_clipsNotice, null);
    }

    /// <summary>
    /// Each entry groups settings keys under one label, and the array order sets the order
    /// Differences returns. Keys match without regard to case.
    /// </summary>
    private static readonly (string Label, string[] Keys)[] s_labels =
    {
        ("video quality", new[] { "Resolution", "Fps", "BitrateMbps", "Codec", "HdrKnee", "HdrPeak", "KeyframeSeconds", "CaptureCursor" }),
        ("size target", new[] { "SizeTarget" }),
        ("Discord plan", new[] { "DiscordPlan" }),
        ("sharing", new[] { "ShareCopiesDuringGames" }),
        ("monitor", new[] { "MonitorDevice" }),
        ("replay length", new[] { "BufferSeconds" }),
        ("recording mode", new[] { "RecordingMode", "CustomApps" }),
        ("hotkeys", new[] { "Hotkey", "Hotkeys" }),
        ("audio", new[] { "TrackDesktop", "TrackGame", "TrackMic", "TrackVoice", "AllDeviceId", "GameProcess", "MicDeviceId", "VoiceApp" }),
        ("alerts", new[] { "ClickSound", "ClickVolume", "ShowToast", "ToastPosition", "ToastClip", "ToastShared", "ToastRecording", "ToastScreenshot", "StatusDot", "StatusDotPosition" }),
        ("archive", new[] { "ArchiveEnabled", "ArchivePath", "ArchiveAfterDays", "ArchiveWhenLocalExceedsGB" }),
        ("clips folder", new[] { "ClipsFolder" }),
        ("features", new[] { "ClipsEnabled" }),
        ("library view", new[] { "LibraryFeature", "LibraryLevel" }),
        ("cloud sharing", new[] { "CloudSharingEnabled" }),
        ("screenshots", new[] { "ScreenshotsEnabled", "ScreenshotsFolder", "ScreenshotMode", "ScreenshotCopyImage", "ScreenshotLoupe", "ScreenshotUpload", "ScreenshotCopyLink" }),
        ("Sydalor token", Array.Empty<string>()),
        ("the incoming Sydalor token cannot be used on this machine", Array.Empty<string>()),
        ("Sydalor+", new[] { "SydalorPlus" }),
        ("startup", new[] { "StartMinimized", "RunAtStartup" }),
        ("updates", new[] { "AutoUpdate" }),
        ("theme", new[] { "Theme", "Accent" }),
        ("language", new[] { "Language" }),
    };

    /// <summary>
    /// Canonical spellings of the folder keys; also the allow-list for names read back from the
    /// network-folder notice file.
    /// </summary>
    private static readonly string[] s_folderKeys = { "ScreenshotsFolder", "ClipsFolder", "ArchivePath" };

    /// <summary>
    /// Settings and clip files may have comments and trailing commas, so every parse here accepts
    /// both.
    /// </summary>
    private static readonly JsonDocumentOptions s_lenient = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Logs and returns the English text, and a render function that translates the same key with
    /// the same arguments when it is called.
    /// </summary>
    internal static (Func<string> Render, string English) Failed(string key, params (string, object)[] args)
    {
        string english = L.TIn("en", key, args);
        Log.Warn("import: the clip list was not merged: " + english);
        return (() => L.T(key, args), english);
    }

    /// <summary>
    /// The error is described twice: in English for the log and marker, and, inside the render
    /// function, in the current language at display time.
    /// </summary>
    internal static (Func<string> Render, string English) FailedWith(string key, Exception ex)
    {
        string english = L.TIn("en", key, ("error", Describe(ex, "en")));
        Log.Warn("import: the clip list was not merged: " + english);
        return (() => L.T(key, ("error", Describe(ex))), english);
    }

    /// <summary>
    /// Stored in the marker file: From is the other copy's folder, Reason the English reason, and
    /// Attempts how many tries have failed.
    /// </summary>
    internal sealed record ClipsMarker(string From, string Reason, int Attempts);
}
