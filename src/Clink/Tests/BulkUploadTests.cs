/*
 * Tests for uploading many clips or screenshots at once: one consent question, uploads sent one
 * after another, links gathered in selection order and copied once, and one closing notice. Each
 * clip test builds a Rig, which points AppController's clipboard, notice, consent prompt and
 * Sydalor HTTP client at in-memory fakes. The Mock handler numbers requests from 1, and its
 * switches let a test fail, reject or hold chosen requests. Screenshot tests reuse
 * ScreenshotUploadTests' rig and feed its service to an AppController. The last three tests check
 * BulkActions' menu, summary and status text directly, with no upload at all.
 */
using System.Net;
using System.Text;
using Clink.Services;

namespace Clink.Tests;

/// <summary>Uploading many clips: one consent question, the clips sent one after another, the links
/// gathered in the order asked for and copied once, and a summary that tells the whole story.</summary>
internal static class BulkUploadTests
{
    /// <summary>
    /// Runs the pump until the task has completed, then reads Result. A faulted task rethrows here
    /// wrapped in an AggregateException, so a test fails rather than hanging.
    /// </summary>
    private static T Wait<T>(Task<T> task)
    {
        // The label names what is being waited for, for whatever Pump reports if the condition
        // never holds.
        ScreenshotUploadTests.Pump(() => task.IsCompleted, "the task");
        return task.Result;
    }

    /// <summary>Sydalor's answer to an upload: a fresh link per request, unless a test says otherwise.</summary>
    private sealed class Mock : HttpMessageHandler
    {
        /// <summary>Requests seen.</summary>
        public int Requests;
        /// <summary>
        /// Request numbers, counted from 1, that throw HttpRequestException. This is checked before
        /// every other switch, so a number listed here fails even if StatusAt also names it.
        /// </summary>
        public readonly HashSet<int> FailAt = [];
        /// <summary>
        /// Request numbers answered with the given status and an empty JSON object. Checked after
        /// FailAt and before the first-request switches.
        /// </summary>
        public readonly Dictionary<int, HttpStatusCode> StatusAt = [];
        /// <summary>
        /// Called with the request number before any failure or status switch applies. A handler
        /// that cancels on request 1 therefore runs while that request is still being answered.
        /// </summary>
        public Action<int> OnRequest;
        /// <summary>When set, the first request awaits this before it is answered.</summary>
        public Task HoldFirst;
        /// <summary>
        /// Completes when request 1 arrives. Continuations run asynchronously, so a waiting test
        /// does not resume inside SendAsync while the request is in progress.
        /// </summary>
        public readonly TaskCompletionSource FirstStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Makes request 1 throw like a lost connection, unless FailAt or StatusAt already decided
        /// it.
        /// </summary>
        public bool FailFirst;
        /// <summary>
        /// Gives request 1 this status instead of a link, for example 401 to stand for a rejected
        /// token.
        /// </summary>
        public HttpStatusCode? FirstStatus;

        /// <summary>
        /// Answers each request in a fixed order: count it, signal the first, call OnRequest, then
        /// try FailAt, StatusAt, FailFirst, FirstStatus and HoldFirst. If none of these returns or
        /// throws, it replies with a fresh link.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Interlocked keeps the numbering unique if requests overlap. The n-th request gets
            // link upN, so a batch that skips an already linked clip still gets up1, up2 for the
            // clips it does send.
            int n = Interlocked.Increment(ref Requests);
            if (n == 1) FirstStarted.TrySetResult();
            OnRequest?.Invoke(n);
            if (FailAt.Contains(n)) throw new HttpRequestException("no route");
            if (StatusAt.TryGetValue(n, out var status))
                return new HttpResponseMessage(status) { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            if (n == 1 && FailFirst) throw new HttpRequestException("no route");
            if (n == 1 && FirstStatus is { } s)
                return new HttpResponseMessage(s) { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            // Only request 1 can be held; later requests are answered at once even while it waits.
            if (n == 1 && HoldFirst != null) await HoldFirst;
            string link = $"https://v.sydalor.pics/up{n}.mp4";
            // The JSON body carries the same link under both link and url.
            string body = $"{{\"id\":\"id{n}\",\"link\":\"{link}\",\"url\":\"{link}\",\"size\":64}}";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// One clip test's world: a throwaway directory, settings built from empty JSON, an
    /// AppController whose side effects land in the lists below, and the Mock as Sydalor. Dispose
    /// clears the static HTTP override, so the mock does not outlive the test.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly Settings Settings;
        public readonly AppController App;
        public readonly Mock Http = new();
        /// <summary>
        /// Every text written to the clipboard, one item per write. Tests count items to check that
        /// a batch writes once.
        /// </summary>
        public readonly List<string> Clipboard = [];
        /// <summary>
        /// Closing notices from a batch, as title and text.
        /// </summary>
        public readonly List<(string Title, string Text)> Notices = [];
        /// <summary>
        /// The context of each consent question asked. Its length is the number of questions.
        /// </summary>
        public readonly List<ConsentContext> Asked = [];
        /// <summary>
        /// The reply every consent question gets. Left unset it is the enum's default value, which
        /// the first test expects to grant consent, since SydalorConsent ends true there.
        /// </summary>
        public ConsentChoice Answer;
        /// <summary>
        /// Numbers the clip files so that each Clip call gets a new file name.
        /// </summary>
        private int _n;

        public Rig(bool token = true, bool consent = false, bool cloud = true)
        {
            // The static directory override is set before the settings are built from JSON, so
            // keep this line first.
            Settings.DirOverride = Dir.Path;
            Settings = Settings.FromJson("{}");
            if (token) Settings.SydalorToken = "eup_token";
            Settings.SydalorConsent = consent;
            Settings.CloudSharingEnabled = cloud;
            // Shared toasts are switched off, so only the notice sink and clipboard list record
            // what a batch reports.
            Settings.ToastShared.Enabled = false; // quiet unless a test wants it
            App = new AppController(Settings, new Updater(Settings))
            {
                ClipboardOverride = Clipboard.Add,
                BulkNoticeSink = (t, x) => Notices.Add((t, x)),
                ConsentPromptOverride = ctx =>
                {
                    Asked.Add(ctx);
                    // The second value of ConsentAnswer is always false here.
                    return Task.FromResult(new ConsentAnswer(Answer, false));
                },
            };
            // A static override, so every SydalorClient in the process uses this mock until
            // Dispose resets it.
            SydalorClient.HttpOverride = new HttpClient(Http);
        }

        /// <summary>A clip file of 64 bytes on the throwaway drive. Give it a link and it needs no upload.</summary>
        public ClipEntry Clip(string link = null, long size = 64)
        {
            // Prefix increment: the first clip is clip1.mp4.
            string path = Dir.File($"clip{++_n}.mp4");
            // The file always holds 64 bytes. Size is recorded separately on the entry, so a clip
            // can claim to be too large without a large file on disk.
            File.WriteAllBytes(path, new byte[64]);
            return new ClipEntry { Path = path, Size = size, Duration = 2, Created = DateTime.Now, SydalorLink = link };
        }

        /// <summary>
        /// Shares a list of clips through ShareManyAsync. begin defaults to null, and the third
        /// argument is a function that always returns null.
        /// </summary>
        public Task<BulkShareResult> Many(IReadOnlyList<ClipEntry> entries, Func<int, bool> begin = null,
                                          CancellationToken ct = default) =>
            App.ShareManyAsync(entries, begin, _ => null, ct);

        public void Dispose()
        {
            // Cleared before the app and directory are disposed, so a failure in either still
            // leaves no mock behind for the next test.
            SydalorClient.HttpOverride = null;
            App.Dispose();
            Dir.Dispose();
        }
    }

    [UnitTest]
    public static void Consent_is_asked_once_up_front_for_all_clips_and_each_clip_uploads_in_order()
    {
        // Consent starts off, so the batch has to ask before it can upload.
        using var t = new Rig(consent: false);
        var clips = new[] { t.Clip(), t.Clip(), t.Clip() };

        var r = Wait(t.Many(clips));

        // Three clips, yet the prompt list holds one ClipShare entry: the question is asked for
        // the whole batch.
        Check.Equal(new[] { ConsentContext.ClipShare }, t.Asked.ToArray(), "asked once, for three clips");
        Check.True(t.Settings.SydalorConsent);
        Check.Equal(3, t.Http.Requests);
        Check.Equal(3, r.Uploaded);
        Check.False(r.Declined);
        // Requests are numbered in order, so links up1 to up3 in clip order also show that the
        // uploads ran one after another.
        Check.Equal(new[] { "https://v.sydalor.pics/up1.mp4", "https://v.sydalor.pics/up2.mp4", "https://v.sydalor.pics/up3.mp4" },
                    r.Links.ToArray(), "sequential, in selection order");
        foreach (var c in clips) Check.False(string.IsNullOrEmpty(c.SydalorLink), "the entry carries its link");

        // Already agreed: asked no more.
        t.Asked.Clear();
        // The same rig now has consent saved, so a further batch of one skips the question.
        var r2 = Wait(t.Many([t.Clip()]));
        Check.Equal(0, t.Asked.Count, "agreed already: no question");
        Check.Equal(1, r2.Uploaded);
    }

    [UnitTest]
    public static void A_declined_question_uploads_nothing_and_writes_nothing()
    {
        using var t = new Rig(consent: false);
        // A refusal: the batch has to end before any request, clipboard write or notice.
        t.Answer = ConsentChoice.NotNow;

        var r = Wait(t.Many([t.Clip(), t.Clip()]));

        Check.True(r.Declined);
        Check.Equal(0, t.Http.Requests);
        Check.Equal(0, r.Uploaded);
        Check.Equal(0, t.Clipboard.Count, "no clipboard write");
        Check.Equal(0, t.Notices.Count, "no notice");
        // With screenshots false, the status bar text names the clip sharing setting as the
        // reason.
        Check.Equal("Not uploaded: sharing with Sydalor is not enabled", BulkActions.UploadStatus(r, screenshots: false));
        // The refusal still came from exactly one question.
        Check.Equal(1, t.Asked.Count);
    }

    [UnitTest]
    public static void Without_a_token_or_with_cloud_sharing_off_nothing_is_sent_and_the_result_says_why()
    {
        // No token: no question, no upload, and the bar names the reason.
        using (var t = new Rig(token: false))
        {
            // Without a token the result's first error is the no-token text, and no consent
            // question is asked.
            var r = Wait(t.Many([t.Clip()]));
            Check.Equal(AppController.BulkNoTokenText, r.FirstError);
            Check.Equal(0, t.Http.Requests);
            Check.Equal(0, t.Asked.Count, "no question without a token");
            Check.Equal(0, t.Clipboard.Count);
            Check.Equal(AppController.BulkNoTokenText, BulkActions.UploadStatus(r, screenshots: false));
        }

        // Cloud sharing off: same honest result.
        using (var t = new Rig(cloud: false))
        {
            // Cloud sharing off gives CloudOffText in the same way.
            var r = Wait(t.Many([t.Clip()]));
            Check.Equal(AppController.CloudOffText, r.FirstError);
            Check.Equal(0, t.Http.Requests);
            Check.Equal(0, t.Asked.Count);
            Check.Equal(0, t.Clipboard.Count);
        }
    }

    [UnitTest]
    public static void All_links_go_to_the_clipboard_once_in_selection_order_with_one_notice()
    {
        // Consent is already given, so no question is asked and uploads start at once.
        using var t = new Rig(consent: true);
        var linked   = t.Clip("https://v.sydalor.pics/old.mp4");
        // The linked clip sits in the middle, so the joined text shows existing and new links in
        // selection order.
        var selected = new[] { t.Clip(), linked, t.Clip() };

        var r = Wait(t.Many(selected));

        Check.Equal(2, t.Http.Requests, "the linked clip is not uploaded again");
        Check.Equal(1, r.AlreadyLinked);
        Check.Equal(2, r.Uploaded);
        Check.Equal(1, t.Clipboard.Count, "one write");
        // Requests 1 and 2 go to the first and third clips. The joined text is up1, old, up2,
        // separated by CRLF.
        Check.Equal("https://v.sydalor.pics/up1.mp4\r\nhttps://v.sydalor.pics/old.mp4\r\nhttps://v.sydalor.pics/up2.mp4",
                    t.Clipboard[0], "selection order, existing and new");
        Check.Equal(1, t.Notices.Count, "one notice");
        Check.Equal("Links copied", t.Notices[0].Title);
        // Two uploads but three links: a clip that already had a link still counts toward the
        // links on the clipboard.
        Check.Equal("Uploaded 2 clips. 3 links are on the clipboard.", t.Notices[0].Text);
    }

    [UnitTest]
    public static void A_quiet_single_share_neither_copies_nor_toasts_and_never_opens_a_window()
    {
        using var t = new Rig(consent: true);
        int windows = 0;
        // Counts share windows opened. Returning true reports the window as shown.
        t.App.ShareWindowOpener = _ => { windows++; return true; };

        // quiet + linked: nothing here at all.
        var linked = t.Clip("https://v.sydalor.pics/old.mp4");
        // A quiet share of a clip that already has a link succeeds without a request.
        // LastShareOutcome still reads LinkCopied, though nothing is written.
        Check.True(Wait(t.App.ShareAsync(linked, null, false, quiet: true)));
        Check.Equal(ShareOutcome.LinkCopied, t.App.LastShareOutcome);

        // quiet + uploaded: the link goes up, but nothing is copied.
        var fresh = t.Clip();
        Check.True(Wait(t.App.ShareAsync(fresh, null, false, quiet: true)));
        Check.Equal(ShareOutcome.Uploaded, t.App.LastShareOutcome);
        Check.Equal(0, t.Clipboard.Count, "quiet: no clipboard write");
        // Only the fresh clip needed a request, and its quiet share wrote nothing.
        Check.Equal(1, t.Http.Requests);

        // not quiet is unchanged.
        Check.True(Wait(t.App.ShareAsync(t.Clip(), null, false, quiet: false)));
        Check.Equal(1, t.Clipboard.Count);

        // no token: quiet has nothing to share, so it opens nothing.
        t.Settings.SydalorToken = null;
        var bare = t.Clip();
        Check.False(Wait(t.App.ShareAsync(bare, null, false, quiet: true)));
        Check.Equal(0, windows, "no token: a quiet share opens no window");
        // A normal share with no token returns false but opens a window, so the counter goes from
        // 0 to 1.
        Check.False(Wait(t.App.ShareAsync(t.Clip(), null, false, quiet: false)));
        Check.Equal(1, windows, "and a normal one still does");
    }

    [UnitTest]
    public static void Too_large_busy_and_linked_clips_are_skipped_without_a_request_and_the_summary_says_so()
    {
        using var t = new Rig(consent: true);
        var linked = t.Clip("https://v.sydalor.pics/old.mp4");
        // A size the test expects to be refused as too large. Only the entry's Size carries it.
        var tooBig = t.Clip(size: 201_000_000);
        var busy   = t.Clip();
        var free   = t.Clip();

        var began = new List<int>();
        // begin receives selection indices. Returning false for index 2 marks that clip busy, so
        // it is skipped without a request.
        var r = Wait(t.Many([linked, tooBig, busy, free],
                            begin: i => { began.Add(i); return i != 2; }));

        Check.Equal(1, t.Http.Requests, "only the free clip went up");
        // Index 0 is linked and index 1 too large, so begin is asked only for 2 and 3.
        Check.Equal([2, 3], began.ToArray(), "begin is asked for the clips that would upload (not the linked or the too large)");
        Check.Equal(1, r.Refused);
        Check.Equal(1, r.Busy);
        Check.Equal(1, r.Uploaded);
        Check.Equal(1, r.AlreadyLinked);
        Check.Equal(4, r.Total);
        Check.True(string.IsNullOrEmpty(tooBig.SydalorLink) && string.IsNullOrEmpty(busy.SydalorLink));
        Check.Equal("https://v.sydalor.pics/old.mp4\r\nhttps://v.sydalor.pics/up1.mp4",
                    t.Clipboard.Single());
        // Four clips, one already linked, so the summary counts out of three: "1 of 3". Links are
        // old plus up1, so two.
        Check.Equal("Uploaded 1 of 3 clips. 2 links are on the clipboard. 1 is too large to share. 1 was busy.",
                    t.Notices.Single().Text);
    }

    [UnitTest]
    public static void With_nothing_uploaded_there_is_no_clipboard_write_and_the_notice_says_why()
    {
        using var t = new Rig(consent: true);

        // A single oversized clip: no upload is possible, so no consent check matters and nothing
        // is sent.
        var r = Wait(t.Many([t.Clip(size: 201_000_000)]));

        Check.Equal(0, t.Clipboard.Count);
        Check.Equal(0, t.Http.Requests);
        // When no link results, the notice title changes and the clipboard stays untouched.
        Check.Equal("Nothing uploaded", t.Notices.Single().Title);
        Check.Equal("Nothing was uploaded. 1 is too large to share.", t.Notices.Single().Text);
        Check.Equal(1, r.Refused);
    }

    [UnitTest]
    public static void A_failed_upload_is_counted_the_rest_go_on_and_the_first_error_is_told()
    {
        using var t = new Rig(consent: true);
        // Request 1 throws, so the first clip fails. The second clip still goes up as request 2.
        t.Http.FailFirst = true;

        var r = Wait(t.Many([t.Clip(), t.Clip()]));

        Check.Equal(1, r.Failed);
        Check.Equal(1, r.Uploaded);
        Check.NotNull(r.FirstError);
        Check.Contains(t.Notices.Single().Text, "1 link is on the clipboard.");
        // The notice quotes the first error, with any trailing period trimmed so the check holds
        // wherever the sentence ends.
        Check.Contains(t.Notices.Single().Text, r.FirstError.TrimEnd('.'));
    }

    [UnitTest]
    public static void A_rejected_token_stops_the_batch_after_the_first_request_and_says_so()
    {
        using var t = new Rig(consent: true);
        // Request 1 answers 401. The batch should stop rather than send requests 2 and 3.
        t.Http.FirstStatus = HttpStatusCode.Unauthorized; // Sydalor rejects the token

        var clips = new[] { t.Clip(), t.Clip(), t.Clip() };
        var r = Wait(t.Many(clips));

        Check.Equal(1, t.Http.Requests, "the batch stopped instead of trying every clip");
        Check.Equal(0, r.Uploaded);
        Check.False(string.IsNullOrWhiteSpace(r.FirstError));
        Check.Contains(t.Notices.Single().Text, r.FirstError.TrimEnd('.'));
        Check.Equal(0, t.Clipboard.Count);
    }

    [UnitTest]
    public static void A_failed_clipboard_write_says_the_links_were_not_copied()
    {
        using var t = new Rig(consent: true);
        // Every clipboard write throws, including the one TryCopyToClipboard makes at the end.
        t.App.ClipboardOverride = _ => throw new InvalidOperationException("clipboard busy");

        var clips = new[] { t.Clip(), t.Clip() };
        var r = Wait(t.Many(clips));

        Check.Equal(2, r.Uploaded);
        Check.Equal("Links not copied", t.Notices.Single().Title);
        // When every clip has a link, the failed copy still promises a retry through Copy links.
        Check.Equal("Uploaded 2 clips. 2 links are ready but couldn't be copied to the clipboard. Use Copy links to try again.",
                    t.Notices.Single().Text);
        Check.Equal("Uploaded 2 clips. 2 links are ready but couldn't be copied to the clipboard. Use Copy links to try again.",
                    BulkActions.UploadStatus(r, screenshots: false), "the bar says the same");
        Check.True(r.NotCopied);
        // The uploaded link stays on the entry, so a later Copy links can still find it.
        Check.False(string.IsNullOrEmpty(clips[0].SydalorLink), "the links stay on the entries");
        Check.False(t.App.TryCopyToClipboard("x"));
    }

    [UnitTest]
    public static void A_failed_clipboard_write_does_not_promise_Copy_links_when_some_clip_has_no_link()
    {
        using var t = new Rig(consent: true);
        t.App.ClipboardOverride = _ => throw new InvalidOperationException("clipboard busy");

        // One clip uploads, the other is too large and has no link: "Copy links" would find nothing for it.
        var r = Wait(t.Many([t.Clip(), t.Clip(size: 201_000_000)]));

        Check.Equal("Links not copied", t.Notices.Single().Title);
        // The retry sentence is dropped because the refused clip has no link to copy again.
        Check.Equal("Uploaded 1 of 2 clips. 1 link is ready but couldn't be copied to the clipboard. 1 is too large to share.",
                    t.Notices.Single().Text);
        Check.Equal("Uploaded 1 of 2 clips. 1 link is ready but couldn't be copied to the clipboard. 1 is too large to share.",
                    BulkActions.UploadStatus(r, screenshots: false));
        // When every clip has a link, the sentence keeps its "Copy links" (the test above).
        Check.Equal("Uploaded 1 clip. 1 link is ready but couldn't be copied to the clipboard. Use Copy links to try again.",
                    BulkActions.UploadSummary(1, 0, 1, 0, 0, 0, null, false, false, null, 0, notCopied: true, canRetryCopy: true));
    }

    [UnitTest]
    public static void A_stop_after_a_failure_tells_both_and_how_many_were_not_tried()
    {
        using var t = new Rig(consent: true);
        // Request 1 uploads, request 2 throws, request 3 is rejected with 401. Clips 4 and 5 are
        // never sent.
        t.Http.FailAt.Add(2);                      // this one fails...
        t.Http.StatusAt[3] = HttpStatusCode.Unauthorized; // ...then the token is rejected and the batch stops

        var r = Wait(t.Many([t.Clip(), t.Clip(), t.Clip(), t.Clip(), t.Clip()]));

        // Three requests for five clips: one uploaded, one failed, one stopping, two left.
        Check.Equal(3, t.Http.Requests);
        Check.Equal(1, r.Uploaded);
        Check.Equal(1, r.Failed);
        Check.Equal(2, r.NotTried);
        Check.False(string.IsNullOrWhiteSpace(r.StopError));
        string text = t.Notices.Single().Text;
        Check.Contains(text, r.FirstError.TrimEnd('.'));
        // The stop reason follows "Stopped: " and ends in exactly one period, whatever the
        // reason's own ending.
        Check.Contains(text, "Stopped: " + r.StopError.TrimEnd('.') + ".");
        Check.True(text.EndsWith(" 2 were not tried."), text);
        // The status bar repeats the notice text word for word.
        Check.Equal(text, BulkActions.UploadStatus(r, screenshots: false));
    }

    [UnitTest]
    public static void Consent_is_not_asked_when_nothing_will_upload_because_everything_is_linked_or_too_large()
    {
        using var t = new Rig(consent: false);

        // One clip is linked and the other too large, so nothing would upload and no consent
        // question is needed.
        var r = Wait(t.Many([t.Clip("https://v.sydalor.pics/old.mp4"), t.Clip(size: 201_000_000)]));

        Check.Equal(0, t.Asked.Count, "no question: no upload");
        Check.Equal(1, r.AlreadyLinked);
        Check.Equal(1, r.Refused);
        Check.Equal(0, t.Http.Requests);
    }

    [UnitTest]
    public static void A_failing_screenshot_batch_shows_no_problem_toast_per_picture_and_one_notice()
    {
        using var dir = new TempDir();
        // Every screenshot upload fails with the same exception, standing for a server error.
        var rig = ScreenshotUploadTests.Make(dir, fileExists: true, consent: true,
            uploadImpl: (_, _, _, _, _, _) =>
                Task.FromException<SydalorUpload>(new InvalidOperationException("Sydalor is having trouble (HTTP 500)")));
        using var app = new AppController(rig.Settings, new Updater(rig.Settings));
        // Routes the app's screenshot uploads through the rig's service with the failing upload
        // function.
        app.UseScreenshotsForTests(rig.Service);
        var copied = new List<string>();
        var notices = new List<(string, string)>();
        app.ClipboardOverride = copied.Add;
        app.BulkNoticeSink = (t, x) => notices.Add((t, x));

        var entries = new[]
        {
            ScreenshotUploadTests.EntryFor(dir, "a.png"),
            ScreenshotUploadTests.EntryFor(dir, "b.png"),
            ScreenshotUploadTests.EntryFor(dir, "c.png"),
        };
        // Arguments as in Rig.Many: entries, no begin callback, a function that always returns
        // null, and no cancellation.
        var r = Wait(app.UploadShotsAsync(entries, null, _ => null, CancellationToken.None));

        Check.Equal(3, r.Failed);
        // In a batch no per-picture problem toast is shown; the one closing notice reports the
        // failure.
        Check.Equal(0, rig.Toasts.Shown.Count(s => s.StartsWith("problem")), "no problem toast in a batch");
        Check.Equal(1, notices.Count, "one closing notice");
        Check.Contains(r.FirstError ?? "", "Sydalor is having trouble");
        // All three failed with one reason, so the count and reason follow "Nothing was uploaded".
        Check.Equal("Nothing was uploaded. 3 failed: Sydalor is having trouble (HTTP 500).", notices[0].Item2);
        Check.False(notices[0].Item2.Contains("Saved locally"), "a batch text, not a toast text");
        Check.Equal(0, copied.Count);
    }

    [UnitTest]
    public static void Cancel_stops_after_the_current_item_and_keeps_what_was_uploaded()
    {
        using var t = new Rig(consent: true);
        using var cts = new CancellationTokenSource();
        // Cancel while the first request is being answered: its item finishes, the others never start.
        t.Http.OnRequest = n => { if (n == 1) cts.Cancel(); };

        var clips = new[] { t.Clip(), t.Clip(), t.Clip() };
        var r = Wait(t.Many(clips, ct: cts.Token));

        Check.True(r.Cancelled);
        Check.Equal(1, t.Http.Requests, "the item in hand finished, the others never started");
        Check.Equal(1, r.Uploaded);
        // What was uploaded before the cancel is still copied, on its own with no separator.
        Check.Equal("https://v.sydalor.pics/up1.mp4", t.Clipboard.Single(), "what was uploaded is copied");
        Check.False(string.IsNullOrEmpty(clips[0].SydalorLink));
        // The second clip never started, so it has no link.
        Check.True(string.IsNullOrEmpty(clips[1].SydalorLink));
        Check.Contains(t.Notices.Single().Text, "Cancelled.");
    }

    [UnitTest]
    public static void A_clip_a_single_share_is_uploading_is_waited_for_and_uses_that_result()
    {
        using var t = new Rig(consent: true);
        var gate = new TaskCompletionSource();
        // Request 1, which belongs to the single share, waits on this gate before it is answered.
        t.Http.HoldFirst = gate.Task; // the single share's upload answers only when the test says so

        var a = t.Clip();
        var b = t.Clip();
        // Not awaited: the single share keeps running, and its request stays held at the gate.
        var single = t.App.ShareAsync(a, null, false); // now on the worker, uploading a
        // Waits until request 1 has arrived, so the batch below starts while clip a is being
        // uploaded.
        ScreenshotUploadTests.Pump(() => t.Http.FirstStarted.Task.IsCompleted, "the single upload to be under way");

        var began = new List<int>();
        var many = t.Many([a, b], i => { began.Add(i); return true; });
        // The batch must not complete while the single share's upload of a is unanswered.
        Check.False(many.IsCompleted, "waits for the running upload");

        // Releasing the gate lets request 1 answer with up1. Clip a takes that link and b goes up
        // as request 2.
        gate.SetResult();
        var r = Wait(many);

        Check.True(Wait(single));
        Check.Equal(2, t.Http.Requests, "the clip went up once");
        // begin sees -1 first, then index 1. Clip a is owned by the single share, so it takes no
        // turn of its own.
        Check.Equal([-1, 1], began.ToArray(),
                    "no turn is taken for the clip the single share owns: the previous row is released (-1) before waiting");
        Check.Equal(2, r.Uploaded);
        // The batch's clipboard write is the last one. Earlier writes may come from the single
        // share.
        Check.Equal("https://v.sydalor.pics/up1.mp4\r\nhttps://v.sydalor.pics/up2.mp4", t.Clipboard.Last());
    }

    // ----- Screenshots -----

    private static Task<SydalorUpload> PerFile(string token, string path, string title, IProgress<double> progress, CancellationToken ct, string url)
    {
        // Reports full progress at once, then returns a completed upload whose link ends in the
        // file's name, so the tests can match links to files.
        progress?.Report(1);
        string link = "https://v.sydalor.pics/" + Path.GetFileName(path);
        return Task.FromResult(new SydalorUpload("id", link, link, "", null, 1L));
    }

    [UnitTest]
    public static void A_batch_screenshot_upload_copies_no_link_and_shows_no_success_toast_but_the_default_still_does()
    {
        using var dir = new TempDir();
        // Uses the rig's screenshot service directly, with consent given and every upload
        // succeeding.
        var t1 = ScreenshotUploadTests.Make(dir, fileExists: true, consent: true, uploadImpl: PerFile);

        var a = ScreenshotUploadTests.EntryFor(dir, "a.png");
        // The last argument asks for batch behaviour: the link lands on the entry, but nothing is
        // copied or toasted.
        Check.True(Wait(t1.Service.UploadAsync(a, true, null, ConsentContext.ScreenshotUploadManual, true)));
        Check.Equal("https://v.sydalor.pics/a.png", a.SydalorLink);
        Check.Equal(0, t1.Copied.Count, "batch: the link is not copied");
        Check.Equal(0, t1.Toasts.Shown.Count, "batch: no uploading toast, no success toast");

        var b = ScreenshotUploadTests.EntryFor(dir, "b.png");
        // The same call with the last argument false is the ordinary upload: it copies and toasts.
        Check.True(Wait(t1.Service.UploadAsync(b, true, null, ConsentContext.ScreenshotUploadManual, false)));
        Check.Equal(new[] { "https://v.sydalor.pics/b.png" }, t1.Copied.ToArray(), "default: the link is copied");
        Check.True(t1.Toasts.Shown.Any(s => s.StartsWith("shared: ")), "default: the success toast");
    }

    [UnitTest]
    public static void UploadShotsAsync_copies_all_screenshot_links_once()
    {
        using var dir = new TempDir();
        var rig = ScreenshotUploadTests.Make(dir, fileExists: true, consent: true, uploadImpl: PerFile);
        using var app = new AppController(rig.Settings, new Updater(rig.Settings));
        app.UseScreenshotsForTests(rig.Service);
        var copied  = new List<string>();
        var notices = new List<(string, string)>();
        app.ClipboardOverride = copied.Add;
        app.BulkNoticeSink    = (t, x) => notices.Add((t, x));

        var a = ScreenshotUploadTests.EntryFor(dir, "a.png");
        // b already has a link, so it is skipped and keeps its old link in the joined text.
        var b = ScreenshotUploadTests.EntryFor(dir, "b.png"); b.SydalorLink = "https://v.sydalor.pics/old.png";
        var c = ScreenshotUploadTests.EntryFor(dir, "c.png");
        var began = new List<int>();

        // begin logs indices. Screenshots use zero-based indices like clips.
        var r = Wait(app.UploadShotsAsync([a, b, c], i => { began.Add(i); return true; }, _ => null, CancellationToken.None));

        Check.Equal(2, r.Uploaded);
        Check.Equal(1, r.AlreadyLinked);
        // Only indices 0 and 2 take a turn. The linked screenshot is skipped before begin.
        Check.Equal([0, 2], began.ToArray());
        Check.Equal(1, copied.Count);
        Check.Equal("https://v.sydalor.pics/a.png\r\nhttps://v.sydalor.pics/old.png\r\nhttps://v.sydalor.pics/c.png", copied[0]);
        // The controller copies the joined text once; the service's own clipboard list stays
        // empty.
        Check.Equal(0, rig.Copied.Count, "the service itself copied nothing");

        // The screenshot summary says "screenshots" and counts the existing link among the three
        // on the clipboard.
        Check.Equal("Uploaded 2 screenshots. 3 links are on the clipboard.", notices.Single().Item2);
        Check.Equal("Links copied", notices.Single().Item1);
    }

    [UnitTest]
    public static void The_share_menu_offers_Upload_and_copy_links_first_when_a_clip_has_no_link()
    {
        // Arguments in order: token present, cloud on, clips selected, clips linked, then two
        // flags; the last one switches the wording to screenshots. With 1 of 3 linked, Upload
        // comes first.
        var menu = BulkActions.ShareMenu(true, true, 3, 1, true, false);
        Check.Equal(BulkAction.Upload, menu[0].Action);
        Check.Equal("_Upload and copy links", menu[0].Header);
        Check.Equal("Upload the clips that have no link yet, then copy all links", menu[0].ToolTip);
        Check.Equal("Upload the screenshots that have no link yet, then copy all links",
                    BulkActions.ShareMenu(true, true, 3, 1, true, true)[0].ToolTip);
        // With all three linked, Copy links comes first instead.
        Check.Equal("CopyLinks", BulkActions.ShareMenu(true, true, 3, 3, true, false)[0].Action.ToString(), "all linked: Copy links");
        // No token means no menu at all: the result is null, not an empty list.
        Check.Null(BulkActions.ShareMenu(false, true, 3, 0, true, false), "no token: no menu");

        // Arguments in order: token present, cloud on, selected count, linked count. Upload is
        // offered while some selected item has no link.
        Check.True(BulkActions.UploadOffered(true, true, 3, 0));
        Check.True(BulkActions.UploadOffered(true, true, 3, 2));
        Check.False(BulkActions.UploadOffered(true, true, 3, 3), "all linked");
        Check.False(BulkActions.UploadOffered(false, true, 3, 0), "no token");
        Check.False(BulkActions.UploadOffered(true, false, 3, 0), "cloud off");
        Check.False(BulkActions.UploadOffered(true, true, 0, 0), "nothing selected");
        Check.Equal("Upload and copy links", BulkActions.UploadLabel);
    }

    [UnitTest]
    public static void The_upload_summary_reads_for_clips_and_screenshots()
    {
        // Uploaded 5 of 6 with one refused: the "of" form appears when uploads fall short of the
        // items not already linked.
        Check.Equal("Uploaded 5 of 6 clips. 5 links are on the clipboard. 1 is too large to share.",
                    BulkActions.UploadSummary(5, 0, 6, 1, 0, 0, null, false));
        Check.Equal("Uploaded 6 clips. 6 links are on the clipboard.",
                    BulkActions.UploadSummary(6, 0, 6, 0, 0, 0, null, false));
        Check.Equal("Uploaded 1 clip. 1 link is on the clipboard.",
                    BulkActions.UploadSummary(1, 0, 1, 0, 0, 0, null, false));
        Check.Equal("Uploaded 3 screenshots. 3 links are on the clipboard.",
                    BulkActions.UploadSummary(3, 0, 3, 0, 0, 0, null, false, true));
        // Total 3 minus 1 already linked leaves 2, all uploaded, so the short form is used. Links
        // count 2 + 1 = 3.
        Check.Equal("Uploaded 2 clips. 3 links are on the clipboard.",
                    BulkActions.UploadSummary(2, 1, 3, 0, 0, 0, null, false), "an existing link counts as on the clipboard");
        // Nothing uploaded and everything linked: only the link sentence remains.
        Check.Equal("3 links are on the clipboard.",
                    BulkActions.UploadSummary(0, 3, 3, 0, 0, 0, null, false), "everything linked already");
        Check.Equal("Uploaded 1 of 3 clips. 1 link is on the clipboard. 2 were busy.",
                    BulkActions.UploadSummary(1, 0, 3, 0, 2, 0, null, false));
        Check.Equal("Uploaded 1 of 2 clips. 1 link is on the clipboard. 1 was busy.",
                    BulkActions.UploadSummary(1, 0, 2, 0, 1, 0, null, false));
        Check.Equal("Uploaded 1 of 2 clips. 1 link is on the clipboard. 2 are too large to share.",
                    BulkActions.UploadSummary(1, 0, 2, 2, 0, 0, null, false));
        // One failure shows its reason alone, without a count.
        Check.Equal("Uploaded 1 of 2 clips. 1 link is on the clipboard. Can't reach Sydalor - check your connection.",
                    BulkActions.UploadSummary(1, 0, 2, 0, 0, 1, "Can't reach Sydalor - check your connection", false));
        Check.Equal("Uploaded 1 of 3 clips. 1 link is on the clipboard. 2 failed.",
                    BulkActions.UploadSummary(1, 0, 3, 0, 0, 2, null, false));
        // Several failures show the count, then the first reason after a colon.
        Check.Equal("Uploaded 1 of 3 clips. 1 link is on the clipboard. 2 failed: Boom.",
                    BulkActions.UploadSummary(1, 0, 3, 0, 0, 2, "Boom", false), "several failures: the count and the first reason");
        Check.Equal("Uploaded 1 of 3 clips. 1 link is on the clipboard. Cancelled.",
                    BulkActions.UploadSummary(1, 0, 3, 0, 0, 0, null, cancelled: true));
        Check.Equal("Nothing was uploaded. 1 is too large to share.",
                    BulkActions.UploadSummary(0, 0, 1, 1, 0, 0, null, false));
        // Cancelled with nothing uploaded: the cancel note follows "Nothing was uploaded".
        Check.Equal("Nothing was uploaded. Cancelled.",
                    BulkActions.UploadSummary(0, 0, 2, 0, 0, 0, null, true));
        // Failure and stop together: the first failure's reason, then "Stopped:" with the stop
        // reason, then how many were not tried.
        Check.Equal("Uploaded 1 of 4 clips. 1 link is on the clipboard. Can't reach Sydalor. " +
                    "Stopped: Sydalor rejected the token (HTTP 401). 2 were not tried.",
                    BulkActions.UploadSummary(1, 0, 4, 0, 0, 1, "Can't reach Sydalor", false,
                                              stopError: "Sydalor rejected the token (HTTP 401)", notTried: 2));
        Check.Equal("Uploaded 1 of 3 clips. 1 link is on the clipboard. Sydalor rejected the token (HTTP 401). 1 was not tried.",
                    BulkActions.UploadSummary(1, 0, 3, 0, 0, 0, null, false,
                                              stopError: "Sydalor rejected the token (HTTP 401)", notTried: 1),
                    "a stop without a failure: the reason alone");
        // Two failures and a stop give the count with its reason, the stop, and one not tried.
        Check.Equal("Nothing was uploaded. 2 failed: Boom. Stopped: Sign in. 1 was not tried.",
                    BulkActions.UploadSummary(0, 0, 4, 0, 0, 2, "Boom", false, stopError: "Sign in", notTried: 1));
        Check.Equal("Uploading 2 of 6…", BulkActions.UploadingStatus(2, 6));
        Check.Equal("Uploading 2 of 6… 40%", BulkActions.UploadingStatus(2, 6, 0.4));
        // A fraction of zero adds no percentage, like the form with no fraction; 0.4 adds 40%.
        Check.Equal("Uploading 2 of 6…", BulkActions.UploadingStatus(2, 6, 0), "no percentage before the first report");
        // Arguments: a count of zero and an uploading flag. The bar stays visible while uploading
        // even at zero.
        Check.True(BulkActions.BarVisible(0, true), "the bar stays while uploading");
    }
}
