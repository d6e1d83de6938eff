/*
 * Tests sharing clips to the Sydalor service when a clip is over the upload limit. An over-limit
 * clip is re-encoded into a smaller copy, the copy is uploaded, and the result lands on the
 * original clip. Other tests cover refusals, the kill switch, joined shares and setting changes
 * made while a copy runs. Each test builds a Rig, which points the static Settings and
 * SydalorClient overrides at a temp folder, a counting HTTP handler and a transcoder double. It
 * then drives AppController.ShareAsync, ShareManyAsync or ShareLast and checks counters, outcomes,
 * refusal texts, notices, toasts and part files. A test that must act mid-copy blocks the
 * transcoder with a gate, pumps until the copy's file exists, makes its change, then opens the
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Clink.Engine;
using Clink.Services;
using Clink.UI;
using Clink.Services.Localization;

namespace Clink.Tests
{
    internal static class ShareSydalorFitTests
    {
        private const long OverSize = 201_000_000; // just over the free 200 MB limit
        private const long CopySize = 1_000_000;   // the copy that keeps it under the limit

        /// <summary>
        /// Expected reasons for shares declined while a copy was being made. Tests compare them
        /// exactly with LastNotice, the per-share callbacks, the problem sink and the toast texts,
        /// so a wording change in the app must be matched here.
        /// </summary>
        private const string ConsentOffText = "Not shared: sharing with Sydalor is not enabled";
        private const string SignInChangedText = "Not shared: the Sydalor sign-in changed while the copy was made";
        private const string PlanChangedText = "Not shared: your Sydalor plan changed while the copy was made. Share it again";

        /// <summary>
        /// Answers every request with 200 and a JSON body whose id and link are numbered by the
        /// request count. The first upload in a rig therefore gets id1 and a link numbered up1,
        /// which the tests expect on the clip.
        /// </summary>
        private sealed class Mock : HttpMessageHandler
        {
            /// <summary>
            /// Incremented with Interlocked because two shares can post at once. Tests read it only
            /// after their share tasks complete.
            /// </summary>
            public int Requests;
            /// <summary>What each upload attempt carried — the original's size, or the copy's.</summary>
            public readonly List<long> BodyBytes = new();
            /// <summary>False for tests that never look at the posted body, so nothing re-reads it.</summary>
            public bool ReadBody = true;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // n is the count after incrementing, so numbering starts at 1 and stays unique
                // even when requests overlap.
                var n = Interlocked.Increment(ref Requests);
                // Reading buffers the whole multipart body to measure it. With ReadBody off, or
                // with no content, 0 is recorded instead, which keeps the tests that post a 201 MB
                // original from loading it all.
                var got = request.Content is not null && ReadBody ? (await request.Content.ReadAsByteArrayAsync(ct)).Length : 0;
                // List<T> is not thread-safe and concurrent uploads can add at the same moment,
                // hence the lock.
                lock (BodyBytes)
                    BodyBytes.Add(got);
                var link = $"https://v.sydalor.pics/up{n}.mp4";
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(
                        $"{{\"id\":\"id{n}\",\"link\":\"{link}\",\"url\":\"{link}\",\"size\":64}}",
                        Encoding.UTF8, "application/json"),
                };
            }
        }

        /// <summary>The transcoder double under the size-aware Sydalor share. Reports <see cref="Duration"/> for any
        /// probe, counts what it was asked to do, optionally blocks inside a copy, and writes a file of
        /// <see cref="TranscodeSize"/> bytes.</summary>
        private sealed class Fake : IShareTranscoder
        {
            /// <summary>
            /// The source length every probe reports and, unless CopyDuration is set, every copy
            /// reports too. 5 s is far inside the 600 s free length limit the helper test pins
            /// down.
            /// </summary>
            public double Duration = 5;
            /// <summary>What each copy measures, by which copy it is (1 = the first).</summary>
            public Func<int, long> TranscodeSize = _ => CopySize;
            /// <summary>Blocks the copy until it answers.</summary>
            public Func<string, CancellationToken, Task>? Hold;
            /// <summary>The size the copy reports; null reports what was written.</summary>
            public Func<int, long>? ReportedSize;
            /// <summary>The length the copy reports; null reports <see cref="Duration"/>.</summary>
            public double? CopyDuration;
            /// <summary>
            /// Probes, Transcodes and Outputs may be written by copies running at once. Tests read
            /// them only after the shares have finished or while a copy is held at its gate.
            /// </summary>
            public int Probes;
            public int Transcodes;
            /// <summary>
            /// Output paths in the order the copies started. The kill-switch test checks that the
            /// first one was deleted.
            /// </summary>
            public readonly List<string> Outputs = new();
            /// <summary>Set once a copy has written its file.</summary>
            public readonly TaskCompletionSource Writing = new(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Counts each call and returns Duration with a fixed h264 1920x1080 description. Tests
            /// use Probes to tell whether a share had to measure the clip at all.
            /// </summary>
            public ShareProbeResult Probe(string path, double keyframeSeconds)
            {
                Interlocked.Increment(ref Probes);
                return new ShareProbeResult(Duration, "h264", 1920, 1080, 60, 1, ShareProbe.ClampKeyframe(keyframeSeconds));
            }

            /// <summary>
            /// Writes the output file first, then reports half progress, then waits on Hold, then
            /// reports completion. A test that waits for Writing therefore finds a file on disk and
            /// the copy phase already reported.
            /// </summary>
            public async Task<ShareTranscodeResult> TranscodeAsync(string sourcePath, string outputPath, ShareTranscodeRequest request, IProgress<double>? progress, CancellationToken ct)
            {
                int n;
                // Numbering and recording the path under one lock keeps n and Outputs in step when
                // two copies start together. n is 1 for the first copy, and TranscodeSize and
                // ReportedSize receive it.
                lock (Outputs)
                {
                    n = ++Transcodes;
                    Outputs.Add(outputPath);
                }
                var size = TranscodeSize(n);
                // SetLength gives the output its full length without writing content. A share that
                // measures the file sees TranscodeSize even when ReportedSize claims something
                // else.
                using (var fs = File.Create(outputPath))
                    fs.SetLength(size);
                // Signalled only once the file exists. TrySetResult lets a second or later copy
                // pass without throwing, because the source can be completed only once per Fake.
                Writing.TrySetResult();
                // The 0.5 report comes before Hold, so while a test holds the copy, the share has
                // already shown one copy progress line.
                progress?.Report(0.5);
                // Hold gets the source path and the share's token. A gate awaited with
                // WaitAsync(ct) ends when opened or with a cancellation. Task.Delay(Infinite, ct)
                // ends only by cancellation.
                if (Hold is not null)
                    await Hold(sourcePath, ct);
                // A cancellation that arrives after Hold returned, or when no Hold is set, still
                // throws here, so a cancelled share never receives a result.
                ct.ThrowIfCancellationRequested();
                progress?.Report(1);
                // The reported size defaults to what was written. A smaller ReportedSize lets a
                // test show that the share trusts the file on disk, and CopyDuration lets the
                // copy's length differ from the probed length.
                return new ShareTranscodeResult(outputPath, ReportedSize?.Invoke(n) ?? size,
                    TimeSpan.FromSeconds(CopyDuration ?? Duration), 300, request.Width, request.Height, request.Fps,
                    new[] { "Mix" }, "Fake") { MeasuredFps = request.Fps };
            }

            /// <summary>
            /// Throws on every call. The big clips in these tests are expected to go through
            /// TranscodeAsync, so a share that chose remuxing would end without an upload.
            /// </summary>
            public Task<ShareTranscodeResult> RemuxMixOnlyAsync(string sourcePath, string outputPath, IProgress<double>? progress, CancellationToken ct) =>
                throw new InvalidOperationException("a 1080p60 clip this big needs a re-encode");
        }

        /// <summary>
        /// Builds one isolated AppController: settings in a temp folder with sign-in, consent and
        /// cloud sharing on, the share cache in that folder, Fake as the transcoder, and Mock
        /// behind the static client override. Must be disposed, since it changes static state that
        /// the next test would otherwise inherit.
        /// </summary>
        private sealed class Rig : IDisposable
        {
            public readonly TempDir Dir = new();
            public readonly Settings S;
            public readonly Mock Http = new();
            public readonly Fake Transcoder = new();
            public readonly AppController App;
            public readonly ShareCache Cache;
            /// <summary>
            /// Clipboard, Toasts and Notices are filled from the app's callbacks. Toasts and
            /// Notices are locked on write and copied by ToastsNow and NoticesNow; Clipboard is
            /// read only after a share has completed.
            /// </summary>
            public readonly List<string> Clipboard = new();
            public readonly List<string> Toasts = new();
            public readonly List<string> Notices = new();
            /// <summary>A game in front (for the games kill-switch tests).</summary>
            public bool Game;
            /// <summary>
            /// The DirOverride value found before this rig was built; Dispose puts it back.
            /// </summary>
            private readonly string? _savedOverride;
            /// <summary>
            /// Counts clip files, so each Clip call in one rig gets its own path.
            /// </summary>
            private int _n;

            /// <summary>
            /// With elevated set, the cache's elevation check answers true, which the tests show
            /// blocks copies. With plus set, the Plus limits apply: the size check passes
            /// 200,000,001 bytes but not 2,000,000,001, and the length check passes 3600 s but not
            /// 3601.
            /// </summary>
            public Rig(bool elevated = false, bool plus = false)
            {
                // DirOverride and SydalorClient.HttpOverride are static. They are saved here and
                // restored in Dispose so one test's rig does not leak into the next.
                _savedOverride = Settings.DirOverride;
                Settings.DirOverride = Dir.Path;
                // Starting from an empty JSON object gives default settings. Only the sharing
                // switches these tests rely on are then set.
                S = Settings.FromJson("{}");
                S.SydalorToken = "eup_token";
                S.SydalorConsent = true;
                S.CloudSharingEnabled = true;
                S.SydalorPlus = plus;
                S.ToastShared.Enabled = false;

                // The last constructor argument is the elevation check. It closes over the
                // constructor parameter, so it stays fixed for the rig's lifetime.
                Cache = new ShareCache(Dir.File("cache"), null, null, null, () => elevated);
                App = new AppController(S, new Updater(S))
                {
                    ClipboardOverride = Clipboard.Add,
                    ShareCacheOverride = Cache,
                    ShareTranscoderImpl = Transcoder,
                    FreeSpaceProbe = _ => long.MaxValue,
                    AdapterLuidOverride = () => null,
                    GameOrFullScreenProbe = () => Game,
                    BulkNoticeSink = (_, _) => { },
                    UploadToastSink = (_, text) => { lock (Toasts) Toasts.Add(text); },
                };
                // Notice can be raised from a share's background work, hence the lock around the
                // list.
                App.Notice += msg => { lock (Notices) Notices.Add(msg); };
                // Every Sydalor request goes through the Mock until Dispose clears this. Tests may
                // swap in another handler, such as Refuse, after the rig is built.
                SydalorClient.HttpOverride = new HttpClient(Http);
            }

            /// <summary>A clip file of <paramref name="size"/> bytes with the given duration — the original handed
            /// to sharing.</summary>
            public ClipEntry Clip(long size, double seconds = 5)
            {
                // Clips live under the rig's temp folder, so Dispose removes them with everything
                // else.
                Directory.CreateDirectory(Dir.File("clips"));
                var path = Path.Combine(Dir.File("clips"), $"clip{++_n}.mp4");
                // SetLength fixes the size directly and no content is ever written; the share only
                // looks at sizes, paths and the fake transcoder.
                using (var fs = File.Create(path))
                    fs.SetLength(size);
                // The entry's Size starts equal to the file length. A test can change it
                // afterwards, as the stale-size test does, to make the two disagree.
                return new ClipEntry { Path = path, Size = size, Duration = seconds, Created = DateTime.Now };
            }

            /// <summary>The part files still under the cache folder.</summary>
            public string[] Parts() =>
                !Directory.Exists(Cache.Root) ? Array.Empty<string>()
                : Directory.EnumerateFiles(Cache.Root, "*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".part", StringComparison.OrdinalIgnoreCase)).ToArray();

            /// <summary>
            /// Clears the client override first, so nothing later reaches this rig's Mock. Then it
            /// disposes the app and the cache, restores DirOverride, and only after that deletes
            /// the temp folder.
            /// </summary>
            public void Dispose()
            {
                SydalorClient.HttpOverride = null;
                // An exception from App.Dispose is swallowed so that the cache, the static
                // override and the temp folder are still released.
                try { App.Dispose(); } catch { }
                Cache.Dispose();
                Settings.DirOverride = _savedOverride;
                Dir.Dispose();
            }

            /// <summary>
            /// Copies under the same lock the sink writes with, so the caller gets a stable
            /// snapshot while shares may still add entries.
            /// </summary>
            public string[] ToastsNow() { lock (Toasts) return Toasts.ToArray(); }

            /// <summary>
            /// Same snapshot rule as ToastsNow, for the Notice event's list.
            /// </summary>
            public string[] NoticesNow() { lock (Notices) return Notices.ToArray(); }

            /// <summary>The cache key a share of this clip uses right now.</summary>
            public string Key(ClipEntry e) => ShareCache.KeyFor(
                e.Path, ShareFitModel.ForSydalor(S.SydalorPlus).LimitBytes, "h264", "fit-v1");
        }

        /// <summary>
        /// Answers every request with the given status and JSON body without reading the request.
        /// Used to make an upload fail with a service error.
        /// </summary>
        private sealed class Refuse : HttpMessageHandler
        {
            private readonly HttpStatusCode _code;
            private readonly string _body;

            public Refuse(HttpStatusCode code, string body)
            {
                _code = code;
                _body = body;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
                Task.FromResult(new HttpResponseMessage(_code)
                {
                    Content = new StringContent(_body, Encoding.UTF8, "application/json"),
                });
        }

        /// <summary>
        /// Calls the callback on the reporting thread, at once and in order. Progress&lt;T&gt;
        /// would instead post to a captured synchronization context, which could delay the lines
        /// the progress tests read.
        /// </summary>
        private sealed class SyncProgress : IProgress<double>
        {
            private readonly Action<double> _report;

            public SyncProgress(Action<double> report) => _report = report;

            public void Report(double value) => _report(value);
        }

        /// <summary>
        /// Blocks the test by pumping through ScreenshotUploadTests.Pump until the task completes,
        /// with 30000 ms passed as the limit. Result then returns the value, or rethrows a fault
        /// wrapped in an AggregateException.
        /// </summary>
        private static T Wait<T>(Task<T> task)
        {
            ScreenshotUploadTests.Pump(() => task.IsCompleted, "the task", 30000);
            return task.Result;
        }

        // ------------------------------------------------------------------
        // Fitting a clip to the upload limit
        // ------------------------------------------------------------------

        [UnitTest]
        public static void A_clip_within_the_limit_is_uploaded_as_it_is_and_no_copy_is_made()
        {
            using var rig = new Rig();
            var clip = rig.Clip(5_000); // far under 200 MB

            // In these tests ShareAsync resolves to true when the clip went up, on its own or by
            // joining another share, and to false for refusals, declines and failures.
            Check.True(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));

            Check.Equal(1, rig.Http.Requests);
            Check.True(rig.Http.BodyBytes[0] >= 5_000 && rig.Http.BodyBytes[0] < 6_000, // plus the multipart framing
                $"the original went up: {rig.Http.BodyBytes[0]}");
            // No probe and no copy: a clip under the limit is judged from its entry size alone.
            Check.Equal((0, 0), (rig.Transcoder.Probes, rig.Transcoder.Transcodes), "nothing was looked at or made");
            // Cache.Root is never created when no copy is made, so its absence shows no copy work
            // started.
            Check.False(Directory.Exists(rig.Cache.Root), "and the cache was not touched");
            Check.Equal("https://v.sydalor.pics/up1.mp4", clip.SydalorLink);
            Check.Equal(ShareOutcome.Uploaded, rig.App.LastShareOutcome);
        }

        [UnitTest]
        public static void A_clip_over_the_size_limit_uploads_its_smaller_copy_and_the_link_stays_on_the_original()
        {
            using var rig = new Rig();
            // 201,000,000 bytes is 1,000,000 over the 200,000,000 free limit, so a copy is needed.
            // At 5 s the clip stays far within 600 s.
            var clip = rig.Clip(OverSize, 5);
            var lines = new List<string>();
            // Each report is turned straight into the displayed text with ShareProgressText, so
            // lines records which phase the app was in at every report.
            var progress = new SyncProgress(p => { lock (lines) lines.Add(rig.App.ShareProgressText(clip, p)); });

            Check.True(Wait(rig.App.ShareAsync(clip, progress, false, ConsentContext.ClipShare)));

            Check.Equal(1, rig.Transcoder.Transcodes);
            Check.Equal(1, rig.Http.Requests);
            // Fake writes 1,000,000 bytes and the multipart body adds framing, so a body from
            // 1,000,000 up to 1,000,999 bytes means the copy was sent. The original would have
            // been over 201,000,000.
            Check.True(rig.Http.BodyBytes[0] >= CopySize && rig.Http.BodyBytes[0] < 1_001_000, // plus the multipart framing
                $"the copy went up, not the original: {rig.Http.BodyBytes[0]}");
            // The result is the clip's, not the copy's: the link, the id, the clipboard.
            Check.Equal("https://v.sydalor.pics/up1.mp4", clip.SydalorLink);
            Check.Equal("id1", clip.SydalorId);
            Check.Equal(ShareOutcome.Uploaded, rig.App.LastShareOutcome);
            Check.Null(rig.App.ShareRefusal);
            Check.Equal(new[] { "https://v.sydalor.pics/up1.mp4" }, rig.Clipboard.ToArray()); // the link, not a temp path
            Check.True(File.Exists(clip.Path), "the original is untouched");
            // The original still holds its 201,000,000 bytes; the copy was written to a separate
            // path.
            Check.Equal(OverSize, new FileInfo(clip.Path).Length);
            // The one displayed progress: the copy's first, then the upload's — the bar never runs backwards.
            string[] snapshot; lock (lines) snapshot = lines.ToArray();
            var shown = string.Join(" | ", snapshot);
            var copy = ShareFitModel.ForSydalor(false);
            // The first reported line must come from the copy phase; an upload line first would
            // mean the copy's progress was shown as the upload's.
            Check.True(snapshot.Length > 0 && !snapshot[0].StartsWith("Uploading… ", StringComparison.Ordinal), "the first line is the copy's, not the upload's: " + shown);
            // Fake reports 0.5 and then 1, so both working texts for the free target must appear.
            Check.True(snapshot.Contains(ShareFitModel.WorkingText(copy, null, 0.5)), "the copy's progress: " + shown);
            Check.True(snapshot.Contains(ShareFitModel.WorkingText(copy, null, 1)), shown);
            Check.True(snapshot[^1].StartsWith("Uploading… "), "and then the upload's: " + shown);
            // SkipWhile drops every line before the first upload line. Every line after that must
            // also be an upload line, so the bar never returns to the copy phase.
            Check.True(snapshot.SkipWhile(s => !s.StartsWith("Uploading… ", StringComparison.Ordinal)).All(s => s.StartsWith("Uploading… ", StringComparison.Ordinal)), "never back to the copy: " + shown);
            // IsUploading is false once the share task completes, copy and upload included.
            Check.False(rig.App.IsUploading(clip), "nothing is left running");
        }

        [UnitTest]
        public static void A_folder_scanned_clip_has_its_length_read_and_is_refused_when_that_is_over_the_limit()
        {
            // Folder-scanned clips carry no duration until the engine reads it.
            using var rig = new Rig();
            rig.Transcoder.Duration = 700;                          // over the ten-minute limit free
            var clip = rig.Clip(OverSize, 0);                       // no length known

            // An entry duration of 0 makes the share probe. The probe's 700 s exceeds 600 s, so
            // the share stops before any copy or upload.
            Check.False(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));

            Check.Equal(1, rig.Transcoder.Probes);                  // the engine was asked for the length
            Check.Equal(0, rig.Transcoder.Transcodes);
            Check.Equal(0, rig.Http.Requests);
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            Check.Contains(rig.App.ShareRefusal, "Over Sydalor's free limit");
            Check.Contains(rig.App.LastNotice, "this clip is");     // the footer notice says the same

            // And a scanned clip whose length really is fine is copied and uploaded.
            rig.Transcoder.Duration = 5;
            // Duration is back to 5 s, so this clip passes the probe and goes through the copy and
            // the upload.
            var shortClip = rig.Clip(OverSize, 0);
            Check.True(Wait(rig.App.ShareAsync(shortClip, null, false, ConsentContext.ClipShare)),
                "a short scanned clip is copied and uploaded");
            // One copy in total, because the first clip was refused before copying.
            Check.Equal(1, rig.Transcoder.Transcodes);
        }

        [UnitTest]
        public static void A_clip_over_the_length_limit_is_still_refused_without_a_copy()
        {
            using var rig = new Rig();

            // Over the size limit and over the length limit: refused before any copying or uploading.
            var long_ = rig.Clip(OverSize, 601);
            Check.False(Wait(rig.App.ShareAsync(long_, null, false, ConsentContext.ClipShare)));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            Check.Equal("Over Sydalor's free limit (200 MB / 10 min)", rig.App.ShareRefusal);

            // Under the size limit but over the length limit: the ordinary refusal.
            var longSmall = rig.Clip(5_000, seconds: 601);
            Check.False(Wait(rig.App.ShareAsync(longSmall, null, false, ConsentContext.ClipShare)), "small but long");
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);

            // Across both clips nothing was probed, copied or sent.
            Check.Equal((0, 0, 0), (rig.Transcoder.Probes, rig.Transcoder.Transcodes, rig.Http.Requests));
            Check.Null(long_.SydalorLink);
        }

        [UnitTest]
        public static void The_refusal_kind_says_whether_the_account_limit_or_the_smaller_copy_refused()
        {
            // Each block uses its own rig, because elevation and the copy size are fixed or set
            // per rig.
            using (var rig = new Rig())
            {
                var tooLong = rig.Clip(OverSize, seconds: 601);
                Check.False(Wait(rig.App.ShareAsync(tooLong, null, false, ConsentContext.ClipShare)));
                Check.Equal(ShareRefusalKind.OverLimit, rig.App.RefusalKind);

                // The length was not known up front (folder-scanned clip): the probe measured too long.
                rig.Transcoder.Duration = 700;
                // With the length unknown up front, a probed 700 s gives the same OverLimit kind
                // as a length known in advance.
                Check.False(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 0), null, false, ConsentContext.ClipShare)));
                Check.Equal(ShareRefusalKind.OverLimit, rig.App.RefusalKind);

                rig.Transcoder.Duration = 5;
                // A successful upload resets RefusalKind to None after the two refusals above.
                Check.True(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 5), null, false, ConsentContext.ClipShare)));
                Check.Equal(ShareRefusalKind.None, rig.App.RefusalKind, "an upload clears it");
            }

            // The copy stayed too big.
            using (var rig = new Rig())
            {
                // Every copy comes out at 201,000,000 bytes, still over the limit, so the refusal
                // concerns the copy.
                rig.Transcoder.TranscodeSize = _ => OverSize;
                Check.False(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 5), null, false, ConsentContext.ClipShare)));
                Check.Equal(ShareRefusalKind.SmallerCopy, rig.App.RefusalKind);
                // SmallerCopy refusals end with a full stop; the game refusal further down is a
                // Phrase instead.
                Check.True(rig.App.ShareRefusal!.EndsWith(".", StringComparison.Ordinal), "a smaller-copy refusal is a whole sentence: " + rig.App.ShareRefusal);
            }

            // No copies as administrator.
            using (var rig = new Rig(elevated: true))
            {
                // An elevated rig makes no copy and reports that as SmallerCopy as well.
                Check.False(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 5), null, false, ConsentContext.ClipShare)));
                Check.Equal(ShareRefusalKind.SmallerCopy, rig.App.RefusalKind);
                Check.True(rig.App.ShareRefusal!.EndsWith(".", StringComparison.Ordinal), "so is this one: " + rig.App.ShareRefusal);
            }

            using (var rig = new Rig())
            {
                rig.Game = true;
                rig.S.ShareCopiesDuringGames = false;
                // A game in front with copies during games off refuses straight away, and its kind
                // differs from the sentence-style refusals above.
                Check.False(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 5), null, true, ConsentContext.ShareLast)));
                Check.Equal(ShareRefusalKind.Phrase, rig.App.RefusalKind, "a game in front is a phrase, not a sentence");
            }
        }

        [UnitTest]
        public static void A_copy_that_comes_out_longer_than_the_length_limit_is_refused_as_over_the_limit()
        {
            using var rig = new Rig();
            // A five-second clip, but the copy's own file measures 700 s — over the free ten-minute limit.
            rig.Transcoder.CopyDuration = 700;
            var clip = rig.Clip(OverSize, 5);

            Check.False(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));

            // The copy was made; then its measured 700 s refused it, so there was one transcode
            // and no upload.
            Check.Equal(1, rig.Transcoder.Transcodes);
            Check.Equal(0, rig.Http.Requests);
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            Check.Equal(ShareRefusalKind.OverLimit, rig.App.RefusalKind, "the account's limit, so the advice is to tighten the selection");
            Check.Equal("Over Sydalor's free limit (200 MB / 10 min)", rig.App.ShareRefusal);
            Check.Equal(0, rig.Parts().Length, "the unusable copy is not kept as a part file");
        }

        [UnitTest]
        public static void A_clip_that_cannot_fit_even_as_a_copy_is_refused_as_a_smaller_copy_problem()
        {
            using var rig = new Rig();
            // The probe reports 3000 s while the entry says 5 s. At that length the share judges
            // that no copy can fit in 200 MB and refuses before encoding.
            rig.Transcoder.Duration = 3000;

            var clip = rig.Clip(OverSize, 5);
            Check.False(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));

            Check.Equal(0, rig.Transcoder.Transcodes, "nothing was encoded");
            Check.Equal(0, rig.Http.Requests);
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            // The kind is SmallerCopy, not OverLimit, although 3000 s is over 600 s: the entry's 5
            // s passed the length check, and it was the fit that failed.
            Check.Equal(ShareRefusalKind.SmallerCopy, rig.App.RefusalKind);
            Check.Contains(rig.App.ShareRefusal, "can't fit in 200 MB");
        }

        [UnitTest]
        public static void The_refusal_helpers_split_the_size_and_the_length_limit()
        {
            // The free size limit is 200,000,000 bytes, and only sizes above it are over:
            // 200,000,001 is over, 200,000,000 is not.
            Check.True(AppController.ShareSizeOver(200_000_001, false));
            Check.False(AppController.ShareSizeOver(200_000_000, false), "exactly at the limit");
            // Under Plus the same 200,000,001 bytes pass, while 2,000,000,001 is over.
            Check.False(AppController.ShareSizeOver(200_000_001, true));
            Check.True(AppController.ShareSizeOver(2_000_000_001, true));

            // 600 s is exactly the free limit and allowed, and 601 s gets the refusal text. A
            // length of 0 means none is known and is never refused by this helper.
            Check.Null(AppController.ShareLengthRefusalFor(600, false));
            Check.Equal("Over Sydalor's free limit (200 MB / 10 min)", AppController.ShareLengthRefusalFor(601, false));
            Check.Null(AppController.ShareLengthRefusalFor(0, false), "no length known");
            // Plus allows 3600 s; 3601 s gets a refusal.
            Check.Null(AppController.ShareLengthRefusalFor(3600, true));
            Check.NotNull(AppController.ShareLengthRefusalFor(3601, true));

            // ShareRefusalFor refuses a size over the limit or a length over it, each on its own.
            Check.NotNull(AppController.ShareRefusalFor(200_000_001, 5, false), "the combined helper still refuses both");
            Check.NotNull(AppController.ShareRefusalFor(1, 601, false));
        }

        [UnitTest]
        public static void The_kill_switch_during_the_copy_cancels_it_and_nothing_is_uploaded_or_left_behind()
        {
            using var rig = new Rig();
            // Task.Delay(Infinite, ct) ends only by cancellation, so this copy can end only if the
            // kill switch cancels it.
            rig.Transcoder.Hold = (_, ct) => Task.Delay(Timeout.Infinite, ct);
            var clip = rig.Clip(OverSize, 5);
            var task = rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare);
            // Once Writing completes, the part file is on disk and the share is in progress.
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            Check.True(rig.Parts().Length > 0, "the copy is being written");
            Check.True(rig.App.IsUploading(clip));

            // Turning cloud sharing off is the kill switch; it has to cancel the held copy.
            rig.App.SetCloudSharing(false);

            Check.False(Wait(task));
            Check.Equal(0, rig.Http.Requests);
            // A copy cancelled this way counts as Declined, not Refused, and leaves no refusal
            // text behind.
            Check.Equal(ShareOutcome.Declined, rig.App.LastShareOutcome);
            Check.Equal(0, rig.Parts().Length, "the part file is gone");
            // The copy's own output, first in Outputs, is deleted as well, not only the .part
            // files under the cache.
            Check.False(File.Exists(rig.Transcoder.Outputs[0]));
            Check.Null(clip.SydalorLink);
            Check.False(rig.App.IsUploading(clip));
            Check.Null(rig.App.ShareRefusal);
        }

        [UnitTest]
        public static void A_second_upload_of_the_same_clip_joins_the_copy_and_the_upload()
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The gate keeps the first copy running until the test opens it.
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
            var clip = rig.Clip(OverSize, 5);
            var first = rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            // Asked again while the copy is held. The share should join the running one rather
            // than start a second copy.
            var second = rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare);
            // The joining ask posts a notice starting with Already; once it is seen, second has
            // registered as a joiner.
            ScreenshotUploadTests.Pump(() => rig.App.LastNotice.StartsWith("Already"), "the second ask to join", 5000);
            Check.False(second.IsCompleted, "it waits for the first");

            // Opening the gate lets the single copy finish and upload, and both callers then get
            // true.
            gate.SetResult();
            Check.True(Wait(first));
            Check.True(Wait(second));
            // One copy and one upload served both asks.
            Check.Equal(1, rig.Transcoder.Transcodes);
            Check.Equal(1, rig.Http.Requests);
        }

        [UnitTest]
        public static void Bulk_upload_still_refuses_an_over_limit_clip_without_a_copy()
        {
            using var rig = new Rig();
            var big = rig.Clip(OverSize, 5);
            var small = rig.Clip(5_000, 5);

            // ShareManyAsync gets both clips. The big one is refused on its size alone, with no
            // probe or copy, and only the small one is sent.
            var result = Wait(rig.App.ShareManyAsync(new[] { big, small }, null, _ => null, CancellationToken.None));

            Check.Equal(0, rig.Transcoder.Transcodes);
            Check.Equal(0, rig.Transcoder.Probes);
            Check.Equal(1, rig.Http.Requests);
            Check.Equal(1, result.Refused);
            Check.Null(big.SydalorLink);
            Check.NotNull(small.SydalorLink);

            var other = rig.Clip(OverSize, 5);
            // With these explicit trailing arguments, a single share of an over-size clip is
            // refused without a copy too.
            Check.False(Wait(rig.App.ShareAsync(other, null, false, ConsentContext.ClipShare, true, null, false)));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            Check.Equal(0, rig.Transcoder.Transcodes);
        }

        [UnitTest]
        public static void A_copy_that_stays_too_big_refuses_with_the_models_text_and_uploads_nothing()
        {
            using var rig = new Rig();
            // Every copy stays at 201,000,000 bytes, over the limit.
            rig.Transcoder.TranscodeSize = _ => OverSize;
            var clip = rig.Clip(OverSize, 5);

            Check.False(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));

            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            // FailedText builds the model's refusal from the free target, a reason and the size.
            // The refusal only has to start with it, so more text may follow.
            var expected = ShareFitModel.FailedText(ShareFitModel.ForSydalor(false), "the copy stayed too big", OverSize);
            Check.True(rig.App.ShareRefusal!.StartsWith(expected, StringComparison.Ordinal), rig.App.ShareRefusal);
            Check.Equal(rig.App.ShareRefusal, rig.App.LastNotice, "the footer and the hotkey toast say the same");
            Check.Equal(0, rig.Http.Requests);
            Check.Null(clip.SydalorLink);
            // The unusable copy is not kept as a part file.
            Check.Equal(0, rig.Parts().Length);
            Check.False(rig.App.IsUploading(clip));
        }

        [UnitTest]
        public static void With_copies_during_games_off_a_game_in_front_refuses_with_the_game_text_and_with_it_on_the_copy_is_made()
        {
            using var rig = new Rig();
            rig.Game = true;
            rig.S.ShareCopiesDuringGames = false;
            var clip = rig.Clip(OverSize, 5);

            // With copies during games off and a game in front, a clip that needs a copy is
            // refused with GameRefusalText, and nothing is made or sent.
            Check.False(Wait(rig.App.ShareAsync(clip, null, true, ConsentContext.ShareLast)));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            var header = ShareFitModel.GameRefusalText(ShareFitModel.ForSydalor(false));
            Check.Equal(header, rig.App.ShareRefusal);
            Check.Equal(header, rig.App.LastNotice);
            Check.Equal((0, 0), (rig.Transcoder.Transcodes, rig.Http.Requests));

            // A clip that needs no copy still goes up with a game in front.
            Check.True(Wait(rig.App.ShareAsync(rig.Clip(5_000, 5), null, false, ConsentContext.ClipShare)));

            // With the setting on, the same clip, with the game still in front, now gets its copy
            // and an upload.
            rig.S.ShareCopiesDuringGames = true;
            Check.True(Wait(rig.App.ShareAsync(clip, null, true, ConsentContext.ShareLast)));
            Check.Equal(1, rig.Transcoder.Transcodes);
            Check.NotNull(clip.SydalorLink);
            Check.Null(rig.App.ShareRefusal);
        }

        [UnitTest]
        public static void As_administrator_the_original_goes_up_only_when_it_fits()
        {
            using var rig = new Rig(elevated: true);
            var small = rig.Clip(5_000, 5);
            // 5,000 bytes fits, so an elevated share uploads the original with no copy.
            Check.True(Wait(rig.App.ShareAsync(small, null, false, ConsentContext.ClipShare)), "it fits: no copy needed");

            var big = rig.Clip(OverSize, 5);
            Check.False(Wait(rig.App.ShareAsync(big, null, false, ConsentContext.ClipShare)), "too big and no copies here: Sydalor would refuse it");
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            // UnavailableText with the Elevated kind and the clip's size is the exact text of both
            // the refusal and the footer.
            var text = ShareFitModel.UnavailableText(ShareFitModel.ForSydalor(false), ShareUnavailableKind.Elevated, OverSize);
            Check.Equal(text, rig.App.ShareRefusal);
            Check.Equal(text, rig.App.LastNotice);
            // The one request is the small clip's; the big one never reached the service.
            Check.Equal(1, rig.Http.Requests);
            Check.Equal(0, rig.Transcoder.Transcodes);
            Check.Null(big.SydalorLink);
        }

        [UnitTest]
        public static void Sydalor_Plus_checks_its_own_size_limit_before_it_makes_a_copy()
        {
            using var rig = new Rig(plus: true);
            // The 201 MB original is posted, so its body is not read into memory.
            rig.Http.ReadBody = false;
            // 201,000,000 bytes is under the Plus size limit: no probe, no copy and one upload.
            Check.True(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 5), null, false, ConsentContext.ClipShare)), "201 MB is nothing for Plus: uploaded as it is");
            Check.Equal((0, 0, 1), (rig.Transcoder.Probes, rig.Transcoder.Transcodes, rig.Http.Requests));
        }

        [UnitTest]
        public static void ShareProgressText_says_copying_while_the_copy_is_made_and_uploading_otherwise()
        {
            using var rig = new Rig();
            var small = rig.Clip(5_000, 5);
            // With no copy running for a clip, ShareProgressText gives the upload line. P0 formats
            // 0.4 as a whole percentage in the current culture.
            Check.Equal($"Uploading… {0.4:P0}", rig.App.ShareProgressText(small, 0.4), "no copy running: the upload line");

            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
            var clip = rig.Clip(OverSize, 5);
            var task = rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);

            // While this clip's copy is held, the same fraction is shown as the copy's working
            // text for the free target.
            Check.Equal(ShareFitModel.WorkingText(ShareFitModel.ForSydalor(false), null, 0.4), rig.App.ShareProgressText(clip, 0.4));
            // The phase is tracked per clip, so the small clip still shows the upload line.
            Check.Equal($"Uploading… {0.4:P0}", rig.App.ShareProgressText(small, 0.4), "another clip is not copying");

            gate.SetResult();
            Check.True(Wait(task));
            // After the share completes, the clip's phase is gone and the upload line returns.
            Check.Equal($"Uploading… {0.4:P0}", rig.App.ShareProgressText(clip, 0.4), "and the phase is forgotten when it is done");
        }

        [UnitTest]
        public static void The_clip_row_the_toast_and_the_trim_editor_take_their_progress_line_from_ShareProgressText()
        {
            // Reads UI sources next to Clink.csproj. When no such folder is found above the base
            // directory, the test returns without checking.
            var src = FindSourceFolder();
            if (src is null) return; // solution folder not present

            // A hardcoded upload line in any of these would print the copy's percentage as the upload's.
            foreach (var file in new[] { @"UI\ClipsPane.xaml.cs", @"UI\ToastWindow.xaml.cs", @"UI\TrimWindow.xaml.cs" })
            {
                var text = File.ReadAllText(Path.Combine(src, file));
                Check.Contains(text, "ShareProgressText(", file);
                Check.False(text.Contains("Uploading… {p:P0}", StringComparison.Ordinal), file + " still builds its own upload line");
                if (file != @"UI\ToastWindow.xaml.cs")
                    Check.False(text.Contains("L.T(\"Uploading… {percent}\"", StringComparison.Ordinal), file + " builds its own L.T upload line instead of ShareProgressText");
            }
            // The selection partial is checked separately: ShareProgressText for clips,
            // UploadingPercentText for screenshots.
            var text1 = File.ReadAllText(Path.Combine(src, @"UI\ClipsPane.Selection.cs"));
            Check.Contains(text1, "ShareProgressText(", "ClipsPane.Selection.cs (clips)");
            Check.Contains(text1, "UploadingPercentText(", "ClipsPane.Selection.cs (screenshots)");
            Check.False(text1.Contains("L.T(\"Uploading… {percent}\"", StringComparison.Ordinal), "ClipsPane.Selection.cs builds its own L.T upload line");
        }

        [UnitTest]
        public static void A_failed_upload_is_shown_in_the_users_language_while_the_log_keeps_the_english_text()
        {
            // A concurrent queue, because log lines can arrive from the share's background work.
            var logged = new ConcurrentQueue<string>();
            void Capture(string line) => logged.Enqueue(line);
            // Subscribed before the rig exists so nothing the share logs is missed. The finally
            // block removes the handler even when a check throws.
            Log.Line += Capture;
            try
            {
                // Declared inside try, so the rig is disposed at the end of the try block, before
                // the handler is removed.
                using var rig = new Rig();
                // A service error: the text that lands in the notice, in the share error, and in the diagnostic log.
                SydalorClient.HttpOverride = new HttpClient(new Refuse(HttpStatusCode.ServiceUnavailable, "{\"error\":\"down\"}"));

                using var _ = L.Scope("qps-ploc");
                L.ClearMissing();
                var clip = rig.Clip(5_000);

                Check.False(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));
                Check.Equal(ShareOutcome.Failed, rig.App.LastShareOutcome);

                // The user's language.
                Check.True(PseudoLocale.IsPseudo(rig.App.ShareError ?? ""), "ShareError is translated: " + rig.App.ShareError);
                Check.Contains(rig.App.ShareError, "down");
                Check.True(PseudoLocale.IsPseudo(rig.App.LastNotice), "the footer is translated: " + rig.App.LastNotice);

                // The log keeps English.
                Check.True(logged.Any(l => l.Contains("notice: Upload failed: Sydalor is having trouble (down), try again later")),
                    "the notice is logged in English");
                // No logged notice may contain the pseudo-text marker checked here.
                Check.False(logged.Any(l => l.Contains("notice: Upload failed") && l.Contains("[!!")), "no pseudo text in the log");
                Check.Equal(Array.Empty<string>(), L.Missing.ToArray(), "every key is in the English catalog");
            }
            finally
            {
                Log.Line -= Capture;
            }
        }

        [UnitTest]
        public static void The_copying_toast_and_footer_come_with_the_first_copy_report()
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
            var clip = rig.Clip(OverSize);
            var task = rig.App.ShareAsync(clip, null, true, ConsentContext.ShareLast);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            // Exactly one toast, CopyingToastText, by the time the copy has written its file. The
            // copying announcement arrives with the first copy report.
            Check.Equal(new[] { AppController.CopyingToastText }, rig.ToastsNow(), "one toast, once the copy had started");
            // The same text also went to the footer through the Notice event.
            Check.True(rig.NoticesNow().Contains(AppController.CopyingToastText), "and the footer");
            gate.SetResult();
            Check.True(Wait(task));
            // Still one toast after the upload; the upload that follows adds none.
            Check.Equal(new[] { AppController.CopyingToastText }, rig.ToastsNow(), "the upload that follows does not toast again");
        }

        [UnitTest]
        public static void A_refusal_known_at_once_is_not_preceded_by_the_copying_toast_or_footer()
        {
            // A game in front with copies during games off.
            using (var rig = new Rig())
            {
                rig.Game = true;
                rig.S.ShareCopiesDuringGames = false;
                Check.False(Wait(rig.App.ShareAsync(rig.Clip(OverSize), null, true, ConsentContext.ShareLast)));
                Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
                Check.Equal(0, rig.ToastsNow().Length, "no toast from Clink itself: the caller shows the refusal");
                Check.False(rig.NoticesNow().Contains(AppController.CopyingToastText), string.Join(" | ", rig.NoticesNow()));
                // The footer shows the game refusal itself.
                Check.Equal(ShareFitModel.GameRefusalText(ShareFitModel.ForSydalor(false)), rig.App.LastNotice);
            }

            // Running as administrator, where no copy is made.
            using (var rig = new Rig(elevated: true))
            {
                var clip = rig.Clip(OverSize);
                Check.False(Wait(rig.App.ShareAsync(clip, null, true, ConsentContext.ShareLast)));
                Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
                Check.Equal(0, rig.ToastsNow().Length);
                Check.False(rig.NoticesNow().Contains(AppController.CopyingToastText), string.Join(" | ", rig.NoticesNow()));
                Check.Equal(ShareFitModel.UnavailableText(ShareFitModel.ForSydalor(false), ShareUnavailableKind.Elevated, OverSize), rig.App.LastNotice);
                // No cache folder and no in-use mark for the key: an elevated share refuses before
                // touching the cache.
                Check.False(Directory.Exists(rig.Cache.Root), "the cache was not touched");
                Check.False(rig.Cache.IsInUse(rig.Key(clip)), "no mark");
                // Not even a probe: the entry's size and elevation decide on their own.
                Check.Equal((0, 0, 0), (rig.Transcoder.Probes, rig.Transcoder.Transcodes, rig.Http.Requests));
            }

            // A clip whose length, known only after the probe, is over the limit.
            using (var rig = new Rig())
            {
                // Here the refusal comes only after the probe, still with no copying toast or
                // footer.
                rig.Transcoder.Duration = 700;
                Check.False(Wait(rig.App.ShareAsync(rig.Clip(OverSize, 0), null, true, ConsentContext.ShareLast)));
                Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
                Check.Equal(0, rig.ToastsNow().Length);
                Check.False(rig.NoticesNow().Contains(AppController.CopyingToastText), string.Join(" | ", rig.NoticesNow()));
            }
        }

        /// <summary>
        /// Shared body of the mid-copy decline tests. It starts a held copy, applies change,
        /// releases the gate, and expects Declined with expectedNotice, no upload, the cache lease
        /// released and the clip's phase cleared.
        /// </summary>
        private static void DeclinedDuringTheCopy(Action<Rig> change, string expectedNotice)
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
            var clip = rig.Clip(OverSize);
            var task = rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            // The key is taken before change runs, because it depends on S.SydalorPlus; after a
            // plan change the same clip would give a different key.
            var key = rig.Key(clip);
            // The cache marks the key while the copy is being made; the same key must be free once
            // the share is declined.
            Check.True(rig.Cache.IsInUse(key), "marked while it is made");

            change(rig);
            gate.SetResult();
            Check.False(Wait(task));
            Check.Equal(0, rig.Http.Requests, "nothing went up");
            Check.Equal(ShareOutcome.Declined, rig.App.LastShareOutcome);
            Check.Equal(expectedNotice, rig.App.LastNotice);
            Check.Null(clip.SydalorLink);
            Check.Null(rig.App.ShareRefusal);
            Check.False(rig.Cache.IsInUse(key), "the lease is released");
            Check.False(rig.App.IsUploading(clip));
            // ShareProgressText falls back to the upload line only once the clip has no share
            // phase left.
            Check.Equal($"Uploading… {0.2:P0}", rig.App.ShareProgressText(clip, 0.2), "the share phase was cleared");
        }

        /// <summary>
        /// Adds a clip of size bytes to the app's library so ShareLast has something to share. Size
        /// is set on the returned entry after Add, so the share sees exactly that size.
        /// </summary>
        private static ClipEntry InLibrary(Rig rig, long size)
        {
            var clip = rig.Clip(size, 5);
            var entry = rig.App.Library.Add(clip.Path, 5, size, null, Array.Empty<string>(), false, null, false);
            entry.Size = size;
            return entry;
        }

        /// <summary>
        /// Pumps until ms milliseconds have passed, giving background work on the hotkey path time
        /// to raise anything late. The 10000 ms limit passed to Pump is far above the waits used.
        /// </summary>
        private static void Settle(int ms)
        {
            var sw = Stopwatch.StartNew();
            ScreenshotUploadTests.Pump(() => sw.ElapsedMilliseconds > ms, "the hotkey path to settle", 10000);
        }

        /// <summary>
        /// Runs ShareLast on an over-size library clip, holds its copy, applies change, releases
        /// the copy, and waits for the upload to end plus 300 ms, returning the problems raised. On
        /// success the caller owns the rig and must dispose it; on an exception the rig is disposed
        /// here and the exception rethrown.
        /// </summary>
        private static (List<(string Title, string Text)> Problems, Rig Rig, ClipEntry Clip) HotkeyDuringTheCopy(Action<Rig> change)
        {
            var rig = new Rig();
            try
            {
                var problems = new List<(string Title, string Text)>();
                // ProblemSink may be called from background work, so additions are locked.
                rig.App.ProblemSink = (t, x) => { lock (problems) problems.Add((t, x)); };
                var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
                var clip = InLibrary(rig, OverSize);
                // ShareLast returns nothing to await, so progress is followed through Writing and
                // IsUploading.
                rig.App.ShareLast();
                ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
                change(rig);
                gate.SetResult();
                // IsUploading turns false when the share finishes; Settle then waits for late
                // problems.
                ScreenshotUploadTests.Pump(() => !rig.App.IsUploading(clip), "the upload to end", 10000);
                Settle(300);
                return (problems, rig, clip);
            }
            catch
            {
                rig.Dispose();
                throw;
            }
        }

        [UnitTest]
        public static void The_hotkey_says_so_when_the_sign_in_changed_during_the_copy()
        {
            // The token changes mid-copy, giving exactly one problem titled Clip not uploaded that
            // carries SignInChangedText.
            var (problems, rig, clip) = HotkeyDuringTheCopy(r => r.S.SydalorToken = "eup_other");
            using (rig)
            {
                Check.Equal("Clip not uploaded|" + SignInChangedText,
                    string.Join(";", problems.Select(p => p.Title + "|" + p.Text)),
                    "one problem notification with the reason");
                Check.Equal(0, rig.Http.Requests, "nothing was uploaded");
                Check.Null(clip.SydalorLink);
            }
        }

        [UnitTest]
        public static void The_hotkey_says_so_when_the_plan_changed_during_the_copy()
        {
            // Plus turned on mid-copy gives PlanChangedText instead.
            var (problems, rig, clip) = HotkeyDuringTheCopy(r => r.S.SydalorPlus = true);
            using (rig)
            {
                Check.Equal("Clip not uploaded|" + PlanChangedText,
                    string.Join(";", problems.Select(p => p.Title + "|" + p.Text)));
                Check.Equal(0, rig.Http.Requests);
                Check.Null(clip.SydalorLink);
            }
        }

        [UnitTest]
        public static void The_hotkey_stays_silent_when_the_user_declined_the_consent_prompt()
        {
            using var rig = new Rig();
            // With consent off the share asks first; the override counts the asks and answers
            // NotNow.
            rig.S.SydalorConsent = false;
            var problems = new List<(string Title, string Text)>();
            rig.App.ProblemSink = (t, x) => { lock (problems) problems.Add((t, x)); };
            var asked = 0;
            rig.App.ConsentPromptOverride = _ =>
            {
                asked++;
                return Task.FromResult(new ConsentAnswer(ConsentChoice.NotNow, false));
            };
            InLibrary(rig, 5_000);
            rig.App.ShareLast();
            // Declined is set once the prompt's answer is handled; Settle then leaves time for
            // anything the hotkey path might still raise.
            ScreenshotUploadTests.Pump(() => rig.App.LastShareOutcome == ShareOutcome.Declined, "the answer", 10000);
            // Let the hotkey path's own work finish, which could still raise a problem.
            Settle(300);
            // Asked exactly once, and the user's own decline raised no problem.
            Check.Equal(1, asked);
            Check.Equal(0, problems.Count, "the user's own Not now is no problem");
            Check.Equal(0, rig.Http.Requests);
        }

        [UnitTest]
        public static void Two_shares_at_once_each_get_their_own_result()
        {
            using var rig = new Rig();
            // One gate per clip, picked by the source path Hold receives, so each copy can be
            // released on its own.
            var gates = new Dictionary<string, TaskCompletionSource>();
            var declined = rig.Clip(OverSize, 5);
            var uploaded = rig.Clip(OverSize, 5);
            foreach (var c in new[] { declined, uploaded })
                gates[c.Path] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (src, ct) => gates[src].Task.WaitAsync(ct);

            var declinedLines = new List<string>();
            var uploadedLines = new List<string>();
            // The last argument is a per-share callback for a decline reason; each share writes to
            // its own list.
            var first = rig.App.ShareAsync(declined, null, false, ConsentContext.ClipShare, false, null, true, new Action<string>(declinedLines.Add));
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the first copy to start", 10000);
            var second = rig.App.ShareAsync(uploaded, null, false, ConsentContext.ClipShare, false, null, true, new Action<string>(uploadedLines.Add));
            // The second share waits for the copy slot the first holds, which shows as
            // WaitingText.
            ScreenshotUploadTests.Pump(() => rig.App.ShareProgressText(uploaded, 0) == ShareFitModel.WaitingText, "the second clip to wait", 10000);

            // The token differs only while the first copy finishes, so only the first share is
            // declined. It is restored before the second is released.
            rig.S.SydalorToken = "eup_other";
            gates[declined.Path].SetResult();
            Check.False(Wait(first));
            rig.S.SydalorToken = "eup_token";
            gates[uploaded.Path].SetResult();
            Check.True(Wait(second));

            // Only the declined share's callback got a reason, and it got exactly one.
            Check.Equal(new[] { SignInChangedText }, declinedLines.ToArray(), "the declined share got its reason");
            Check.Equal(0, uploadedLines.Count, "the uploaded one got none");
            Check.Null(declined.SydalorLink);
            Check.NotNull(uploaded.SydalorLink);
            Check.Equal(1, rig.Http.Requests);
        }

        [UnitTest]
        public static void The_toast_Share_button_says_Not_shared_with_the_reason_when_the_copy_was_not_uploaded()
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);

            var clip = rig.Clip(OverSize, 5);
            // The toast is built for the clip directly. RunChoiceAsync with Upload runs the
            // toast's share, so the test can follow its result on the buttons.
            var toast = new ToastWindow(null, "clip", clip, null, "Clip saved", "", TimeSpan.FromSeconds(7), false, null, false);
            var choice = toast.RunChoiceAsync(ShareChoice.Upload);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            rig.S.SydalorToken = "eup_other"; // the sign-in changed: the copy goes nowhere
            gate.SetResult();
            ScreenshotUploadTests.Pump(() => choice.IsCompleted, "the toast's share", 10000);
            choice.GetAwaiter().GetResult();

            // The reason is shown both as the Share button's tooltip and as the subtitle.
            Check.Equal(SignInChangedText, toast.ShareButton.ToolTip as string, "the reason is the tooltip");
            Check.Equal(SignInChangedText, toast.Subtitle.Text, "and the line below");
            // With a token and cloud sharing on, the toast has the split button, and its label
            // stays ShareChoices.ToastLabel(true, true, false).
            Check.True(toast.ShareArrow.Visibility == Visibility.Visible, "a token and cloud sharing on: the split button");
            Check.Equal(ShareChoices.ToastLabel(true, true, false), toast.ShareButton.Content as string, "a split button keeps its Share label");
            Check.True(toast.ShareButton.IsEnabled, "and can be pressed again");
            toast.Dismiss();
        }

        [UnitTest]
        public static void A_plain_toast_Share_button_reads_Not_shared_with_the_reason_in_its_tooltip()
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);

            var clip = rig.Clip(OverSize, 5);
            // An empty token while the toast is built gives the plain button. The token is
            // restored before sharing so the share itself can run.
            rig.S.SydalorToken = ""; // the plain button: sharing is on, there is just no token
            var toast = new ToastWindow(null, "clip", clip, null, "Clip saved", "", TimeSpan.FromSeconds(7), false, null, false);
            Check.True(toast.ShareArrow.Visibility != Visibility.Visible, "no token: the plain button");
            rig.S.SydalorToken = "eup_token";

            var choice = toast.RunChoiceAsync(ShareChoice.Upload);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            rig.S.SydalorToken = "eup_other";
            gate.SetResult();
            ScreenshotUploadTests.Pump(() => choice.IsCompleted, "the toast's share", 10000);
            choice.GetAwaiter().GetResult();
            // Unlike the split button, the plain button's label becomes Not shared.
            Check.Equal("Not shared", toast.ShareButton.Content as string);
            Check.Equal(SignInChangedText, toast.ShareButton.ToolTip as string, "the reason is the tooltip");
            Check.Equal(SignInChangedText, toast.Subtitle.Text, "and the line below");
            Check.True(toast.ShareButton.IsEnabled, "and can be pressed again");
            toast.Dismiss();
        }

        [UnitTest]
        public static void Cloud_sharing_turned_off_during_the_copy_hides_the_toast_Share_button_and_keeps_the_reason()
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);

            var clip = rig.Clip(OverSize, 5);
            var toast = new ToastWindow(null, "clip", clip, null, "Clip saved", "", TimeSpan.FromSeconds(7), false, null, false);
            Check.True(toast.ShareGroup.Visibility == Visibility.Visible, "cloud sharing on: the Share button shows");

            var choice = toast.RunChoiceAsync(ShareChoice.Upload);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);
            // Cloud sharing turned off mid-copy: the subtitle keeps CloudOffText and the whole
            // share group collapses.
            rig.S.CloudSharingEnabled = false;
            gate.SetResult();
            ScreenshotUploadTests.Pump(() => choice.IsCompleted, "the toast's share", 10000);
            choice.GetAwaiter().GetResult();
            Check.Equal(AppController.CloudOffText, toast.Subtitle.Text, "the reason stays in the line below");
            Check.True(toast.ShareGroup.Visibility == Visibility.Collapsed, "nothing left to press");
            Check.Equal(0, rig.Http.Requests, "nothing went up");
            toast.Dismiss();
        }

        [UnitTest]
        public static void Consent_turned_off_during_the_copy_uploads_nothing()
        {
            // Consent withdrawn mid-copy declines with ConsentOffText.
            DeclinedDuringTheCopy(rig => rig.S.SydalorConsent = false, ConsentOffText);
        }

        [UnitTest]
        public static void A_token_changed_during_the_copy_uploads_nothing_and_says_the_sign_in_changed()
        {
            // A token changed mid-copy declines with SignInChangedText.
            DeclinedDuringTheCopy(rig => rig.S.SydalorToken = "eup_other", SignInChangedText);
        }

        [UnitTest]
        public static void A_plan_changed_during_the_copy_uploads_nothing_and_says_so()
        {
            // Plus turned on mid-copy changes the limit, so the copy is declined with
            // PlanChangedText.
            DeclinedDuringTheCopy(rig => rig.S.SydalorPlus = true, PlanChangedText);
        }

        [UnitTest]
        public static void A_refusal_known_at_once_never_shows_the_copying_status_through_the_progress_callback()
        {
            using var rig = new Rig();
            rig.Game = true;
            rig.S.ShareCopiesDuringGames = false;
            var clip = rig.Clip(OverSize);
            var lines = new List<string>();
            var progress = new SyncProgress(p => { lock (lines) lines.Add(rig.App.ShareProgressText(clip, p)); });

            // Game in front with copies during games off: refused before any progress report.
            Check.False(Wait(rig.App.ShareAsync(clip, progress, false, ConsentContext.ClipShare)));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            string shown;
            lock (lines) shown = string.Join(" | ", lines);
            // No report reached the callback at all, neither copy nor upload progress.
            Check.Equal(0, lines.Count, "no progress at all before the refusal: " + shown);
        }

        [UnitTest]
        public static void A_copy_waiting_for_the_slot_does_not_toast_copying_when_a_game_then_refuses_it()
        {
            // A session that waits out its slot and then refuses for a game in front never announces copying.
            using var rig = new Rig();
            // Copies during games are off from the start, but no game is in front yet, so the
            // first clip's copy starts.
            rig.S.ShareCopiesDuringGames = false;
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);

            var holder = rig.Clip(OverSize);
            var waiter = rig.Clip(OverSize);
            var holding = rig.App.ShareAsync(holder, null, false, ConsentContext.ClipShare);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the first copy to start", 10000);
            // Copying notices already raised by the holder are counted here, so only new ones fail
            // the check below.
            var baseline = rig.NoticesNow().Count(n => n == AppController.CopyingToastText);

            var lines = new List<string>();
            var progress = new SyncProgress(p => { lock (lines) lines.Add(rig.App.ShareProgressText(waiter, p)); });
            var arrived = rig.App.ShareAsync(waiter, progress, true, ConsentContext.ShareLast);
            ScreenshotUploadTests.Pump(() => rig.App.ShareProgressText(waiter, 0) == ShareFitModel.WaitingText, "the second clip to wait", 10000);
            // The game appears while the waiter is queued, so it must be refused when it gets the
            // slot, before copying.
            rig.Game = true; // now a game is in front
            gate.SetResult();

            Check.True(Wait(holding));
            Check.False(Wait(arrived));
            var header = ShareFitModel.GameRefusalText(ShareFitModel.ForSydalor(false));
            Check.Equal(header, rig.App.ShareRefusal);
            Check.True(rig.NoticesNow().Contains(header), "the footer said it: " + string.Join(" | ", rig.NoticesNow()));
            string[] snapshot;
            lock (lines) snapshot = lines.ToArray();
            // The waiter showed WaitingText and never the copying status.
            Check.True(snapshot.Contains(ShareFitModel.WaitingText), "the waiting text was shown: " + string.Join(" | ", snapshot));
            Check.False(snapshot.Any(s => s.StartsWith("Making a smaller copy", StringComparison.Ordinal)),
                "never the copying status: " + string.Join(" | ", snapshot));
            Check.Equal(0, rig.ToastsNow().Length, "no copying toast");
            Check.Equal(baseline, rig.NoticesNow().Count(n => n == AppController.CopyingToastText), "and no second copying footer");
            // Only the holder's copy was made; the waiter was refused before its own.
            Check.Equal(1, rig.Transcoder.Transcodes, "only the holder's copy was made");
        }

        [UnitTest]
        public static void A_second_ask_joining_an_upload_whose_copy_stays_too_big_gets_the_same_refusal()
        {
            // The joiner is released when the upload resolves, with the upload's own result and refusal.
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Every copy stays at 201,000,000 bytes, so the held copy will be refused.
            rig.Transcoder.TranscodeSize = _ => OverSize;
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
            var clip = rig.Clip(OverSize);
            var uploading = rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the copy to start", 10000);

            // Joins with the hotkey-style arguments, and its Already toast goes through
            // UploadToastSink.
            var second = rig.App.ShareAsync(clip, null, true, ConsentContext.ShareLast);
            ScreenshotUploadTests.Pump(() => rig.App.LastNotice.StartsWith("Already"), "the second ask to join", 5000);
            Check.True(rig.ToastsNow().Contains("Already uploading to Sydalor…"), "the joiner's toast goes through the sink: " + string.Join(" | ", rig.ToastsNow()));
            gate.SetResult();
            Check.False(Wait(uploading));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            // The uploader's refusal is saved before the joiner's result is read.
            var u = rig.App.ShareRefusal;
            Check.False(Wait(second));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome, "the joiner got the copy's outcome");
            // The joiner is released with the same outcome and refusal text as the share it
            // joined.
            Check.Equal(u, rig.App.ShareRefusal, "and its text");
            Check.True(u!.StartsWith(ShareFitModel.FailedText(ShareFitModel.ForSydalor(false), "the copy stayed too big", OverSize), StringComparison.Ordinal), u);
            Check.Equal(0, rig.Http.Requests);
        }

        [UnitTest]
        public static void A_copy_that_comes_out_over_the_size_or_the_length_is_not_uploaded()
        {
            using var rig = new Rig();
            var target = ShareFitModel.ForSydalor(false);

            // The file on disk is over the limit even though the copy reported a small size.
            rig.Transcoder.TranscodeSize = _ => OverSize;
            // The copy claims 1,000,000 bytes while its file holds 201,000,000. The refusal shows
            // the share measures the file, not the report.
            rig.Transcoder.ReportedSize = _ => CopySize;
            var big = rig.Clip(OverSize, 5);
            Check.False(Wait(rig.App.ShareAsync(big, null, false, ConsentContext.ClipShare)));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            // FailedText gets the real 201,000,000, the size on disk.
            Check.Equal(ShareFitModel.FailedText(target, "the copy stayed too big", OverSize), rig.App.ShareRefusal);
            Check.Equal(rig.App.ShareRefusal, rig.App.LastNotice);
            Check.False(rig.Cache.IsInUse(rig.Key(big)), "the lease is released");

            // The copy measures longer than the limit.
            rig.Transcoder.TranscodeSize = _ => CopySize;
            rig.Transcoder.ReportedSize = null;
            // The size is fine now, but the copy measures 700 s, so the refusal is the free-plan
            // length text for 700 s.
            rig.Transcoder.CopyDuration = 700;
            var longer = rig.Clip(OverSize, 5);
            Check.False(Wait(rig.App.ShareAsync(longer, null, false, ConsentContext.ClipShare)));
            Check.Equal(ShareOutcome.Refused, rig.App.LastShareOutcome);
            Check.Equal(AppController.ShareLengthRefusalFor(700, false), rig.App.ShareRefusal);
            Check.False(rig.Cache.IsInUse(rig.Key(longer)), "the lease is released");

            // Neither copy went up, so the Mock saw no request.
            Check.Equal(0, rig.Http.Requests, "nothing went up");
            Check.Null(big.SydalorLink);
            Check.Null(longer.SydalorLink);
        }

        [UnitTest]
        public static void A_copy_waiting_for_the_slot_shows_the_waiting_text_until_it_starts()
        {
            using var rig = new Rig();
            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            rig.Transcoder.Hold = (_, ct) => gate.Task.WaitAsync(ct);
            var first = rig.Clip(OverSize, 5);
            var second = rig.Clip(OverSize, 5);
            var firstTask = rig.App.ShareAsync(first, null, false, ConsentContext.ClipShare);
            ScreenshotUploadTests.Pump(() => rig.Transcoder.Writing.Task.IsCompleted, "the first copy to start", 10000);
            var secondTask = rig.App.ShareAsync(second, null, false, ConsentContext.ClipShare);
            // The second share waits for the first to release the copy slot.
            ScreenshotUploadTests.Pump(() => rig.App.ShareProgressText(second, 0.2) == ShareFitModel.WaitingText, "the second clip to wait", 10000);

            Check.Equal(ShareFitModel.WaitingText, rig.App.ShareProgressText(second, 0.2));
            // The share holding the slot shows the working text for the same fraction.
            Check.Equal(ShareFitModel.WorkingText(ShareFitModel.ForSydalor(false), null, 0.2), rig.App.ShareProgressText(first, 0.2), "the one holding the slot is working");

            gate.SetResult();
            Check.True(Wait(firstTask));
            Check.True(Wait(secondTask));
            // Both copies ran, one after the other, and both shares uploaded.
            Check.Equal(2, rig.Transcoder.Transcodes);
            Check.Equal($"Uploading… {0.2:P0}", rig.App.ShareProgressText(second, 0.2), "no longer waiting");
        }

        [UnitTest]
        public static void A_stale_entry_size_under_the_limit_uploads_the_over_size_original_as_it_is()
        {
            using var rig = new Rig();
            // The 201 MB original will be posted, so its body is not read into memory.
            rig.Http.ReadBody = false;
            var clip = rig.Clip(OverSize, 5);
            // The entry says 5,000 bytes while the file is 201,000,000. The share goes by the
            // entry's Size and uploads the original as it is, with no probe or copy.
            clip.Size = 5_000;

            Check.True(Wait(rig.App.ShareAsync(clip, null, false, ConsentContext.ClipShare)));
            Check.Equal((0, 0, 1), (rig.Transcoder.Probes, rig.Transcoder.Transcodes, rig.Http.Requests));
            Check.Equal(ShareOutcome.Uploaded, rig.App.LastShareOutcome);
        }

        /// <summary>
        /// Walks up from the app's base directory to the first folder holding Clink.csproj and
        /// returns its path, or null once a directory has no parent.
        /// </summary>
        private static string? FindSourceFolder()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "Clink.csproj")))
                    return dir.FullName;
            }
            return null;
        }
    }
}
