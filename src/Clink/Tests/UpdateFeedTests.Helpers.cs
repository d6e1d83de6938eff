using System.Security.Cryptography;
using System.Text;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// What the update feed tests share: the two feed bases, throwaway signing keys, manifests written
/// the way the feed publishes them, and one check run against a fake network.
/// </summary>
internal static partial class UpdateFeedTests
{
    /// <summary>The stable feed's base; the FakeNet's default hosts are this one's and DevBase's.</summary>
    private const string Base = "https://cdn.example/clink/";
    private const string DevBase = "https://dl-dev.example/clink-dev/";

    private static ReleaseVersion V(string text) => ReleaseVersion.Parse(text) ?? default;

    private static byte[] Bytes(string text) => new UTF8Encoding(false).GetBytes(text);

    /// <summary>A P-256 key and its public half as feed.json lists it (Base64 SubjectPublicKeyInfo).</summary>
    private static (string Pub, ECDsa Key) NewKey()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), key);
    }

    /// <summary>The public half of a key nobody signs with.</summary>
    private static string SparePub()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>The signature file's text: the 64-byte P1363 ECDSA signature over the exact bytes, Base64.</summary>
    private static string Sign(ECDsa key, byte[] data) => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));

    /// <summary>
    /// A feed trusting these keys at <paramref name="feedBase"/> (a channel given no key gets a
    /// spare one, so the feed is on). It becomes the updater's feed at once.
    /// </summary>
    private static FeedTrust Trust(IEnumerable<string>? stable, IEnumerable<string>? dev, string feedBase = Base)
    {
        var trust = FeedTrust.Create(feedBase, stable ?? new[] { SparePub() }, dev ?? new[] { SparePub() });
        Updater.FeedOverride = trust;
        return trust;
    }

    /// <summary>
    /// A manifest as the feed publishes it. The exe sits under the feed's releases folder unless
    /// <paramref name="url"/> or <paramref name="exeUrl"/> says otherwise ("" leaves the exe out);
    /// "" for <paramref name="published"/> leaves the time out.
    /// </summary>
    private static string Manifest(string version, string channel = "stable", int sequence = 1, string? notes = null,
        string? url = null, string? sha256 = null, long size = 1234, bool installer = true, string installerFile = "",
        string? minRuntime = null, int minSeq = 1, bool withPublished = true,
        string? exeUrl = null, string? exeSha = null, long? exeSize = null, string? published = null, string? tag = null)
    {
        string sha = exeSha ?? sha256 ?? new string('a', 64);
        string exe = exeUrl ?? url ?? $"{Base}releases/v{version}/Clink.exe";
        var assets = new List<string>();
        if (exe.Length > 0)
            assets.Add($"\"exe\":{{\"url\":\"{exe}\",\"size\":{exeSize ?? size},\"sha256\":\"{sha}\"}}");
        if (installer)
            assets.Add("\"installer\":{\"url\":\"https://cdn.example/clink/releases/Clink-Setup.exe\"," +
                       $"\"size\":{size},\"sha256\":\"{sha}\"{(installerFile.Length > 0 ? $",\"file\":\"{installerFile}\"" : "")}}}");
        string when = published ?? (withPublished ? "2026-10-01T00:00:00Z" : "");
        var fields = new List<string>
        {
            "\"schema\": 1",
            $"\"channel\": \"{channel}\"",
            $"\"version\": \"{version}\"",
            $"\"tag\": \"{tag ?? "v" + version}\"",
            $"\"sequence\": {sequence}",
            $"\"minSequence\": {minSeq}",
        };
        if (when.Length > 0) fields.Add($"\"published\": \"{when}\"");
        fields.Add($"\"notesUrl\": \"{notes ?? $"{Base}releases/v{version}/notes.txt"}\"");
        if (minRuntime is not null) fields.Add($"\"minRuntime\": \"{minRuntime}\"");
        fields.Add("\"assets\": { " + string.Join(", ", assets) + " }");
        return "{\n  " + string.Join(",\n  ", fields) + "\n}\n";
    }

    /// <summary>Runs an async updater call on a pool thread, as the app does, and waits for it.</summary>
    private static T OffUi<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    /// <summary>
    /// One check of <paramref name="trust"/> through <paramref name="net"/>, from an installed
    /// version, on the dev channel when <paramref name="includeDev"/>; a manual check or a
    /// background pass. Only the check: automatic downloads are off, so the requests are the feed's.
    /// </summary>
    private static Result Run(FakeNet net, FeedTrust trust, bool includeDev = false, string installed = "0.4.1", bool manual = false,
        Settings? settings = null, CancellationToken ct = default)
    {
        Updater.HttpOverride = net.Send;
        Updater.FeedOverride = trust;
        settings ??= new Settings();
        settings.UseDevBuilds = includeDev;
        settings.AutoUpdate = false;
        var up = new Updater(settings, V(installed));
        var info = OffUi(() => manual ? up.CheckAsync(ct, force: true) : up.RunBackgroundPassAsync(ct));
        return new Result(info, up, settings);
    }

    /// <summary>
    /// A dev-channel check with the current feed that fails with <paramref name="error"/>, offers
    /// nothing, and leaves the floors it could verify.
    /// </summary>
    private static void Fail1(string name, FakeNet net, string error, string? stableFloor, string? devFloor, string installed)
    {
        var r = Run(net, Updater.FeedOverride!, true, installed);
        Check.Null(r.Info, name);
        Check.True(r.Up.CheckFailed, name + ": the check failed");
        Check.True(r.Up.LastError?.StartsWith(error, StringComparison.Ordinal) == true, $"{name}: {r.Up.LastError}");
        Check.Equal(stableFloor, r.Settings.FeedFloorStable, name);
        Check.Equal(devFloor, r.Settings.FeedFloorDev, name);
    }

    /// <summary>Settings with a pending 0.4.9 whose recorded and signed hash is <paramref name="sha"/>.</summary>
    private static Settings Signed(string sha) => new()
    {
        PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = sha, PendingUpdateSignedSha256 = sha, PendingUpdateFrom = "0.4.1",
    };

    /// <summary>Whether the CI expectation check refuses this feed.</summary>
    private static bool Expecting(FeedTrust trust, string? expect, string? stableUrl, string? devUrl)
    {
        try
        {
            CheckCiExpectation(trust, expect!, stableUrl!, devUrl!);
            return false;
        }
        catch (TestFailure)
        {
            return true;
        }
    }

    /// <summary>The tray's sentence for an update found whose download failed (MainWindow's wording).</summary>
    private static Note FoundButNote(UpdateInfo? info, Note? why)
        => Note.Of("Update v{version} found, but {reason} - opening the release page",
            ("version", Note.Ltr(info?.Version.ToString() ?? "")), ("reason", why?.WithoutFinalPeriod()));
}
