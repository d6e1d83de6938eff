/*
 * Runs the updater's full check-and-apply cycle through its static test seams. A FakeNet answers
 * requests through Updater.HttpOverride, and a trust setup in Updater.FeedOverride decides which
 * feed bases and signing keys count. Updater.SendObserver records each URL that is actually sent,
 * so the test can compare it with what the fake network was asked. The tests cover every mix of
 * base layout, channel, trigger and outcome, then a manual versus a background check, size caps on
 * the manifest and its signature, timeouts for stalled headers and bodies, the ignored legacy
 * repository setting, and cancellation. These overrides are static, so each test sets the ones it
 * relies on before it builds an Updater or calls Run.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Clink.Services;

namespace Clink.Tests;

internal static partial class UpdateFeedTests
{
    // ── the cycles: the full app-level check & apply, over the test seams ──
    [UnitTest]
    public static void Full_check_cycles_only_ever_talk_to_the_feed_hosts()
    {
        // The list gathers every URL the send hook sees across all scenarios. It is locked both
        // here and when it is read back, because the hook may run on whichever thread performs the
        // send.
        var observed = new List<string>();
        Updater.SendObserver = url => { lock (observed) observed.Add(url); };

        // The four nested loops give 2 × 2 × 2 × 5 = 40 scenarios. Each one gets its own temp
        // directory, keys, trust and fake network.
        foreach (var twoBases in new[] { false, true })
        foreach (var dev in new[] { false, true })
        foreach (var manual in new[] { false, true })
        foreach (var outcome in new[] { "offer", "up to date", "unreachable", "bad signature",
                                        "download failure" })
        {
            // Builds a label such as "two bases, dev channel, manual, offer", so that a failed
            // check names the exact combination.
            var scenario = $"{(twoBases ? "two bases" : "one base")}, {(dev ? "dev" : "stable")} channel, " +
                           $"{(manual ? "manual" : "background")}, {outcome}";
            using var dir = new TempDir();
            // Downloads go into this scenario's temp directory, which is where Updater.FileFor is
            // expected to point for the "offer" case.
            Updater.UpdatesDirOverride = dir.File("updates");

            var (stableKid, stableKey) = NewKey();
            var (devKid, devKey) = NewKey();
            // The third key is never put in the trust. The "bad signature" case signs the manifest
            // with it.
            var (_, oldKey) = NewKey();
            using (stableKey)
            using (devKey)
            using (oldKey)
            {
                // In the two-base layout, TwoBases is given DevBase. In the one-base layout, both
                // channels use Base. Either way, BaseFor then gives each channel's base.
                var trust = twoBases
                    ? TwoBases(new[] { stableKid }, new[] { devKid }, DevBase)
                    : Trust(new[] { stableKid }, new[] { devKid }, Base);
                var stable = trust.BaseFor("stable");
                var dev2 = trust.BaseFor("dev");
                var feed = dev ? dev2 : stable;

                var file = FakeExe();
                var offered = dev ? "0.4.3-dev.2" : "0.4.2";
                // For "up to date", the running version equals the offer, so nothing is newer.
                // Otherwise the app runs one step below the offer, for example 0.4.3-dev.1 against
                // an offered 0.4.3-dev.2 on the dev channel.
                var current = outcome == "up to date" ? offered : dev ? "0.4.3-dev.1" : "0.4.1";
                var url = feed + "releases/v" + offered + "/Clink.exe";
                // The manifest carries the fake executable's SHA-256 and length, so the download
                // can be checked. The Replace moves the default installer URL onto the feed base,
                // which keeps every URL in the manifest under a configured base.
                byte[] Manifest(string off, string channel, int seq) =>
                    Bytes(UpdateFeedTests.Manifest(off, channel, seq, notes: null, url: url,
                        sha256: Hex(file), size: file.Length, installerFile: "",
                        minSeq: 1).Replace("https://cdn.example/clink/releases/Clink-Setup.exe",
                        feed + "releases/Clink-Setup.exe"));
                var json = Manifest(offered, dev ? "dev" : "stable", 1);

                // What the "network" says back.
                var net = new FakeNet();
                // For "unreachable", no feed is registered on the fake network at all.
                if (outcome != "unreachable")
                {
                    // The manifest is signed with the untrusted oldKey only for "bad signature".
                    // Otherwise it is signed with the key trusted for its channel.
                    net.FeedAt(feed, dev ? "dev" : "stable", json,
                        Sign(outcome == "bad signature" ? oldKey : dev ? devKey : stableKey, json));
                    if (dev)    // a device on the dev channel also reads the stable feed
                    {
                        // Gives the stable read a correctly signed stable manifest, so that a dev
                        // scenario's outcome depends on the dev feed's answer.
                        var stableJson = Bytes(UpdateFeedTests.Manifest("0.4.1", "stable", 1, notes: null,
                                url: stable + "releases/v0.4.1/Clink.exe",
                                sha256: null, size: 1234, installerFile: "", minSeq: 1)
                                .Replace("https://cdn.example/clink/releases/Clink-Setup.exe",
                                    stable + "releases/Clink-Setup.exe"));
                        net.FeedAt(stable, "stable", stableJson, Sign(stableKey, stableJson));
                    }
                }
                if (outcome == "download failure") net.Status(url, (int)HttpStatusCode.ServiceUnavailable);
                else net.Ok(url, file);
                net.AllowOnly(trust);
                Updater.HttpOverride = net.Send;
                Updater.FeedOverride = trust;

                // The observed list grows across all scenarios, so only the entries after this
                // mark belong to the current one.
                var mark = observed.Count;
                using var up = new Updater(new Settings { AutoUpdate = true, UseDevBuilds = dev }, V(current));
                // OffUi drives the async call. A manual check uses CheckNowAsync, and a background
                // check uses RunBackgroundPassAsync with no cancellation.
                var info = OffUi(() => manual ? up.CheckNowAsync()
                                              : up.RunBackgroundPassAsync(CancellationToken.None));
                net.AssertNoStray();
                // Only ever the feed hosts — never GitHub.
                Check.False(net.AskedGitHub, scenario);
                Check.False(net.AskedSha256File, scenario);
                string[] mine;
                lock (observed) mine = observed.Skip(mark).ToArray();
                // Compares the full ordered sequence, so an extra, missing or reordered request
                // fails the scenario.
                Check.Equal(net.Asked.ToArray(), mine, scenario + ": the send hook saw exactly what the network was asked");
                // Every URL sent must start with one of the two channel bases, compared ordinally.
                foreach (var asked in mine)
                    Check.True(asked.StartsWith(stable, StringComparison.Ordinal) || asked.StartsWith(dev2, StringComparison.Ordinal),
                        scenario + ": " + asked + " is not under a configured feed base");

                switch (outcome)
                {
                    case "offer":
                        // LastError is added to the message so that a failed offer shows why it
                        // failed.
                        Check.Equal(V(offered), info?.Version, scenario + ": " + up.LastError);
                        Check.Null(up.LastError, scenario);
                        // A successful offer must leave the verified download at the path FileFor
                        // gives for the offered version.
                        Check.Equal(Updater.FileFor(V(offered)), up.PendingPath, scenario + ": downloaded and verified");
                        break;
                    case "up to date":
                        Check.Null(info, scenario);
                        Check.Null(up.LastError, scenario);
                        // Being up to date counts as a successful check, so CheckFailed stays
                        // false and nothing is pending.
                        Check.False(up.CheckFailed, scenario);
                        Check.Null(up.PendingPath, scenario);
                        break;
                    case "unreachable":
                        Check.Null(info, scenario);
                        Check.True(up.CheckFailed, scenario);
                        // Only the prefix is fixed. The detail inside the parentheses comes from
                        // the failure itself.
                        Check.True(up.LastError.StartsWith("Couldn't reach the update server (", StringComparison.Ordinal), scenario + ": " + up.LastError);
                        break;
                    case "bad signature":
                        Check.Null(info, scenario);
                        Check.True(up.CheckFailed, scenario);
                        Check.True(up.LastError.StartsWith("Couldn't verify the update server's answer (", StringComparison.Ordinal), scenario + ": " + up.LastError);
                        break;
                    default:  // a good offer, but the installer is down
                        Check.Equal(V(offered), info?.Version, scenario);
                        // The manifest was fetched and verified, so the check counts as
                        // successful. Only the download's error shows in LastError.
                        Check.False(up.CheckFailed, scenario + ": the check worked, the download did not");
                        Check.Equal("downloading v" + offered + " failed: HTTP 503", up.LastError, scenario);
                        Check.Null(up.PendingPath, scenario);
                        break;
                }
            }
        }
    }

    // "Check now" runs the same feed check as the background pass — the UI just
    // awaits it — and reports what it found.
    [UnitTest]
    public static void A_manual_check_runs_the_same_feed_check_right_away()
    {
        // The key is trusted only in FeedOverride. AllowOnly gets a trust with no keys and is used
        // only for the fake network's own request checks.
        var (kid, key) = NewKey();
        using (key)
        {
            var json = Bytes(UpdateFeedTests.Manifest("0.4.1", "stable", 1, notes: null, url: null,
                sha256: null, size: 1234, installerFile: "", minSeq: 1));
            var net = new FakeNet();
            net.Feed("stable", json, Sign(key, json));
            net.AllowOnly(Trust(null, null, Base));
            Updater.HttpOverride = net.Send;
            Updater.FeedOverride = Trust(new[] { kid }, null, Base);
            using var up = new Updater(new Settings(), V("0.4.1"));
            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            var background = net.Asked.ToArray();
            // A background pass asks for exactly the manifest and then its signature, in that
            // order.
            Check.Equal(new[] { Base + "stable.json", Base + "stable.json.sig" }, background);
            // The app runs 0.4.1, which is the version offered, so the manual check returns null.
            Check.Null(OffUi(() => up.CheckNowAsync()));            // the release is our own: nothing newer
            // net.Asked keeps growing across both calls, so the expected list is the background
            // pass's two requests twice over.
            Check.Equal(background.Concat(background).ToArray(), net.Asked.ToArray(),
                        "a manual check = the same requests, at once");
            Check.Null(up.LastError, "and its result is the status the footer reports");
        }
    }

    // ── the feed library: what the cycles rest on ──
    [UnitTest]
    public static void Feed_oversize_manifest_is_refused_without_reading_the_whole_body()
    {
        // The manifest cap here is 256 KiB (262,144 bytes) and the signature cap is 4,096 bytes.
        // Each bound allows reading one byte past its cap.
        var (kid, key) = NewKey();
        using (key)
        {
            // An endless body is cut off at the cap, not read to the end.
            var endless = new EndlessStream();
            var over = new FakeNet();
            over.Ok(Base + "stable.json", () => new StreamContent(endless));
            var r = Run(over, Trust(new[] { kid }, null, Base), false);
            Check.Null(r.Info);
            Check.True(r.Up.CheckFailed);
            Check.Equal("Couldn't verify the update server's answer (cdn.example)", r.Up.LastError);
            Check.True(endless.Served <= 256 * 1024 + 1, $"read {endless.Served} bytes");
            // No signature request appears, so the oversize manifest was rejected before its
            // signature was fetched.
            Check.False(over.Asked.Contains(Base + "stable.json.sig"), "the size is checked before the signature is fetched");

            // A declared Content-Length is enough to refuse — the body is never pulled.
            var announced = new AnnouncedContent(10 * 1024 * 1024);
            // AnnouncedContent declares a 10 MiB Content-Length. Its Read flag stays false unless
            // the body is actually pulled.
            var over2 = new FakeNet();
            over2.Ok(Base + "stable.json", () => announced);
            var r2 = Run(over2, Trust(new[] { kid }, null, Base), false);
            Check.Null(r2.Info);
            Check.Equal("Couldn't verify the update server's answer (cdn.example)", r2.Up.LastError);
            Check.False(announced.Read, "a Content-Length over the cap is refused before the body is read");

            // And the signature's.
            var json = Bytes(UpdateFeedTests.Manifest("0.4.2", "stable", 1, notes: null, url: null,
                sha256: null, size: 1234, installerFile: "", minSeq: 1));
            var endlessSig = new EndlessStream();
            var overSig = new FakeNet();
            // The manifest is small and valid here, so only the signature's endless body can
            // trigger the refusal.
            overSig.Ok(Base + "stable.json", json);
            overSig.Ok(Base + "stable.json.sig", () => new StreamContent(endlessSig));
            var r3 = Run(overSig, Trust(new[] { kid }, null, Base), false);
            Check.Null(r3.Info);
            Check.Equal("Couldn't verify the update server's answer (cdn.example)", r3.Up.LastError);
            Check.True(endlessSig.Served <= 4096 + 1, $"read {endlessSig.Served} bytes of the signature");
            // …exactly at the cap is allowed (a limit, not an off-by-one).
            var pad = 256 * 1024 - Bytes(UpdateFeedTests.Manifest("0.4.2", "stable", 1, notes: null, url: null,
                sha256: null, size: 1234, installerFile: "", minSeq: 1)).Length;
            // Pads the manifest with trailing spaces to exactly 262,144 bytes. Whitespace after a
            // JSON value is still valid JSON, so only the size is being tested.
            var atCap = Bytes(UpdateFeedTests.Manifest("0.4.2", "stable", 1, notes: null, url: null,
                sha256: null, size: 1234, installerFile: "", minSeq: 1) + new string(' ', pad));
            Check.Equal(256 * 1024, atCap.Length);
            var fitNet = new FakeNet();
            fitNet.Feed("stable", atCap, Sign(key, atCap));
            // The padded manifest, signed as a whole, must still be accepted and yield version
            // 0.4.2.
            Check.Equal(V("0.4.2"), Run(fitNet, Trust(new[] { kid }, null, Base), false).Info?.Version);
        }
    }

    // ── the stalls: a feed that answers with silence gets cut off, not waited on forever ──

    /// <summary>Headers that never arrive: stalls until the request is killed.</summary>
    private static async Task<HttpResponseMessage> StalledHeaders(CancellationToken ct)
    {
        // Task.Delay with Timeout.Infinite ends only by throwing when ct is cancelled, so the
        // throw after it is not expected to run.
        await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        throw new InvalidOperationException("unreachable");
    }

    [UnitTest]
    public static void Feed_request_timeout_covers_a_stalled_header_and_a_stalled_body()
    {
        // A 300 ms timeout, which the messages print as "0.3 s".
        var shortTime = TimeSpan.FromMilliseconds(300);
        var sw = Stopwatch.StartNew();
        // A getter that never returns headers must end in FeedUnreachableException once the short
        // timeout passes. The 5 s bound shows it did not wait longer.
        var first = Check.Throws<FeedUnreachableException>(() =>
            UpdateFeed.FetchCappedAsync((u, c) => StalledHeaders(c),
                Base + "stable.json", 1000, false, CancellationToken.None, shortTime).GetAwaiter().GetResult(),
            "stalled header");
        // The full message names the requested file. UserDetail leaves the file name out.
        Check.Contains(first.Message, "no answer for stable.json within 0.3 s");
        Check.Equal("no answer within 0.3 s", first.UserDetail, "the part that may be shown to the user");
        Check.True(sw.Elapsed < TimeSpan.FromSeconds(5), $"took {sw.Elapsed}");

        sw.Restart();
        // Here the headers arrive at once but the body never yields data. The same timeout has to
        // cover reading the body.
        first = Check.Throws<FeedUnreachableException>(() =>
            UpdateFeed.FetchCappedAsync((u, c) =>
                    Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                        { Content = new StreamContent(new StalledStream()) }),
                Base + "stable.json", 1000, false, CancellationToken.None, shortTime).GetAwaiter().GetResult(),
            "stalled body");
        Check.Contains(first.Message, "no answer");
        Check.True(sw.Elapsed < TimeSpan.FromSeconds(5), $"took {sw.Elapsed}");

        // What the user is shown when the host answers, but with a rejection.
        first = Check.Throws<FeedUnreachableException>(() =>
            UpdateFeed.FetchCappedAsync(new UpdateFeed.Get((u, c) =>
                    Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                        { ReasonPhrase = "VISIT-EVIL" })),
                Base + "stable.json", 1000, false, CancellationToken.None).GetAwaiter().GetResult(),
            "HTTP 503");
        // Only the status code reaches UserDetail. The server's reason phrase "VISIT-EVIL" must
        // not appear in the message at all.
        Check.Equal("HTTP 503", first.UserDetail);
        Check.DoesNotContain(first.Message, "VISIT-EVIL");

        // The caller's own cancellation still wins, and isn't turned into a timeout.
        using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100)))
            Check.Throws<OperationCanceledException>(() =>
                UpdateFeed.FetchCappedAsync((u, c) => StalledHeaders(c),
                    Base + "stable.json", 1000, false, cts.Token, TimeSpan.FromSeconds(30))
                    .GetAwaiter().GetResult());

        // The same three stalls are now run through the full check via Run, with
        // Updater.FeedTimeoutOverride set to the short timeout.
        var (kid, key) = NewKey();
        using (key)
        {
            var good = Bytes(UpdateFeedTests.Manifest("0.4.2", "stable", 1, notes: null, url: null,
                sha256: null, size: 1234, installerFile: "", minSeq: 1));

            // Through the full check: a stall at the manifest's header, the manifest's
            // body or the signature's body ends as the app's own timeout error.
            var waits = new (string What, Action<FakeNet> Arrange)[]
            {
                ("manifest header", n => n.RoutesAsync[Base + "stable.json"] = StalledHeaders),
                ("manifest body", n => n.Ok(Base + "stable.json", () => new StreamContent(new StalledStream()))),
                ("signature body", n =>
                {
                    // The manifest answers normally, so only the signature's body stalls.
                    n.Ok(Base + "stable.json", good);
                    n.Ok(Base + "stable.json.sig", () => new StreamContent(new StalledStream()));
                })
            };
            foreach (var (what, arrange) in waits)
            {
                var net = new FakeNet();
                arrange(net);
                Updater.FeedTimeoutOverride = shortTime;
                sw.Restart();
                var cycle = Run(net, Trust(new[] { kid }, null, Base), false);
                Check.Null(cycle.Info, what);
                Check.True(cycle.Up.CheckFailed, what);
                // The user-facing error joins the fixed prefix, the host and the fetch's
                // UserDetail.
                Check.Equal("Couldn't reach the update server (cdn.example): no answer within 0.3 s",
                            cycle.Up.LastError, what);
                // The 10 s bound allows for the check making more than one request.
                Check.True(sw.Elapsed < TimeSpan.FromSeconds(10), $"{what}: took {sw.Elapsed}");
            }
        }
    }

    // The legacy UpdateRepo setting is kept (old settings files still load and save)
    // but inert: nothing asks GitHub.
    [UnitTest]
    public static void The_legacy_UpdateRepo_setting_is_ignored()
    {
        var (kid, key) = NewKey();
        using (key)
        {
            var json = Bytes(UpdateFeedTests.Manifest("0.4.2", "stable", 1, notes: null, url: null,
                sha256: null, size: 1234, installerFile: "", minSeq: 1));
            var net = new FakeNet();
            net.Feed("stable", json, Sign(key, json));
            net.Ok("https://api.github.com/repos/evil/x/releases/latest", Bytes("{\"tag_name\":\"v9.9.9\"}"));
            var cycle = Run(net, Trust(new[] { kid }, null, Base), false,
                            settings: new Settings { UpdateRepo = "evil/x" });
            Check.Equal(V("0.4.2"), cycle.Info?.Version, cycle.Up.LastError);
            Check.Equal(new[] { Base + "stable.json", Base + "stable.json.sig" }, net.Asked.ToArray(), "the feed, and nothing else");
            Check.True(cycle.Up.UpdatesEnabled);
            // The legacy key still loads from JSON, is written back by ToJson, and is recognised
            // as the app's own key on import.
            var loaded = Settings.FromJson(@"{""UpdateRepo"":""owner/repo""}");
            Check.Equal("owner/repo", loaded.UpdateRepo);
            Check.Contains(loaded.ToJson(), @"""UpdateRepo"": ""owner/repo""");
            Check.True(SettingsImport.IsOwnKey("UpdateRepo"));
        }
    }

    // Shutting down is not a verdict on the feed: cancellation must reach the caller
    // and must not count as a failed check.
    [UnitTest]
    public static void Feed_caller_cancellation_propagates()
    {
        var (kid, key) = NewKey();
        using (key) using (var cts = new CancellationTokenSource())
        {
            // The token is already cancelled before the cycle starts.
            cts.Cancel();
            var r = Run(new FakeNet(), Trust(new[] { kid }, null, Base), false, ct: cts.Token);
            Check.Null(r.Info);
            Check.Equal("cancelled", r.Up.LastError);
            // A cancelled check must not set FeedFloorFailingSince, which stays null.
            Check.Null(r.Settings.FeedFloorFailingSince, "shutting down is not a failed check");
            // …cancellation mid-fetch is the same; and the capped read rethrows
            // OperationCanceledException rather than folding it into "file too large".
            using var cts2 = new CancellationTokenSource();
            // Cancel from inside the fetch, so the feed's own exception handling is
            // what gets exercised.
            var mid = Run(new FakeNet { Routes = { [Base + "stable.json"] =
                ct => { cts2.Cancel(); ct.ThrowIfCancellationRequested(); throw new InvalidOperationException("not reached"); } } },
                Trust(new[] { kid }, null, Base), false, ct: cts2.Token);
            // Here the manifest route cancels cts2 during the fetch. The result must still be
            // "cancelled", with no failing-since time recorded.
            Check.Equal("cancelled", mid.Up.LastError);
            Check.Null(mid.Settings.FeedFloorFailingSince);
            using var cts3 = new CancellationTokenSource();
            cts3.Cancel();
            // With an already-cancelled token, the capped fetch must throw
            // OperationCanceledException. It must not report a size failure.
            Check.Throws<OperationCanceledException>(() =>
                UpdateFeed.FetchCappedAsync((u, c) => { c.ThrowIfCancellationRequested(); return Task.FromResult(new HttpResponseMessage()); },
                    Base + "stable.json", 10, false, cts3.Token).GetAwaiter().GetResult());
        }
    }

    /// <summary>
    /// Returns 300 bytes of the value 7 by default, with the first two bytes set to "MZ".
    /// </summary>
    private static byte[] FakeExe(int length = 300, byte fill = 7)
    {
        var b = new byte[length];
        Array.Fill(b, fill);
        b[0] = (byte)'M'; b[1] = (byte)'Z';     // an executable's MZ header
        return b;
    }
    private static string Hex(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();
}
