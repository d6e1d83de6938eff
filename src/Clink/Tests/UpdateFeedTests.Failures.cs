using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clink.Services;

namespace Clink.Tests;

internal static partial class UpdateFeedTests {
    // ------------------------------------------------------------------
    [UnitTest]
    public static void A_download_server_that_never_answers_fails_in_time_and_releases_the_gate() {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var (keyB, key) = NewKey();
        using var kd = key;
        var trust = Trust(new[] { keyB }, null);
        var exe = FakeExe(300, 7);
        var feed = Bytes(Manifest("0.4.2", "stable", 1, null, null, Hex(exe), exe.Length));
        Updater.FeedOverride = trust;
        // Both the answer and the read timeout are cut to 300 ms so that each case ends quickly.
        // The first case's expected message depends on the 0.3 s answer timeout.
        Updater.DownloadAnswerTimeoutOverride = TimeSpan.FromMilliseconds(300);
        Updater.DownloadReadTimeoutOverride = TimeSpan.FromMilliseconds(300);

        // The two ways a server can fail without saying so: it connects
        // and never sends the headers, or it connects, gets the headers
        // and then goes quiet in the middle of the body.
        foreach (var (name, setup, message) in new (
            string Name, Action<FakeNet> Setup, string Message)[] {
                ("headers never come", n => n.RoutesAsync[Base + "releases/v0.4.2/Clink.exe"] = StalledHeaders,
                    "did not answer within 0.3 s"),
                ("body never comes", n => n.Ok(Base + "releases/v0.4.2/Clink.exe",
                        () => new StreamContent(new StalledStream())),
                    "stalled")}) {
            var net = new FakeNet();
            net.Feed("stable", feed, Sign(key, feed));
            setup(net);
            Updater.HttpOverride = net.Send;

            using var up = new Updater(new Settings { AutoUpdate = true }, V("0.4.1"));
            // Two attempts: the first must end and set the gate free, or
            // the second finds a check still running and returns untried.
            for (var i = 1; i <= 2; i++) {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var done = Task.Run(() => up.CheckNowAsync());
                // The ten-second wait is far above the 0.3 s timeouts, so it only trips when a
                // stall is never noticed at all. The Stopwatch time goes into the message to show
                // how long it hung.
                Check.True(done.Wait(TimeSpan.FromSeconds(10)),
                    $"{name}, attempt {i}: still running after {sw.Elapsed}");
                var info = done.Result;
                Check.Equal(V("0.4.2"), info?.Version, $"{name}, attempt {i}");
                Check.Contains(up.LastError, "downloading v0.4.2 failed", $"{name}, attempt {i}");
                Check.Contains(up.LastError, message, $"{name}, attempt {i}");
                // CurrentCount 1 means the semaphore behind the check was released even though the
                // download failed. If it stays held, the second attempt below returns without
                // asking the server.
                Check.Equal(1, up._gate.CurrentCount, $"{name}, attempt {i}: the gate is free again");
                Check.False(up.IsDownloading, name);
                Check.Null(up.PendingPath, name);
            }
            // Exactly two requests for the asset, one per attempt, prove that the second attempt
            // really ran rather than finding the gate still taken.
            Check.Equal(2, net.Asked.Count(u => u == Base + "releases/v0.4.2/Clink.exe"),
                name + ": the second check was not blocked by the first");
        }
    }

    [UnitTest]
    public static void A_trickling_download_fails_in_time_and_releases_the_gate() {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var (keyB, key) = NewKey();
        using var kd = key;
        var trust = Trust(new[] { keyB }, null);
        var exe = FakeExe(300, 7);
        var feed = Bytes(Manifest("0.4.2", "stable", 1, null, null, Hex(exe), exe.Length));
        Updater.FeedOverride = trust;
        // The read timeout is raised to 5 s so that a 20 ms gap between bytes never trips it.
        // These cases must fail on the rate limit or the total deadline instead.
        Updater.DownloadReadTimeoutOverride = TimeSpan.FromSeconds(5);
        // A body that arrives one byte at a time, 20 ms apart, on a server
        // that connected and sent the headers at once. Too slow for the
        // rate limit, or overrunning the whole-transfer deadline.
        foreach (var (name, deadline, minRate, window, message) in new (
            string Name, TimeSpan Deadline, long MinRate, TimeSpan Window, string Message)[] {
                ("under the minimum rate", TimeSpan.FromSeconds(30), 10_000,
                    TimeSpan.FromMilliseconds(250), "too slow"),
                ("over the total deadline", TimeSpan.FromMilliseconds(300), 0,
                    TimeSpan.FromSeconds(30), "took too long")}) {
            // These settings are static and carry over between cases and tests. Each case sets all
            // three, and the second case turns the rate check off with a minimum of 0 so that only
            // the deadline can end it.
            Updater.DownloadTotalTimeoutOverride = deadline;
            Updater.DownloadMinRateOverride = minRate;
            Updater.DownloadRateWindowOverride = window;
            var net = new FakeNet();
            net.Feed("stable", feed, Sign(key, feed));
            net.Ok(Base + "releases/v0.4.2/Clink.exe", () => new StreamContent(new TrickleStream(20, exe, 1)));
            Updater.HttpOverride = net.Send;

            using var up = new Updater(new Settings { AutoUpdate = true }, V("0.4.1"));
            for (var i = 1; i <= 2; i++) {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var done = Task.Run(() => up.CheckNowAsync());
                Check.True(done.Wait(TimeSpan.FromSeconds(10)),
                    $"{name}, attempt {i}: still running after {sw.Elapsed}");
                Check.Equal(V("0.4.2"), done.Result?.Version, $"{name}, attempt {i}");
                Check.Contains(up.LastError, "downloading v0.4.2 failed", $"{name}, attempt {i}");
                Check.Contains(up.LastError, message, $"{name}, attempt {i}");
                Check.Equal(1, up._gate.CurrentCount, $"{name}, attempt {i}: the gate is free again");
                Check.False(up.IsDownloading, name);
                Check.Null(up.PendingPath, name);
                // A failed transfer must delete its *.partial file. Otherwise each retry would
                // leave another one behind in the updates directory.
                Check.Equal(0, Directory.GetFiles(Updater.UpdatesDir, "*.partial").Length,
                    name + ": no partial file is left");
            }
            Check.Equal(2, net.Asked.Count(u => u == Base + "releases/v0.4.2/Clink.exe"),
                name + ": the next check ran");
        }
    }

    [UnitTest]
    public static void A_download_at_a_normal_pace_passes_the_rate_and_deadline_limits() {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var exe = FakeExe(300, 7);
        // The test's own limits are tight; a download at a normal pace
        // still fits them.
        Updater.DownloadTotalTimeoutOverride = TimeSpan.FromSeconds(10);
        // The rate check is kept active with a 50 ms window and a minimum of 10 B/s. With 100
        // bytes every 30 ms, every window still sees data at well over that minimum.
        Updater.DownloadMinRateOverride = 10;
        Updater.DownloadRateWindowOverride = TimeSpan.FromMilliseconds(50);
        using var up = new Updater(new Settings(), V("0.4.1"));
        var info = new UpdateInfo(V("0.4.2"), "v0.4.2", Base + "releases/v0.4.2/Clink.exe",
            exe.Length, Hex(exe), "", Packaging.SelfContained);

        // All at once, and 100 bytes every 30 ms (3.3 KB/s): a 300-byte
        // body is well within 10 s, not near any limit.
        foreach (var (name, content) in new (string Name, Func<HttpContent> Content)[] {
                ("all at once", () => new ByteArrayContent(exe)),
                ("100 bytes every 30 ms (3.3 KB/s)", () => new StreamContent(new TrickleStream(30, exe, 100)))}) {
            var net = new FakeNet();
            net.Ok(Base + "releases/v0.4.2/Clink.exe", content);
            Updater.HttpOverride = net.Send;
            var path = OffUi(() => up.DownloadAsync(info, null, default));
            // Hex may return either case, so the comparison lowercases the hash of the saved file.
            // The expected value is taken to be lowercase.
            Check.Equal(Hex(exe), Hex(File.ReadAllBytes(path)).ToLowerInvariant(), name);
            File.Delete(path);
        }

        // The deadline is sized to the file: at least ten minutes, growing
        // with the size, and capped from 512 MiB on.
        Updater.DownloadTotalTimeoutOverride = null;
        // The deadline tests are in exact seconds: 1.5 MiB still gets the ten-minute floor, 150
        // MiB gets 2400 s and 512 MiB gets 8192 s, so the floor and the growth rate can't be
        // retuned without updating these numbers.
        Check.Equal(TimeSpan.FromMinutes(10), Updater.DownloadDeadline(1_572_864));
        Check.Equal(TimeSpan.FromSeconds(2400), Updater.DownloadDeadline(157_286_400));
        Check.Equal(TimeSpan.FromSeconds(8192), Updater.DownloadDeadline(536_870_912));
        // The cap is checked at long.MaxValue as well as one byte past 512 MiB, so a size-based
        // formula must clamp before any multiplication that could overflow.
        Check.Equal(Updater.DownloadDeadline(536_870_912), Updater.DownloadDeadline(long.MaxValue));
        Check.Equal(Updater.DownloadDeadline(536_870_912), Updater.DownloadDeadline(536_870_913));
    }

    [UnitTest]
    public static void The_rate_window_keeps_a_bounded_number_of_samples() {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        // 6000 one-byte reads with no pause between them, under a
        // two-second rate window.
        var exe = FakeExe(6000, 7);
        // The minimum rate of 0 and the 30 s deadline keep the transfer from failing, so the test
        // measures only how many samples are stored.
        Updater.DownloadTotalTimeoutOverride = TimeSpan.FromSeconds(30);
        Updater.DownloadMinRateOverride = 0;
        Updater.DownloadRateWindowOverride = TimeSpan.FromSeconds(2);
        using var up = new Updater(new Settings(), V("0.4.1"));
        var info = new UpdateInfo(V("0.4.2"), "v0.4.2", Base + "releases/v0.4.2/Clink.exe",
            exe.Length, Hex(exe), "", Packaging.SelfContained);
        var net = new FakeNet();
        net.Ok(Base + "releases/v0.4.2/Clink.exe", () => new StreamContent(new TrickleStream(0, exe, 1)));
        Updater.HttpOverride = net.Send;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var path = OffUi(() => up.DownloadAsync(info, null, default));
        Check.Equal(exe, File.ReadAllBytes(path));
        // The samples held are bounded by the transfer's elapsed time, not
        // by the number of reads: never 6000.
        var bound = (int)Math.Ceiling(sw.Elapsed.TotalSeconds) + 1;
        // The bound allows one sample per started second of transfer, plus one. A window that
        // keeps a sample per read would hold about 6000 here and fail.
        Check.True(up.RateSamplesPeak <= bound,
            $"{up.RateSamplesPeak} samples held for a {sw.Elapsed.TotalSeconds:0.##} s transfer (at most {bound})");
    }

    [UnitTest]
    public static void Every_check_pass_reports_its_end_and_a_failed_background_pass_reaches_the_ui() {
        var (keyB, key) = NewKey();
        using var kd = key;
        var trust = Trust(new[] { keyB }, null);

        // A background pass that fails, one that finds nothing, and its
        // manual equivalent: each of them reports its end.
        var good = Bytes(Manifest("0.4.1", "stable", 1, null, null, null, 1234));
        var net = new FakeNet();
        net.Status(Base + "stable.json", 503);
        net.AllowOnly(trust);
        Updater.HttpOverride = net.Send;
        Updater.FeedOverride = trust;
        using var up = new Updater(new Settings(), V("0.4.1"));
        var seen = new List<UpdateNotice>();
        var gateFree = new List<int>();
        up.CheckFinished += n => {
            lock (seen) {
                seen.Add(n);
                // The gate count is read inside the handler, at the moment the event fires, not
                // after the pass returns. That is how the test shows the release happened first.
                gateFree.Add(up._gate.CurrentCount);
            }
        };

        // A pass that fails returns nothing, but still reports that it
        // has ended.
        Check.Null(OffUi(() => up.RunBackgroundPassAsync(default)));
        Check.True(up.CheckFailed);
        Check.Contains(up.LastError, "HTTP 503");
        Check.Equal(1, seen.Count, "a failed background pass reports its end");
        // A null notice means the pass ended with nothing to announce. The failure reaches the
        // user through LastError instead.
        Check.Null(seen[0], "a plain failed check is no notification (the window shows it)");

        net.Feed("stable", good, Sign(key, good));
        OffUi(() => up.RunBackgroundPassAsync(default));
        OffUi(() => up.CheckNowAsync());
        Check.Equal(3, seen.Count);
        // And the notice is raised after the gate is released: a handler
        // may start the next check, which must find the gate free rather
        // than return without trying because this pass still holds it.
        Check.Equal(new[] { 1, 1, 1 }, gateFree.ToArray(),
            "raised after the gate is released (a handler may start the next check)");

        // A cancelled pass stays silent: a window that is closing raises
        // nothing.
        using var cts = new CancellationTokenSource();
        // The token is already cancelled when the pass starts. The pass may either throw
        // OperationCanceledException or return quietly; both are accepted, as long as no event is
        // raised.
        cts.Cancel();
        try {
            OffUi(() => up.RunBackgroundPassAsync(cts.Token));
        } catch (OperationCanceledException) {
        }
        Check.Equal(3, seen.Count, "not raised for a cancelled pass");
        // AllowOnly together with AssertNoStray checks that every request went to an origin the
        // trust configuration permits.
        net.AssertNoStray();
    }

    [UnitTest]
    public static void A_download_that_reaches_the_attempt_cap_is_announced_once_per_version() {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var (keyB, key) = NewKey();
        using var kd = key;
        Updater.FeedOverride = Trust(new[] { keyB }, null);
        var exe = FakeExe(300, 7);
        var net = new FakeNet();

        void Publish(string version) {
            var feed = Bytes(Manifest(version, "stable", 1, null, null, Hex(exe), exe.Length));
            net.Feed("stable", feed, Sign(key, feed));
            // The feed for this version resolves, but its asset always answers 503. Every
            // background pass therefore finds the version and then fails to download it.
            net.Status(Base + $"releases/v{version}/Clink.exe", 503);
        }

        Publish("0.4.2");
        Updater.HttpOverride = net.Send;
        using var up = new Updater(new Settings { AutoUpdate = true }, V("0.4.1"));
        var notices = new List<UpdateNotice>();
        up.CheckFinished += n => notices.Add(n);
        var gate = new UpdateNoticeGate();
        var shown = 0;

        // The first two failures say nothing; the attempt that reaches the
        // cap is announced, and the capped passes after it report the same
        // problem, which the gate shows once.
        for (var pass = 1; pass <= 5; pass++) {
            Check.Equal(V("0.4.2"), OffUi(() => up.RunBackgroundPassAsync(default))?.Version, $"pass {pass}");
            Check.Contains(up.LastError, "downloading v0.4.2 failed", $"pass {pass}");
            // Only the newest notice is offered to the gate. ShouldShow returns true once per
            // distinct Key, including null-free repeats, which is how five passes produce one
            // shown notice.
            if (gate.ShouldShow(notices[notices.Count - 1])) shown++;
        }
        Check.Equal(5, notices.Count, "every pass reports");
        Check.Null(notices[0], "the first failure is not announced");
        Check.Null(notices[1]);
        Check.NotNull(notices[2], "the attempt that reaches the cap is");
        Check.Equal("download:0.4.2", notices[2].Key);
        Check.Contains(notices[2].Text, "Downloading v0.4.2 failed 3 times");
        Check.Contains(notices[2].Text, "503", "with why");
        Check.True(notices[2].Text.Length <= 250, "fits a tray balloon");
        Check.Equal("download:0.4.2", notices[4].Key,
            "the capped passes report the same problem...");
        Check.Equal(1, shown, "...which is shown once");
        // Only three download requests are made across five passes. Once the cap is reached, later
        // passes report the failure without fetching the asset again.
        Check.Equal(3, net.Asked.Count(u => u.EndsWith("/v0.4.2/Clink.exe", StringComparison.Ordinal)),
            "three attempts, then the cap");

        // A new version is a new download and a new noticing.
        Publish("0.4.3");
        for (var pass = 1; pass <= 4; pass++) {
            OffUi(() => up.RunBackgroundPassAsync(default));
            if (gate.ShouldShow(notices[notices.Count - 1])) shown++;
        }
        Check.Equal("download:0.4.3", notices[notices.Count - 1].Key);
        Check.Equal(2, shown, "once per version");
    }

    [UnitTest]
    public static void A_manual_check_whose_download_fails_composes_the_found_but_sentence_whole() {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var (keyB, key) = NewKey();
        using var kd = key;
        Updater.FeedOverride = Trust(new[] { keyB }, null);
        var exe = FakeExe(300, 7);
        var net = new FakeNet();
        var feed = Bytes(Manifest("0.4.2", "stable", 1, null, null, Hex(exe), exe.Length));
        net.Feed("stable", feed, Sign(key, feed));
        net.Status(Base + "releases/v0.4.2/Clink.exe", 503);
        Updater.HttpOverride = net.Send;
        using var up = new Updater(new Settings { AutoUpdate = true }, V("0.4.1"));
        var info = OffUi(() => up.CheckNowAsync());
        Check.Equal(V("0.4.2"), info?.Version, "found, not downloaded");
        // LastErrorNote is the localizable form of the failure. FoundButNote wraps it in the
        // "found, but" sentence.
        var why = up.LastErrorNote;
        Check.NotNull(why, "the manual check's own failure");
        Check.Equal("Update v0.4.2 found, but downloading v0.4.2 failed: HTTP 503 - opening the release page",
            FoundButNote(info, why).English);
        // The whole sentence is one string to the dictionaries with an
        // interpolation hole in it: its translation is translated as a
        // whole, and its inner failure (a dictionary key of its own) is
        // not substituted into that dictionary.
        using (Clink.Services.Localization.L.Scope("qps-ploc")) {
            var shown = FoundButNote(info, why).Shown;
            Check.True(Clink.Services.Localization.PseudoLocale.IsPseudo(shown), "pseudo-translated whole: " + shown);
            Check.False(shown.Contains("downloading v0.4.2 failed"),
                "the inner reason is not left English: " + shown);
        }
    }

    // ------------------------------------------------------------------
    // A server never steers the client to another origin

    private static HttpResponseMessage Redirect(string to) => new(HttpStatusCode.Found) {
        Content = new StringContent(""),
        Headers = { Location = new Uri(to) }
    };

    [UnitTest]
    public static void Feed_redirects_are_not_followed() {
        // The contract itself: the feed's own client never follows a
        // redirect.
        Check.False(Updater.FeedHandler.AllowAutoRedirect, "the feed's own client never follows a redirect");

        // A feed that points somewhere else, and one whose signature does:
        // the manifest and its signature, opened from anywhere else, are
        // never asked for.
        var (keyB, key) = NewKey();
        using var kd = key;
        var trust = Trust(new[] { keyB }, null);
        var feed = Bytes(Manifest("0.4.9", "stable", 1, null, null, null, 1234));

        var pointed = new FakeNet();
        pointed.Feed("stable", feed, Sign(key, feed));
        // The feed answers with a 302 to another host, and the fake also serves the manifest
        // there. The refusal is shown by that URL never appearing in Asked.
        pointed.Routes[Base + "stable.json"] = _ => Redirect("https://evil.example/stable.json");
        pointed.Ok("https://evil.example/stable.json", feed);
        var first = Run(pointed, trust);
        Check.Null(first.Info);
        // The redirect counts as a failed fetch of the feed. The status is reported and no
        // manifest is taken.
        Check.Equal("Couldn't reach the update server (cdn.example): HTTP 302", first.Up.LastError);
        Check.False(pointed.Asked.Contains("https://evil.example/stable.json"));

        var signed = new FakeNet();
        signed.Feed("stable", feed, Sign(key, feed));
        signed.Routes[Base + "stable.json.sig"] = _ => Redirect("https://evil.example/stable.json.sig");
        var second = Run(signed, trust);
        Check.Null(second.Info);
        Check.Equal("Couldn't reach the update server (cdn.example): HTTP 302", second.Up.LastError);
        Check.False(signed.Asked.Contains("https://evil.example/stable.json.sig"));

        // And a downloaded asset that was steered elsewhere is refused,
        // instead of being followed to unchecked bytes.
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        var exe = FakeExe(300, 7);
        var net = new FakeNet();
        net.Routes[Base + "releases/v0.4.2/Clink.exe"] =
            _ => Redirect("https://evil.example/Clink.exe");
        net.Ok("https://evil.example/Clink.exe", exe);
        Updater.HttpOverride = net.Send;
        using var up = new Updater(new Settings(), V("0.4.1"));
        var info = new UpdateInfo(V("0.4.2"), "v0.4.2", Base + "releases/v0.4.2/Clink.exe",
            exe.Length, Hex(exe), "", Packaging.SelfContained);
        // For downloads, the 302 surfaces as an HttpRequestException whose message is just the
        // status, and the redirect target is never requested.
        var failure = Check.Throws<HttpRequestException>(() => OffUi(() => up.DownloadAsync(info, null, default)));
        Check.Equal("HTTP 302", failure.Message);
        Check.False(net.Asked.Contains("https://evil.example/Clink.exe"));
    }
}
