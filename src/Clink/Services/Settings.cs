using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>The settings file's schema number; 3 is the hotkey list with the main hotkey in front.</summary>
internal static class SettingsSchema
{
    public const int Version = 3;
}

/// <summary>
/// The settings of the whole app, kept as settings.json in <see cref="Dir"/>. Loading is tolerant:
/// a value that can't be read keeps its default (and the file is kept aside as .unreadable), a
/// file that can't be read at all sends the load to the .bak, keys this version does not know
/// are carried and written back, and older files are migrated to the current schema.
/// </summary>
internal sealed class Settings
{
    public const int CurrentSchemaVersion = SettingsSchema.Version;
    public const int DefaultBufferSeconds = SettingsDefaults.BufferSeconds;
    private const string FileName = "settings.json";

    // ---- where the file lives (the overrides are the dev-folder and test seams) ----

    public static string? DirOverride { get; set; }
    public static string? RealDirOverride { get; set; }
    public static string? DefaultClipsFolderOverride { get; set; }

    /// <summary>Off in tests: Load then seeds no default hotkeys, so a test sees only its own rows.</summary>
    public static bool SeedDefaults { get; set; } = true;

    /// <summary>The real Clink's settings folder in Roaming app data, whatever DirOverride says.</summary>
    public static string RealDir => RealDirOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Clink");

    public static string Dir => DirOverride ?? RealDir;
    public static string FilePath => Path.Combine(Dir, FileName);

    public static string DefaultClipsFolder => DefaultClipsFolderOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Clink");

    // ---- frozen saves: after an import or a restart is under way nothing may write over the file ----

    private static int s_frozen;
    public static bool SavesFrozen => Volatile.Read(ref s_frozen) != 0;
    public static void FreezeSaves() => Volatile.Write(ref s_frozen, 1);
    public static void ThawSaves() => Volatile.Write(ref s_frozen, 0);

    /// <summary>The backstop of the test guard: a write to the real settings folder fails while tests run.</summary>
    internal static void CheckNotReal(string path) => TestGuard.Check(path);

    // ---- the saved settings ----

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string? MonitorDevice { get; set; }
    public int Fps { get; set; } = SettingsDefaults.Fps;
    public int BitrateMbps { get; set; } = SettingsDefaults.BitrateMbps;
    /// <summary>The user moved the bitrate slider; presets then leave the bitrate alone.</summary>
    public bool BitrateChosen { get; set; }
    public string Codec { get; set; } = SettingsDefaults.Codec;
    public string Resolution { get; set; } = SettingsDefaults.Resolution;
    public int BufferSeconds { get; set; } = SettingsDefaults.BufferSeconds;
    public bool CaptureCursor { get; set; } = SettingsDefaults.CaptureCursor;
    /// <summary>The v1 single hotkey; kept as a copy of the main hotkey's keys for older versions.</summary>
    public HotkeyBinding Hotkey { get; set; } = SettingsDefaults.MainHotkey();
    public bool TrackDesktop { get; set; } = true;
    public bool TrackGame { get; set; } = true;
    public bool TrackMic { get; set; } = true;
    public bool TrackVoice { get; set; }
    public string? AllDeviceId { get; set; }
    public string? GameProcess { get; set; }
    public string? MicDeviceId { get; set; }
    public string? VoiceApp { get; set; }
    public bool ClickSound { get; set; } = true;
    public double ClickVolume { get; set; } = 0.5;
    public string ClipsFolder { get; set; } = DefaultClipsFolder;
    /// <summary>The Sydalor token as DPAPI protected it for this Windows user; never the plain text.</summary>
    public string? SydalorTokenProtected { get => _tokenProtected; set { _tokenProtected = value; _token = null; } }
    public bool StartMinimized { get; set; }
    public bool RunAtStartup { get; set; }
    /// <summary>The v1 toast switch; false in a file without ToastClip turns the clip toast off.</summary>
    public bool ShowToast { get; set; } = true;
    public float HdrKnee { get; set; } = 0.75f;
    public float HdrPeak { get; set; } = 4f;
    public float KeyframeSeconds { get; set; } = 1f;
    public double? WindowX { get; set; }
    public double? WindowY { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public bool UseDevBuilds { get; set; }
    /// <summary>Written by older versions; carried and written back, never used.</summary>
    public string? UpdateRepo { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public string RecordingMode { get; set; } = SettingsDefaults.RecordingMode;
    public List<string> CustomApps { get; set; } = [];
    public List<HotkeyAction> Hotkeys { get; set; } = [new() { Keys = SettingsDefaults.MainHotkey(), Action = "clip", Seconds = 0 }];
    public string ToastPosition { get; set; } = "bottom-right";
    public ToastSetting ToastClip { get; set; } = new();
    public ToastSetting ToastShared { get; set; } = new();
    public ToastSetting ToastRecording { get; set; } = new();
    public bool StatusDot { get; set; }
    public string StatusDotPosition { get; set; } = "top-right";
    public string SizeTarget { get; set; } = SettingsDefaults.SizeTarget;
    /// <summary>The user's Discord plan: "free", "basic" or "nitro".</summary>
    public string DiscordPlan { get; set; } = "free";
    public bool ShareCopiesDuringGames { get; set; } = true;
    public bool SydalorPlus { get; set; }
    /// <summary>The Sydalor account the token belongs to; kept only while there is a token.</summary>
    public string? SydalorAccountName { get; set; }
    /// <summary>The token came from the Connect sign-in rather than a pasted one; kept only with a token.</summary>
    public bool SydalorLinkedViaConnect { get; set; }
    /// <summary>The name this PC's token was created under; this installation's own.</summary>
    public string? SydalorTokenName { get; set; }
    public bool SydalorWelcomeShown { get; set; }
    public bool AudioSetupSeen { get; set; }
    public bool CaptureBorderNoticeDismissed { get; set; }
    public bool ClipDeleteConfirmDismissed { get; set; }
    public bool ArchiveEnabled { get; set; }
    public string? ArchivePath { get; set; }
    public int ArchiveAfterDays { get; set; } = 30;
    public double ArchiveWhenLocalExceedsGB { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public string? PendingUpdateVersion { get; set; }
    public string? PendingUpdateSha256 { get; set; }
    /// <summary>The hash the signed feed gave for the staged download; only such a download is installed.</summary>
    public string? PendingUpdateSignedSha256 { get; set; }
    public string? PendingUpdateFrom { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PendingUpdateFxVersion { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PendingUpdateFxSha256 { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PendingUpdateFxSignedSha256 { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PendingUpdateFxFrom { get; set; }
    /// <summary>The lowest version the stable feed may offer (a rollback guard), this copy's own.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FeedFloorStable { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FeedFloorDev { get; set; }
    /// <summary>"version@time" since the feed has been failing for this version; this copy's own.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FeedFloorFailingSince { get; set; }
    /// <summary>An encoder tuning being tried (EncoderExperiments); an unknown value is kept as it is.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EncoderExperiment { get; set; }
    public string Theme { get; set; } = SettingsDefaults.Theme;
    public string Accent { get; set; } = SettingsDefaults.Accent;
    public string Language { get; set; } = SettingsDefaults.Language;
    public string? ImportDeclined { get; set; }
    public bool ScreenshotsEnabled { get; set; } = true;
    public string? ScreenshotsFolder { get; set; }
    public string? SaveCopyFolder { get; set; }
    public string ScreenshotMode { get; set; } = "none";
    public ScreenshotEditorOptions ScreenshotEditor { get; set; } = new();
    public bool ScreenshotCopyImage { get; set; } = true;
    public bool ScreenshotLoupe { get; set; } = true;
    public bool ScreenshotUpload { get; set; }
    public bool ScreenshotCopyLink { get; set; }
    public string? SydalorImageUploadUrl { get; set; }
    public bool SydalorConsent { get; set; }
    public bool SydalorConsentDontAsk { get; set; }
    public DateTime? SydalorConsentPromptedUtc { get; set; }
    public int SydalorConsentPromptCount { get; set; }
    public int SydalorConsentScreenshots { get; set; }
    public bool CloudSharingEnabled { get; set; } = true;
    public bool ClipsEnabled { get; set; } = true;
    public string LibraryFeature { get; set; } = "clips";
    public string LibraryLevel { get; set; } = "local";
    public bool ScreenshotEditorExcludeFromCapture { get; set; } = true;
    public ToastSetting ToastScreenshot { get; set; } = new() { Seconds = 6 };
    /// <summary>The default hotkeys already offered once; an offered one is never seeded again.</summary>
    public List<string> SeededHotkeyDefaults { get; set; } = [];

    // ---- what a load found (never saved) ----

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public HotkeyAction MainHotkey => Hotkeys.Count > 0 ? Hotkeys[0] : NewMain(new HotkeyBinding { Vk = 0 });

    /// <summary>The plain Sydalor token, kept protected in <see cref="SydalorTokenProtected"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public string? SydalorToken
    {
        get => _token ??= Unprotect(SydalorTokenProtected);
        set
        {
            var token = string.IsNullOrEmpty(value) ? null : value;
            SydalorTokenProtected = token is null ? null : Protect(token);
            // A token that could not be protected is not kept: the sign-in sees the difference.
            _token = SydalorTokenProtected is null ? null : token;
        }
    }
    private string? _token, _tokenProtected;

    /// <summary>Signs in or out: the token with the account it belongs to and how it was linked.</summary>
    public void SetSydalorToken(string? token, string? accountName, bool linkedViaConnect)
    {
        SydalorToken = token;
        SydalorAccountName = _token is null || string.IsNullOrWhiteSpace(accountName) ? null : accountName.Trim();
        SydalorLinkedViaConnect = _token is not null && linkedViaConnect;
    }

    /// <summary>True when the caller should save once: a first start, a migration or a change made on load.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool Migrated { get; set; }

    /// <summary>The file was of an older schema; its first save keeps it as settings.pre-v3.json.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool SchemaMigrated { get; private set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool LoadedFromFile { get; private set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool FileWasSkipped { get; private set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public string? LoadProblem { get; private set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public List<string> UnreadableValues { get; } = [];

    /// <summary>The file had a Hotkeys key (even an empty or null one).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool HotkeysFromFile { get; private set; }

    /// <summary>Keys this version does not know, written back as they were; null when there were none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public Dictionary<string, JsonElement>? Unknown { get; set; }

    /// <summary>An older file's main hotkey was moved to Alt+C: the user is told once.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool MainHotkeyAssigned { get; private set; }

    /// <summary>The main hotkey could not be given keys: the user is asked once to set it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool MainHotkeyNeedsSetup { get; private set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public List<string> OfferedHotkeyDefaults { get; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public List<string> AddedHotkeyDefaults { get; } = [];

    /// <summary>Copying a clip puts the file itself on the clipboard; off on a fresh install, and no saved setting yet.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public bool ClipboardToFile { get; set; }

    /// <summary>The copy these settings were imported from at this start, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public ForeignSettings? ImportedFrom { get; set; }

    /// <summary>The text of the older file this was migrated from, kept once on the first save.</summary>
    private string? _olderFileText;

    // ---- Discord plans ----

    public static readonly IReadOnlyList<string> DiscordPlans = ["free", "basic", "nitro"];

    /// <summary>
    /// The plan a file names, in its canonical spelling (an unknown one is free); without one, the
    /// plan its recording size target implies.
    /// </summary>
    public static string NormalizeDiscordPlan(string? plan, string? sizeTarget)
    {
        if (plan is null)
            return sizeTarget switch { "discord50" => "basic", "discord500" => "nitro", _ => "free" };
        string p = plan.Trim().ToLowerInvariant();
        return DiscordPlans.Contains(p) ? p : "free";
    }

    // ---- keys older versions wrote that mean nothing now: dropped on load, never written back ----

    private static readonly HashSet<string> s_retired = new(StringComparer.OrdinalIgnoreCase)
    {
        "FeedFloorStableUpToDate", "FeedFloorDevUpToDate", "FeedFloorStableGitHubConfirm", "FeedFloorDevGitHubConfirm",
        "FeedFloorStableSoftSince", "FeedFloorDevSoftSince", "FeedFloorStableSoftGrace", "FeedFloorDevSoftGrace",
        "PendingUpdateSigned", "PendingUpdateFxSigned",
    };

    public static bool IsRetiredKey(string key) => s_retired.Contains(key);

    // ---- reading ----

    private static readonly JsonSerializerOptions s_strict = new();
    private static readonly JsonSerializerOptions s_floats = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    private static readonly JsonSerializerOptions s_write = new() { WriteIndented = true };

    /// <summary>The members a file may set, by their exact names, in the order they are written.</summary>
    private static readonly PropertyInfo[] s_saved = typeof(Settings)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() is not null
            && p.GetCustomAttribute<JsonIgnoreAttribute>()?.Condition != JsonIgnoreCondition.Always)
        .ToArray();
    private static readonly Dictionary<string, PropertyInfo> s_byName = s_saved.ToDictionary(p => p.Name, StringComparer.Ordinal);

    /// <summary>Reads settings from JSON the way Load does (migration, repair, default hotkeys), touching no file.</summary>
    public static Settings FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var s = Read(doc.RootElement);
        s.Finish(record: false);
        return s;
    }

    /// <summary>Loads settings.json from <see cref="Dir"/>; never throws and never writes settings.json itself.</summary>
    public static Settings Load()
    {
        string path = FilePath;
        if (!File.Exists(path))
        {
            var fresh = new Settings { Migrated = true };
            fresh.Finish(record: true);
            return fresh;
        }

        string text;
        Settings s;
        try
        {
            text = File.ReadAllText(path);
            s = Read(ParseObject(text));
        }
        catch (Exception ex)
        {
            Log.Warn($"settings: {FileName} not used: {ex.Message}");
            string reason = ex is JsonException { LineNumber: { } line } ? $"error on line {line + 1}" : ex.Message;
            KeepUnreadable(path);
            string bak = AtomicFile.BackupPath(path);
            s = null!;
            text = "";
            string source = "Clink started with the default settings";
            try
            {
                if (File.Exists(bak))
                {
                    text = File.ReadAllText(bak);
                    s = Read(ParseObject(text));
                    source = $"the previous settings ({FileName}.bak) were loaded instead";
                }
            }
            catch (Exception bakEx)
            {
                Log.Warn($"settings: {FileName}.bak not used either: {bakEx.Message}");
                s = null!;
            }
            if (s is null)
            {
                s = new Settings();
                text = "";
            }
            s.FileWasSkipped = true;
            s.LoadProblem = $"{FileName} was not used ({reason}); {source}; the original is kept as {FileName}.unreadable";
        }

        s.LoadedFromFile = true;
        if (s.UnreadableValues.Count > 0 && !s.FileWasSkipped)
        {
            KeepUnreadable(path);
            s.LoadProblem = $"{FileName}: kept the defaults for {string.Join(", ", s.UnreadableValues)} (unreadable values); " +
                $"the original is kept as {FileName}.unreadable";
            Log.Warn("settings: " + s.LoadProblem);
        }
        if (s.SchemaMigrated) s._olderFileText = text;
        s.Finish(record: true);
        return s;
    }

    private static JsonElement ParseObject(string text)
    {
        using var doc = JsonDocument.Parse(text);
        if (doc.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            throw new JsonException("the file is not a settings object");
        return doc.RootElement.Clone();
    }

    private static void KeepUnreadable(string path)
    {
        try
        {
            CheckNotReal(path + ".unreadable");
            File.Copy(path, path + ".unreadable", overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warn($"settings: could not keep the unreadable file: {ex.Message}");
        }
    }

    /// <summary>Reads every key of a settings object; a value that can't be read keeps its default.</summary>
    private static Settings Read(JsonElement root)
    {
        var s = new Settings();
        int? schema = null;
        bool hasHotkeys = false, hasToastClip = false, hasPlan = false;
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in root.EnumerateObject())
            {
                if (IsRetiredKey(p.Name)) continue;
                if (!s_byName.TryGetValue(p.Name, out var prop))
                {
                    (s.Unknown ??= new(StringComparer.Ordinal))[p.Name] = p.Value.Clone();
                    continue;
                }
                switch (p.Name)
                {
                    case nameof(Hotkeys):
                        hasHotkeys = true;
                        s.Hotkeys = ReadHotkeys(p.Value, s.UnreadableValues);
                        continue;
                    case nameof(SchemaVersion):
                        if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int v)) schema = v;
                        continue;
                    case nameof(ToastClip): hasToastClip = true; break;
                    case nameof(DiscordPlan): hasPlan = p.Value.ValueKind != JsonValueKind.Null; break;
                }
                var type = prop.PropertyType;
                var options = Nullable.GetUnderlyingType(type) is { } under && (under == typeof(double) || under == typeof(float))
                              || type == typeof(double) || type == typeof(float) ? s_floats : s_strict;
                try
                {
                    object? value = p.Value.Deserialize(type, options);
                    if (value is null && type.IsValueType && Nullable.GetUnderlyingType(type) is null)
                        throw new JsonException("null");
                    prop.SetValue(s, value);
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or FormatException)
                {
                    s.UnreadableValues.Add(p.Name);
                }
            }
        }

        // Before the hotkey list the schema was 1, with it 2; a number in the file says so itself.
        int fileSchema = schema ?? (hasHotkeys ? 2 : 1);
        s.SchemaMigrated = fileSchema < CurrentSchemaVersion;
        if (s.SchemaMigrated) s.Migrated = true;
        s.SchemaVersion = CurrentSchemaVersion;
        s.HotkeysFromFile = hasHotkeys;
        if (!hasHotkeys)
            s.Hotkeys = [NewMain((s.Hotkey ?? SettingsDefaults.MainHotkey()).Clone())];
        if (!hasToastClip && !s.ShowToast) s.ToastClip.Enabled = false;
        if (!hasPlan) s.DiscordPlan = NormalizeDiscordPlan(null, s.SizeTarget);
        s.Normalize();
        s.ApplyHotkeyModel(fileSchema);
        return s;
    }

    private static List<HotkeyAction> ReadHotkeys(JsonElement value, List<string> unreadable)
    {
        var rows = new List<HotkeyAction>();
        if (value.ValueKind == JsonValueKind.Null) return rows;
        if (value.ValueKind != JsonValueKind.Array)
        {
            unreadable.Add(nameof(Hotkeys));
            return rows;
        }
        int i = 0;
        foreach (var row in value.EnumerateArray())
        {
            i++;
            if (row.ValueKind == JsonValueKind.Null) continue;
            try
            {
                var a = row.Deserialize<HotkeyAction>(s_strict);
                if (a is not null) rows.Add(a);
            }
            catch (JsonException)
            {
                unreadable.Add($"Hotkeys row {i}");
            }
        }
        return rows;
    }

    /// <summary>The hotkey model, seeding and the record of it, run last on every load.</summary>
    private void Finish(bool record)
    {
        Normalize();
        if (SeedDefaults) SeedHotkeyDefaults(record);
    }

    // ---- the hotkey model ----

    private static HotkeyAction NewMain(HotkeyBinding keys) => new() { Keys = keys, Action = "clip", Seconds = 0 };

    /// <summary>Runs the hotkey model again on a settings object already at the current schema.</summary>
    public void EnsureHotkeyModel() => ApplyHotkeyModel(CurrentSchemaVersion);

    /// <summary>
    /// Makes the first row the main hotkey, a plain full-replay clip. A file of the current schema
    /// whose first row is a full replay is left as it is (an unset one is a main the user cleared).
    /// Otherwise a full replay with keys that no earlier row shares moves to the front; an older file
    /// may also promote one without keys and give it Alt+C; failing both, a new main goes in front,
    /// on Alt+C when no other row holds it, or unset with a request to set it. The v1 Hotkey field
    /// then follows the main's keys.
    /// </summary>
    private void ApplyHotkeyModel(int fileSchema)
    {
        Hotkeys ??= [];
        bool older = fileSchema < CurrentSchemaVersion;
        bool changed = false;
        if (Hotkeys.Count == 0)
        {
            // An empty list is the user's own: the main stays unset and they are asked once.
            Hotkeys.Add(NewMain(new HotkeyBinding { Vk = 0 }));
            MainHotkeyNeedsSetup = true;
            changed = true;
        }
        else if (!(Hotkeys[0].IsFullReplay && (!older || Hotkeys[0].Keys.Vk > 0)))
        {
            int keyed = -1, unset = -1;
            for (int i = 0; i < Hotkeys.Count && keyed < 0; i++)
            {
                var h = Hotkeys[i];
                if (!h.IsFullReplay) continue;
                if (h.Keys.Vk == 0) { if (unset < 0) unset = i; continue; }
                bool shadowed = false;
                for (int j = 0; j < i && !shadowed; j++) shadowed = Hotkeys[j].Keys.Vk > 0 && Hotkeys[j].Keys.SameKeys(h.Keys);
                if (!shadowed) keyed = i;
            }
            int pick = keyed >= 0 ? keyed : unset;
            HotkeyAction main;
            if (pick >= 0)
            {
                main = Hotkeys[pick];
                Hotkeys.RemoveAt(pick);
            }
            else
            {
                main = NewMain(new HotkeyBinding { Vk = 0 });
            }
            if (main.Keys.Vk == 0 && (older || pick < 0))
                GiveDefaultKeys(main);
            Hotkeys.Insert(0, main);
            changed = true;
        }
        else if (older && Hotkeys[0].Keys.Vk == 0)
        {
            GiveDefaultKeys(Hotkeys[0]);
            changed = true;
        }
        if (!string.Equals(Hotkeys[0].Action, "clip", StringComparison.Ordinal))
        {
            Hotkeys[0].Action = "clip";
            changed = true;
        }
        if (Hotkeys[0].Keys.Vk > 0 && !Hotkeys[0].Keys.SameKeys(Hotkey))
        {
            Hotkey = Hotkeys[0].Keys.Clone();
            changed = true;
        }
        if (changed) Migrated = true;
    }

    /// <summary>Alt+C for a main without keys, unless another row holds it: then it stays unset.</summary>
    private void GiveDefaultKeys(HotkeyAction main)
    {
        var altC = SettingsDefaults.MainHotkey();
        if (Hotkeys.Any(h => h != main && h.Keys.Vk > 0 && h.Keys.SameKeys(altC)))
        {
            MainHotkeyNeedsSetup = true;
            return;
        }
        main.Keys = altC;
        MainHotkeyAssigned = true;
    }

    // ---- the default hotkeys offered once ----

    private static readonly (string Action, Func<HotkeyBinding> Keys)[] s_seeded =
    [
        ("screenshot", () => new HotkeyBinding { Vk = 0x2C }),
        ("screenshot-edit-last", () => new HotkeyBinding { Vk = 0x2C, Shift = true }),
    ];

    /// <summary>
    /// Appends each default hotkey not yet offered, when no row has its action or its keys. With
    /// <paramref name="record"/> (Load), the offer is recorded so it is made only once.
    /// </summary>
    private void SeedHotkeyDefaults(bool record)
    {
        foreach (var (action, keys) in s_seeded)
        {
            if (SeededHotkeyDefaults.Contains(action, StringComparer.OrdinalIgnoreCase)) continue;
            if (record)
            {
                OfferedHotkeyDefaults.Add(action);
                SeededHotkeyDefaults.Add(action);
                Migrated = true;
            }
            var k = keys();
            if (Hotkeys.Any(h => string.Equals(h.Action, action, StringComparison.OrdinalIgnoreCase)
                                 || (h.Keys.Vk > 0 && h.Keys.SameKeys(k))))
                continue;
            Hotkeys.Add(new HotkeyAction { Keys = k, Action = action, Seconds = 0 });
            if (record) AddedHotkeyDefaults.Add(action);
        }
    }

    // ---- repair ----

    /// <summary>Puts values that make no sense back to their defaults; adds and reorders nothing.</summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Codec)) Codec = SettingsDefaults.Codec;
        if (string.IsNullOrWhiteSpace(Resolution)) Resolution = SettingsDefaults.Resolution;
        if (string.IsNullOrWhiteSpace(RecordingMode)) RecordingMode = SettingsDefaults.RecordingMode;
        if (string.IsNullOrWhiteSpace(SizeTarget)) SizeTarget = SettingsDefaults.SizeTarget;
        if (string.IsNullOrWhiteSpace(Theme)) Theme = SettingsDefaults.Theme;
        if (string.IsNullOrWhiteSpace(Accent) || Accent.Trim().Equals("cyan", StringComparison.OrdinalIgnoreCase))
            Accent = SettingsDefaults.Accent;
        Language = string.IsNullOrWhiteSpace(Language) ? SettingsDefaults.Language
            : Language.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase) ? SettingsDefaults.Language
            : L.CanonicalCode(Language) ?? SettingsDefaults.Language;
        if (string.IsNullOrWhiteSpace(ClipsFolder)) ClipsFolder = DefaultClipsFolder;
        if (!IsFullPath(SaveCopyFolder)) SaveCopyFolder = null;
        if (!IsFullPath(ScreenshotsFolder)) ScreenshotsFolder = null;
        ScreenshotMode = ScreenshotModes.Normalize(ScreenshotMode);
        DiscordPlan = NormalizeDiscordPlan(DiscordPlan ?? "free", SizeTarget);
        ToastPosition ??= "bottom-right";
        StatusDotPosition ??= "top-right";
        LibraryFeature = OneOf(LibraryFeature, "clips", "screenshots");
        LibraryLevel = OneOf(LibraryLevel, "local", "shared");
        Hotkey ??= SettingsDefaults.MainHotkey();
        CustomApps ??= [];
        SeededHotkeyDefaults ??= [];
        ToastClip ??= new();
        ToastShared ??= new();
        ToastRecording ??= new();
        ToastScreenshot ??= new() { Seconds = 6 };
        // The account name and the link belong to a token; a protected one that can't be read here still counts.
        if (string.IsNullOrWhiteSpace(SydalorAccountName)) SydalorAccountName = null;
        if (_token is null && string.IsNullOrEmpty(SydalorTokenProtected))
        {
            SydalorAccountName = null;
            SydalorLinkedViaConnect = false;
        }
        ScreenshotEditor ??= new();
        ScreenshotEditor.Normalize();
        // One feature always stays on: with both off, screenshots come back.
        if (!ClipsEnabled && !ScreenshotsEnabled) ScreenshotsEnabled = true;

        // A number JSON cannot hold goes back to its default ("let Windows place it" for the window).
        if (WindowX is { } x && !double.IsFinite(x)) WindowX = null;
        if (WindowY is { } y && !double.IsFinite(y)) WindowY = null;
        if (WindowWidth is { } w && !double.IsFinite(w)) WindowWidth = null;
        if (WindowHeight is { } h && !double.IsFinite(h)) WindowHeight = null;
        if (!float.IsFinite(HdrKnee)) HdrKnee = 0.75f;
        if (!float.IsFinite(HdrPeak)) HdrPeak = 4f;
        if (!float.IsFinite(KeyframeSeconds)) KeyframeSeconds = 1f;
        if (!double.IsFinite(ClickVolume)) ClickVolume = 0.5;
        if (!double.IsFinite(ArchiveWhenLocalExceedsGB)) ArchiveWhenLocalExceedsGB = 0;

        Hotkeys ??= [];
        Hotkeys.RemoveAll(r => r is null);
        foreach (var r in Hotkeys)
        {
            r.Keys ??= new HotkeyBinding { Vk = 0 };
            r.Action ??= "clip";
            if (r.Seconds < 0) r.Seconds = 0;
        }
    }

    /// <summary>The value trimmed and in lower case when it is one of the choices, else the first (the default).</summary>
    private static string OneOf(string? value, params string[] choices)
    {
        string v = value?.Trim().ToLowerInvariant() ?? "";
        return choices.Contains(v) ? v : choices[0];
    }

    /// <summary>A drive-rooted or UNC path (Windows), or a rooted one on this system.</summary>
    internal static bool IsFullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/') return true;
        if (path.StartsWith(@"\\", StringComparison.Ordinal) && path.Length > 2) return true;
        return Path.IsPathFullyQualified(path);
    }

    // ---- writing ----

    /// <summary>The file as Save writes it: every saved member, then the keys this version did not know.</summary>
    public string ToJson()
    {
        Normalize();
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            foreach (var p in s_saved)
            {
                object? value = p.GetValue(this);
                // A member marked WhenWritingNull is written only while it has a value.
                if (value is null && p.GetCustomAttribute<JsonIgnoreAttribute>()?.Condition == JsonIgnoreCondition.WhenWritingNull) continue;
                w.WritePropertyName(p.Name);
                if (p.Name == nameof(SchemaVersion)) w.WriteNumberValue(CurrentSchemaVersion);
                else JsonSerializer.Serialize(w, value, p.PropertyType, s_write);
            }
            if (Unknown is not null)
                foreach (var (key, value) in Unknown)
                    if (!s_byName.ContainsKey(key) && !IsRetiredKey(key))
                    {
                        w.WritePropertyName(key);
                        value.WriteTo(w);
                    }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public JsonElement ToElement()
    {
        using var doc = JsonDocument.Parse(ToJson());
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Writes settings.json (the file it replaces kept as .bak). Asked for on another thread, the
    /// save is done on the UI thread; while saves are frozen nothing is written.
    /// </summary>
    public void Save()
    {
        if (OffUiThread()) return;
        if (SavesFrozen) return;
        try
        {
            string dir = Dir;
            string path = Path.Combine(dir, FileName);
            CheckNotReal(path);
            Directory.CreateDirectory(dir);
            if (_olderFileText is { } older)
            {
                string copy = Path.Combine(dir, "settings.pre-v3.json");
                if (!File.Exists(copy))
                {
                    CheckNotReal(copy);
                    File.WriteAllText(copy, older);
                }
                _olderFileText = null;
            }
            SchemaVersion = CurrentSchemaVersion;
            AtomicFile.WriteAllText(path, ToJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("settings: could not save", ex);
        }
    }

    /// <summary>Queues the save to the WPF dispatcher when there is one and this is not its thread.</summary>
    private bool OffUiThread()
    {
        // WPF's assembly is looked at only when it is loaded, so this runs where WPF can't (tests on Linux).
        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework")) return false;
        return QueueOnUi();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool QueueOnUi()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) return false;
        dispatcher.BeginInvoke(new Action(Save));
        return true;
    }

    // ---- the token, protected for this Windows user ----

    private static string? Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;
        try { return UnprotectCore(protectedText); }
        catch (Exception) { return null; }
    }

    private static string? Protect(string plain)
    {
        try { return ProtectCore(plain); }
        catch (Exception ex)
        {
            Log.Warn($"settings: the Sydalor token could not be protected: {ex.Message}");
            return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string UnprotectCore(string protectedText)
        => Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
            Convert.FromBase64String(protectedText), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ProtectCore(string plain)
        => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
}
