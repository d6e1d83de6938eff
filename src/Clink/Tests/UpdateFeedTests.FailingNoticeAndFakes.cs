using System.IO;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Clink.Services;

namespace Clink.Tests;

internal static partial class UpdateFeedTests
{
    [UnitTest]
    public static void The_failing_notice_needs_two_failed_background_passes_in_this_session()
    {
        var (pub, key) = NewKey();
        using (key)
        {
            FeedTrust trust = Trust(new[] { pub }, null, Base);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Updater.ClockOverride = () => now;
            var net = new FakeNet();
            net.AllowOnly(trust);
            Updater.HttpOverride = net.Send;
            Updater.FeedOverride = trust;
            var settings = new Settings
            {
                FeedFloorFailingSince = Updater.FormatStamp(V("0.4.1"), now.AddDays(-10).UtcDateTime)
            };
            using var up = new Updater(settings, V("0.4.1"));
            var notices = new List<UpdateNotice>();
            up.CheckFinished += n => { lock (notices) notices.Add(n); };

            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            Check.True(up.CheckFailed, null);
            Check.Null(notices[^1], "the session's first failed background pass is no alarm, however old the streak");

            OffUi(() => up.CheckNowAsync());
            Check.Null(notices[^1], "a manual check neither notifies nor counts");

            now = now.AddHours(6);
            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            Check.NotNull(notices[^1], "the second one is");
            Check.Contains(notices[^1].Text, "for 10 days", null);

            byte[] manifest = Bytes(Manifest("0.4.1", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
            net.Feed("stable", manifest, Sign(key, manifest));
            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            Check.False(up.CheckFailed, up.LastError);

            net.Routes.Clear();
            settings.FeedFloorFailingSince = Updater.FormatStamp(V("0.4.1"), now.AddDays(-5).UtcDateTime);
            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            Check.Null(notices[^1], "one failed pass after a success");
            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            Check.NotNull(notices[^1], "two");
        }
    }

    [UnitTest]
    public static void The_failing_notice_names_the_host_that_failed()
    {
        var (stablePub, stableKey) = NewKey();
        var (devPub, devKey) = NewKey();
        using (stableKey)
        using (devKey)
        {
            FeedTrust trust = TwoBases(new[] { stablePub }, new[] { devPub }, DevBase);
            string devBase = trust.BaseFor("dev");
            string devHost = new Uri(devBase).Host;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Updater.ClockOverride = () => now;
            byte[] stable = Bytes(Manifest("0.4.1", "stable", 1, null, null, null, 1234, true, "", null, 1, true));
            byte[] dev = Bytes(DevManifest("0.4.3-dev.1", null));

            UpdateNotice Notice(FakeNet net)
            {
                net.AllowOnly(trust);
                Updater.HttpOverride = net.Send;
                Updater.FeedOverride = trust;
                var settings = new Settings
                {
                    UseDevBuilds = true,
                    FeedFloorFailingSince = Updater.FormatStamp(V("0.4.3-dev.1"), now.AddDays(-5).UtcDateTime)
                };
                using var up = new Updater(settings, V("0.4.3-dev.1"));
                var notices = new List<UpdateNotice>();
                up.CheckFinished += n => { lock (notices) notices.Add(n); };
                OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
                OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
                Check.True(up.CheckFailed, up.LastError);
                net.AssertNoStray();
                return notices[^1];
            }

            var devDown = new FakeNet();
            devDown.Feed("stable", stable, Sign(stableKey, stable));
            devDown.Status(devBase + "dev.json", 503);
            UpdateNotice notice = Notice(devDown);
            Check.NotNull(notice, null);
            Check.Equal("checkfailed:dev", notice.Key, null);
            Check.Contains(notice.Text, devHost, null);
            Check.DoesNotContain(notice.Text, "cdn.example", null);

            var stableDown = new FakeNet();
            stableDown.Status("https://cdn.example/clink/stable.json", 503);
            stableDown.FeedAt(devBase, "dev", dev, Sign(devKey, dev));
            UpdateNotice other = Notice(stableDown);
            Check.Contains(other.Text, "cdn.example", null);
            Check.DoesNotContain(other.Text, devHost, null);
        }
    }

    [UnitTest]
    public static void A_legacy_failed_marker_beside_an_unsigned_download_is_cleaned_up_quietly()
    {
        using var dir = new TempDir();
        Updater.UpdatesDirOverride = dir.File("updates");
        Directory.CreateDirectory(Updater.UpdatesDir);
        byte[] exe = FakeExe(300, 7);
        string file = Updater.FileFor(V("0.4.9"));

        void Plant()
        {
            File.WriteAllBytes(file, exe);
            File.WriteAllText(file + ".failed", "the update process did not finish\n2026-10-01 10:00:00 C:\\Clink.exe");
        }

        Plant();
        var unsigned = new Updater(new Settings
        {
            PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = Hex(exe), PendingUpdateFrom = "0.4.1"
        }, V("0.4.1"));
        Check.False(unsigned.TryGetPendingUpdate(out _, out _), null);
        Check.Null(unsigned.InstallProblem, "nothing to tell the user");
        Check.False(File.Exists(file), "the file is gone");
        Check.False(File.Exists(file + ".failed"), "and its marker");

        Plant();
        var signed = new Updater(new Settings
        {
            PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = Hex(exe),
            PendingUpdateSignedSha256 = Hex(exe), PendingUpdateFrom = "0.4.1"
        }, V("0.4.1"));
        Check.False(signed.TryGetPendingUpdate(out _, out _), null);
        Check.Contains(signed.InstallProblem, "could not be installed", null);
        Check.True(File.Exists(file), null);

        Plant();
        var (pub, key) = NewKey();
        using (key)
        {
            byte[] manifest = Bytes(Manifest("0.4.9", "stable", 1, null, null, Hex(exe), exe.Length, true, "", null, 1, true));
            var net = new FakeNet();
            net.Feed("stable", manifest, Sign(key, manifest));
            net.Ok("https://cdn.example/clink/releases/v0.4.9/Clink.exe", exe);
            Updater.HttpOverride = net.Send;
            Updater.FeedOverride = Trust(new[] { pub }, null, Base);
            var settings = new Settings
            {
                AutoUpdate = true, PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = Hex(exe),
                PendingUpdateFrom = "0.4.1"
            };
            using var up = new Updater(settings, V("0.4.1"));
            OffUi(() => up.RunBackgroundPassAsync(CancellationToken.None));
            Check.Equal(file, up.PendingPath, up.LastError);
            Check.Null(up.LastError, null);
            Check.False(File.Exists(file + ".failed"), "the stale marker went with the file");
            Check.Equal(Hex(exe), settings.PendingUpdateSignedSha256.ToLowerInvariant(), null);
        }
    }

    private static readonly string Sha = new('a', 64);
    private static readonly Lazy<string> s_spareStableKey = new(SparePub);
    private static readonly Lazy<string> s_spareDevKey = new(SparePub);
    private static readonly string FxSha = new('e', 64);

    private static bool FailsCiExpectation(FeedTrust t, string e, string s, string d)
    {
        try
        {
            CheckCiExpectation(t, e, s, d);
            return false;
        }
        catch (TestFailure)
        {
            return true;
        }
    }

    private static void ExpectFailedCheck(FeedTrust trust, string name, FakeNet net, string expectStart,
        string stableFloor, string devFloor, string running = "0.4.4-dev.1")
    {
        Result r = Run(net, trust, true, running, false, null, default);
        Check.Null(r.Info, name);
        Check.True(r.Up.CheckFailed, name + ": not 'up to date'");
        Check.True(r.Up.LastError.StartsWith(expectStart, StringComparison.Ordinal), name + ": " + r.Up.LastError);
        Check.Contains(r.Up.LastError, "(cdn.example)", name);
        Check.Equal(stableFloor, r.Settings.FeedFloorStable, name + ": only a manifest that verified raises its floor");
        Check.Equal(devFloor, r.Settings.FeedFloorDev, name);
        Check.NotNull(r.Settings.FeedFloorFailingSince, name + ": a failed check");
        Check.False(net.AskedGitHub, name);
    }

    private static UpdateInfo InfoFor(string sha, long size)
        => new(V("0.4.2"), "v0.4.2", "https://cdn.example/clink/releases/v0.4.2/Clink.exe", size, sha, "",
            Packaging.SelfContained);

    private static Settings PendingSettings(byte[] exe, string signedSha) => new()
    {
        PendingUpdateVersion = "0.4.9", PendingUpdateSha256 = Hex(exe), PendingUpdateSignedSha256 = signedSha,
        PendingUpdateFrom = "0.4.1"
    };

    private sealed class FakeNet
    {
        public readonly Dictionary<string, Func<CancellationToken, HttpResponseMessage>> Routes = [];
        /// <summary>Routes that answer asynchronously, for tests that act while
        /// a request is in flight.</summary>
        public readonly Dictionary<string, Func<CancellationToken, Task<HttpResponseMessage>>> RoutesAsync = [];
        public readonly List<string> Asked = new();
        /// <summary>The hosts a request may go to; both feed hosts by
        /// default.</summary>
        public readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase) { "cdn.example", "dl-dev.example" };
        /// <summary>Requests to a host that is not a feed host: each also
        /// fails the test in which it happened
        /// (<see cref="TestRunner.RecordStray"/>), but travelling by
        /// exception they would otherwise die inside the update code's own
        /// error handling before that mark is read.</summary>
        public readonly List<string> Stray = new();

        public void Ok(string url, byte[] body) => Routes[url] =
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

        /// <summary>A body that is not fixed in advance. The factory is called
        /// once per response.</summary>
        public void Ok(string url, Func<HttpContent> content) => Routes[url] =
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = content() };

        public void Status(string url, int code) => Routes[url] =
            _ => new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent("error") };

        public void Status(string url, int code, string reason)
        {
            Routes[url] = _ => new HttpResponseMessage((HttpStatusCode)code)
            {
                ReasonPhrase = reason, Content = new StringContent("error")
            };
        }

        public void Throw(string url, Func<Exception> ex) => Routes[url] = _ => throw ex();

        /// <summary>One complete, signed feed (both files).</summary>
        public void Feed(string channel, byte[] manifest, string sig)
            => FeedAt(Base, channel, manifest, sig);

        public void FeedAt(string feedBase, string channel, byte[] manifest, string sig)
        {
            Ok(feedBase + channel + ".json", manifest);
            Ok(feedBase + channel + ".json.sig", Bytes(sig));
        }

        public Task<HttpResponseMessage> Send(HttpRequestMessage req, CancellationToken ct)
        {
            string url = req.RequestUri!.AbsoluteUri;
            lock (Asked) Asked.Add(url);
            if (!Hosts.Contains(req.RequestUri.Host))
            {
                lock (Stray) Stray.Add(url);
                TestRunner.RecordStray("a request to a host that is not a feed host: " + url);
                throw new TestFailure($"the client contacted {req.RequestUri.Host}, " +
                    $"which is not a configured feed host ({string.Join(", ", Hosts)}): {url}");
            }
            ct.ThrowIfCancellationRequested();
            if (RoutesAsync.TryGetValue(url, out var ra)) return ra(ct);
            if (Routes.TryGetValue(url, out var route))
                return Task.FromResult(route(ct));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)
                { Content = new StringContent("not found") });
        }

        public bool AskedGitHub => Asked.Any(u => u.Contains("github", StringComparison.OrdinalIgnoreCase));
        public bool AskedFeed => Asked.Any(u => u.StartsWith(Base, StringComparison.Ordinal));
        public bool AskedSha256File => Asked.Any(u => u.EndsWith(".sha256", StringComparison.Ordinal));

        /// <summary>Only the configured bases count as feed hosts: any
        /// other request is a stray failure by itself, whether or not a
        /// route happens to answer it.</summary>
        public void AllowOnly(FeedTrust trust)
        {
            Hosts.Clear();
            foreach (string? b in new[] { trust.FeedUrl, trust.DevFeedUrl })
                if (b is not null) Hosts.Add(new Uri(b).Host);
        }

        public void AssertNoStray()
            => Check.Equal(Array.Empty<string>(), Stray.ToArray(),
                "requests to a host that is not a feed host");
    }

    private sealed record Result(UpdateInfo? Info, Updater Up, Settings Settings);

    /// <summary>A body that runs forever and counts what it was asked to hand
    /// over.</summary>
    private sealed class EndlessStream : Stream
    {
        public long Served;
        public override int Read(byte[] buffer, int offset, int count)
        {
            Array.Fill(buffer, (byte)' ', offset, count);
            Served += count;
            return count;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>A body that announces a length and is never read. If anything
    /// tries to read it, the read fails with a message about <i>that</i>.</summary>
    private sealed class AnnouncedContent : HttpContent
    {
        public bool Read;
        public AnnouncedContent(long length) => Headers.ContentLength = length;
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            Read = true; throw new InvalidOperationException("the body must not be read");
        }
        protected override Task<Stream> CreateContentReadStreamAsync()
        {
            Read = true; throw new InvalidOperationException("the body must not be read");
        }
        /// <summary>The announced length is taken as given, never checked.</summary>
        protected override bool TryComputeLength(out long length)
        {
            length = Headers.ContentLength ?? 0; return true;
        }
    }

    /// <summary>A body that promises bytes and never has them: every
    /// asynchronous read waits until it is canceled, and a synchronous read
    /// fails.</summary>
    private sealed class StalledStream : Stream
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
            return 0;
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override int Read(byte[] buffer, int offset, int count)
            => throw new NotSupportedException("synchronous read of a stalled body");
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>A body that can only be read the slow way: each asynchronous
    /// read pauses before handing over at most one chunk, and a synchronous
    /// read is not supported.</summary>
    private sealed class TrickleStream : Stream
    {
        private readonly int _delayMs;
        private readonly int _chunk;
        private readonly byte[] _data;
        private int _pos;
        public TrickleStream(int delayMs, byte[] data, int chunk = 1)
        { _delayMs = delayMs; _data = data; _chunk = chunk; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_pos >= _data.Length) return 0;
            await Task.Delay(_delayMs, ct).ConfigureAwait(false);
            int n = Math.Min(Math.Min(_chunk, _data.Length - _pos), buffer.Length);
            _data.AsSpan(_pos, n).CopyTo(buffer.Span);
            _pos += n;
            return n;
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override int Read(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
