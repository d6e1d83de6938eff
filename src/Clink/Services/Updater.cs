using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>
/// Keeps Clink up to date from the signed update feed this build ships (feed.json): checks the
/// manifest of the channel (stable, or dev with dev builds on), downloads the executable the
/// manifest names and checks its size and signed SHA-256, records it as the pending update and
/// applies it through <c>Clink.exe --apply-update</c>. A build whose feed.json is empty has
/// updates off: no request is made and nothing downloaded is ever installed.
/// </summary>
internal sealed class Updater : IDisposable
{
    // ---- seams (Tests/TestRunner sets and resets every one) ----

    public static string? UpdatesDirOverride { get; set; }
    public static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? HttpOverride { get; set; }
    public static FeedTrust? FeedOverride { get; set; }
    public static TimeSpan? FeedTimeoutOverride { get; set; }
    public static Func<DateTimeOffset>? ClockOverride { get; set; }
    public static TimeSpan? DownloadAnswerTimeoutOverride { get; set; }
    public static TimeSpan? DownloadReadTimeoutOverride { get; set; }
    public static TimeSpan? DownloadTotalTimeoutOverride { get; set; }
    public static long? DownloadMinRateOverride { get; set; }
    public static TimeSpan? DownloadRateWindowOverride { get; set; }
    /// <summary>Told the address of every request this updater sends.</summary>
    public static Action<string>? SendObserver { get; set; }
    public static Action<string>? BrowserOverride { get; set; }
    /// <summary>The built-in floors (stable, dev) in place of the build's own.</summary>
    public static (string? Stable, string? Dev)? FloorSeedOverride { get; set; }
    public static Packaging? PackagingOverride { get; set; }
    public static Func<string, TimeSpan, PreflightResult>? PreflightOverride { get; set; }
    /// <summary>Starts a process in place of Process.Start; answers whether it is still running a moment later.</summary>
    public static Func<ProcessStartInfo, bool>? LaunchOverride { get; set; }
    public static bool? IsElevatedOverride { get; set; }

    // ---- constants ----

    public const string PreflightArg = "--preflight";
    public const string ApplyArg = "--apply-update";
    public static readonly TimeSpan PreflightTimeout = TimeSpan.FromSeconds(15);
    /// <summary>At start-up the machine is busy (antivirus scans of a fresh exe), so the preflight gets longer.</summary>
    public static readonly TimeSpan StartupPreflightTimeout = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan FeedClientTimeout = TimeSpan.FromSeconds(30);
    public const string ProductPageAddress = "https://product-home.example/";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan FailingNoticeAfter = TimeSpan.FromDays(3);

    /// <summary>The feed's own handler: never follows a redirect, so a signed manifest can't be sent elsewhere.</summary>
    public static readonly SocketsHttpHandler FeedHandler = new()
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
    };
    private static readonly HttpClient s_client = new(FeedHandler, disposeHandler: false) { Timeout = FeedClientTimeout };

    private static readonly Lazy<FeedTrust> s_embedded = new(FeedTrust.LoadEmbedded);
    private static FeedTrust Feed => FeedOverride ?? s_embedded.Value;

    private static DateTimeOffset Now => ClockOverride?.Invoke() ?? DateTimeOffset.UtcNow;

    /// <summary>This build's version, from its informational version.</summary>
    private static ReleaseVersion Running { get; } = ReleaseVersion.Parse(
        typeof(Updater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
        ?? new ReleaseVersion(new Version(0, 0, 0), null);

    private static Packaging OwnPackaging => PackagingOverride ?? PackagingInfo.Current.Packaging;

    // ---- folders and files ----

    /// <summary>Where the downloads of this copy's packaging are kept (Local app data, never Roaming).</summary>
    public static string UpdatesDir => UpdatesDirFor(OwnPackaging);

    public static string UpdatesDirFor(Packaging packaging)
    {
        // Every mode's updates folder is the layout's; without a usable %LOCALAPPDATA% there is none.
        string root = UpdatesDirOverride
            ?? AppLayout.ForCurrentProcess(AppController.IsDev).UpdatesDir
            ?? throw new InvalidOperationException("no usable local app data folder for the updates");
        TestGuard.Check(root);
        return packaging == Packaging.Framework ? Path.Combine(root, "fx") : root;
    }

    /// <summary>The download file of a version; only a canonical version may name a file.</summary>
    public static string FileFor(ReleaseVersion version) => FileFor(version, OwnPackaging);

    private static string FileFor(ReleaseVersion version, Packaging packaging)
    {
        if (ReleaseVersion.ParseCanonical(version.ToString()) is null) throw new ArgumentException($"'{version}' is not a canonical version", nameof(version));
        return Path.Combine(UpdatesDirFor(packaging), $"Clink-{version}.exe");
    }

    private static readonly Regex s_fileName = new(@"\AClink-(?<v>.+)\.exe\z", RegexOptions.CultureInvariant);

    /// <summary>The version an update file name carries, or null for any other file.</summary>
    public static ReleaseVersion? VersionFromFile(string path)
    {
        string name = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
        var m = s_fileName.Match(name);
        return m.Success ? ReleaseVersion.ParseCanonical(m.Groups["v"].Value) : null;
    }

    // ---- the channel rule ----

    /// <summary>
    /// Whether <paramref name="candidate"/> is to replace <paramref name="current"/>: only a release
    /// or (on the dev channel) a dev build, and only a newer one. Any other pre-release is never
    /// installed.
    /// </summary>
    public static bool ShouldInstall(ReleaseVersion candidate, ReleaseVersion current, bool useDevBuilds, bool forImmediateUpdate)
    {
        if (candidate.IsPrerelease && !candidate.IsDevBuild) return false;
        if (candidate.IsDevBuild && !useDevBuilds) return false;
        // Leaving the dev channel: only an update the user asked for goes back to a release.
        if (forImmediateUpdate && !useDevBuilds && current.IsDevBuild && !candidate.IsPrerelease) return candidate != current;
        return candidate > current;
    }

    /// <summary>The problem with a file whose embedded version is not the one it was downloaded as, or null.</summary>
    public static string? EmbeddedVersionProblem(ReleaseVersion embedded, ReleaseVersion expected)
        => embedded.Number == expected.Number && embedded.Prerelease == expected.Prerelease ? null
            : $"the file says it is {embedded}, not {expected}";

    /// <summary>How long a download of this size may take in all: 16 s a MiB, never under ten minutes, and no more than for 512 MiB.</summary>
    public static TimeSpan DownloadDeadline(long bytes)
        => TimeSpan.FromSeconds(Math.Max(600, Math.Min(bytes, 512L << 20) / 65536.0));

    // ---- floors: the lowest version a channel may offer (a replayed old manifest is refused) ----

    public static string FormatStamp(ReleaseVersion version, DateTime utc)
        => version + "@" + utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>The time of a "version@time" stamp of this version, or null (another version's, unreadable, or ahead of now by over a day).</summary>
    public static DateTime? ParseStamp(string? stamp, ReleaseVersion version, DateTime now)
    {
        if (string.IsNullOrEmpty(stamp) || stamp.Length > 100) return null;
        int at = stamp.IndexOf('@');
        if (at <= 0 || ReleaseVersion.ParseCanonical(stamp[..at]) is not { } v || v != version) return null;
        if (!DateTime.TryParseExact(stamp[(at + 1)..], "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            || t.Kind != DateTimeKind.Utc)
            return null;
        return t > now.ToUniversalTime().AddDays(1) ? null : t;
    }

    /// <summary>A floor seed: a canonical version of the channel's kind, or null with the reason.</summary>
    public static ReleaseVersion? ParseSeed(string? text, string channel, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (ReleaseVersion.ParseCanonical(text) is not { } v)
        {
            problem = $"the {channel} floor '{text}' is not a version";
            return null;
        }
        if (v.IsDevBuild != (channel == "dev"))
        {
            problem = v.IsDevBuild ? $"the {channel} floor '{text}' is a dev build" : $"the {channel} floor '{text}' is not a dev build";
            return null;
        }
        return v;
    }

    private static string? SeedText(string channel)
    {
        if (FloorSeedOverride is { } o) return channel == "dev" ? o.Dev : o.Stable;
        string key = channel == "dev" ? "ClinkMinDev" : "ClinkMinStable";
        return typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
    }

    public static ReleaseVersion? FloorSeed(string channel) => ParseSeed(SeedText(channel), channel, out _);

    public static string? SeedProblem(string channel)
    {
        ParseSeed(SeedText(channel), channel, out string? problem);
        return problem;
    }

    // ---- messages ----

    public static string NoUpdatesDisplay => L.T("Updates aren't available in this build");
    public static string DevModeDisplay => L.T("Updates are off in dev mode");

    public static Note NoUpdatesReason(bool dev)
        => dev ? Note.Of("Updates are off in dev mode") : Note.Of("Updates aren't available in this build");

    public Note DevModeNoteText => Note.Of("Updates are off in dev mode");

    /// <summary>The short reason of a failed download, for the user: chosen by the kind of failure, never the exception's own text.</summary>
    public static Note DownloadErrorNote(Exception ex, string url)
    {
        string host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "the server";
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case HttpRequestException { StatusCode: { } status }: return Note.Of("HTTP {code}", ("code", (int)status));
                case SocketException: return Note.Of("network error ({host})", ("host", Note.Ltr(host)));
                case UnauthorizedAccessException: return Note.Of("the download could not be saved in the updates folder");
                case DownloadTimeoutException t: return t.Note;
                case OperationCanceledException or TimeoutException:
                    return Note.Of("no answer within {seconds} s",
                        ("seconds", ((int)(DownloadAnswerTimeoutOverride ?? TimeSpan.FromSeconds(30)).TotalSeconds).ToString(L.FormatCulture)));
                case InvalidDataException d: return Note.Of(d.Message.StartsWith("update|", StringComparison.Ordinal) ? d.Message : "update|SHA-256 mismatch");
            }
        }
        return ex is IOException or HttpRequestException
            ? Note.Of("network error ({host})", ("host", Note.Ltr(host)))
            : Note.Of("unexpected error (details in the log)");
    }

    /// <summary>What to tell the user about an exception: its note when it has one, else its message.</summary>
    public static object? UserErrorOf(Exception ex) => ex switch
    {
        UpdateStartException { UserNote: { } n } => n,
        ApplyRefusedException { ReasonNote: { } n } => n,
        _ => ex.Message,
    };

    public static Note RefusalNote(ApplyRefusedException refused, ReleaseVersion version)
    {
        object reason = refused.ReasonNote is { } n ? n : refused.Reason;
        return refused.Deferred
            ? Note.Of("Update to v{version} was not installed this time: {reason}. It will be tried again.",
                ("version", Note.Ltr(version.ToString())), ("reason", reason))
            : Note.Of("Update to v{version} not installed: {reason}. To retry, click Check now under App → Updates.",
                ("version", Note.Ltr(version.ToString())), ("reason", reason));
    }

    public static string RefusalText(ApplyRefusedException refused, ReleaseVersion version) => RefusalNote(refused, version).Shown;

    // ---- elevation and install problems ----

    internal static bool IsElevated
    {
        get
        {
            if (IsElevatedOverride is { } o) return o;
            if (!OperatingSystem.IsWindows()) return false;
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch (Exception) { return false; }
        }
    }

    private const string ElevatedReason = "Clink is running as administrator and does not install updates from an elevated process";

    /// <summary>Why this process can't install an update next to <paramref name="exePath"/>, or null.</summary>
    public static string? InstallProblemFor(string exePath)
        => IsElevated ? L.T(ElevatedReason) : null;

    public Note? InstallProblemReason(string exePath)
        => IsElevated ? Note.Of(ElevatedReason) : null;

    /// <summary>Why no update can be installed now (set by the last pending look-up), or null.</summary>
    public string? InstallProblem { get; private set; }

    public Note? InstallProblemNote => InstallProblem is null ? null : Note.Verbatim(InstallProblem);

    // ---- the instance ----

    private readonly Settings _settings;
    private readonly ReleaseVersion _current;
    /// <summary>One check, download or apply preparation at a time (tests look at it).</summary>
    internal readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;
    private int _failedPasses;
    private bool _disposed;

    public Updater(Settings settings, ReleaseVersion? current = null)
    {
        _settings = settings;
        _current = current ?? Running;
        // A dev instance says from the start why it never updates.
        if (AppController.IsDev) SetDevMode();
        else if (Feed.Misconfigured) SetMisconfigured();
    }

    private const string MisconfiguredError = "update configuration invalid: this build's signed update settings (feed.json) are broken, so it does not check for or install updates (details in the log)";

    private void SetMisconfigured()
    {
        CheckFailed = true;
        LastErrorNote = Note.Of(MisconfiguredError);
        LastError = LastErrorNote.English;
    }

    private const string DevModeError = "updates are off in dev mode";

    private void SetDevMode()
    {
        LastErrorIsDevMode = true;
        CheckFailed = true;
        LastErrorNote = NoUpdatesReason(true);
        LastError = DevModeError;
    }

    public Settings Settings => _settings;

    /// <summary>The version this updater compares against: the running build's.</summary>
    public ReleaseVersion Current => _current;

    /// <summary>One log line on where updates come from, at start-up.</summary>
    public void LogSource() => Log.Info("update: " + Feed.Describe() + (AppController.IsDev ? "; off in this dev instance" : ""));

    public event Action<UpdateInfo>? UpdateAvailable;
    public event Action<ReleaseVersion>? UpdateReady;
    public event Action? PendingCleared;
    public event Action<UpdateNotice?>? CheckFinished;

    /// <summary>Updates run only with a valid feed, and never in a dev instance.</summary>
    public bool UpdatesEnabled => Feed.On && !AppController.IsDev;

    public string VersionDisplay => _current.ToString();

    public string? LastError { get; private set; }
    public Note? LastErrorNote { get; private set; }
    public string? LastErrorText => LastErrorNote?.Shown ?? LastError;
    public bool LastErrorIsDevMode { get; private set; }
    public bool CheckFailed { get; private set; }
    public bool IsDownloading { get; private set; }

    private string Channel => UpdateFeed.ChannelName(_settings.UseDevBuilds);

    // ---- the pending record, one per packaging ----

    private (string? Version, string? Sha, string? Signed) Record(Packaging p) => p == Packaging.Framework
        ? (_settings.PendingUpdateFxVersion, _settings.PendingUpdateFxSha256, _settings.PendingUpdateFxSignedSha256)
        : (_settings.PendingUpdateVersion, _settings.PendingUpdateSha256, _settings.PendingUpdateSignedSha256);

    private void SetRecord(Packaging p, string? version, string? sha, string? signed)
    {
        if (p == Packaging.Framework)
        {
            _settings.PendingUpdateFxVersion = version;
            _settings.PendingUpdateFxSha256 = sha;
            _settings.PendingUpdateFxSignedSha256 = signed;
            _settings.PendingUpdateFxFrom = version is null ? null : _current.ToString();
        }
        else
        {
            _settings.PendingUpdateVersion = version;
            _settings.PendingUpdateSha256 = sha;
            _settings.PendingUpdateSignedSha256 = signed;
            _settings.PendingUpdateFrom = version is null ? null : _current.ToString();
        }
    }

    public ReleaseVersion? PendingVersion => PendingFile(out _, out var v, out _) ? v : null;
    public string? PendingPath => PendingFile(out var p, out _, out _) ? p : null;

    /// <summary>
    /// The recorded download of this copy's packaging, when it is still there, not marked failed,
    /// and newer than this build on the current channel. Its bytes are checked where it is used
    /// (TryGetPendingUpdate, PrepareApply).
    /// </summary>
    private bool PendingFile(out string? path, out ReleaseVersion version, out bool signed)
    {
        path = null;
        version = default;
        signed = false;
        var packaging = OwnPackaging;
        var (text, sha, signedSha) = Record(packaging);
        if (ReleaseVersion.ParseCanonical(text) is not { } v || string.IsNullOrEmpty(sha)) return false;
        if (!ShouldInstall(v, _current, _settings.UseDevBuilds, AcceptedHere(packaging))) return false;
        string file = FileFor(v, packaging);
        if (!File.Exists(file) || File.Exists(file + ".failed")) return false;
        path = file;
        version = v;
        signed = string.Equals(sha, signedSha, StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// The verified download to install: recorded with the hash the signed feed gave, still that
    /// hash on disk, not marked failed, newer than this build on the current channel, and a process
    /// that may install it.
    /// </summary>
    public bool TryGetPendingUpdate(out string? path, out ReleaseVersion version)
    {
        path = null;
        version = default;
        InstallProblem = null;
        // A dev instance leaves the updates folder alone.
        if (!UpdatesEnabled) return false;
        var own = OwnPackaging;
        var (text, sha, signedSha) = Record(own);
        // With no record of its own, nothing in its folder can be verified: it goes quietly too.
        if (ReleaseVersion.ParseCanonical(text) is null) Sweep(UpdatesDirFor(own), (_, _) => true);
        if (ReleaseVersion.ParseCanonical(text) is { } recorded && File.Exists(FileFor(recorded, own)))
        {
            string candidate = FileFor(recorded, own);
            // While the feed is on, a download without the signed hash of its own bytes is not
            // an update: it goes quietly, with any marker beside it.
            if (string.IsNullOrEmpty(signedSha) || !string.Equals(sha, signedSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(HashOf(candidate), signedSha, StringComparison.OrdinalIgnoreCase))
            {
                Discard(candidate);
                return false;
            }
            if (File.Exists(candidate + ".failed"))
            {
                InstallProblem = FailedProblem(recorded, candidate);
                return false;
            }
        }
        if (!PendingFile(out var file, out var v, out bool signed) || !signed) return false;
        if (InstallProblemFor(Environment.ProcessPath ?? "") is { } problem)
        {
            InstallProblem = problem;
            return false;
        }
        path = file;
        version = v;
        return true;
    }

    /// <summary>Whether the pending download was accepted by this very build (a deliberate download, which may leave the dev channel).</summary>
    private bool AcceptedHere(Packaging p)
        => (p == Packaging.Framework ? _settings.PendingUpdateFxFrom : _settings.PendingUpdateFrom) == _current.ToString();

    /// <summary>
    /// Records a downloaded file as the pending update, with its hash, when it is one to install on
    /// the current channel (<paramref name="forImmediateUpdate"/>: the user asked for it). The signed
    /// hash recorded for this version stays when the file still has it.
    /// </summary>
    public bool TrySetPending(string path, ReleaseVersion version, string why, bool forImmediateUpdate)
    {
        if (!File.Exists(path)) return false;
        if (!ShouldInstall(version, _current, _settings.UseDevBuilds, forImmediateUpdate)) return false;
        string sha = HashOf(path);
        var packaging = string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.GetFullPath(UpdatesDirFor(Packaging.Framework)), StringComparison.OrdinalIgnoreCase)
            ? Packaging.Framework : OwnPackaging;
        var (was, _, signed) = Record(packaging);
        SetRecord(packaging, version.ToString(), sha,
            was == version.ToString() && string.Equals(signed, sha, StringComparison.OrdinalIgnoreCase) ? sha : null);
        _settings.Save();
        Log.Info($"update: {version} pending ({why})");
        UpdateReady?.Invoke(version);
        return true;
    }

    /// <summary>Forgets a pending update that is no longer to be installed (another channel, or not newer); true when it did.</summary>
    public bool DropStalePending()
    {
        var p = OwnPackaging;
        if (ReleaseVersion.ParseCanonical(Record(p).Version) is not { } v) return false;
        if (File.Exists(FileFor(v, p)) && ShouldInstall(v, _current, _settings.UseDevBuilds, AcceptedHere(p))) return false;
        SetRecord(p, null, null, null);
        _settings.Save();
        PendingCleared?.Invoke();
        return true;
    }

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Clears out the updates folder of this copy's packaging: every update file but a pending one
    /// newer than this build goes, with its markers. In the other packaging's folder only what was
    /// applied (marked .installed) goes; neither folder is searched below its top.
    /// </summary>
    public void CleanupUpdatesFolder()
    {
        var own = OwnPackaging;
        string? keep = Record(own).Version;
        Sweep(UpdatesDirFor(own), (file, v) => !(v.ToString() == keep && v > _current) || File.Exists(file + ".installed"));
        var other = own == Packaging.Framework ? Packaging.SelfContained : Packaging.Framework;
        Sweep(UpdatesDirFor(other), (file, _) => File.Exists(file + ".installed"));
    }

    private static void Sweep(string dir, Func<string, ReleaseVersion, bool> goes)
    {
        if (!Directory.Exists(dir)) return;
        // A marker whose download is gone goes too.
        foreach (string marker in Directory.EnumerateFiles(dir, "Clink-*.exe.*"))
            if (Path.GetExtension(marker) is ".installed" or ".failed" or ".timeout" && !File.Exists(marker[..marker.LastIndexOf('.')]))
                DeleteMarker(marker);
        foreach (string file in Directory.EnumerateFiles(dir, "Clink-*.exe"))
        {
            if (VersionFromFile(file) is not { } v || !goes(file, v)) continue;
            foreach (string path in new[] { file, file + ".installed", file + ".failed", file + ".timeout" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    TestGuard.Check(path);
                    File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warn($"update: could not remove {Path.GetFileName(path)}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>Marks the pending download failed so it is not tried again, and tells the user why.</summary>
    public void ReportInstallFailure(Exception ex, ReleaseVersion version, string file)
    {
        bool deferred = ex is ApplyRefusedException { Deferred: true };
        string reason = ex is ApplyRefusedException r ? r.Reason : ex.Message;
        Log.Warn($"update: {version} not installed: {reason}");
        if (deferred)
            InstallProblem = $"v{version} was not installed this time: {Short(reason, 120)}. It will be tried again.";
        else
        {
            // A marker the apply already wrote says more than the exception: it stays.
            if (!File.Exists(file + ".failed")) MarkFailed(file, reason);
            InstallProblem = FailedProblem(version, file);
        }
        LastErrorNote = ex is ApplyRefusedException refused ? RefusalNote(refused, version) : Note.Verbatim(Short(reason));
        LastError = LastErrorNote.English;
    }

    /// <summary>What the user is told about a download whose install failed before: the version and the marker's reason.</summary>
    private static string FailedProblem(ReleaseVersion version, string file)
    {
        string reason;
        try { reason = File.ReadLines(file + ".failed").FirstOrDefault() ?? ""; }
        catch (IOException) { reason = ""; }
        if (reason.StartsWith("preflight failed: ", StringComparison.Ordinal)) reason = reason["preflight failed: ".Length..];
        return $"v{version} could not be installed{(reason.Length > 0 ? ": " + Short(reason, 120) : "")}. To retry, click Check now under App → Updates.";
    }

    /// <summary>Deletes a download that is not to be installed, with its markers.</summary>
    private static void Discard(string file)
    {
        foreach (string path in new[] { file, file + ".failed", file + ".installed", file + ".timeout" })
            DeleteMarker(path);
    }

    private static string Short(string text, int max = 200) => text.Length <= max ? text : text[..(max - 1)] + "…";

    private static void MarkFailed(string file, string reason)
    {
        try
        {
            TestGuard.Check(file + ".failed");
            File.WriteAllText(file + ".failed", reason);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"update: could not mark {Path.GetFileName(file)} failed: {e.Message}");
        }
    }

    // ---- checking ----

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        SendObserver?.Invoke(request.RequestUri!.ToString());
        if (HttpOverride is { } fake) return await fake(request, ct).ConfigureAwait(false);
        return await s_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }

    private Task<HttpResponseMessage> Get(string url, CancellationToken ct)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, url), ct);

    /// <summary>A check the user asked for; never throws.</summary>
    public Task<UpdateInfo?> CheckNowAsync() => PassAsync(CancellationToken.None, manual: true, notify: false);

    /// <summary>A check now: a manual one, or a background pass that may <paramref name="notify"/> a failing streak.</summary>
    public Task<UpdateInfo?> CheckNow(bool manual = true, bool notify = true)
        => PassAsync(CancellationToken.None, manual, notify);

    /// <summary>The background check and download once; the caller's cancellation propagates.</summary>
    public Task<UpdateInfo?> RunBackgroundPassAsync(CancellationToken ct) => PassAsync(ct, manual: false, notify: true);

    /// <summary>A check and, when something newer is offered, its download: a background pass unless <paramref name="force"/>.</summary>
    public Task<UpdateInfo?> CheckAsync(CancellationToken ct, bool force) => PassAsync(ct, manual: force, notify: true);

    /// <summary>
    /// One pass under the gate (no apply is prepared meanwhile). A background pass keeps the failure
    /// streak; its end is reported after the gate is free, with a notice when the streak deserves one.
    /// A cancelled pass reports nothing.
    /// </summary>
    private async Task<UpdateInfo?> PassAsync(CancellationToken ct, bool manual, bool notify)
    {
        UpdateInfo? info;
        UpdateNotice? notice = null;
        try
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                info = await CheckCoreAsync(ct, manual).ConfigureAwait(false);
                if (!manual) notice = TrackStreak(notify);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            LastErrorNote = null;
            LastError = "cancelled";
            return null;
        }
        CheckFinished?.Invoke(notice);
        return info;
    }

    /// <summary>
    /// The failure streak of background passes: it starts at the first failure (kept in the
    /// settings, so it outlives a restart) and ends with a success. After two failed passes in
    /// this session and over three days of failing, the pass earns a notice naming the host.
    /// </summary>
    private UpdateNotice? TrackStreak(bool notify)
    {
        var now = Now.UtcDateTime;
        var download = _downloadNotice;
        _downloadNotice = null;
        if (!CheckFailed)
        {
            _failedPasses = 0;
            if (_settings.FeedFloorFailingSince is not null)
            {
                _settings.FeedFloorFailingSince = null;
                _settings.Save();
            }
            return notify ? download : null;
        }
        if (LastErrorIsDevMode || !Feed.On) return null;
        _failedPasses++;
        if (ParseStamp(_settings.FeedFloorFailingSince, _current, now) is not { } since)
        {
            _settings.FeedFloorFailingSince = FormatStamp(_current, now);
            _settings.Save();
            return null;
        }
        if (!notify || _failedPasses < 2 || now - since <= FailingNoticeAfter) return null;
        return new UpdateNotice("checkfailed:" + (_failedChannel ?? "stable"), Note.Of("Clink can't check for updates"),
            Note.Of("Clink hasn't reached the update server ({host}) for {days} days; it keeps trying",
                ("host", Note.Ltr(_failedHost ?? "")), ("days", (int)(now - since).TotalDays)));
    }

    private string? _failedChannel, _failedHost;

    /// <summary>
    /// Fetches and verifies the manifest(s) of the channel, applies the floors, and when a newer
    /// build is offered downloads it (unless it is already pending). Never throws but for the
    /// caller's cancellation.
    /// </summary>
    private async Task<UpdateInfo?> CheckCoreAsync(CancellationToken ct, bool force)
    {
        CheckFailed = false;
        _downloadNotice = null;
        _failedChannel = _failedHost = null;
        LastError = null;
        LastErrorNote = null;
        LastErrorIsDevMode = false;
        UpdateInfo? offered = null;
        try
        {
            var feed = Feed;
            if (AppController.IsDev)
            {
                SetDevMode();
                return null;
            }
            if (!feed.On)
            {
                if (feed.Misconfigured)
                {
                    Log.Warn("update: " + feed.Describe());
                    SetMisconfigured();
                    return null;
                }
                LastErrorNote = NoUpdatesReason(false);
                LastError = LastErrorNote.English;
                CheckFailed = true;
                return null;
            }
            _settings.LastUpdateCheck = Now.UtcDateTime;
            var channels = _settings.UseDevBuilds ? new[] { "stable", "dev" } : new[] { "stable" };
            FeedManifest? best = null;
            Exception? failure = null;
            bool belowFloor = false;
            foreach (string channel in channels)
            {
                string? root = feed.BaseFor(channel);
                if (root is null) continue;
                try
                {
                    var m = await UpdateFeed.FetchVerifiedAsync(Get, root + channel + ".json", root + channel + ".json.sig",
                        channel, feed.KeysFor(channel), ct, FeedTimeoutOverride, root).ConfigureAwait(false);
                    ReleaseVersion? floor = Max(FloorOf(channel), FloorSeed(channel));
                    if (UpdateFeed.FloorReason(m, floor) is { } refused)
                    {
                        belowFloor |= failure is null;
                        throw new FeedRejectedException(refused);
                    }
                    RaiseFloor(channel, m.Version);
                    if (ShouldInstall(m.Version, _current, _settings.UseDevBuilds, force) && (best is null || m.Version > best.Version))
                        best = m;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) when (e is FeedRejectedException or FeedUnreachableException)
                {
                    if (failure is null)
                    {
                        _failedChannel = channel;
                        _failedHost = HostOf(root);
                    }
                    failure ??= e;
                    Log.Warn($"update: {channel} feed: {e.Message}");
                }
            }
            if (failure is not null && best is null)
            {
                // A channel that failed makes the check a failed one, unless the other one made a verified offer.
                CheckFailed = true;
                // Only what this build says: never the server's or the network stack's own text.
                var host = ("host", Note.Ltr(_failedHost ?? ""));
                LastErrorNote = failure is FeedUnreachableException unreachable
                    ? unreachable.UserDetail is { } detail
                        ? Note.Of("Couldn't reach the update server ({host}): {detail}", host, ("detail", detail))
                        : Note.Of("Couldn't reach the update server ({host})", host)
                    : belowFloor
                        ? Note.Of("The update server ({host}) offered an older version than before, so it was not used", host)
                        : Note.Of("Couldn't verify the update server's answer ({host})", host);
                LastError = LastErrorNote.English;
            }
            _settings.Save();
            if (best is null) return null;
            offered = UpdateFeed.ToUpdateInfo(best, OwnPackaging, DotNetRuntimes.InstalledDesktop());
            UpdateAvailable?.Invoke(offered);
            if (PendingFile(out var pendingPath, out var pending, out bool pendingSigned))
            {
                // A newer download stays the pending one; the same version is reused only when it is
                // the file this signed offer describes, and is fetched again otherwise.
                if (pending > offered.Version) return offered;
                var (_, pendingSha, _) = Record(OwnPackaging);
                if (pending == offered.Version && pendingSigned && string.Equals(pendingSha, offered.Sha256, StringComparison.OrdinalIgnoreCase))
                    return offered;
                try { TestGuard.Check(pendingPath!); File.Delete(pendingPath!); } catch (IOException) { }
                SetRecord(OwnPackaging, null, null, null);
            }
            if (!_settings.AutoUpdate) return offered;
            // A version whose download failed DownloadAttempts times is not fetched again by the
            // background loop: the pass reports the same failure. A manual check tries again.
            if (_downloadFailed.Version != offered.Version.ToString()) _downloadFailed = (offered.Version.ToString(), 0, null);
            if (!force && _downloadFailed.Count >= DownloadAttempts)
            {
                DownloadFailed(offered, _downloadFailed.Reason!);
                return offered;
            }
            try
            {
                await DownloadCoreAsync(offered, null, ct).ConfigureAwait(false);
                _downloadFailed = (null, 0, null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                Log.Warn($"update: download of {offered.Version} failed: {ex.Message}");
                _downloadFailed = (offered.Version.ToString(), _downloadFailed.Count + 1, DownloadErrorNote(ex, offered.ExeUrl));
                DownloadFailed(offered, _downloadFailed.Reason);
            }
            return offered;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Error("update: the check failed", ex);
            CheckFailed = true;
            LastError = "the update check failed (details in the log)";
            LastErrorNote = Note.Of("the update check failed (details in the log)");
            return null;
        }
    }

    private const int DownloadAttempts = 3;
    private (string? Version, int Count, Note? Reason) _downloadFailed;
    private UpdateNotice? _downloadNotice;

    /// <summary>A failed download is the download's failure, not the check's: the check itself worked.</summary>
    private void DownloadFailed(UpdateInfo offered, Note reason)
    {
        string version = offered.Version.ToString();
        LastErrorNote = Note.Of("downloading v{version} failed: {reason}", ("version", Note.Ltr(version)), ("reason", reason));
        LastError = LastErrorNote.English;
        // The attempt that reaches the cap, and every capped pass after it, earn the notice.
        _downloadNotice = _downloadFailed.Count < DownloadAttempts ? null
            : new UpdateNotice("download:" + version, Note.Of("Clink update not downloaded"),
                Note.PluralOf("Downloading v{version} failed {count} times ({reason}). To retry, click Check now under App → Updates.",
                    _downloadFailed.Count, ("version", Note.Ltr(version)), ("reason", reason)));
    }

    private static string HostOf(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";

    private static ReleaseVersion? Max(ReleaseVersion? a, ReleaseVersion? b)
        => a is null ? b : b is null ? a : (a.Value > b.Value ? a : b);

    private ReleaseVersion? FloorOf(string channel)
        => ReleaseVersion.ParseCanonical(channel == "dev" ? _settings.FeedFloorDev : _settings.FeedFloorStable);

    /// <summary>A verified manifest raises the channel's floor, so an older one replayed later is refused.</summary>
    private void RaiseFloor(string channel, ReleaseVersion version)
    {
        if (FloorOf(channel) is { } floor && floor >= version) return;
        if (channel == "dev") _settings.FeedFloorDev = version.ToString();
        else _settings.FeedFloorStable = version.ToString();
    }

    // ---- downloading ----

    /// <summary>
    /// Downloads the offered executable to its file, within the deadline and a minimum rate, checks
    /// the signed size and hash, records it as pending and returns its path. A file already there
    /// with the signed hash is reused. A download that does not match throws InvalidDataException.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (AppController.IsDev) throw new InvalidOperationException(DevModeError);
        if (!Feed.On) throw new InvalidOperationException("updates are off in this build: no signed feed to download from");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await DownloadCoreAsync(info, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string> DownloadCoreAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        IsDownloading = true;
        string file = FileFor(info.Version, info.Flavour);
        try
        {
            // Only the hash the signed manifest gave is trusted; without one nothing is fetched.
            if (!UpdateFeed.IsHttps(info.ExeUrl) || string.IsNullOrEmpty(info.Sha256))
                throw new InvalidOperationException("update|the offer carries no signed SHA-256");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var (recorded, _, recordedSigned) = Record(info.Flavour);
            if (recorded == info.Version.ToString() && string.Equals(recordedSigned, info.Sha256, StringComparison.OrdinalIgnoreCase)
                && File.Exists(file) && string.Equals(HashOf(file), info.Sha256, StringComparison.OrdinalIgnoreCase))
                return file;
            string temp = file + ".partial";
            var total = TimeSpan.Zero;
            TestGuard.Check(temp);
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                total = DownloadTotalTimeoutOverride ?? DownloadDeadline(info.ExeSize);
                deadline.CancelAfter(total);
                using var answer = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                var answerTime = DownloadAnswerTimeoutOverride ?? TimeSpan.FromSeconds(30);
                answer.CancelAfter(answerTime);
                HttpResponseMessage response;
                try
                {
                    response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, info.ExeUrl), answer.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!deadline.IsCancellationRequested)
                {
                    throw new DownloadTimeoutException(Note.Of("update|the download server did not answer within {seconds} s", ("seconds", Seconds(answerTime).ToString("0.##", L.FormatCulture))));
                }
                using (response)
                {
                    // The answer came: from here the deadline and the read and rate limits apply.
                    answer.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"HTTP {(int)response.StatusCode}", null, response.StatusCode);
                    await using (var body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false))
                    await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        await CopyPacedAsync(body, output, info.ExeSize, progress, deadline.Token).ConfigureAwait(false);
                }
                if (new FileInfo(temp).Length != info.ExeSize) throw new InvalidDataException("update|size mismatch");
                if (!string.Equals(HashOf(temp), info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("update|SHA-256 mismatch");
                // An executable starts with "MZ"; anything else is not an update, whatever was signed.
                using (var head = File.OpenRead(temp))
                    if (head.ReadByte() != 'M' || head.ReadByte() != 'Z')
                        throw new InvalidDataException("update|the downloaded file is not a Windows executable");
                TestGuard.Check(file);
                File.Move(temp, file, overwrite: true);
            }
            catch (Exception ex)
            {
                // A failed or cancelled download leaves no partial file behind.
                try { File.Delete(temp); } catch (IOException) { }
                if (ex is OperationCanceledException && !ct.IsCancellationRequested)
                    throw new DownloadTimeoutException(Note.Of("update|download took too long (over {seconds} s)", ("seconds", Seconds(total).ToString("0.##", L.FormatCulture))));
                throw;
            }
            DeleteMarker(file + ".failed");
            DeleteMarker(file + ".timeout");
            // One download per folder: this one replaces the others.
            Sweep(Path.GetDirectoryName(file)!, (other, _) => !string.Equals(other, file, StringComparison.OrdinalIgnoreCase));
            SetRecord(info.Flavour, info.Version.ToString(), info.Sha256.ToUpperInvariant(), info.Sha256.ToUpperInvariant());
            _settings.Save();
            Log.Info($"update: {info.Version} pending (downloaded and verified)");
            UpdateReady?.Invoke(info.Version);
            return file;
        }
        finally
        {
            IsDownloading = false;
        }
    }

    /// <summary>Peak number of rate samples kept at once (the window stays bounded).</summary>
    public int RateSamplesPeak { get; private set; }

    /// <summary>Copies at most <paramref name="size"/> bytes, failing a read that stalls or a rate under the minimum.</summary>
    private async Task CopyPacedAsync(Stream body, Stream output, long size, IProgress<double>? progress, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        long minRate = DownloadMinRateOverride ?? 16 * 1024;
        TimeSpan window = DownloadRateWindowOverride ?? TimeSpan.FromSeconds(30);
        TimeSpan readTimeout = DownloadReadTimeoutOverride ?? TimeSpan.FromSeconds(30);
        var samples = new Queue<(DateTimeOffset At, long Total)>();
        var started = Now;
        while (true)
        {
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            read.CancelAfter(readTimeout);
            int n;
            try { n = await body.ReadAsync(buffer, read.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new DownloadTimeoutException(Note.Of("update|download stalled (no data for {seconds} s)", ("seconds", Seconds(readTimeout).ToString("0.##", L.FormatCulture))));
            }
            if (n == 0) break;
            total += n;
            if (total > size) throw new InvalidDataException("update|size mismatch");
            await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            progress?.Report(size > 0 ? (double)total / size : 1);
            var now = Now;
            // One sample a second at most, so the window holds as many samples as it has seconds.
            if (samples.Count == 0 || now - samples.Last().At >= TimeSpan.FromSeconds(1)) samples.Enqueue((now, total));
            while (samples.Count > 1 && now - samples.Peek().At > window) samples.Dequeue();
            RateSamplesPeak = Math.Max(RateSamplesPeak, samples.Count);
            if (now - started >= window && samples.Count > 0)
            {
                var (at, then) = samples.Peek();
                double seconds = Math.Max(1, (now - at).TotalSeconds);
                if ((total - then) / seconds < minRate && now - at >= window / 2)
                    throw new DownloadTimeoutException(Note.Of("update|download too slow (under {rate} KB/s)",
                        ("rate", (minRate / 1024.0).ToString("0.#", L.FormatCulture))));
            }
        }
    }

    // ---- background checks ----

    public void StartBackgroundChecks()
    {
        if (!UpdatesEnabled || _timer is not null) return;
        CleanupUpdatesFolder();
        _timer = new Timer(_ => _ = BackgroundPass(), null, TimeSpan.FromMinutes(1), CheckInterval);
    }

    /// <summary>Runs a pass soon (after the machine woke, or the user turned updates on).</summary>
    public void Wake() => _timer?.Change(TimeSpan.FromSeconds(30), CheckInterval);

    private async Task BackgroundPass()
    {
        if (!_settings.AutoUpdate || _disposed) return;
        try { await RunBackgroundPassAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { Log.Error("update: background pass", ex); }
    }

    /// <summary>Opens the release notes of an offer (the product page without one); the reason when it can't.</summary>
    public Note? OpenReleasePage(UpdateInfo? info = null)
    {
        string page = ReleasePageFor(info);
        try
        {
            if (BrowserOverride is { } browser) browser(page);
            else
            {
                TestGuard.CheckLaunch("the release page " + page);
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })?.Dispose();
            }
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn($"update: could not open {page}: {ex.Message}");
            return Note.Of("Could not open the browser: {page}", ("page", Note.Ltr(page)));
        }
    }

    /// <summary>
    /// The notes page of an offer when it is https and under the feed of its own channel; the
    /// product page otherwise (no offer, no feed, or notes elsewhere).
    /// </summary>
    public string ReleasePageFor(UpdateInfo? info)
    {
        if (info is null || !Feed.On) return ProductPageAddress;
        string? root = Feed.BaseFor(info.Version.IsDevBuild ? "dev" : "stable");
        return (root is null ? null : UpdateFeed.NotesPage(info.NotesUrl, root)) ?? ProductPageAddress;
    }

    // ---- applying ----

    /// <summary>The outcome of running an update file with --preflight: its exit code, a timeout, or why it did not start.</summary>
    public readonly record struct PreflightResult(int? ExitCode, bool TimedOut, string? Error);

    /// <summary>Why the preflight of <paramref name="exe"/> refuses it, or null when it passed (or there is none to run).</summary>
    public static string? PreflightProblem(string exe, TimeSpan timeout, Func<string, TimeSpan, PreflightResult>? run, Packaging packaging)
    {
        if (run is null) return null;
        var r = run(exe, timeout);
        if (r.Error is { } error) return $"its start-up check could not run ({error})";
        if (r.TimedOut) return $"its start-up check did not finish within {timeout.TotalSeconds:0} s";
        if (r.ExitCode is 0) return null;
        string text = $"its start-up check failed (exit code {r.ExitCode})";
        // 0x8000808C: the .NET host found no runtime to run a framework-dependent exe.
        if (packaging == Packaging.Framework && r.ExitCode == unchecked((int)0x8000808C))
            text += "; it needs the .NET 10 Desktop Runtime";
        return text;
    }

    /// <summary>Runs <c>exe --preflight</c> and waits for it up to <paramref name="timeout"/>.</summary>
    private static PreflightResult RunPreflight(string exe, TimeSpan timeout)
    {
        try
        {
            TestGuard.CheckLaunch(exe + " " + PreflightArg);
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add(PreflightArg);
            using var p = Process.Start(psi)!;
            if (!p.WaitForExit(timeout))
            {
                try { p.Kill(); } catch (Exception) { }
                return new PreflightResult(null, true, null);
            }
            return new PreflightResult(p.ExitCode, false, null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            return new PreflightResult(null, false, ex.Message);
        }
    }

    /// <summary>The proof that a file passed its checks, handed from PrepareApply to StartApply.</summary>
    public sealed class ApplyToken
    {
        internal ApplyToken(string file) => File = file;
        internal string File { get; }
    }

    /// <summary>Verifies the pending file at the moment of use (record, hash, embedded version, preflight).</summary>
    public ApplyToken PrepareApply(string file, TimeSpan? timeout = null) => Prepare(file, timeout ?? PreflightTimeout, startup: false);

    /// <summary>How many start-up preflights may time out before the download counts as failed.</summary>
    private const int PreflightTimeoutCap = 3;

    /// <summary>
    /// The checks of PrepareApply. At start-up (<paramref name="startup"/>) a preflight that does not
    /// finish is counted in the file's .timeout marker, and the last one allowed fails the download;
    /// otherwise it only defers. A passing preflight clears the count.
    /// </summary>
    private ApplyToken Prepare(string file, TimeSpan timeout, bool startup)
    {
        if (AppController.IsDev) throw new InvalidOperationException(DevModeError);
        if (!Feed.On)
        {
            const string off = "this build does not install updates";
            throw new ApplyRefusedException("update not applied: " + off, off, false);
        }
        if (IsElevated)
            throw new ApplyRefusedException(ElevatedReason, ElevatedReason, false) { ReasonNote = Note.Of(ElevatedReason) };
        if (!_gate.Wait(0))
            throw new ApplyRefusedException("update not applied: busy", "a check or download is running; try again in a moment", true);
        try
        {
            if (VersionFromFile(file) is not { } version)
                throw new ApplyRefusedException($"update not applied: {file} is no update file", "it is not an update file", false);
            // A file is verified against the record of the folder it sits in; one elsewhere is no download of ours.
            string folder = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
            Packaging? found = null;
            foreach (var p in new[] { Packaging.SelfContained, Packaging.Framework })
                if (string.Equals(folder, Path.GetFullPath(UpdatesDirFor(p)).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    found = p;
            if (found is not { } packaging)
            {
                const string elsewhere = "the file is not in the updates folder";
                throw new ApplyRefusedException("update not applied: " + elsewhere, elsewhere, false);
            }
            var (text, sha, signed) = Record(packaging);
            string? mismatch = text != version.ToString() || string.IsNullOrEmpty(signed) || !string.Equals(sha, signed, StringComparison.OrdinalIgnoreCase)
                ? "the file was not checked against a signed manifest"
                : !File.Exists(file) || !string.Equals(HashOf(file), signed, StringComparison.OrdinalIgnoreCase)
                    ? "the file no longer matches the signed manifest"
                    : null;
            if (mismatch is not null)
            {
                // Never run: thrown away, so nothing offers it again.
                Discard(file);
                throw new ApplyRefusedException("update not applied: " + mismatch, mismatch, false);
            }
            var run = PreflightOverride ?? RunPreflight;
            bool timedOut = false;
            if (PreflightProblem(file, timeout, (f, t) => { var r = run(f, t); timedOut = r.TimedOut; return r; }, packaging) is { } problem)
            {
                if (timedOut)
                {
                    // Not the file's fault by itself: a busy machine. Only at start-up are the tries counted.
                    int count = startup ? TimeoutCount(file) + 1 : 0;
                    if (count < PreflightTimeoutCap)
                    {
                        if (startup) WriteMarker(file + ".timeout", count.ToString(CultureInfo.InvariantCulture));
                        throw new ApplyRefusedException("update deferred: " + problem, problem, true);
                    }
                    DeleteMarker(file + ".timeout");
                    problem = $"its start-up check did not finish {count} times";
                }
                MarkFailed(file, "preflight failed: " + problem);
                throw new ApplyRefusedException("update not applied: " + problem, problem, false);
            }
            DeleteMarker(file + ".timeout");
            return new ApplyToken(file);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Starts <c>file --apply-update target pid args...</c>; the apply waits for this process to end.</summary>
    public static void StartApply(ApplyToken token, string? target, IEnumerable<string> args)
    {
        string file = token.File;
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        psi.ArgumentList.Add(ApplyArg);
        psi.ArgumentList.Add(target ?? Environment.ProcessPath ?? "");
        psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        foreach (string a in args) psi.ArgumentList.Add(a);
        bool running;
        try
        {
            if (LaunchOverride is { } launch) running = launch(psi);
            else
            {
                TestGuard.CheckLaunch(string.Join(' ', psi.ArgumentList.Prepend(file)));
                using var p = Process.Start(psi) ?? throw new InvalidOperationException("the update process did not start");
                running = !p.WaitForExit(1500);
                if (!running)
                {
                    var failed = new UpdateStartException($"the update process exited right away (exit code {p.ExitCode})",
                        Note.Of("the update process exited right away (exit code {code})", ("code", p.ExitCode)));
                    MarkFailed(file, failed.Message);
                    throw failed;
                }
            }
        }
        catch (InvalidOperationException ex) when (ex is not UpdateStartException)
        {
            MarkFailed(file, ex.Message);
            throw;
        }
        if (!running)
        {
            const string message = "the update process exited right away";
            MarkFailed(file, message);
            throw new UpdateStartException(message, Note.Of(message));
        }
    }

    /// <summary>PrepareApply and StartApply in one; <paramref name="timeout"/> is the preflight's (longer at start-up).</summary>
    public void LaunchApply(string file, string target, IEnumerable<string> args, TimeSpan? timeout = null)
        => StartApply(Prepare(file, timeout ?? StartupPreflightTimeout, startup: true), target, args);

    private static int TimeoutCount(string file)
    {
        try { return int.TryParse(File.ReadLines(file + ".timeout").FirstOrDefault()?.Trim(), out int n) ? n : 0; }
        catch (IOException) { return 0; }
    }

    private static void WriteMarker(string path, string text)
    {
        try { TestGuard.Check(path); File.WriteAllText(path, text + "\n"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn($"update: could not write {Path.GetFileName(path)}: {e.Message}"); }
    }

    private static void DeleteMarker(string path)
    {
        try { if (File.Exists(path)) { TestGuard.Check(path); File.Delete(path); } }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn($"update: could not remove {Path.GetFileName(path)}: {e.Message}"); }
    }

    /// <summary>
    /// <c>Clink.exe --apply-update TARGET PID [args]</c>, run from the downloaded file: waits for the
    /// old process to end, copies itself over TARGET (retrying while it is locked) and starts it
    /// with the remaining arguments. Returns the process exit code.
    /// </summary>
    public static int RunApplyUpdate(string[] args)
    {
        int at = Array.IndexOf(args, ApplyArg);
        if (at < 0 || args.Length < at + 3) return 2;
        string target = args[at + 1];
        string self = Environment.ProcessPath ?? "";
        if (IsElevated)
        {
            Log.Warn("update: " + ElevatedReason);
            return 3;
        }
        // Opened only once the refusal is past, so a refused apply writes nothing anywhere.
        Log.Init(Settings.Dir, Log.CliFile);
        try
        {
            if (int.TryParse(args[at + 2], NumberStyles.None, CultureInfo.InvariantCulture, out int pid))
            {
                try
                {
                    using var old = Process.GetProcessById(pid);
                    old.WaitForExit(TimeSpan.FromSeconds(30));
                }
                catch (ArgumentException) { }
            }
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.Copy(self, target, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 40) { Thread.Sleep(250); }
            }
            // The download is marked applied, so the next start of either packaging clears it away.
            try { File.WriteAllBytes(self + ".installed", []); } catch (IOException) { }
            var psi = new ProcessStartInfo(target) { UseShellExecute = false };
            foreach (string a in args.Skip(at + 3)) psi.ArgumentList.Add(a);
            TestGuard.CheckLaunch(target);
            Process.Start(psi)?.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("update: apply failed", ex);
            return 1;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>An apply that was refused before anything started: the reason (English, for the log and the marker) and whether it is only put off.</summary>
    public sealed class ApplyRefusedException(string message, string reason, bool deferred) : Exception(message)
    {
        public string Reason { get; } = reason;
        public bool Deferred { get; } = deferred;
        /// <summary>The reason in the user's language, when there is one.</summary>
        public Note? ReasonNote { get; init; }
    }

    /// <summary>A download that ran out of time: which limit it hit, in the user's words.</summary>
    private sealed class DownloadTimeoutException(Note note) : TimeoutException(note.English)
    {
        public Note Note { get; } = note;
    }

    private static double Seconds(TimeSpan t) => t.TotalSeconds;

    /// <summary>The update process could not be started or ended at once; the message stays English.</summary>
    public sealed class UpdateStartException(string message, Note? userNote) : InvalidOperationException(message)
    {
        public Note? UserNote { get; } = userNote;
    }
}
