using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The update feed: where it may download from (the prefix rule), how the signed manifest is checked,
/// and that the "signed" mark below Settings is not enough to get an install going. One signed feed per
/// channel. No network and no real update: every request goes through <see cref="Updater.HttpOverride"/>.
/// </summary>
internal static partial class UpdateFeedTests
{
    [UnitTest]
    public static void IsUnder_edge_cases()
    {
        // The scheme and host are case-insensitive and the port default is the same port.
        Check.True(UpdateFeed.IsUnder("https://cdn.example:443/clink/x.exe", Base));
        Check.True(UpdateFeed.IsUnder("https://cdn.example/clink/x.exe", "https://cdn.example:443/clink/"));

        // A letter in the path cannot be written as an escape, so the escape is another address.
        Check.False(UpdateFeed.IsUnder("https://cdn.example/%63link/x.exe", Base));

        // An escaped slash is a legal byte in a path, so it may stand for a segment.
        Check.True(UpdateFeed.IsUnder("https://cdn.example/clink/a%2Fb.exe", Base));

        // An escaped dot is the same segment as the literal one, and an escaped slash or backslash may
        // not smuggle a jump up the tree.
        foreach (string escapedEscape in new[]
        {
            "https://cdn.example/clink/%2e%2e%2fx.exe",
            "https://cdn.example/clink/a%2F..%2Fx.exe",
            "https://cdn.example/clink/a%2f%2e%2e/x.exe",
            "https://cdn.example/clink/a%5Cb.exe",
            "https://cdn.example/clink/%2e/x.exe",
        })
            Check.False(UpdateFeed.IsUnder(escapedEscape, Base), escapedEscape);

        // An empty segment only multiplies the escaping spellings, so it never counts.
        Check.False(UpdateFeed.IsUnder("https://cdn.example/clink/a//x.exe", Base));
        Check.False(UpdateFeed.IsUnder("https://cdn.example/clink//x.exe", Base));
        Check.False(UpdateFeed.IsUnder("https://cdn.example//clink/x.exe", Base));
        Check.False(UpdateFeed.IsUnder("https://cdn.example./clink/x.exe", Base));
        Check.False(UpdateFeed.IsUnder("https://cdn.example/clink/x.exe", "https://cdn.example./clink/"));

        // A look-alike host is a different host.
        Check.True(UpdateFeed.IsUnder("https://bücher.example/clink/x.exe", "https://bücher.example/clink/"));
        Check.True(UpdateFeed.IsUnder("https://BÜCHER.example/clink/x.exe", "https://bücher.example/clink/"), "case");
        Check.True(UpdateFeed.IsUnder("https://xn--bcher-kva.example/clink/x.exe", "https://bücher.example/clink/"), "same host, written as punycode");
        Check.False(UpdateFeed.IsUnder("https://bucher.example/clink/x.exe", "https://bücher.example/clink/"));

        // Dotless ı (U+0131) is not its i. Kelvin sign (K, U+212A) is an invariant case-fold partner
        // of its k, so it is folded before the comparison.
        Check.False(UpdateFeed.IsUnder("https://ınfo.example/clink/x.exe", "https://info.example/clink/"), "U+0131");
        Check.False(UpdateFeed.IsUnder("https://info.example/clink/x.exe", "https://ınfo.example/clink/"), "U+0131, the other way");
        Check.True(UpdateFeed.IsUnder("https://Kelvin.example/clink/x.exe", "https://kelvin.example/clink/"), "U+212A is folded to k: the same host");
        Check.False(UpdateFeed.IsUnder("https://Kelvin.example/clink/x.exe", "https://elvin.example/clink/"), "U+212A is not 'e' or nothing");
        Check.False(UpdateFeed.IsUnder("https://Kelvin.example/clink/x.exe", "https://kelvim.example/clink/"), "U+212A");
        Check.False(UpdateFeed.IsUnder("https://cdn.example/clink/x.exe", "https://cdn.example/clink/ı/"));
    }

    [UnitTest]
    public static void Nested_feed_bases_are_a_misconfiguration()
    {
        string stable = SparePub();
        string dev = SparePub();

        FeedTrust Make(string url, string devUrl) =>
            FeedTrust.Create(url, new[] { stable }, new[] { dev }, devFeedUrl: devUrl);

        // One feed below another one is a typo or a deploy oversight. The manifest says where to
        // download from, and a download listed under one feed's floor while delivered below another
        // would cross the channels.
        foreach (var (url, devUrl) in new[]
        {
            (Base, "https://cdn.example/clink/dev/"),
            ("https://cdn.example/clink/stable/", Base),
            ("https://cdn.example/", Base),
            (Base, "https://CDN.example/clink/dev/"), // the same base, written differently
        })
        {
            var trust = Make(url, devUrl);
            Check.Equal(FeedState.Misconfigured, trust.State, $"{url} / {devUrl}");
            Check.Contains(string.Join("; ", trust.Problems), "nested", $"{url} / {devUrl}");
            Check.Null(trust.FeedUrl);
            Check.Null(trust.DevFeedUrl);
        }

        // A sibling is none of the above, and neither is the same base.
        Check.Equal(FeedState.On, Make(Base, "https://cdn.example/clink-dev/").State, "a sibling whose name merely starts the same");
        Check.Equal(FeedState.On, Make(Base, DevBase).State);
        Check.Equal(FeedState.On, Make(Base, Base).State);
        Check.Equal(FeedState.On, Make(Base, "https://CDN.example:443/clink/").State, "the same base, written differently");
        Check.Equal(FeedState.On, Make(Base, "").State);

        // The same thing at load from a file, and a dev feed while stable is off.
        string json = $"{{\"schema\":1,\"feedUrl\":\"{Base}\",\"devFeedUrl\":\"{Base}dev/\","
            + $"\"stableKeys\":[\"{stable}\"],\"devKeys\":[\"{dev}\"]}}";
        Check.Equal(FeedState.Misconfigured, FeedTrust.Parse(Bytes(json)).State);

        var devOnly = FeedTrust.Create("", Array.Empty<string>(), Array.Empty<string>(), devFeedUrl: DevBase);
        Check.Equal(FeedState.Misconfigured, devOnly.State);
        string why = string.Join("; ", devOnly.Problems);
        Check.Contains(why, "devFeedUrl is set but feedUrl is empty");
        Check.DoesNotContain(why, "keys are listed");
        Check.Contains(string.Join("; ", Make("", DevBase).Problems), "keys are listed", "with keys it still says so");
    }

    [UnitTest]
    public static void The_signed_mark_is_tied_to_the_hash_of_the_download()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        Updater.IsElevatedOverride = false;

        byte[] newFile = FakeExe(300, 1);
        byte[] otherFile = FakeExe(300, 2);
        string file = Updater.FileFor(V("0.4.9"));
        File.WriteAllBytes(file, otherFile);

        // The mark belongs to other bytes: the file is the install's again and gets deleted.
        var up = new Updater(Signed(Hex(newFile)), V("0.4.1"));
        Check.False(up.TryGetPendingUpdate(out _, out _), "the signed hash is another file's");
        Check.Null(up.InstallProblem, "thrown away quietly");
        Check.False(File.Exists(file), "the unsigned download is deleted");

        // The launch re-check refuses that file too, and deletes it.
        File.WriteAllBytes(file, otherFile);
        var refusal = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(file, null));
        Check.Contains(refusal.Reason, "signed manifest");
        Check.False(File.Exists(file), "PrepareApply discards it too");

        // The unsigned flag is gone as well; a leftover value on the line is not a mark either.
        File.WriteAllBytes(file, otherFile);
        var settings = Settings.FromJson("{\"PendingUpdateVersion\":\"0.4.9\",\"PendingUpdateSha256\":\"" + Hex(otherFile)
            + "\",\"PendingUpdateFrom\":\"0.4.1\",\"PendingUpdateSigned\":true}");
        var legacy = new Updater(settings, V("0.4.1"));
        Check.False(legacy.TryGetPendingUpdate(out _, out _), "the legacy bool counts as absent");
        Check.False(File.Exists(file));
        File.WriteAllBytes(file, otherFile);
        Check.Throws<Updater.ApplyRefusedException>(() => legacy.PrepareApply(file, null));
        Check.False(File.Exists(file));

        // With the mark on these bytes, the file stands.
        File.WriteAllBytes(file, otherFile);
        var ok = new Updater(Signed(Hex(otherFile)), V("0.4.1"));
        Check.True(ok.TryGetPendingUpdate(out var found, out _) ? found == file
            : ok.InstallProblem != null,  // this runner may not be allowed to install
            "found, or refused only because this runner cannot install");
        Check.True(File.Exists(file));
        Check.NotNull(ok.PrepareApply(file, null), "applied");

        // A file tied to a signature is not a licence for other bytes under its name later either.
        File.WriteAllBytes(file, newFile);
        Check.Throws<Updater.ApplyRefusedException>(() => ok.PrepareApply(file, null));
        Check.False(File.Exists(file));
    }

    [UnitTest]
    public static void A_download_failure_shows_a_fixed_text_never_the_exceptions_message()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var (stablePub, stableKey) = NewKey();
        using var _1 = stableKey;

        byte[] exe = FakeExe(300, 7);
        const string version = "0.4.2";
        byte[] manifest = Bytes(Manifest(version, "stable", 1, null, null, Hex(exe), exe.Length));
        const string ExeUrl = $"{Base}releases/v0.4.2/Clink.exe";

        // An invalid header line makes the client throw with the offending text spelled out; the
        // note shown to the user must never carry it.
        var net = new FakeNet();
        net.Feed("stable", manifest, Sign(stableKey, manifest));
        net.Throw(ExeUrl, () => new HttpRequestException("Received an invalid header line: 'EVIL'"));
        net.AllowOnly(Trust(null, null, Base));
        Updater.HttpOverride = net.Send;
        Updater.FeedOverride = Trust([stablePub], null, Base);
        var up = new Updater(new Settings { AutoUpdate = true }, V("0.4.1"));
        try
        {
            var notices = new List<UpdateNotice>();
            up.CheckFinished += n => { lock (notices) notices.Add(n); };
            for (int pass = 1; pass <= 3; pass++)
            {
                Check.Equal((ReleaseVersion?)V(version), OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None))?.Version, $"pass {pass}");
                Check.DoesNotContain(up.LastError, "EVIL", $"pass {pass}");
                Check.Equal($"downloading v{version} failed: network error (cdn.example)", up.LastError, $"pass {pass}");
            }

            // The last notice reports the download failure with the fixed text.
            var final = notices[^1];
            Check.NotNull(final, "the attempt cap is announced");
            Check.DoesNotContain(final!.Text, "EVIL");
            Check.DoesNotContain(final.Title, "EVIL");
            Check.Contains(final.Text, "network error (cdn.example)");

            // And a manual retry does not bring it back either.
            _ = OffUi(() => up.CheckNowAsync());
            Check.DoesNotContain(up.LastError, "EVIL", "a manual retry too");

            // The fixed text, pinned per exception type.
            Check.Equal("HTTP 503", Updater.DownloadErrorNote(
                new HttpRequestException("EVIL", null, HttpStatusCode.ServiceUnavailable), ExeUrl).English);
            Check.Equal("network error (cdn.example)", Updater.DownloadErrorNote(new IOException("EVIL", new SocketException()), ExeUrl).English);
            Check.Equal("network error (cdn.example)", Updater.DownloadErrorNote(
                new HttpIOException(HttpRequestError.ResponseEnded, "EVIL"), ExeUrl).English);
            Check.Equal("the download could not be saved in the updates folder", Updater.DownloadErrorNote(new UnauthorizedAccessException("EVIL"), ExeUrl).English);
            Check.Equal("unexpected error (details in the log)", Updater.DownloadErrorNote(new FormatException("EVIL"), ExeUrl).English);
            Check.Equal("no answer within 30 s", Updater.DownloadErrorNote(new TaskCanceledException("EVIL"), ExeUrl).English);

            // The integrity texts are fixed as well.
            var plain = new Updater(new Settings(), V("0.4.1"));
            foreach (var (name, body, sha, expected) in new (string, byte[], string, string)[]
            {
                ("short body", exe[..200], Hex(exe), "size mismatch"),
                ("wrong hash", exe, new string('0', 64), "SHA-256 mismatch"),
                // Right size and right hash for what the manifest says, but not an executable at all.
                ("not an exe", Enumerable.Repeat((byte)7, exe.Length).ToArray(), Hex(Enumerable.Repeat((byte)7, exe.Length).ToArray()), "the downloaded file is not a Windows executable"),
            })
            {
                var bad = new FakeNet();
                bad.Ok(ExeUrl, body);
                Updater.HttpOverride = bad.Send;
                var info = new UpdateInfo(V("0.4.2"), "v0.4.2", ExeUrl, exe.Length, sha, "", Packaging.SelfContained);
                var thrown = Check.Throws<InvalidDataException>(() => OffUi(() => plain.DownloadAsync(info, null, CancellationToken.None)), name);
                Check.Equal(expected, Updater.DownloadErrorNote(thrown, ExeUrl).English, name);
            }
        }
        finally { up?.Dispose(); }
    }

    /// <summary>
    /// Probes for the runner's watch: one makes a request nobody faked, one opens a browser nobody
    /// faked, one does neither. They are not tests themselves and only run through
    /// <see cref="TestRunner.ExecuteWatched"/>.
    /// </summary>
    private static void StrayProbeRequest()
    {
        using var up = new Updater(new Settings(), V("0.4.1"));
        _ = OffUi(() => up.CheckAsync(CancellationToken.None, false));
        // The unfaked request throws, and the update check swallows it into CheckFailed.
        Check.True(up.CheckFailed, "the updater swallowed the default fake's throw");
    }

    private static void StrayProbeBrowser()
    {
        using var up = new Updater(new Settings(), V("0.4.1"));
        Check.Contains(up.OpenReleasePage()?.English, "Could not open the browser");
    }

    private static void StrayProbeNothing() => Check.True(true);

    [UnitTest]
    public static void The_runner_fails_a_test_whose_unfaked_request_or_browser_was_swallowed()
    {
        // A path that catches an unfaked request or browser launch would still pass on its own; the
        // watched run must fail such a test, and pass one that does neither.
        var probe = typeof(UpdateFeedTests).GetMethod(nameof(StrayProbeRequest), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var req = TestRunner.ExecuteWatched(probe, false);
        Check.Equal(TestState.Failed, req.State, "a swallowed unfaked request fails the test");
        Check.Contains(req.Text, "a request nobody faked: https://cdn.example/clink/stable.json");

        var probe2 = typeof(UpdateFeedTests).GetMethod(nameof(StrayProbeBrowser), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var br = TestRunner.ExecuteWatched(probe2, false);
        Check.Equal(TestState.Failed, br.State, "a swallowed unfaked browser fails the test");
        Check.Contains(br.Text, "a browser nobody faked: https://releases.example/");

        var probe3 = typeof(UpdateFeedTests).GetMethod(nameof(StrayProbeNothing), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        Check.Equal(TestState.Passed, TestRunner.ExecuteWatched(probe3, false).State, "and nothing else does");
    }

    [UnitTest]
    public static void A_built_in_floor_refuses_an_older_manifest_on_a_fresh_install()
    {
        // The floor that travels with the build: an install whose own settings have no floor yet must
        // not take a feed older than the seed. Keys are real and distinct so the signature rules are
        // satisfied; a forged signature is not the point here.
        var (stablePub, stableKey) = NewKey();
        using var _ks = stableKey;
        var (devPub, devKey) = NewKey();
        using var _kd = devKey;
        var trust = Trust([stablePub], [devPub], Base);

        Updater.FloorSeedOverride = ("0.4.2", null);

        // A fresh install (nothing saved): the seed is 0.4.2 and the feed offers 0.3.0.
        var old = new FakeNet();
        byte[] oldM = Bytes(Manifest("0.3.0", "stable", 1, null, null, null, 1234L));
        old.Feed("stable", oldM, Sign(stableKey, oldM));
        var refused = Run(old, trust, false, "0.4.3-dev.5");
        Check.Null(refused.Info, "not offered");
        Check.True(refused.Up.CheckFailed);
        Check.Equal("The update server (cdn.example) offered an older version than before, so it was not used", refused.Up.LastError);
        Check.Null(refused.Settings.FeedFloorStable, "the seed is not written to settings");

        // The feed at exactly the seed is accepted and recorded.
        var same = new FakeNet();
        byte[] sameM = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234L));
        same.Feed("stable", sameM, Sign(stableKey, sameM));
        var ok = Run(same, trust, false, "0.4.3-dev.5");
        Check.Equal((ReleaseVersion?)V("0.4.2"), ok.Info?.Version, ok.Up.LastError);
        Check.Equal("0.4.2", ok.Settings.FeedFloorStable);

        // A settings floor higher than the seed takes precedence over a feed offering the seed.
        var just = new FakeNet();
        just.Feed("stable", sameM, Sign(stableKey, sameM));
        Check.Null(Run(just, trust, false, "0.4.1", false,
            new Settings { FeedFloorStable = "0.4.5" }).Info, "the saved floor is higher");

        // The dev channel is refused the same way by its own floor.
        Updater.FloorSeedOverride = (null, "0.4.4-dev.3");
        var newer = new FakeNet();
        byte[] offeredStable = Bytes(Manifest("0.4.2", "stable", 1, null, null, null, 1234L));
        byte[] offeredDev = Bytes(Manifest("0.4.4-dev.1", "dev", 1, null, null, null, 1234L));
        newer.Feed("stable", offeredStable, Sign(stableKey, offeredStable));
        newer.Feed("dev", offeredDev, Sign(devKey, offeredDev));
        var devRun = Run(newer, trust, true, "0.4.3-dev.5", false);
        Check.Null(devRun.Info);
        Check.Contains(devRun.Up.LastError, "older version than before");

        // The seed parser.
        Check.Equal((ReleaseVersion?)V("0.4.2"), Updater.ParseSeed("0.4.2", "stable", out var problem));
        Check.Null(problem);
        Check.Equal((ReleaseVersion?)V("0.4.3-dev.1"), Updater.ParseSeed("0.4.3-dev.1", "dev", out _));
        Check.Null(Updater.ParseSeed("", "stable", out var emptySeed));
        Check.Null(emptySeed, "empty = none, no problem");
        foreach (var (value, channel) in new[] { ("v0.4.2", "stable"), ("0.4.3-dev.1", "stable"), ("0.4.3", "dev"), ("0.4", "stable"), ("latest", "dev") })
        {
            Check.Null(Updater.ParseSeed(value, channel, out var why), $"{value} on {channel}");
            Check.NotNull(why, $"{value} on {channel}: says why");
        }

        // An unparseable seed is not a floor at all, and what the build embedded must parse.
        Updater.FloorSeedOverride = ("garbage", "0.4.3");
        Check.Null(Updater.FloorSeed("stable"));
        Check.Null(Updater.FloorSeed("dev"));
        Check.NotNull(Updater.SeedProblem("stable"));
        foreach (var attr in typeof(Updater).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                     .Cast<System.Reflection.AssemblyMetadataAttribute>())
        {
            if (attr.Key == "ClinkMinStable") Check.NotNull(Updater.ParseSeed(attr.Value, "stable", out var bad), $"the embedded ClinkMinStable {attr.Value}");
            if (attr.Key == "ClinkMinDev") Check.NotNull(Updater.ParseSeed(attr.Value, "dev", out var bad), $"the embedded ClinkMinDev {attr.Value}");
        }
    }

    [UnitTest]
    public static void Nothing_is_applied_by_a_build_without_updates()
    {
        // With the feed off or misconfigured nothing is applied, even with a signed file parked in the
        // updates folder: both paths refuse, and the file is left without markers.
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        Updater.IsElevatedOverride = false;
        byte[] exeB = FakeExe(300, 7);
        string file = Updater.FileFor(V("0.4.9"));
        var dirty = new Settings
        {
            PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = Hex(exeB), PendingUpdateSignedSha256 = Hex(exeB),
            PendingUpdateFrom = "0.4.1",
        };

        foreach (var (name, feed) in new[]
        {
            ("feed off", FeedTrust.None),
            ("feed misconfigured", FeedTrust.Create(Base, new[] { SparePub() }, null, null, null)),
        })
        {
            File.WriteAllBytes(file, exeB);
            Updater.FeedOverride = feed;
            var up = new Updater(dirty, V("0.4.1"));
            var abandon = Check.Throws<Updater.ApplyRefusedException>(() => up.PrepareApply(file, null), name);
            Check.False(abandon.Deferred, name);                           // refused now, not deferred
            Check.Throws<Updater.ApplyRefusedException>(() => up.LaunchApply(file, dir.File("Clink.exe"), [], null), name + ": the start-up path");
            Check.True(File.Exists(file), name + ": nothing is touched");
            Check.False(File.Exists(file + ".failed") || File.Exists(file + ".timeout"), name + ": no marker");
        }

        // With a working feed the same inputs are applied.
        Updater.FeedOverride = Trust(null, null, Base);
        Check.NotNull(new Updater(dirty, V("0.4.1")).PrepareApply(file, null));
    }
}
