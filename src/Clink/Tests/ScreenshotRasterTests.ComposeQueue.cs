using System.Diagnostics;
using System.Windows.Media;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Imaging;

namespace Clink.Tests;

// Raster compositing: the original + the committed editabilities are composited into a cache buffer. An edit
// re-composites only from the earliest edit that touches a changed area; opaque ops (everything but the transparent
// spotlight fade) replace the area fully — identically to the compositing the original file drew.
//
// Each test builds small in-memory pictures and checks the results.
internal static partial class ScreenshotRasterTests
{
    // === the compose queue: the UI thread never composites ======================================================

    // Shutdown interrupts the work, but a compose already under way is waited for — the disposal of the op
    // materialisations (the shared spotlight cache buffers go back) must not race it. Nothing is delivered after.
    [UnitTest]
    public static void Shutdown_waits_for_the_compose_under_way_and_nothing_is_delivered_after_it()
    {
        using var gate    = new ManualResetEventSlim(false);
        using var started = new ManualResetEventSlim(false);
        // Completed runs inline through the a => a() dispatcher, so deliveries are counted without
        // a UI thread.
        var q = new ComposeQueue(new RasterComposer
        {
            OpFor = (o, _) => o is HighlightRect r ? new SlowOp(r, gate, started) : null
        }, a => a());
        var delivered = 0;
        q.Completed += _ => delivered++;
        var doc = DocumentState.Create(Solid(30, 20, 9, 9, 9)).Add(new HighlightRect(0, new RectI(2, 2, 10, 8), Colors.Red), out _);

        q.Request(doc, force: false, interactive: false);
        Check.True(started.Wait(5000));

        // The gate opens about 100 ms after the thread starts, from another thread. Shutdown can
        // return only after that, and only if it really waits for the blocked compose.
        var release = new Thread(() => { Thread.Sleep(100); gate.Set(); });
        var sw = Stopwatch.StartNew();
        release.Start();
        q.Shutdown();
        // The bound is 80 rather than 100 to allow for sleep and stopwatch granularity. A Shutdown
        // that did not wait would return almost at once.
        Check.True(sw.ElapsedMilliseconds >= 80, "waited for the compose");
        release.Join();
        Check.Equal(0, delivered, "nothing reaches the UI after the shutdown");

        // A stale compose cannot start after the shutdown either.
        q.Request(doc.Replace(((HighlightRect)doc.Raster[0]) with { R = new RectI(5, 5, 4, 4) }), force: false, interactive: false);
        // This gives a worker time to pick up the request if the queue still accepted work after
        // the shutdown.
        Thread.Sleep(30);
        // Started is still 1: only the compose begun before the shutdown ever ran.
        Check.Equal(1, q.Started, "no new work after the shutdown");
    }

    // The display LUT (brightness, contrast) is only a LUT over the normalized picture, so a change of only them does
    // not invalidate the unsharp mask: the show step recomputes the 256-entry tables, the expensive unsharp mask of the
    // base comes with the next debounce interval. The sharpened base is exactly what the full adjustment of the
    // export gives.
    [UnitTest]
    public static void The_lut_shows_at_once_and_the_sharpened_base_follows_the_debounce_with_the_exact_library_result()
    {
        var img       = Noise(80, 60, 12);
        var adjust    = new AdjustmentValues(Brightness: 15, Contrast: 25, Sharpness: 120);
        var lutOnly   = new BgraImage(80, 60);
        // This reference is built independently: the LUT of brightness 15 and contrast 25 applied
        // straight to the unsharpened base.
        Adjustments.Apply(img, lutOnly, lutOnly.Bounds, Adjustments.BuildLut(15, 25));
        var full      = SharpenThenLut(img, adjust);

        var composer = new RasterComposer { DeferSharpness = true };
        var doc      = DocumentState.Create(img) with { Adjust = adjust };
        // The queue result must match stage one byte for byte: no sharpening is mixed into the
        // first picture.
        Check.Equal(lutOnly.Pixels, composer.Compose(doc).Pixels, "stage 1 pending: the lookup table of the base only");
        Check.NotNull(composer.PendingSharpen);

        Check.True(composer.PrepareSharpened());
        Check.Equal(full.Pixels,    composer.Compose(doc).Pixels, "settled: the LUT over the unsharp mask of the base");
        Check.Null(composer.PendingSharpen);
        // This ties the two-stage preview to the export: the sharpen-then-LUT reference equals
        // Adjuster.Full.
        Check.Equal(Adjuster.Full(adjust, img).Pixels, full.Pixels, "the export's order");

        // And the queue: the LUT result is delivered first, the sharpened picture after the debounce.
        var q = new ComposeQueue(new RasterComposer { DeferSharpness = true }, a => a()) { SharpenDebounceMs = 60 };
        var shown = new List<byte[]>();
        // The pixels are copied, so a later compose cannot alter a picture already recorded. The
        // lock is there because Completed may run on the worker thread while the test thread reads
        // the list.
        q.Completed += r => { lock (shown) shown.Add((byte[])r.Image.Pixels.Clone()); };
        q.Request(doc, force: false, interactive: false);
        Check.True(WaitFor(() => { lock (shown) return shown.Count >= 1; }, 3000));
        lock (shown) Check.Equal(lutOnly.Pixels, shown[0], "the first thing shown is the LUT result");
        Check.True(q.WaitIdle(5000));
        lock (shown)
        {
            Check.Equal(2, shown.Count, "then the sharpened picture");
            Check.Equal(full.Pixels, shown[1], "equal to the LUT of Adjustments.Unsharp of the base");
        }
        Check.Equal(1, q.SharpenJobs);
        q.Shutdown();
    }

    // A slider change during the debounce frees the pending work: the unsharp mask at a superseded value is never
    // started, only the job for the last value runs.
    [UnitTest]
    public static void A_slider_change_during_the_debounce_cancels_the_pending_unsharp_mask()
    {
        var baseImg = Noise(80, 60, 13);
        // The debounce is long, 1000 ms, so the second request surely arrives while the first
        // request's sharpen job is still waiting.
        var q = new ComposeQueue(new RasterComposer { DeferSharpness = true }, a => a()) { SharpenDebounceMs = 1000 };
        var shown = new List<byte[]>();
        q.Completed += r => { lock (shown) shown.Add((byte[])r.Image.Pixels.Clone()); };
        var doc100 = DocumentState.Create(baseImg) with { Adjust = new(Brightness: 10, Contrast: 0, Sharpness: 100) };
        // Only the sharpness changes. The LUT stays the same, so the two sharpened pictures differ
        // only through the unsharp mask.
        var doc150 = doc100 with { Adjust = new(Brightness: 10, Contrast: 0, Sharpness: 150) };
        q.Request(doc100, force: false, interactive: false);
        Check.True(WaitFor(() => { lock (shown) return shown.Count >= 1; }, 3000));
        Thread.Sleep(30);                                   // the debounce timer of the first request is surely running
        q.Request(doc150, force: false, interactive: false);
        Check.True(q.WaitIdle(8000));

        // A count of two would mean the superseded value's mask was started before being dropped.
        Check.Equal(1, q.SharpenJobs, "one unsharp mask ran: the one for the last value");
        lock (shown)
        {
            var old = SharpenThenLut(baseImg, new(Brightness: 10, Contrast: 0, Sharpness: 100)).Pixels;
            Check.False(shown.Any(s => s.SequenceEqual(old)), "the sharpened picture for the old value never appeared");
            var last = SharpenThenLut(baseImg, new(Brightness: 10, Contrast: 0, Sharpness: 150)).Pixels;
            Check.Equal(last, shown[^1], "the last picture is the one for the last value");
        }
        q.Shutdown();
    }

    // A brightness-only gesture over a sharpened picture keeps the sharpened base: the (picture, sharpness) pair is
    // remembered, nothing new starts, the picture stays identical to a from-scratch quality compose.
    [UnitTest]
    public static void A_brightness_drag_over_a_sharpened_picture_keeps_the_sharpening_and_never_sharpens_again()
    {
        var img       = Noise(90, 70, 14);
        var sharpens  = 0;
        var composer  = RasterOps.NewComposer();
        composer.DeferSharpness = true;
        // Each sharpen is counted while the library result is kept, so the preview stays
        // comparable to a fresh composer.
        composer.SharpenBase    = (s, b) => { sharpens++; return Adjuster.Sharpen(s, b); };
        var doc       = DocumentState.Create(img).Add(new HighlightRect(0, new RectI(10, 10, 30, 20), Colors.Yellow), out _);
        var at        = doc with { Adjust = new(Brightness: 0, Contrast: 0, Sharpness: 100) };
        composer.Compose(at);
        Check.True(composer.PrepareSharpened());
        // The second Compose takes the prepared sharpened base. Sharpens is 1 from here on.
        composer.Compose(at);                                // the sharpen-only job
        Check.Equal(1, sharpens);
        for (var b = 5; b <= 40; b += 5)
        {
            // Brightness and contrast change while sharpness stays 100. Contrast is b / 2 with
            // integer division, so b = 5 gives 2.
            var next = doc with { Adjust = new(Brightness: b, Contrast: b / 2, Sharpness: 100) };
            var r    = composer.Compose(next);
            Check.Null(composer.PendingSharpen, $"brightness {b}: nothing pending");
            // The result must equal a fresh composer's result, so keeping the base cannot have let
            // a stale LUT through.
            Check.Equal(RasterOps.NewComposer().Compose(next).Pixels, r.Pixels, $"brightness {b}: the sharpening is kept (equals the full quality composite)");
        }
        Check.Equal(1, sharpens, "never sharpened again: the sharpened base depends on (picture, sharpness) only");
    }

    // The settled preview is exactly the export: after the deferred sharpening the shown picture is
    // Adjuster.Full(adjust, picture) plus the editabilities re-blended into it, so the export (which composites over
    // the full-quality adjusted original) reconstructs the same picture byte by byte (scaling outside the regions
    // aside).
    [UnitTest]
    public static void The_settled_preview_equals_the_export_for_blur_spotlight_magnify_and_sharpness()
    {
        var img = Ramp(160, 120);
        // Every 37th byte is XORed with 90. Since 37 is not a multiple of 4, the changes fall on
        // all four bytes of a BGRA pixel in turn.
        for (var i = 0; i < img.Pixels.Length; i += 37) img.Pixels[i] ^= 90;     // some noise
        var doc = DocumentState.Create(img);
        doc = doc.Add(new BlurRegion(0, new RectI(10, 10, 50, 40), 3, false, 0), out _);
        doc = doc.Add(new MagnifyBox(0, new RectI(70, 10, 20, 15), new RectI(100, 60, 40, 30), Colors.White, 2, true), out _);
        doc = doc.Add(new SpotlightBox(0, new RectI(40, 30, 60, 50), Dim: 0.5, Radius: 4, Gradient: true, FalloffPx: 40), out var spot);

        var composer = RasterOps.NewComposer();
        composer.DeferSharpness = true;
        composer.Compose(doc);
        // The spotlight moves before the adjustment, so the cached spotlight state differs from
        // the first compose.
        doc = doc.Replace(((SpotlightBox)spot!) with { Box = new RectI(45, 35, 60, 50) });
        composer.Compose(doc);
        doc = doc with { Adjust = new(Brightness: 12, Contrast: -8, Sharpness: 90) };
        composer.Compose(doc);
        Check.NotNull(composer.PendingSharpen, "the sharpened base comes later");
        Check.True(composer.PrepareSharpened());
        var settled = composer.Compose(doc).Clone();
        var export  = Exporter.Export(doc);
        var diff    = MaxDelta(export, settled);
        // A difference of 1 per byte is allowed for rounding between the preview path and the
        // export path.
        Check.True(diff <= 1, $"the settled preview differs from the export by {diff} (first at {FirstDifference(export, settled)})");
    }

    // A failing unsharp mask is tried once: the pending slot is cleared, the unsharpened picture stays (a failure never
    // leaves the editor showing a half-built picture), and the failed pair is not retried.
    [UnitTest]
    public static void A_failing_sharpen_is_tried_once_and_the_unsharpened_picture_stays()
    {
        var img     = Noise(60, 40, 15);
        var calls   = 0;
        var composer = new RasterComposer { DeferSharpness = true };
        // The counter uses Interlocked because the job runs on the queue's worker thread. The
        // throw stands in for running out of memory for the sharpened base.
        composer.SharpenBase = (_, _) => { Interlocked.Increment(ref calls); throw new InvalidOperationException("no memory for the sharpened base"); };
        var q       = new ComposeQueue(composer, a => a()) { SharpenDebounceMs = 10 };
        var shown   = new List<byte[]>();
        q.Completed += r => { lock (shown) shown.Add((byte[])r.Image.Pixels.Clone()); };
        var doc     = DocumentState.Create(img) with { Adjust = new(Brightness: 10, Contrast: 0, Sharpness: 80) };

        q.Request(doc, force: false, interactive: false);
        // WaitIdle succeeds only if the failure leaves no re-armed sharpen job behind.
        Check.True(q.WaitIdle(5000), "idle: the failure does not re-arm the sharpening");
        Thread.Sleep(150);                                   // room for any (wrong) re-arm to run

        Check.Equal(1, calls,         "tried once");
        Check.Equal(1, q.SharpenJobs);
        Check.Equal(1, q.SharpenFailures);
        Check.Null(composer.PendingSharpen, "nothing pending any more");
        lock (shown)
        {
            // The last picture shown is the LUT of the plain (unsharpened) base: the editor picture is unchanged.
            var lastShown = SharpenThenLut(img, new(Brightness: 10, Contrast: 0, Sharpness: 0)).Pixels;
            Check.Equal(lastShown, shown[^1], "the LUT of the unsharpened base stays");
        }

        // The failed (picture, sharpness) is not retried: a brightness change at the same sharpness arms nothing;
        // only another sharpness value re-arms the mask.
        composer.Compose(doc with { Adjust = new(Brightness: 30, Contrast: 0, Sharpness: 80) });
        Check.Null(composer.PendingSharpen, "the failed (picture, sharpness) is remembered");
        // A different sharpness is a new pair and arms the mask again.
        composer.Compose(doc with { Adjust = new(Brightness: 30, Contrast: 0, Sharpness: 90) });
        Check.NotNull(composer.PendingSharpen, "another sharpness is tried");
        q.Shutdown();

        // Sharpening inline, a failed pair is remembered too: the next compose is not sharpened again.
        var inline = new RasterComposer();
        var inlineCalls = 0;
        inline.SharpenBase = (_, _) => { inlineCalls++; throw new InvalidOperationException("no memory for the sharpened base"); };
        Check.Throws<InvalidOperationException>(() => inline.Compose(doc), "the inline sharpen fails");
        inline.Compose(doc);
        Check.Equal(1, inlineCalls, "the failed pair is not sharpened again inline");
    }

    // A failed compose drops the caches and the cache bases, so the next compose builds from scratch — after a UI
    // failure a new request must not read buffers half updated from the failed job.
    [UnitTest]
    public static void A_failed_compose_drops_the_caches_and_the_next_compose_equals_a_from_scratch_one()
    {
        int failures = 0;
        var composer = new RasterComposer
        {
            OpFor = (o, _) => o is HighlightRect r
                ? new FlakyOp(r, () => { if (r.Color == Colors.Red) { var f = failures; failures--; return f > 0; } return false; })
                : null
        };
        var img = Noise(60, 40, 16);
        var doc = DocumentState.Create(img).Add(new HighlightRect(0, new RectI(5, 5, 30, 20), Colors.Yellow), out _)
                                            .Add(new HighlightRect(0, new RectI(20, 10, 30, 20), Colors.Cyan), out var second);
        // The first compose succeeds because yellow and cyan never fail. It fills the caches that
        // the failed compose could leave half updated.
        composer.Compose(doc);                                 // the caches now hold the composites of both highlights

        var edited = doc.Replace(((HighlightRect)second!) with { Color = Colors.Red });     // an edit touching the cached range, so the compose runs the op
        // The failure is armed only now, so the cache-filling compose above is unaffected. Exactly
        // one red call throws, and the compose after it succeeds.
        failures = 1;
        Check.Throws<InvalidOperationException>(() => composer.Compose(edited), "the op throws");    // the earlier result of the same request may already be written over the buffers
        Check.Equal(0, composer.HeldBuffers, "nothing half-updated is kept");

        var again = composer.Compose(edited);                                    // the same state again — after a failure there was never a stable state
        Check.Equal(RasterOps.NewComposer().Compose(edited).Pixels, again.Pixels, "the same state again: composed, from scratch (not the stale composite)");
        Check.Equal(composer.Compose(doc).Pixels, RasterOps.NewComposer().Compose(doc).Pixels, "and on from there");
    }

    // A failed compose is tried once more as a full compose, and the same visible state afterwards recomposes into
    // the UI — a failure of the caches never freezes the display at a half-drawn picture.
    [UnitTest]
    public static void A_failed_compose_is_retried_once_and_an_identical_request_afterwards_recomposes()
    {
        // This counter is shared by every op call, so its value sets how many composes fail in
        // total.
        int failures = 2;
        var q = new ComposeQueue(new RasterComposer
        {
            OpFor = (o, _) => o is HighlightRect r ? new FlakyOp(r, () => { var f = failures; failures--; return f > 0; }) : null
        }, a => a()) { Synchronous = true };
        var notices = new List<string>();
        q.Failed += notices.Add;
        var recovered = 0;
        q.Recovered += () => recovered++;
        var delivered = new List<byte[]>();
        q.Completed += r => delivered.Add((byte[])r.Image.Pixels.Clone());
        var doc = DocumentState.Create(Noise(50, 30, 17)).Add(new HighlightRect(0, new RectI(5, 5, 20, 10), Colors.Yellow), out _);

        q.Request(doc, force: false, interactive: false);           // fails twice (once from scratch again) -> given up without delivery
        Check.Equal(2, q.Started, "the failure was retried once, from scratch");
        Check.Equal(2, q.Failures);
        Check.Equal(0, delivered.Count);
        // The retry notice must come before the give-up notice. The compose is given up after a
        // single retry.
        Check.Equal([ComposeQueue.RetryingNotice, ComposeQueue.GaveUpNotice], notices.ToArray(), "the status line is told");
        Check.False(q.Busy, "no endless retries");

        // If the failed state were remembered as done, this identical request would be skipped and
        // the display would stay at the failed picture.
        q.Request(doc, force: false, interactive: false);           // the same request afterwards: nothing delivered, so it is composed again
        Check.Equal(3, q.Started, "an identical request after the failures recomposes");
        Check.Equal(1, delivered.Count);
        Check.Equal(1, recovered, "the status line is told that it works again (the \"Preview failed\" text goes)");
        Check.Equal(RasterOps.NewComposer().Compose(doc).Pixels, delivered[0], "and shows the right picture");

        // After a delivered success the same state is recognised as already shown, so Started does
        // not move.
        q.Request(doc, force: false, interactive: false);
        Check.Equal(3, q.Started, "after a success the same state is again nothing to do");
        Check.Equal(1, recovered, "Recovered is raised once per failure, not on every success");
        q.Shutdown();
    }

    // A failure of a stale compose never uses up the retry of the current one: the render group's mid-stroke picture
    // can fail while the gesture event's compose of the committed visible state also fails — the committed one still
    // gets its retry and goes to the UI after the notice.
    [UnitTest]
    public static void A_failure_of_a_stale_compose_does_not_use_up_the_retry_of_the_current_one()
    {
        var gate       = new ManualResetEventSlim(false);
        var started    = new ManualResetEventSlim(false);
        var calls      = 0;
        var q = new ComposeQueue(new RasterComposer
        {
            OpFor = (o, _) => o is HighlightRect r ? new FlakyOp(r, () =>
            {
                var n = Interlocked.Increment(ref calls);
                // Only the first op call blocks, on the gate, so the stale compose is still
                // running while the newer state is queued. It fails only after the gate opens.
                if (n == 1) { started.Set(); gate.Wait(10000); }     // the stale compose: fails while the newer state is already queued
                // Calls 1 and 2 fail and call 3 succeeds: the stale compose, then the current
                // state's first pass, then its retry.
                return n <= 2;                                       // the stale compose and the current one's first pass fail
            }) : null
        }, a => a());
        var notices = new List<string>();
        q.Failed += notices.Add;
        var delivered = 0;
        q.Completed += _ => Interlocked.Increment(ref delivered);
        var doc = DocumentState.Create(Solid(30, 20, 9, 9, 9));

        q.Request(doc.Add(new HighlightRect(0, new RectI(2, 2, 10, 8), Colors.Red), out _), force: false, interactive: false);
        Check.True(started.Wait(5000));
        q.Request(doc.Add(new HighlightRect(0, new RectI(3, 3, 10, 8), Colors.Blue), out _), force: false, interactive: false);     // the current state
        // Opening the gate lets the stale compose fail only after the newer request is queued. If
        // its failure used up the retry, Started would stay at 2 and nothing would be delivered.
        gate.Set();                                              // the stale compose fails now; the current one runs and fails once before its retry
        Check.True(q.WaitIdle(5000));

        Check.Equal(3, q.Started, "stale (failed), newest (failed), newest again: its retry was not used up by the stale failure");
        Check.Equal(2, q.Failures);
        Check.Equal(1, delivered, "the retry of the newest state was delivered");
        Check.Equal([ComposeQueue.RetryingNotice], notices.ToArray(), "no give-up message");
        q.Shutdown();
    }

    // === diagnostics: one line per compose failure, at most one per interval ===================================

    // Every failed compose is reported, but the journal gets the first of a failure streak (with the stack trace) and
    // afterwards at most one line per interval (with the count of the ones in between).
    [UnitTest]
    public static void A_compose_that_keeps_failing_logs_the_first_failure_and_then_at_most_one_line_per_interval()
    {
        var fail     = true;
        // The flaky op fails for as long as fail is true. Synchronous makes each Request finish,
        // retries included, before it returns.
        var q        = new ComposeQueue(new RasterComposer { OpFor = (o, _) => o is HighlightRect r ? new FlakyOp(r, () => fail) : null }, a => a()) { Synchronous = true };
        var doc      = DocumentState.Create(Solid(30, 20, 9, 9, 9));

        // The loop runs 40 requests on distinct documents built from the same base. Each one
        // fails.
        for (var i = 0; i < 40; i++)
            q.Request(doc.Add(new HighlightRect(0, new RectI(i % 10, 2, 10, 8), Colors.Red), out _), force: false, interactive: false);

        // The check is at least 40 because a request may also fail its retry.
        Check.True(q.Failures >= 40, $"{q.Failures} failures");
        Check.Equal(1, q.ErrorsLogged,     "one line (with the stack trace) for the whole streak");
        Check.Equal(q.Failures - 1, q.ErrorsSuppressed, "the others are counted, not written");

        // An interval of zero makes the next failure count as past the throttle, so it is written
        // instead of suppressed.
        q.ErrorLogIntervalMs = 0;                       // the interval has passed: the next failure is logged again
        q.Request(doc.Add(new HighlightRect(0, new RectI(1, 1, 9, 8), Colors.Red), out _), force: false, interactive: false);
        Check.True(q.ErrorsLogged >= 2, "then another line once the interval has passed (with the count of the ones left out)");

        // A single success in between must reset the streak. Without that, the next failure would
        // count as suppressed under the 5000 ms interval.
        fail = false;                                    // a successful compose ends the streak
        q.Request(doc.Add(new HighlightRect(0, new RectI(2, 1, 9, 8), Colors.Red), out _), force: false, interactive: false);
        fail = true;
        q.ErrorLogIntervalMs = 5000;                     // back at the normal interval
        var logged = q.ErrorsLogged;
        q.Request(doc.Add(new HighlightRect(0, new RectI(3, 1, 9, 8), Colors.Red), out _), force: false, interactive: false);
        Check.Equal(logged + 1, q.ErrorsLogged, "a new streak starts with a full line again");
        q.Shutdown();
    }

    // A failed sharpen job re-shows (and re-prepares) the visible state at once: edits and pending runs never refresh
    // the clip-neighborhood spotlight levels during a gesture, so a failed job that returned as if nothing happened
    // would leave a picture re-blended from them.
    [UnitTest]
    public static void A_failed_sharpen_job_still_recomposes_a_picture_that_shows_stale_spotlight_levels_once_the_gesture_is_over()
    {
        // The normalized base is full-frame sized, so the sharpen job outlasts the entering picture's compose, and the
        // job itself fails after a while (no memory for its buffers) — without the failure re-show the clip-neighborhood
        // spotlight, which rides the interactive clip, would stay untouched in the queue.
        var base1 = Noise(300, 200, 21);
        var composer = RasterOps.NewComposer(out var ops);
        composer.DeferSharpness = true;
        // The 400 ms sleep makes the job outlast the interactive compose, and the job then fails.
        // Together with the 20 ms debounce, the job is running when the commit below arrives.
        composer.SharpenBase = (_, _) => { Thread.Sleep(400); throw new InvalidOperationException("no memory for the sharpened base"); };
        var q     = new ComposeQueue(composer, a => a()) { SharpenDebounceMs = 20 };
        var shown = new List<byte[]>();
        q.Completed += r => { lock (shown) shown.Add((byte[])r.Image.Pixels.Clone()); };

        var doc = DocumentState.Create(base1).Add(new HighlightRect(0, new RectI(10, 10, 120, 80), Colors.Yellow), out var rect);
        var visibleDoc = doc.Add(new SpotlightBox(0, new RectI(150, 90, 100, 80), Dim: 0.5, Radius: 12, Gradient: true, FalloffPx: 40), out var spot);
        q.Request(visibleDoc, force: false, interactive: false);           // the entering picture
        Check.True(q.WaitIdle(5000));

        // Gesture: the highlight leaves the spotlight's clip neighborhood (its fresh region area is large, so an
        // interactive clip compose ignores it and re-blends stale spotlight levels); an adjustment follows, so the busy
        // queue only runs the debounced sharpen job for it.
        var gesture = visibleDoc.Replace(((HighlightRect)rect!) with { R = new RectI(120, 60, 120, 80) }) with { Adjust = new(Brightness: 0, Contrast: 0, Sharpness: 80) };
        q.Request(gesture, force: false, interactive: true);
        Check.True(WaitFor(() => { lock (shown) return shown.Count >= 2; }, 3000));
        // This is the precondition: stale levels were re-blended. Without it, the fresh-levels
        // check at the end proves nothing.
        Check.True(ops.SpotCache.StaleReuses >= 1, "the precondition: the interactive compose re-blended stale levels");
        Check.True(WaitFor(() => q.SharpenJobs == 1, 3000), "the sharpen job is running (its compose fails)");
        // The commit has the same state as the gesture, so only the failure re-show can replace
        // the picture with stale levels.
        q.Request(gesture, force: false, interactive: false);              // the mouse-up commit: the same state, queued while the job runs
        Check.True(q.WaitIdle(8000));
        Check.Equal(1, q.SharpenFailures);

        // The last picture shown: fresh spotlight levels (the failure re-showed the compose).
        var fresh = RasterOps.NewComposer();
        fresh.DeferSharpness = true;
        // The reference also defers sharpness, so it matches the unsharpened picture that a failed
        // job leaves.
        lock (shown) Check.Equal(fresh.Compose(gesture).Pixels, shown[^1], "the last picture shown has fresh levels");
        q.Shutdown();
    }
}
