/*
 * Unit tests that drive AppController's share-copy jobs through a Rig. A Rig holds a temporary
 * folder, settings, a ShareCache and an AppController whose transcoder is the Fake class, and
 * whose free-space, adapter and game probes are replaced. Tests ask for a copy with Rig.Ask,
 * MakeShareCopyAsync or FindShareCopyAsync, and can hold the Fake's transcode on a
 * TaskCompletionSource gate so a job stays frozen mid-run. They then check outcomes, error kinds,
 * files in the cache, the cache's in-use marks and the progress each Sink recorded. The Fake
 * writes outputs of whatever size a test picks, and that size decides whether a copy fits the
 * Rig's 2,000,000-byte target.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Clink.Engine;
using Clink.Services;
using Windows.Win32.Foundation;
using static Clink.Tests.ShareTranscoderTests;

namespace Clink.Tests;

/// <summary>
/// Test methods are static and carry UnitTest attributes. The nested Fake, Sink, Rig and GapAttempt
/// classes are shared helpers, and Fake, Sink and Rig are internal so other test classes can use
/// them.
/// </summary>
internal static class ShareCopyJobTests
{
    // One job waits 20 s at most: a copy that never comes gives a failing test, not a hung one.
    internal static T Wait<T>(Task<T> task, string what = "the copy")
    {
        // Check.Fail ends the test when the timeout passes, so the Result read on the next line
        // only runs on a task that has finished.
        if (!task.Wait(20000)) Check.Fail("timed out waiting for " + what);
        // A task that faulted rethrows its exception here, wrapped in an AggregateException, so an
        // unexpected fault still fails the test.
        return task.Result;
    }

    /// <summary>
    /// Polls done every 2 ms until it returns true. It fails the test once limitMs passes, which is
    /// 10,000 ms by default. Tests use it to wait for a state reached on another thread, such as
    /// the Fake's transcode counter becoming 1.
    /// </summary>
    internal static void Spin(Func<bool> done, string what, int limitMs = 10000)
    {
        // A Stopwatch measures elapsed time and does not depend on the wall clock, so changes to
        // the system time do not upset the limit.
        Stopwatch w = Stopwatch.StartNew();
        while (!done())
        {
            if (w.ElapsedMilliseconds > limitMs) Check.Fail("timed out waiting for " + what);
            // The short sleep keeps the loop from spinning a core flat out while the job's threads
            // make progress.
            Thread.Sleep(2);
        }
    }

    // ------------------------------------------------------ a copy that needs no work

    [UnitTest]
    public static void A_clip_within_the_limit_is_shared_as_it_is_without_any_work()
    {
        using Rig rig = new();
        // 1,500,000 bytes is under the Rig target's 2,000,000-byte limit, so the library's size
        // alone should settle the case.
        ClipEntry clip = rig.Clip("small.mp4", 1500000, 5);

        ShareCopyResult result = Wait(rig.Ask(clip));
        using (result)
        {
            // UseOriginal with no error is the plain "fits" answer. It differs from the
            // UseOriginal given while elevated, which carries CacheUnavailable.
            Check.Equal(ShareCopyOutcome.UseOriginal, result.Outcome);
            Check.True(result.UsedOriginal);
            Check.Null(result.Error, "it fits: no reason");
            // The result points at the clip itself and holds no lease, so there is nothing in the
            // cache to keep alive.
            Check.Equal(clip.Path, result.Path);
            Check.Equal(1500000L, result.Bytes);
            Check.Null(result.Lease);

            // No probe and no transcode at all: the library's duration and size were enough, and
            // the cache was never asked.
            Check.Equal((0, 0, 0), (rig.Fake.Probes, rig.Fake.Transcodes, rig.Fake.Remuxes),
                "nothing was looked at or made");
            // ShareFitModel maps an original that fits to the Fits state the window shows.
            Check.Equal(ShareFitStateKind.Fits, ShareFitModel.StateFor(result).Kind);
            // The cache root folder is only created once something is written, so its absence
            // proves the cache was never asked.
            Check.False(Directory.Exists(rig.Cache.Root), "and the cache was not touched");

            // Exactly the limit fits too: only bytes over it are a problem.
            using ShareCopyResult at = Wait(rig.Ask(rig.Clip("exact.mp4", 2000000, 5)));
            // 2,000,000 bytes against a 2,000,000-byte limit: the comparison is not strict, so
            // equality still counts as fitting.
            Check.True(at.UsedOriginal, "exactly the limit fits");
        }
    }

    /// <summary>
    /// A clip whose file was never created must fail with FileMissing before any probe runs.
    /// </summary>
    [UnitTest]
    public static void A_clip_that_is_not_there_fails_with_the_file_missing_kind()
    {
        using Rig rig = new();
        // The path is built under the rig's folder, but no file is ever written there. Size and
        // Duration are the library's values for a clip that has since vanished.
        ClipEntry gone = new()
        { Path = rig.Dir.File(@"clips\gone.mp4"), Size = 5000000, Duration = 5 };

        ShareCopyResult result = Wait(rig.Ask(gone));
        using (result)
        {
            // A missing file is a Failed outcome, not UseOriginal: there is no original left to
            // share.
            Check.Equal(ShareCopyOutcome.Failed, result.Outcome);
            Check.Equal(ShareCopyError.FileMissing, result.ErrorKind);
            Check.Equal("the clip's file is not there any more", result.Error);
            // Zero probes shows the existence check comes before the clip is opened.
            Check.Equal(0, rig.Fake.Probes);
        }
    }

    // ------------------------------------------------------------- a copy that gets made

    [UnitTest]
    public static void An_over_limit_clip_is_re_encoded_cached_and_found_again()
    {
        using Rig rig = new();
        // 6,000,000 bytes is three times the limit. The space in the name checks that the copy
        // keeps the original file name as it is.
        ClipEntry clip = rig.Clip("big clip.mp4", 6000000, 5);
        Sink sink = new();
        // The key is taken before the job runs, so IsInUse can be asked about the same cache
        // folder later.
        string key = rig.Key(clip);

        ShareCopyResult first = Wait(rig.Ask(clip, sink));
        Check.Equal(ShareCopyOutcome.UseCopy, first.Outcome, first.Error);
        // Rig.Final resolves the key and file name through ShareCache.PathFor, the same rule the
        // job must follow for the result to match.
        Check.Equal(rig.Final(clip), first.Path);
        Check.True(first.Path.EndsWith("big clip.mp4", StringComparison.OrdinalIgnoreCase),
            "the original name, so Discord shows it");
        // The job writes to the part path and then turns that file into the final copy. Only the
        // final path should exist afterwards.
        Check.True(File.Exists(first.Path) && !File.Exists(rig.Part(clip)), "the part file became the copy");
        // 1,800,000 is the Fake's default transcode size, under the 2,000,000 limit, so the first
        // attempt is accepted.
        Check.Equal(1800000L, first.Bytes);
        Check.Equal(6000000L, first.OriginalBytes);
        // The planner picked 1280x720 at 60 fps for a 1920x1080 60 fps source of 5 s, shown by the
        // "720p60" label.
        Check.Equal("720p60", first.Plan!.Label);
        Check.Equal("720p60", first.Label);
        // Seconds comes from the Fake's OutSeconds of 5 in its transcode result.
        Check.Near(5, first.Seconds, 0.001);
        Check.False(first.Reused);
        // While the first result lives, its Lease keeps the key marked in use, which protects the
        // folder from cache cleanup.
        Check.True(first.Lease is not null && rig.Cache.IsInUse(key), "the copy is in use while the result lives");
        // A made copy maps to the Done state.
        Check.Equal(ShareFitStateKind.Done, ShareFitModel.StateFor(first).Kind);

        // One transcode, after one probe of the original.
        Check.Equal((1, 0, 1), (rig.Fake.Transcodes, rig.Fake.Remuxes, rig.Fake.Probes));
        // Single() also asserts that exactly one request was sent.
        ShareTranscodeRequest request = rig.Fake.Requests.Single();
        // These are the values the Fake's default probe reports for the source: 1920x1080 at 60
        // fps.
        Check.Equal((1280, 720, 60), (request.Width, request.Height, request.Fps));
        // 2,000,000 bytes over 5 s is 16,000,000 bits, or 3,200,000 bps in all. The video rate
        // checked here leaves between 400 and 500 kbps of that for audio and headroom.
        Check.True(request.VideoBitrateBps > 2_700_000 && request.VideoBitrateBps <= 2_800_000,
            $"{request.VideoBitrateBps} bps");
        // The Rig's AdapterLuidOverride returns null, so no adapter is named in the request.
        Check.Null(request.Adapter, "no adapter known: the transcoder takes the first");
        // Every output the Fake was given is the one part path. Distinct collapses repeats before
        // the comparison.
        Check.Equal([rig.Part(clip)], rig.Fake.Outputs.Distinct().ToArray(), "written only to the path BeginCopy gave");

        // Progress was reported, with the plan.
        ShareCopyProgress[] seen = sink.Seen;
        // The Fake reports 0.5 and then 1.0, so at least two reports arrive, and every one of them
        // says Working.
        Check.True(seen.Length >= 2 && seen.All(p => p.Stage == ShareCopyStage.Working), "progress is reported");
        // At least one report carries the plan, so a window can show the quality being made.
        Check.True(seen.Any(p => p.Plan?.Label == "720p60"), "with the plan");

        // The second Dispose must be harmless. Only the first releases the lease's mark.
        first.Dispose();
        first.Dispose();
        // With the only lease released, the key is no longer marked.
        Check.False(rig.Cache.IsInUse(key), "disposing releases the mark (twice is fine)");

        // The same clip, now: the cached copy answers.
        rig.Fake.ProbeFor = p => p.StartsWith(rig.Cache.Root, StringComparison.OrdinalIgnoreCase)
            ? new ShareProbeResult(5, "h264", 1280, 720, 60, 1, 1)
            : new ShareProbeResult(5, "h264", 1920, 1080, 60, 1, 1);
        using ShareCopyResult second = Wait(rig.Ask(clip));
        // The cached copy is found and used, with no new transcode.
        Check.Equal(ShareCopyOutcome.UseCopy, second.Outcome);
        // Reused tells a copy found in the cache apart from one made by this request.
        Check.True(second.Reused);
        Check.Equal(first.Path, second.Path);
        // The ProbeFor set above answers 1280x720 for paths under the cache root, so the label
        // comes from probing the copy, not the source.
        Check.Equal("720p60", second.Label, "the label is read from the copy");
        // The transcode counter is still 1 after the second request.
        Check.Equal(1, rig.Fake.Transcodes, "no second transcode");

        // And a changed original is a different key: the old copy is not found, it is made again.
        File.AppendAllText(clip.Path, "x");
        // The library's size is kept in step with the file that just grew by one byte, so the clip
        // is not reported as changed in some other way.
        clip.Size++;
        using ShareCopyResult third = Wait(rig.Ask(clip));
        // The changed original leads to a different cache key, so the old copy is not found.
        Check.False(third.Reused, "a changed original is not the same copy");
        // A new copy was made for the changed original.
        Check.Equal(2, rig.Fake.Transcodes);
    }

    /// <summary>
    /// Covers both sides of the stream copy: a remux that comes out under the limit is kept, and
    /// one that comes out over it falls back to a re-encode.
    /// </summary>
    [UnitTest]
    public static void A_stream_copy_that_fits_is_the_copy_and_one_that_is_still_over_is_re_encoded()
    {
        // A short clip with several audio tracks: the stream copy brings it under the limit.
        using Rig rig = new();
        // Five in the sixth position is the several-track case the comment above names. Duration
        // is 5 s at 1920x1080, 60 fps.
        rig.Fake.ProbeFor = _ => new ShareProbeResult(5, "h264", 1920, 1080, 60, 5, 1);
        // 2,300,000 bytes is just 300,000 over the limit, the size at which a stream copy is tried
        // first.
        ClipEntry fits = rig.Clip("fits.mp4", 2300000, 5);
        // The remux comes out at 1,700,000 bytes, under the 2,000,000 limit.
        rig.Fake.RemuxSize = 1700000;

        using (ShareCopyResult copy = Wait(rig.Ask(fits)))
        {
            // A stream copy that fits counts as a copy: UseCopy.
            Check.Equal(ShareCopyOutcome.UseCopy, copy.Outcome, copy.Error);
            // One remux and no transcode.
            Check.Equal((1, 0), (rig.Fake.Remuxes, rig.Fake.Transcodes), "only the stream copy");
            // A stream copy has no plan, because nothing was encoded.
            Check.Null(copy.Plan, "no plan for a stream copy");
            // With no plan, the label is built from the source's own size and rate.
            Check.Equal("1080p60", copy.Label, "the source's own size and rate");
            // Bytes is the remux output's size.
            Check.Equal(1700000L, copy.Bytes);
        }

        // A stream copy that comes out over the limit is re-encoded.
        ClipEntry big = rig.Clip("over.mp4", 2300000, 5);
        // 2,100,000 bytes is over the 2,000,000 limit, so the stream copy cannot be used as it is.
        rig.Fake.RemuxSize = 2100000;

        using ShareCopyResult made = Wait(rig.Ask(big));
        Check.Equal(ShareCopyOutcome.UseCopy, made.Outcome, made.Error);
        // Remuxes is a running total over the rig, so it includes the first clip's remux. Only
        // this clip's transcode counts toward Transcodes.
        Check.Equal((2, 1), (rig.Fake.Remuxes, rig.Fake.Transcodes),
            "the stream copy came out over the limit, so it was re-encoded");
        // The fallback re-encode uses the same 720p60 plan a plain re-encode would use.
        Check.Equal("720p60", made.Plan!.Label);
        // The remux does not count as an attempt, so the first re-encode plan is numbered 1.
        Check.Equal(1, made.Plan.Attempt, "the first plan of the re-encode (the remux does not count)");
        // The final file has the transcode's 1,800,000 bytes, not the remux's 2,100,000.
        Check.True(File.Exists(made.Path) && new FileInfo(made.Path).Length == 1800000,
            "the re-encode replaced the stream copy");
        // Skip(1) drops the first clip's remux output. The remux and the re-encode of this clip
        // both wrote to the same part path.
        Check.True(rig.Fake.Outputs.Skip(1).All(o => o == rig.Part(big)), "both wrote the same part path");
    }

    /// <summary>
    /// An attempt that comes out over the limit is planned again at a lower bitrate, and the second
    /// attempt is kept.
    /// </summary>
    [UnitTest]
    public static void A_copy_that_comes_out_too_big_is_planned_again_at_a_lower_bitrate()
    {
        using Rig rig = new();
        // The first attempt comes out over the limit, the second under it.
        rig.Fake.TranscodeSize = n => n == 1 ? 3000000 : 1900000;
        // A 6,000,000-byte clip, so a re-encode is planned straight away, with no stream copy.
        ClipEntry clip = rig.Clip("retry.mp4", 6000000, 5);
        Sink sink = new();

        using ShareCopyResult result = Wait(rig.Ask(clip, sink));
        // The second attempt, at 1,900,000 bytes, fits, so the job ends in UseCopy.
        Check.Equal(ShareCopyOutcome.UseCopy, result.Outcome, result.Error);
        Check.Equal(2, rig.Fake.Transcodes, "two attempts");
        // The plan on the result is the second one, the one that produced the copy.
        Check.Equal(2, result.Plan!.Attempt);
        List<ShareTranscodeRequest> requests = rig.Fake.Requests;
        // The retry asked for a lower video bitrate than the first attempt did.
        Check.True(requests[1].VideoBitrateBps < requests[0].VideoBitrateBps,
            $"{requests[1].VideoBitrateBps} < {requests[0].VideoBitrateBps}");
        // Bytes reports the accepted attempt's size, not the first one's.
        Check.Equal(1900000L, result.Bytes);
        // Progress was reported for both plans.
        Check.True(sink.Seen.Select(p => p.Plan?.Attempt).Where(x => x is not null).Distinct().Count() == 2,
            "progress shows both plans");
        // The part file from the too-big attempt is gone, and the winner was moved into place.
        Check.False(File.Exists(rig.Part(clip)), "no part file left");
    }

    /// <summary>
    /// Every attempt comes out too big, so the job stops after its attempt limit and reports a
    /// failure, not CantFit.
    /// </summary>
    [UnitTest]
    public static void A_copy_that_stays_too_big_fails_it_is_not_a_cant_fit()
    {
        using Rig rig = new();
        // 3,000,000 is over 2,000,000 for every attempt number.
        rig.Fake.TranscodeSize = _ => 3000000; // every attempt is over the limit
        ClipEntry clip = rig.Clip("stubborn.mp4", 6000000, 5);

        using ShareCopyResult result = Wait(rig.Ask(clip));
        Check.Equal(ShareCopyOutcome.Failed, result.Outcome);
        Check.Equal(ShareCopyError.StayedTooBig, result.ErrorKind);
        Check.Equal("the copy stayed too big", result.Error);
        // The job gives up after three transcodes.
        Check.Equal(3, rig.Fake.Transcodes, "three attempts, then it stops");
        // Neither the part nor a final file may remain after the failure.
        Check.False(File.Exists(rig.Part(clip)) || File.Exists(rig.Final(clip)), "no copy is kept");
        // Path names the original so the text can speak of it, but the outcome is Failed, not
        // UseOriginal.
        Check.Equal(clip.Path, result.Path, "the original is named, not shared");
        ShareFitState state = ShareFitModel.StateFor(result);
        Check.Equal(ShareFitStateKind.Failed, state.Kind);
        // The text rounds 6,000,000 to "6 MB" and includes the target's name and limit.
        Check.True(ShareFitModel.Text(state, rig.Target, 6000000, 5).StartsWith(
            "Couldn't make a smaller copy: the copy stayed too big. The original is 6 MB, over Discord test (2 MB)."));
        // The failure path released the job's mark.
        Check.False(rig.Cache.IsInUse(rig.Key(clip)), "no mark left");
    }

    /// <summary>
    /// A clip too long for even the lowest quality is answered with CantFit and a length to trim
    /// to, and no transcode is run.
    /// </summary>
    [UnitTest]
    public static void A_clip_too_long_for_the_lowest_quality_cant_fit_and_the_text_says_where_to_trim()
    {
        using Rig rig = new();
        // 600 s is ten minutes at 1920x1080, 60 fps.
        rig.Fake.ProbeFor = _ => new ShareProbeResult(600, "h264", 1920, 1080, 60, 1, 1); // ten minutes
        // A library duration of 0 leaves the probe's 600 s as the only length.
        ClipEntry clip = rig.Clip("long.mp4", 6000000, 0); // 0: trust the probe's duration

        using ShareCopyResult result = Wait(rig.Ask(clip));
        Check.Equal(ShareCopyOutcome.CantFit, result.Outcome);
        // The expected trim length comes from the planner's own MaxSecondsFor, with the source
        // values, the 2,000,000 limit, 192 for audio and one track.
        int wanted = ShareFit.MaxSecondsFor(1920, 1080, 60, 2_000_000, "h264", 192, 1);
        Check.Equal(wanted, result.MaxSeconds);
        // At this limit the allowed length is over 0 and under a minute.
        Check.True(result.MaxSeconds > 0 && result.MaxSeconds < 60, $"{result.MaxSeconds} s");
        // CantFit is decided from the probe, before anything is encoded.
        Check.Equal(0, rig.Fake.Transcodes);

        // The 600 s is printed as "10:00". The trim length is formatted by
        // Capabilities.FormatClipLength.
        string text = ShareFitModel.Text(ShareFitModel.StateFor(result), rig.Target, 6000000, 600);
        Check.Equal($"A 10:00 clip can't fit in 2 MB. Trim it to about {Capabilities.FormatClipLength(wanted)}.", text);

        // Nothing was made, so nothing is left but an empty cache root.
        Check.False(Directory.Exists(rig.Cache.Root) &&
                    Directory.GetFiles(rig.Cache.Root, "*", SearchOption.AllDirectories).Length != 0,
            "nothing in the cache");
    }

    /// <summary>
    /// The plan takes its duration from the probe and its keyframe interval from the setting, and
    /// the setting is already in force while the probe runs.
    /// </summary>
    [UnitTest]
    public static void The_clips_length_comes_from_the_probe_and_the_keyframe_interval_from_the_setting()
    {
        using Rig rig = new();
        // Three seconds is the keyframe interval to be carried through.
        rig.S.KeyframeSeconds = 3;
        // A nullable so the test can tell "never probed" from "probed".
        double? seenKeyframe = null;
        // The setting's keyframe interval, as seen while the clip is probed.
        rig.Fake.OnProbe = _ => seenKeyframe = (double)rig.S.KeyframeSeconds;

        using ShareCopyResult result = Wait(rig.Ask(rig.Clip("scanned.mp4", 6000000, 600)));
        // The library says 600 s, but the probe says 5 s, so a copy can be made.
        Check.Equal(ShareCopyOutcome.UseCopy, result.Outcome, result.Error);
        // The plan's 5 s comes from the probe, not from the clip entry's 600.
        Check.Near(5, result.Plan!.DurationSeconds, 0.001);
        // The Fake's Probe stores the clamped setting value in KeyframeSeconds. The plan carries 3
        // here, so 3 was inside the clamp's range.
        Check.Near(3, result.Plan.SourceKeyframeSeconds, 0.001, "the setting's keyframe interval");
        // The setting already held 3 when the probe ran.
        Check.Equal<double?>(3, seenKeyframe);
    }

    // ------------------------------------------------- cancelling, and quitting

    [UnitTest]
    public static void Cancelling_stops_the_job_and_deletes_the_part()
    {
        using Rig rig = new();
        // Over the limit, so a transcode starts and reaches Hold.
        ClipEntry clip = rig.Clip("cancel.mp4", 6000000, 5);
        // The gate is only released after the cancel, so the first transcode can only end through
        // the token.
        TaskCompletionSource gate = new(); // the transcode waits here until it is released
        // WaitAsync(ct) makes the wait end with OperationCanceledException once the job's token is
        // cancelled.
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);

        using CancellationTokenSource cancel = new();
        string key = rig.Key(clip);
        // The token is passed to Ask, which hands it to MakeShareCopyAsync.
        Task<ShareCopyResult> task = rig.Ask(clip, ct: cancel.Token);
        // The Fake creates the part file before it waits on Hold. Seeing both the count and the
        // file means the job is parked at the gate.
        Spin(() => rig.Fake.Transcodes == 1 && File.Exists(rig.Part(clip)), "the transcode to be under way");
        // The cancel comes while the transcode is inside Hold.
        cancel.Cancel();

        using ShareCopyResult result = Wait(task);
        Check.Equal(ShareCopyOutcome.Cancelled, result.Outcome);
        // The Fake catches OperationCanceledException and sets SawCancel, so the cancel did reach
        // the transcoder's token.
        Check.True(rig.Fake.SawCancel, "the transcoder saw the cancel");
        Check.False(File.Exists(rig.Part(clip)), "the part is deleted");
        Check.False(File.Exists(rig.Final(clip)));
        // The job's own mark and the asker's mark are both gone.
        Check.False(rig.Cache.IsInUse(key), "and the marks are released");
        // A cancelled job's state is Over: the clip is shown as still over the limit, with no
        // failure.
        Check.Equal(ShareFitStateKind.Over, ShareFitModel.StateFor(result).Kind);

        // And a new attempt starts over.
        gate.SetResult();
        using ShareCopyResult again = Wait(rig.Ask(clip));
        // With the gate already released, the second job's Hold finishes at once.
        Check.Equal(ShareCopyOutcome.UseCopy, again.Outcome, again.Error);
        // The cancelled attempt and the new one make two transcodes.
        Check.Equal(2, rig.Fake.Transcodes);
    }

    /// <summary>
    /// Free space below what the limit needs stops the job before any probe or transcode.
    /// </summary>
    [UnitTest]
    public static void Too_little_disk_space_fails_before_anything_is_made()
    {
        using Rig rig = new();
        // Counts how often free space is asked, to show it is read exactly once per job.
        long asked = 0;
        // One byte short of RequiredFreeBytes for a 2,000,000-byte limit.
        rig.App.FreeSpaceProbe = path => { asked++; return ShareFitModel.RequiredFreeBytes(2000000) - 1; };
        ClipEntry clip = rig.Clip("disk.mp4", 6000000, 5);

        using ShareCopyResult result = Wait(rig.Ask(clip));
        Check.Equal(ShareCopyOutcome.Failed, result.Outcome);
        Check.Equal(ShareCopyError.LowDisk, result.ErrorKind);
        // The error text is exactly LowDiskReason for the same limit.
        Check.Equal(ShareFitModel.LowDiskReason(2000000), result.Error);
        Check.True(result.Error.Contains("not enough free disk space"));
        // The disk check comes before the clip is probed.
        Check.Equal((0, 0), (rig.Fake.Probes, rig.Fake.Transcodes));
        // One question about free space for the one request.
        Check.Equal(1L, asked);

        // With enough space the copy is made.
        rig.App.FreeSpaceProbe = _ => ShareFitModel.RequiredFreeBytes(2000000);
        using ShareCopyResult made = Wait(rig.Ask(clip));
        // Exactly RequiredFreeBytes is enough, so the boundary is inclusive.
        Check.Equal(ShareCopyOutcome.UseCopy, made.Outcome, made.Error);
    }

    /// <summary>
    /// A second request for a clip whose copy is being made joins that job, gets its own lease, and
    /// the key stays in use until every lease is disposed.
    /// </summary>
    [UnitTest]
    public static void A_second_asker_joins_the_running_job_with_its_own_mark()
    {
        using Rig rig = new();
        // Over the limit, so the first asker starts a transcode that parks on the gate.
        ClipEntry clip = rig.Clip("joined.mp4", 6000000, 5);
        TaskCompletionSource gate = new();
        // Both askers wait on this one gate, which the test releases once the second has joined.
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
        string key = rig.Key(clip);
        Sink window1 = new();
        Sink window2 = new();

        // The first asks, the second asks a moment later: one job, told to both.
        Task<ShareCopyResult> first = rig.Ask(clip, window1);
        // The first job must be running before the second asks, or the second would start a job of
        // its own.
        Spin(() => rig.Fake.Transcodes == 1, "the first asker's transcode");
        Task<ShareCopyResult> second = rig.Ask(clip, window2);
        // A joining asker gets a catch-up report at once, before any new progress.
        Spin(() => window2.Seen.Length > 0, "the late asker to be told where the job is");
        // Releasing the gate lets the one shared transcode finish for both askers.
        gate.SetResult();

        using ShareCopyResult a = Wait(first);
        using ShareCopyResult b = Wait(second);
        Check.Equal(ShareCopyOutcome.UseCopy, a.Outcome, a.Error);
        Check.Equal(ShareCopyOutcome.UseCopy, b.Outcome, b.Error);
        // Both askers are handed the same copy path.
        Check.Equal(a.Path, b.Path);
        // The joiner reused the running job and started no transcode of its own.
        Check.Equal(1, rig.Fake.Transcodes, "one transcode for both");
        // The leases are separate objects, so one asker's Dispose cannot release the other's hold.
        Check.True(a.Lease is not null && b.Lease is not null && !ReferenceEquals(a.Lease, b.Lease),
            "each has its own mark");
        Check.True(rig.Cache.IsInUse(key));
        a.Dispose();
        // After the first lease is disposed, the second still holds the key.
        Check.True(rig.Cache.IsInUse(key), "still in use by the other");
        b.Dispose();
        // The mark goes only when the last lease is disposed.
        Check.False(rig.Cache.IsInUse(key), "released once both are done");
    }

    /// <summary>
    /// Abandoning an asker's task does not cancel the job. It finishes in the background, and the
    /// next request finds the copy.
    /// </summary>
    [UnitTest]
    public static void An_asker_that_goes_away_does_not_stop_the_job()
    {
        // The asking window closes while the copy runs: its task is abandoned, not cancelled, so
        // the job finishes on its own and the next request finds the copy instead of making it.
        using Rig rig = new();
        ClipEntry clip = rig.Clip("background.mp4", 6000000, 5);
        TaskCompletionSource gate = new();
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
        string key = rig.Key(clip);
        Sink window = new();

        // Called directly, with no token, just as a window's own call would be.
        Task<ShareCopyResult> make = rig.App.MakeShareCopyAsync(clip, rig.Target, window);
        Spin(() => rig.Fake.Transcodes == 1, "the transcode to be under way");

        // The window is closed: its task is abandoned without waiting for it.
        ShareCopyResult.Abandon(make);
        // A second Abandon on the same task must be harmless.
        ShareCopyResult.Abandon(make); // and twice is fine
        // Gives a cancel, if one were wrongly sent, time to reach the Fake before SawCancel is
        // read.
        Thread.Sleep(100);
        Check.False(rig.Fake.SawCancel, "nothing cancelled the job");
        // With the asker's lease gone, the job's own mark still keeps the folder in use.
        Check.True(rig.Cache.IsInUse(key), "the cache keeps the folder meanwhile (the job's own mark)");

        gate.SetResult();
        // The job finished on its own: the final file exists and no mark is left.
        Spin(() => File.Exists(rig.Final(clip)) && !rig.Cache.IsInUse(key),
            "the job to finish in the background and the marks to go");
        // Still the single transcode started before the asker left.
        Check.Equal(1, rig.Fake.Transcodes);

        // The next request finds it, without a second transcode.
        using ShareCopyResult next = Wait(rig.Ask(clip));
        Check.Equal(ShareCopyOutcome.UseCopy, next.Outcome);
        // The copy the background job made is found as reused.
        Check.True(next.Reused, "found, not made again");
        Check.Equal(1, rig.Fake.Transcodes);
    }

    /// <summary>
    /// Disposing the AppController cancels a running job and blocks until the job's cleanup has
    /// finished.
    /// </summary>
    [UnitTest]
    public static void Quitting_cancels_a_running_job_and_waits_for_it_to_clean_up()
    {
        using Rig rig = new();
        ClipEntry clip = rig.Clip("quit.mp4", 6000000, 5);
        // A delay that only ends through cancellation, so the job can only stop by being
        // cancelled.
        rig.Fake.Hold = (_, ct) => Task.Delay(Timeout.Infinite, ct);
        // The Fake waits 300 ms after a cancel before it sets CleanedUp.
        rig.Fake.CleanupDelayMs = 300; // ffmpeg takes a while to be gone
        Task<ShareCopyResult> running = rig.Ask(clip);
        // The part file exists, so there is something for Dispose's cleanup to remove.
        Spin(() => rig.Fake.Transcodes == 1 && File.Exists(rig.Part(clip)), "the transcode to be under way");

        Stopwatch sw = Stopwatch.StartNew();
        // The Rig's own Dispose later calls App.Dispose again and ignores anything it throws.
        rig.App.Dispose();
        sw.Stop();
        // CleanedUp is only set after the 300 ms delay, so Dispose returned no earlier than that.
        Check.True(rig.Fake.CleanedUp, "Dispose waited until the job had cleaned up");
        // 250 ms sits below the 300 ms delay to leave room for timer granularity.
        Check.True(sw.ElapsedMilliseconds >= 250, $"it did wait ({sw.ElapsedMilliseconds} ms)");
        // The part file was removed before Dispose returned.
        Check.False(File.Exists(rig.Part(clip)), "the unfinished copy is gone");

        using ShareCopyResult cancelled = Wait(running);
        // The asker whose job was stopped by Dispose sees Cancelled.
        Check.Equal(ShareCopyOutcome.Cancelled, cancelled.Outcome);
    }

    /// <summary>
    /// Only one copy runs at a time. A second job reports Waiting first and starts when the first
    /// ends.
    /// </summary>
    [UnitTest]
    public static void Only_one_copy_is_made_at_a_time_and_the_second_job_says_it_is_waiting()
    {
        using Rig rig = new();
        ClipEntry first = rig.Clip("first.mp4", 6000000, 5);
        // A different clip, so its job cannot join the first one.
        ClipEntry second = rig.Clip("second.mp4", 6100000, 5);
        TaskCompletionSource gateA = new();
        // Only the first clip's transcode waits on gateA. The second runs through as soon as it is
        // allowed to start.
        rig.Fake.Hold = (src, ct) => src == first.Path ? gateA.Task.WaitAsync(ct) : Task.CompletedTask;
        Sink sinkA = new();
        Sink sinkB = new();

        Task<ShareCopyResult> a = rig.Ask(first, sinkA);
        Spin(() => rig.Fake.Transcodes == 1, "the first transcode");
        Task<ShareCopyResult> b = rig.Ask(second, sinkB);
        // The second job says Waiting while the first holds the slot.
        Spin(() => sinkB.Seen.Any(p => p.Stage == ShareCopyStage.Waiting), "the second job to say it waits");
        // Gives the second job time to start, if it wrongly could, before the counter is read.
        Thread.Sleep(100);
        // Still one transcode: the second is held back.
        Check.Equal(1, rig.Fake.Transcodes, "the second has not started");
        // ShareFitModel maps a Waiting report to the Waiting state.
        Check.Equal(ShareFitStateKind.Waiting, ShareFitModel.StateFor(
            sinkB.Seen.First(p => p.Stage == ShareCopyStage.Waiting)).Kind);
        Check.False(b.IsCompleted);

        // Releasing the first job frees the slot for the second.
        gateA.SetResult();
        using ShareCopyResult ra = Wait(a);
        using ShareCopyResult rb = Wait(b);
        Check.Equal(ShareCopyOutcome.UseCopy, ra.Outcome, ra.Error);
        Check.Equal(ShareCopyOutcome.UseCopy, rb.Outcome, rb.Error);
        Check.Equal(2, rig.Fake.Transcodes);
        // The Fake's highest count of overlapping runs stayed at 1.
        Check.Equal(1, rig.Fake.MaxConcurrent, "never two at once");

        // The second was told about Waiting before it said Working, and the first never waited.
        ShareCopyProgress[] seen = sinkB.Seen;
        // FindIndex gives -1 when no such report exists, which the check below rejects.
        int wait = Array.FindIndex(seen, p => p.Stage == ShareCopyStage.Waiting);
        int work = Array.FindIndex(seen, p => p.Stage == ShareCopyStage.Working);
        // Waiting came before Working in the second asker's reports.
        Check.True(wait >= 0 && work > wait, "Waiting first, then Working");
        // The job that found the slot free never reported Waiting.
        Check.False(sinkA.Seen.Any(p => p.Stage == ShareCopyStage.Waiting), "the first never waited");
    }

    // ------------------------------------------------------- who may not copy

    [UnitTest]
    public static void Running_as_administrator_shares_the_original_and_names_the_reason()
    {
        // A static override that makes ShareCache.ProcessIsElevated report true for the rig built
        // next.
        Updater.IsElevatedOverride = true;
        using Rig rig = new(ShareCache.ProcessIsElevated);
        ClipEntry clip = rig.Clip("admin.mp4", 6000000, 5);

        using ShareCopyResult result = Wait(rig.Ask(clip));
        // While elevated, the original is shared with CacheUnavailable as the reason.
        Check.Equal(ShareCopyOutcome.UseOriginal, result.Outcome);
        Check.Equal(ShareCopyError.CacheUnavailable, result.ErrorKind);
        Check.Equal("not available while Clink runs as administrator", result.Error);
        Check.Equal(clip.Path, result.Path);
        // Nothing is probed or made when the cache cannot be used.
        Check.Equal((0, 0, 0), (rig.Fake.Probes, rig.Fake.Transcodes, rig.Fake.Remuxes));
        // The cache folder is never created while elevated.
        Check.False(Directory.Exists(rig.Cache.Root), "an elevated Clink never writes the cache");
        ShareFitState state = ShareFitModel.StateFor(result);
        Check.Equal(ShareFitStateKind.Unavailable, state.Kind);
        // The Unavailable text names the reason, the original's size and the target.
        Check.Equal("Smaller copies are not available while Clink runs as administrator. The original is 6 MB, " +
                    "over Discord test (2 MB).", ShareFitModel.Text(state, rig.Target, 6000000, 5));
    }

    /// <summary>
    /// The cache is usable when the job is asked for but becomes unusable after it begins. The job
    /// then shares the original with the cache's own message.
    /// </summary>
    [UnitTest]
    public static void A_cache_that_turns_out_unusable_shares_the_original_with_its_message()
    {
        // The session runs as admin by the time the job starts: the cache refuses and tells us why.
        bool elevated = false;
        using Rig rig = new(() => elevated);
        // The probe runs after the job began, and it turns elevation on before the cache is used.
        rig.Fake.OnProbe = _ => elevated = true; // the probe is when the job has begun

        using ShareCopyResult result = Wait(rig.Ask(rig.Clip("late.mp4", 6000000, 5)));
        Check.Equal(ShareCopyOutcome.UseOriginal, result.Outcome);
        Check.Equal(ShareCopyError.CacheUnavailable, result.ErrorKind);
        // The result's error text is the message the cache refused with.
        Check.Equal("not available while Clink runs as administrator", result.Error,
            "the ShareCacheUnavailableException's message");
        // The refusal came before any transcode.
        Check.Equal(0, rig.Fake.Transcodes);
    }

    /// <summary>
    /// With a game in front and copies during games turned off, a new copy is refused. A copy
    /// already in the cache still answers.
    /// </summary>
    [UnitTest]
    public static void With_a_game_in_front_and_copies_during_games_off_the_job_refuses()
    {
        using Rig rig = new();
        // The probe always reports a game or full-screen window.
        rig.App.GameOrFullScreenProbe = () => true;
        // The setting that forbids making copies while a game is in front.
        rig.S.ShareCopiesDuringGames = false;
        ClipEntry clip = rig.Clip("game.mp4", 6000000, 5);

        using ShareCopyResult refused = Wait(rig.Ask(clip));
        // Refused is an outcome of its own, different from Failed.
        Check.Equal(ShareCopyOutcome.Refused, refused.Outcome);
        Check.Equal(ShareCopyError.GameInFront, refused.ErrorKind);
        Check.Equal("Too big for Discord test (2 MB): open Clink to make a smaller copy", refused.Error);
        // The refusal comes before the clip is probed.
        Check.Equal((0, 0), (rig.Fake.Probes, rig.Fake.Transcodes), "nothing was made");
        ShareFitState state = ShareFitModel.StateFor(refused);
        Check.Equal(ShareFitStateKind.Refused, state.Kind);
        // The window's text for Refused is the result's own error text.
        Check.Equal(refused.Error, ShareFitModel.Text(state, rig.Target, 6000000, 5));

        // With the setting on, the same game does not stop it.
        rig.S.ShareCopiesDuringGames = true;
        using ShareCopyResult made = Wait(rig.Ask(clip));
        // With the setting on, the same game does not block the copy.
        Check.Equal(ShareCopyOutcome.UseCopy, made.Outcome, made.Error);

        // And a copy already made still answers.
        rig.S.ShareCopiesDuringGames = false;
        using ShareCopyResult found = Wait(rig.Ask(clip));
        // Finding a cached copy is allowed with the setting off again, because no new copy is
        // made.
        Check.Equal(ShareCopyOutcome.UseCopy, found.Outcome);
        Check.True(found.Reused);
        // Still the one transcode from the allowed request.
        Check.Equal(1, rig.Fake.Transcodes);
    }

    // --------------------------------------------------------- who chooses the GPU

    [UnitTest]
    public static void The_copy_runs_on_the_adapter_of_the_selected_monitor()
    {
        using Rig rig = new();
        // The override returns a LUID, so the job has an adapter to name.
        rig.App.AdapterLuidOverride = () => new LUID { LowPart = 7, HighPart = 1 };

        using ShareCopyResult result = Wait(rig.Ask(rig.Clip("gpu.mp4", 6000000, 5)));
        Check.Equal(ShareCopyOutcome.UseCopy, result.Outcome, result.Error);
        // The request carries the same LowPart and HighPart values as the override.
        Check.True(rig.Fake.Requests.Single().Adapter is { LowPart: 7, HighPart: 1 },
            "the request names the adapter");
    }

    // --------------------------------------------------------------- a copy that fails

    [UnitTest]
    public static void A_failed_transcode_is_a_failure_with_its_reason_and_leaves_nothing()
    {
        using Rig rig = new();
        // Over the limit, so a transcode is requested.
        ClipEntry clip = rig.Clip("broken.mp4", 6000000, 5);
        // Hold throws inside the Fake's Run after the part file is created. The Fake does not
        // catch this exception type, so SawCancel stays false.
        rig.Fake.Hold = (_, _) => throw new ShareTranscodeException(ShareTranscodeFailure.DecoderMissing,
            "Windows has no HEVC video decoder");

        using ShareCopyResult result = Wait(rig.Ask(clip));
        Check.Equal(ShareCopyOutcome.Failed, result.Outcome);
        // The transcoder's DecoderMissing failure is mapped to the same-named error kind.
        Check.Equal(ShareCopyError.DecoderMissing, result.ErrorKind);
        // The result's Error is the exception's message, unchanged.
        Check.Equal("Windows has no HEVC video decoder", result.Error);
        // The job deletes the part file the failed transcode had already created.
        Check.False(File.Exists(rig.Part(clip)), "the part is deleted");
        // The Failed text puts the transcoder's message between the fixed opening and the size
        // sentence.
        Check.Equal("Couldn't make a smaller copy: Windows has no HEVC video decoder. " +
                    "The original is 6 MB, over Discord test (2 MB).",
            ShareFitModel.Text(ShareFitModel.StateFor(result), rig.Target, 6000000, 5));
    }

    /// <summary>
    /// One attempt on the lowest rung comes out over the limit. The planner answers CantFit for the
    /// next step, but the job reports Failed with StayedTooBig and carries the planner's trim
    /// length.
    /// </summary>
    [UnitTest]
    public static void A_re_encode_that_is_too_big_with_no_rung_left_below_fails_it_is_not_a_cant_fit()
    {
        // The one attempt, on the lowest rung, comes out over the limit: the planner answers
        // CantFit for what is next, but since a copy was tried the job reports a failed copy,
        // with the length to trim to.
        using Rig rig = new();
        // A 13 s source at 1920x1080, 60 fps, long enough that the first plan lands on the lowest
        // rung.
        rig.Fake.ProbeFor = _ => new ShareProbeResult(13, "h264", 1920, 1080, 60, 1, 1); // the source
        // Every attempt comes out at 3,000,000 bytes, over the limit.
        rig.Fake.TranscodeSize = _ => 3_000_000; // the one attempt lands over the limit
        ClipEntry clip = rig.Clip("floor.mp4", 6_000_000, 13);
        // The same clamped keyframe interval the job gets from the setting, so the plan computed
        // here matches the job's.
        double keyframe = ShareProbe.ClampKeyframe(rig.S.KeyframeSeconds);
        // The plan is computed with the job's inputs: the source values, 13 s, 6,000,000 bytes,
        // the 2,000,000 limit, 192 for audio and one track.
        ShareFitPlan plan = ShareFit.Plan(1920, 1080, 60, 13, 6_000_000, 2_000_000, "h264", 192, 1,
            "h264", keyframe, allowRemux: true).Plan!;
        // The check confirms the rig puts the first plan at 480p30.
        Check.Equal("480p30", plan.Label, "the rig is what the reviewer saw");
        // Asking for the next attempt after 3,000,000 bytes gives CantFit, with the trim length in
        // MaxSeconds.
        ShareFitResult next = ShareFit.NextAttempt(plan, 3_000_000);
        Check.Equal(ShareFitKind.CantFit, next.Kind, "the planner itself answers CantFit here");

        using ShareCopyResult result = Wait(rig.Ask(clip));
        // Because a re-encode was made, the job reports Failed rather than passing on the
        // planner's CantFit.
        Check.Equal(ShareCopyOutcome.Failed, result.Outcome, "a re-encode was tried and came out too big: Failed, never CantFit");
        Check.Equal(ShareCopyError.StayedTooBig, result.ErrorKind);
        Check.Equal("the copy stayed too big", result.Error);
        // The trim length is the one NextAttempt gave.
        Check.Equal(next.MaxSeconds, result.MaxSeconds);
        // Under the clip's 13 s and over zero.
        Check.True(result.MaxSeconds is > 0 and < 13, $"{result.MaxSeconds} s to trim to");
        // With no lower rung left, the job does not try again.
        Check.Equal(1, rig.Fake.Transcodes, "one attempt, then no rung is left");
        ShareTranscodeRequest request = rig.Fake.Requests.Single();
        // The one request was at 480 lines and 30 fps, matching the plan label.
        Check.Equal((480, 30), (request.Height, request.Fps));
        Check.False(File.Exists(rig.Part(clip)) || File.Exists(rig.Final(clip)), "no copy is kept");
        ShareFitState state = ShareFitModel.StateFor(result);
        Check.Equal(ShareFitStateKind.Failed, state.Kind);
        // StayedTooBigText, built from the trim length, is exactly what the window's text gives
        // for this Failed state.
        Check.Equal(
            ShareFitModel.StayedTooBigText(rig.Target, 6_000_000, result.MaxSeconds),
            ShareFitModel.Text(state, rig.Target, 6_000_000, 13));
        Check.True(ShareFitModel.Text(state, rig.Target, 6_000_000, 13).Contains("Trim it to about"),
            "the text says where to trim");
    }

    /// <summary>
    /// A stream copy that stays over the limit, on a clip too long to re-encode, gives CantFit with
    /// the planner's MaxSeconds. No re-encode is tried.
    /// </summary>
    [UnitTest]
    public static void A_stream_copy_that_is_too_big_for_a_clip_too_long_to_re_encode_is_a_cant_fit()
    {
        // A stream copy that is still over the limit and a clip too long to re-encode: no
        // re-encode is tried, so the result is CantFit with the planner's own MaxSeconds.
        using Rig rig = new();
        // 20 s at 1920x1080, 60 fps, with 5 in the sixth position, as in the other stream-copy
        // tests.
        rig.Fake.ProbeFor = _ => new ShareProbeResult(20, "h264", 1920, 1080, 60, 5, 1);
        // The remux output, at 2,100,000 bytes, is over the 2,000,000 limit.
        rig.Fake.RemuxSize = 2_100_000; // the stream copy itself is 2.1 MB, over 2 MB
        // The same clamped keyframe interval the job uses, so the plans computed here match its
        // decisions.
        double keyframe = ShareProbe.ClampKeyframe(rig.S.KeyframeSeconds);
        // With remux allowed, the planner picks RemuxOnly for a 3,000,000-byte clip.
        Check.Equal(ShareFitKind.RemuxOnly,
            ShareFit.Plan(1920, 1080, 60, 20, 3_000_000, 2_000_000, "h264", 192, 5, "h264", keyframe, true).Kind);
        // With remux not allowed, the same clip is CantFit, and its MaxSeconds is the expected
        // trim length.
        var reduced = ShareFit.Plan(1920, 1080, 60, 20, 3_000_000, 2_000_000, "h264", 192, 5, "h264", keyframe, allowRemux: false);
        Check.Equal(ShareFitKind.CantFit, reduced.Kind);
        ClipEntry clip = rig.Clip("remux long.mp4", 3_000_000, 20);

        using ShareCopyResult result = Wait(rig.Ask(clip));
        // The outcome is CantFit because no re-encode was made.
        Check.Equal(ShareCopyOutcome.CantFit, result.Outcome,
            "no re-encode was made: the planner's CantFit stands");
        Check.Equal(reduced.MaxSeconds, result.MaxSeconds);
        // The single remux ran, and no transcode followed.
        Check.Equal((1, 0), (rig.Fake.Remuxes, rig.Fake.Transcodes));
        // The oversized stream copy was deleted, not kept.
        Check.False(File.Exists(rig.Part(clip)) || File.Exists(rig.Final(clip)), "the stream copy is not kept");
    }

    /// <summary>
    /// Finding, unlike making, returns null when nothing is cached or running for the clip, and
    /// touches nothing.
    /// </summary>
    [UnitTest]
    public static void Finding_a_copy_when_there_is_none_starts_nothing()
    {
        using Rig rig = new();
        ClipEntry clip = rig.Clip("none.mp4", 6000000, 5);
        Sink sink = new();

        // FindShareCopyAsync returns a nullable result: null means there is nothing to show.
        ShareCopyResult? result = Wait(rig.App.FindShareCopyAsync(clip, rig.Target, sink));
        Check.Null(result, "nothing cached, nothing running: null (the window offers to make the copy)");
        Check.Equal((0, 0, 0), (rig.Fake.Probes, rig.Fake.Transcodes, rig.Fake.Remuxes),
            "the clip was not even looked at");
        // Nothing was reported to the sink, not even a catch-up.
        Check.Equal(0, sink.Seen.Length);
        Check.False(rig.Cache.IsInUse(rig.Key(clip)), "no mark left");
        Check.False(Directory.Exists(rig.Cache.Root), "and the cache was not touched");
        // The property is true because the rig is not elevated.
        Check.True(rig.App.ShareCopiesAvailable, "copies can be made here");
    }

    /// <summary>
    /// Compares a Find result with a Make result field by field. A Find result must hold no lease.
    /// </summary>
    private static void SameResult(ShareCopyResult make, ShareCopyResult find, string what)
    {
        Check.NotNull(find, $"{what}: Find gives a result, not null");
        // The null-forgiving mark is needed because find is nullable. The check on the line before
        // has already failed the test if it is null.
        Check.Equal(make.Outcome, find!.Outcome, what);
        Check.Equal(make.ErrorKind, find.ErrorKind, what);
        Check.Equal(make.Error, find.Error, what);
        Check.Equal(make.Path, find.Path, what);
        Check.Equal(make.Bytes, find.Bytes, what);
        Check.Equal(make.OriginalBytes, find.OriginalBytes, what);
        // The cases compared here do not use the cache, so Find hands out no lease.
        Check.Null(find.Lease, $"{what}: no mark");
    }

    /// <summary>
    /// For a clip under the limit, Find gives the same UseOriginal answer Make gives, with no work
    /// in either case.
    /// </summary>
    [UnitTest]
    public static void Finding_a_copy_of_a_clip_that_fits_gives_the_original_as_make_would()
    {
        using Rig rig = new();
        // 1,000,000 bytes, half the limit.
        ClipEntry clip = rig.Clip("small.mp4", 1000000, 5);
        Sink sink = new();

        using ShareCopyResult? result = Wait(rig.App.FindShareCopyAsync(clip, rig.Target, sink));
        Check.NotNull(result);
        Check.Equal(ShareCopyOutcome.UseOriginal, result!.Outcome);
        Check.Equal(ShareCopyError.None, result.ErrorKind);
        Check.Null(result.Error, "it fits: no reason");
        Check.Equal(ShareFitStateKind.Fits, ShareFitModel.StateFor(result).Kind);

        // And making it gives the same original: no work, no cache.
        using ShareCopyResult made = Wait(rig.Ask(clip));
        // Make's result matches Find's on every compared field.
        SameResult(made, result, "a clip that fits");
        Check.Equal((0, 0, 0), (rig.Fake.Probes, rig.Fake.Transcodes, rig.Fake.Remuxes), "no work for either");
        // The sink given to Find received nothing.
        Check.Equal(0, sink.Seen.Length);
        Check.False(Directory.Exists(rig.Cache.Root), "the cache was not touched");
    }

    /// <summary>
    /// For a missing file, Find gives the same FileMissing failure Make gives, without a probe.
    /// </summary>
    [UnitTest]
    public static void Finding_a_copy_of_a_clip_that_is_gone_gives_the_file_missing_failure_as_make_would()
    {
        using Rig rig = new();
        // The path is never created. The library records 6,000,000 bytes.
        ClipEntry gone = new()
        { Path = rig.Dir.File(@"clips\gone.mp4"), Size = 6000000, Duration = 5 };

        using ShareCopyResult? result = Wait(rig.App.FindShareCopyAsync(gone, rig.Target, new Sink()));
        Check.NotNull(result);
        Check.Equal(ShareCopyOutcome.Failed, result!.Outcome);
        Check.Equal(ShareCopyError.FileMissing, result.ErrorKind);
        Check.Equal("the clip's file is not there any more", result.Error);
        // With no file to measure, OriginalBytes is the library's size.
        Check.Equal(6000000L, result.OriginalBytes, "the library's size");

        // The same paste box text as making it gives.
        using ShareCopyResult made = Wait(rig.Ask(gone));
        // Make's and Find's results match, so a paste box shows the same text either way.
        SameResult(made, result, "a clip that is gone");
        Check.Equal((0, 0, 0), (rig.Fake.Probes, rig.Fake.Transcodes, rig.Fake.Remuxes));
    }

    /// <summary>
    /// While elevated, Find gives the original with the CacheUnavailable reason, as Make does, and
    /// touches nothing.
    /// </summary>
    [UnitTest]
    public static void Finding_a_copy_as_administrator_gives_the_original_with_the_reason_as_make_would()
    {
        // Makes ProcessIsElevated report true for the rig built next.
        Updater.IsElevatedOverride = true;
        using Rig rig = new(ShareCache.ProcessIsElevated);
        // The controller reports that copies cannot be made in this state.
        Check.False(rig.App.ShareCopiesAvailable, "no copies as administrator");
        ClipEntry clip = rig.Clip("admin.mp4", 6000000, 5);
        Sink sink = new();

        using ShareCopyResult? result = Wait(rig.App.FindShareCopyAsync(clip, rig.Target, sink));
        Check.NotNull(result);
        Check.Equal(ShareCopyOutcome.UseOriginal, result!.Outcome);
        Check.Equal(ShareCopyError.CacheUnavailable, result.ErrorKind);
        Check.Equal("not available while Clink runs as administrator", result.Error);
        Check.Equal(clip.Path, result.Path);
        // Unavailable is the state ShareFitModel gives for CacheUnavailable.
        Check.Equal(ShareFitStateKind.Unavailable, ShareFitModel.StateFor(result).Kind);
        Check.Equal((0, 0, 0), (rig.Fake.Probes, rig.Fake.Transcodes, rig.Fake.Remuxes), "nothing was looked at");
        Check.Equal(0, sink.Seen.Length);
        // No mark is placed when the cache refuses.
        Check.False(rig.Cache.IsInUse(rig.Key(clip)), "no mark left");

        using ShareCopyResult made = Wait(rig.Ask(clip));
        SameResult(made, result, "as administrator");
        // Neither call created the cache folder.
        Check.False(Directory.Exists(rig.Cache.Root), "an elevated Clink never writes the cache");
    }

    /// <summary>
    /// Find joins a running job, gets the current progress at once, follows the job to its end, and
    /// holds its own lease.
    /// </summary>
    [UnitTest]
    public static void Finding_a_copy_joins_the_running_job_and_follows_it_to_its_result()
    {
        using Rig rig = new();
        ClipEntry clip = rig.Clip("running.mp4", 6000000, 5);
        TaskCompletionSource gate = new();
        // The job waits on the gate after its 0.5 report, so its progress stays at 0.5 until the
        // release.
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
        string key = rig.Key(clip);
        Sink made = new();

        // The copy is under way, at 0.5...
        Task<ShareCopyResult> make = rig.Ask(clip, made);
        // The Fake reports 0.5 just before it waits on Hold.
        Spin(() => made.Seen.Any(p => p.Fraction >= 0.5), "the transcode to be under way, at 0.5");

        // ...and the opened window finds it: it is told where the job is at once, then follows it.
        Sink sink = new();
        Task<ShareCopyResult?> find = rig.App.FindShareCopyAsync(clip, rig.Target, sink);
        Spin(() => sink.Seen.Length > 0, "the window that opened to be told where the job is");
        // The first report the finder sees is the catch-up: the job's latest state.
        ShareCopyProgress first = sink.Seen[0];
        Check.Equal(ShareCopyStage.Working, first.Stage);
        // The catch-up carries the running job's 0.5 exactly.
        Check.Near(0.5, first.Fraction, 1e-9, "where the job is now, at once");
        // The catch-up also carries the plan.
        Check.Equal("720p60", first.Plan?.Label);
        // Find keeps running until the job ends, rather than returning at the catch-up.
        Check.False(find.IsCompleted);

        // Releasing the gate lets the job report 1.0 and finish.
        gate.SetResult();
        using ShareCopyResult? result = Wait(find);
        using ShareCopyResult made2 = Wait(make);
        Check.NotNull(result);
        Check.Equal(ShareCopyOutcome.UseCopy, result!.Outcome, result.Error);
        // The copy Find followed was being made, so it is not reused.
        Check.False(result.Reused, "the copy that was being made");
        Check.Equal(made2.Path, result.Path);
        // The 1.0 report reached the finder as well.
        Check.True(sink.Seen.Any(p => p.Fraction >= 1), "its progress was followed");
        // Find joins the job that is running and never starts one.
        Check.Equal(1, rig.Fake.Transcodes, "finding never starts a second one");
        // Each lease is its own object, so each holder releases only its own.
        Check.True(result.Lease is not null && made2.Lease is not null && !ReferenceEquals(result.Lease, made2.Lease),
            "with its own mark");
        made2.Dispose();
        // The window's lease still holds the key after the maker's lease is disposed.
        Check.True(rig.Cache.IsInUse(key), "still in use by the window");
        result.Dispose();
        Check.False(rig.Cache.IsInUse(key));
    }

    /// <summary>
    /// Find returns a copy already in the cache as reused, with a lease that holds the key until it
    /// is disposed.
    /// </summary>
    [UnitTest]
    public static void Finding_a_copy_finds_the_one_in_the_cache_as_reused()
    {
        // Made once; a later look-up finds it in the cache.
        using Rig rig = new();
        ClipEntry clip = rig.Clip("cached.mp4", 6000000, 5);
        string key = rig.Key(clip);
        string copy;
        // The first result is disposed at the end of this block, so the cache holds the copy with
        // no mark on it.
        using (ShareCopyResult made = Wait(rig.Ask(clip)))
        {
            Check.Equal(ShareCopyOutcome.UseCopy, made.Outcome, made.Error);
            copy = made.Path;
        }
        // Paths under the cache root probe as 1280x720, so the label can only come from probing
        // the copy.
        rig.Fake.ProbeFor = p => p.StartsWith(rig.Cache.Root, StringComparison.OrdinalIgnoreCase)
            ? new ShareProbeResult(5, "h264", 1280, 720, 60, 1, 1)
            : new ShareProbeResult(5, "h264", 1920, 1080, 60, 1, 1);

        using ShareCopyResult? result = Wait(rig.App.FindShareCopyAsync(clip, rig.Target, new Sink()));
        Check.NotNull(result);
        Check.Equal(ShareCopyOutcome.UseCopy, result!.Outcome);
        Check.True(result.Reused);
        Check.Equal(copy, result.Path);
        // The label is read from the cached file, not from any plan.
        Check.Equal("720p60", result.Label, "read from the copy");
        Check.Equal(1800000L, result.Bytes);
        Check.Equal(6000000L, result.OriginalBytes);
        // Find's result holds a lease, unlike in the cases SameResult covers.
        Check.True(result.Lease is not null && rig.Cache.IsInUse(key), "with a mark");
        result.Dispose();
        Check.False(rig.Cache.IsInUse(key), "disposing releases it");
        // Finding started no transcode.
        Check.Equal(1, rig.Fake.Transcodes);
    }

    /// <summary>
    /// Once every asker's task is abandoned, no more reports reach their sinks and the job keeps no
    /// reference to them. Its own mark keeps the folder until it ends.
    /// </summary>
    [UnitTest]
    public static void An_asker_that_left_gets_no_more_progress_and_the_job_lets_go_of_it()
    {
        using Rig rig = new();
        // Over the limit, so the maker's job transcodes and parks on the gate.
        ClipEntry clip = rig.Clip("left.mp4", 6000000, 5);
        TaskCompletionSource gate = new();
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
        string key = rig.Key(clip);
        Sink maker = new();

        // One asker makes the copy, a second finds the running job.
        Task<ShareCopyResult> make = rig.App.MakeShareCopyAsync(clip, rig.Target, maker);
        // The job reached 0.5, so a catch-up exists for those who join.
        Spin(() => maker.Seen.Any(p => p.Fraction >= 0.5), "the transcode to be under way, at 0.5");
        Sink finder = new();
        // A second asker joins the running job through Find.
        Task<ShareCopyResult?> find = rig.App.FindShareCopyAsync(clip, rig.Target, finder);
        // The finder has received its catch-up.
        Spin(() => finder.Seen.Length > 0, "the window that opened to be told where the job is");

        // Every asker leaves: once their tasks are abandoned, the job must hold no reference to
        // their listeners, and only its own mark keeps the folder.
        (Task<ShareCopyResult?> tWindow, WeakReference wRef) = FindWithASinkOnlyTheJobCouldHold(rig, clip);
        // Both real askers' tasks are abandoned, along with the third task whose sink only the job
        // could still be holding.
        ShareCopyResult.Abandon(make);
        ShareCopyResult.Abandon(find);
        ShareCopyResult.Abandon(tWindow);
        // Report counts taken after the asks and before the gate opens, to compare with later.
        int makerBefore = maker.Seen.Length;
        int finderBefore = finder.Seen.Length;
        // Collect, run finalizers, then collect again, so anything the finalizers freed is
        // collected too before the weak reference is read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // The sink was referenced only by the third find's listener. If the job still held that
        // listener, the sink would be alive.
        Check.False(wRef.IsAlive, "the job no longer references the listener of an asker that left");
        // Even with all askers gone, the job's own mark keeps the key in use.
        Check.True(rig.Cache.IsInUse(key), "the job's own mark keeps the folder");

        // Releasing the gate lets the job finish on its own.
        gate.SetResult();
        // The job finishes against its own mark, and nothing is left running.
        Spin(() => File.Exists(rig.Final(clip)) && !rig.Cache.IsInUse(key),
            "the job to finish in the background and every mark to go");
        // The abandoned tasks still end once the job does.
        Spin(() => make.IsCompleted && find.IsCompleted, "the askers' tasks to end");
        // A short wait for any late report before the counts are compared.
        Thread.Sleep(50);
        // Abandoning is not cancelling: the transcoder never saw a cancel.
        Check.False(rig.Fake.SawCancel, "nothing cancelled the job");
        // No report reached a sink after its asker left.
        Check.Equal(makerBefore, maker.Seen.Length, "no Report reached the button's listener after it left");
        // The finder's sink received nothing after it was abandoned.
        Check.Equal(finderBefore, finder.Seen.Length, "nor the opened window's");
        // Still the single transcode.
        Check.Equal(1, rig.Fake.Transcodes);
    }

    /// <summary>
    /// NoInlining keeps this method in its own stack frame, so the sink's only strong local
    /// reference goes away when the method returns. Inlining could keep the sink reachable in the
    /// caller and make the weak-reference check meaningless.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (Task<ShareCopyResult?> Task, WeakReference Listener) FindWithASinkOnlyTheJobCouldHold(
        Rig rig, ClipEntry clip)
    {
        // The sink exists only here and in whatever the job keeps.
        Sink sink = new();
        Task<ShareCopyResult?> task = rig.App.FindShareCopyAsync(clip, rig.Target, sink);
        // Waits for the catch-up, so the listener is attached before the method returns.
        Spin(() => sink.Seen.Length > 0, "the third window to be told where the job is");
        // Only a weak reference leaves, so the test itself does not keep the sink alive.
        return (task, new WeakReference(sink));
    }

    /// <summary>
    /// While another clip's copy holds the slot, a clip that cannot fit and a clip that cannot be
    /// read are both answered at once, without waiting behind it.
    /// </summary>
    [UnitTest]
    public static void A_clip_that_cant_fit_or_cant_be_read_is_answered_at_once_while_another_copy_runs()
    {
        using Rig rig = new();
        ClipEntry busy = rig.Clip("busy.mp4", 6000000, 5);
        ClipEntry longClip = rig.Clip("long.mp4", 6000000, 5);
        ClipEntry noVideo = rig.Clip("audio only.mp4", 6000000, 5);
        // The probe depends on the path: 600 s for the long clip, an Unsupported exception for the
        // clip without video, and 5 s for the rest.
        rig.Fake.ProbeFor = p =>
        {
            if (p == longClip.Path) return new ShareProbeResult(600, "h264", 1920, 1080, 60, 1, 1);
            // An exception thrown from the probe becomes the job's failure.
            if (p == noVideo.Path) throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported,
                "the clip has no video");
            return new ShareProbeResult(5, "h264", 1920, 1080, 60, 1, 1);
        };
        TaskCompletionSource gate = new();
        // Only transcodes wait on the gate. Probes are not held, so the other clips can be probed
        // while the first copy runs.
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);

        // Another clip's copy holds the one slot...
        Task<ShareCopyResult> running = rig.Ask(busy);
        // The first clip is now transcoding and holds the one slot.
        Spin(() => rig.Fake.Transcodes == 1, "the first copy to hold the slot");

        // ...and this one is too long to copy at any size, another cannot be read at all: both
        // are answered at once, without waiting behind the copy in front.
        Sink sink = new();
        using ShareCopyResult result = Wait(rig.Ask(longClip, sink), "the can't-fit answer (it must not wait for the copy in front)");
        // CantFit is decided from the probe, without taking the slot.
        Check.Equal(ShareCopyOutcome.CantFit, result.Outcome);
        // A trim length comes with the answer.
        Check.True(result.MaxSeconds > 0);
        // Not waiting for the slot means Waiting is never reported.
        Check.False(sink.Seen.Any(p => p.Stage == ShareCopyStage.Waiting), "it never said Waiting");

        Sink sink2 = new();
        using ShareCopyResult broken = Wait(rig.Ask(noVideo, sink2), "the no-video answer");
        // The probe's exception is turned into a Failed result.
        Check.Equal(ShareCopyOutcome.Failed, broken.Outcome);
        // The transcoder's Unsupported failure becomes the Unsupported error kind.
        Check.Equal(ShareCopyError.Unsupported, broken.ErrorKind);
        Check.Equal("the clip has no video", broken.Error);
        // A clip that fails at its probe gets no progress report at all.
        Check.Equal(0, sink2.Seen.Length);

        // The two quick answers did not disturb the copy still being made.
        Check.False(running.IsCompleted, "the copy in front is still being made");
        // Release the first copy so it can finish.
        gate.SetResult();
        using ShareCopyResult done = Wait(running);
        Check.Equal(ShareCopyOutcome.UseCopy, done.Outcome, done.Error);
        Check.Equal(1, rig.Fake.Transcodes);
    }

    /// <summary>
    /// Cancelling a queued job through one asker's token ends it for every asker, including a
    /// window that found it. The copy in front is untouched, and the slot is left free for a new
    /// job.
    /// </summary>
    [UnitTest]
    public static void Cancelling_a_copy_that_waits_ends_it_and_every_asker_of_it_and_frees_the_queue()
    {
        // A cancel on any asker's token of a job ends the job for every asker of it, also while
        // the job still waits for the slot: nothing is started and nothing is written.
        using Rig rig = new();
        ClipEntry front = rig.Clip("front.mp4", 6000000, 5);
        ClipEntry queued = rig.Clip("queued.mp4", 6_100_000, 5);
        TaskCompletionSource gateA = new();
        // Only the front clip's transcode waits. The queued clip's would run at once if it were
        // ever started.
        rig.Fake.Hold = (src, ct) => src == front.Path ? gateA.Task.WaitAsync(ct) : Task.CompletedTask;

        // The front copy takes the slot and parks on gateA.
        Task<ShareCopyResult> frontTask = rig.Ask(front);
        Spin(() => rig.Fake.Transcodes == 1, "the first copy to hold the slot");

        // A second job waits for the slot, and a window opens on it.
        Sink sinkB = new();
        using CancellationTokenSource token = new();
        // The queued job gets the token the test will cancel, and sinkB to record its Waiting
        // report.
        Task<ShareCopyResult> queuedTask = rig.Ask(queued, sinkB, token.Token);
        Spin(() => sinkB.Seen.Any(p => p.Stage == ShareCopyStage.Waiting), "the second to say it waits", limitMs: 10000);
        Sink opened = new();
        // A window finds the queued job without a token of its own.
        Task<ShareCopyResult?> windowTask = rig.App.FindShareCopyAsync(queued, rig.Target, opened);
        // The window that opens while the job waits is told where it is, at once.
        Spin(() => opened.Seen.Length > 0, "a window that opens on the queued clip to be told", limitMs: 10000);
        // The window's catch-up is the job's current state: Waiting.
        Check.Equal(ShareCopyStage.Waiting, opened.Seen[0].Stage, "Waiting..., at once");

        // Cancels the queued job while it still waits for the slot.
        token.Cancel();
        using ShareCopyResult mine = Wait(queuedTask);
        Check.Equal(ShareCopyOutcome.Cancelled, mine.Outcome);
        using ShareCopyResult opens = Wait(windowTask);
        // The window's task ends Cancelled too, because it followed the same job.
        Check.Equal(ShareCopyOutcome.Cancelled, opens.Outcome, "the job is shared: a Cancel ends it for every asker");
        Check.False(frontTask.IsCompleted, "the copy in front was not touched");
        // The front transcode was not cancelled, and the queued one never ran, so SawCancel is
        // still false.
        Check.False(rig.Fake.SawCancel);
        // The queued job was cancelled before it got the slot, so it never started a transcode.
        Check.Equal(1, rig.Fake.Transcodes, "the cancelled one never started");
        // Neither a part file nor a final copy exists for the cancelled job.
        Check.False(File.Exists(rig.Part(queued)) || File.Exists(rig.Final(queued)), "nothing of it was written");
        // Its marks were released when it ended.
        Check.False(rig.Cache.IsInUse(rig.Key(queued)), "and its marks are gone");

        // The front copy finishes and frees the slot.
        gateA.SetResult();
        using ShareCopyResult frontDone = Wait(frontTask);
        Check.Equal(ShareCopyOutcome.UseCopy, frontDone.Outcome, frontDone.Error);
        // And the slot is free: a new copy is not left waiting behind a gone job.
        using ShareCopyResult again = Wait(rig.Ask(queued));
        // A fresh request for the queued clip runs rather than waiting behind the cancelled job.
        Check.Equal(ShareCopyOutcome.UseCopy, again.Outcome, again.Error);
        Check.Equal(2, rig.Fake.Transcodes);
        // The two transcodes never overlapped.
        Check.Equal(1, rig.Fake.MaxConcurrent);
    }

    /// <summary>
    /// The game check runs again when a queued job's turn comes, so a game that started while it
    /// waited refuses it.
    /// </summary>
    [UnitTest]
    public static void A_game_that_starts_while_a_copy_waits_refuses_it_when_its_turn_comes()
    {
        using Rig rig = new();
        ClipEntry first = rig.Clip("front.mp4", 6000000, 5);
        ClipEntry second = rig.Clip("queued.mp4", 6_100_000, 5);
        TaskCompletionSource gateA = new();
        // Only the front clip's transcode waits on gateA.
        rig.Fake.Hold = (src, ct) => src == first.Path ? gateA.Task.WaitAsync(ct) : Task.CompletedTask;
        // Copies are refused while a game is in front.
        rig.S.ShareCopiesDuringGames = false;
        bool game = false;
        // The probe reads the captured local through Volatile, so the job's thread sees the test
        // thread's write.
        rig.App.GameOrFullScreenProbe = () => Volatile.Read(in game);

        Task<ShareCopyResult> firstTask = rig.Ask(first);
        Spin(() => rig.Fake.Transcodes == 1, "the first copy to hold the slot");
        Sink waiting = new();
        // The second job queues behind the first.
        Task<ShareCopyResult> secondTask = rig.Ask(second, waiting);
        // It was looked at once already, so it is only waiting for its turn.
        Spin(() => waiting.Seen.Any(p => p.Stage == ShareCopyStage.Waiting), "the second to wait");
        // Both clips were probed, the second before it queued.
        Check.Equal(2, rig.Fake.Probes, "the second was looked at before it queued");
        // The game starts after the second job's first check, while it is still waiting.
        Volatile.Write(ref game, true); // a game starts while the second still waits

        // Releasing the first copy gives the queued job its turn.
        gateA.SetResult();
        using ShareCopyResult first2 = Wait(firstTask);
        // The copy already running is not affected by the game.
        Check.Equal(ShareCopyOutcome.UseCopy, first2.Outcome, "the copy that was being made finishes");
        using ShareCopyResult refused = Wait(secondTask);
        // The check made when the turn came refuses the queued job.
        Check.Equal(ShareCopyOutcome.Refused, refused.Outcome, "the second check, once its turn came");
        Check.Equal(ShareCopyError.GameInFront, refused.ErrorKind);
        // GameRefusalText for the target is the error text.
        Check.Equal(ShareFitModel.GameRefusalText(rig.Target), refused.Error);
        // The refused job never transcoded.
        Check.Equal(1, rig.Fake.Transcodes);
        // Nothing was written for the refused clip.
        Check.False(File.Exists(rig.Part(second)) || File.Exists(rig.Final(second)));
    }

    /// <summary>
    /// A request that arrives while a cancelled job is still cleaning up neither joins that job nor
    /// writes over its files. It waits for the job to end, then starts its own.
    /// </summary>
    [UnitTest]
    public static void An_asker_of_a_job_that_is_being_cancelled_waits_for_it_and_then_starts_afresh()
    {
        // A new asker of a clip whose job is being cancelled must not join the dying job, nor
        // start writing over the files it is still cleaning up: it waits for the job to end and
        // then starts its own.
        using Rig rig = new();
        ClipEntry clip = rig.Clip("rejoin.mp4", 6000000, 5);
        TaskCompletionSource gate = new();
        // Transcodes wait on the gate until the test releases it, or until their token is
        // cancelled.
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
        // The cancelled job's cleanup takes 1.5 s, which leaves time for a new request to arrive
        // during it.
        rig.Fake.CleanupDelayMs = 1500; // ffmpeg takes a while to be gone after the cancel
        bool cleanedBeforeSecond = false;
        // TranscodeSize runs when a transcode starts. Attempt 2 is the new job's transcode, so it
        // records whether cleanup had finished by then.
        rig.Fake.TranscodeSize = n =>
        {
            // The second attempt is run by the new job: by then the cancelled one must be gone.
            if (n == 2) cleanedBeforeSecond = rig.Fake.CleanedUp;
            // Every attempt is 1,800,000 bytes, so the new job's one attempt fits.
            return 1800000;
        };

        using CancellationTokenSource token = new();
        // The first job runs with a token the test will cancel.
        Task<ShareCopyResult> one = rig.Ask(clip, ct: token.Token);
        Spin(() => rig.Fake.Transcodes == 1, "the transcode to be under way");
        // Cancelling makes the Fake start its 1.5 s cleanup delay.
        token.Cancel();
        // SawCancel is set before the delay, so the job is now cleaning up.
        Spin(() => rig.Fake.SawCancel, "the job to see the cancel");
        Check.Null(Wait(rig.App.FindShareCopyAsync(clip, rig.Target, null), "the look-up during the cancel"),
            "a job that is going away is nothing to show");

        // Opens the gate so the new job's transcode does not wait. The cancelled job has already
        // left its wait.
        gate.SetResult();
        // Asked while the first job is inside its cleanup delay.
        Task<ShareCopyResult> two = rig.Ask(clip); // a new asker, while the cancelled job is still cleaning up
        // The first job's cleanup had not finished when the second request arrived.
        Check.False(rig.Fake.CleanedUp, "the second asker came while the first job was still cleaning up");

        using ShareCopyResult second = Wait(two);
        using ShareCopyResult first = Wait(one);
        // The first asker's result is Cancelled.
        Check.Equal(ShareCopyOutcome.Cancelled, first.Outcome);
        Check.Equal(ShareCopyOutcome.UseCopy, second.Outcome, second.Error);
        // Cleanup had finished by the time the new job's transcode started.
        Check.True(cleanedBeforeSecond, "the new job started only once the cancelled one had cleaned up");
        // One transcode for the cancelled job, one for the new job.
        Check.Equal(2, rig.Fake.Transcodes);
        // The new copy exists, and no part file is left over.
        Check.True(File.Exists(second.Path) && !File.Exists(rig.Part(clip)), "the new copy is there, no part left");
    }

    /// <summary>
    /// An asker waiting for a cancelled job's cleanup that is cancelled itself ends at once,
    /// without waiting for that cleanup and without starting a job.
    /// </summary>
    [UnitTest]
    public static void An_asker_that_waits_for_a_cancelled_job_and_cancels_too_ends_at_once_and_starts_nothing()
    {
        // An asker waiting for a cancelled job to clean up, cancelled itself, ends at once and
        // starts no job of its own.
        using Rig rig = new();
        ClipEntry clip = rig.Clip("rejoin cancel.mp4", 6000000, 5);
        // A transcode that only ends through cancellation.
        rig.Fake.Hold = (_, ct) => Task.Delay(Timeout.Infinite, ct);
        // The 3 s cleanup delay is far longer than the checks below wait.
        rig.Fake.CleanupDelayMs = 3000; // the cancelled job will still be winding down a long while
        using CancellationTokenSource first = new();
        Task<ShareCopyResult> one = rig.Ask(clip, ct: first.Token);
        // The first job is transcoding.
        Spin(() => rig.Fake.Transcodes == 1, "the transcode to be under way");
        // Cancelling the first job starts its long cleanup.
        first.Cancel();
        Spin(() => rig.Fake.SawCancel, "the job to see the cancel");

        using CancellationTokenSource second = new();
        Sink sink = new();
        // The second asker has its own token, and a sink to show what it was told.
        Task<ShareCopyResult> two = rig.Ask(clip, sink, second.Token);
        // Gives the second request time to reach its wait.
        Thread.Sleep(150); // the second has been waiting while the first job cleans up
        // The second request is blocked behind the first job's cleanup.
        Check.False(two.IsCompleted, "it waits for the cancelled job to clean up");
        Stopwatch sw = Stopwatch.StartNew();
        // Cancels the second request during that wait.
        second.Cancel();
        using ShareCopyResult waited = Wait(two);
        sw.Stop();
        Check.Equal(ShareCopyOutcome.Cancelled, waited.Outcome);
        // CleanedUp was still false when the second request ended, so it did not wait the 3 s.
        Check.False(rig.Fake.CleanedUp, $"it ended before the cancelled job had cleaned up ({sw.ElapsedMilliseconds} ms)");
        // The first job is still inside its 3 s delay.
        Check.False(one.IsCompleted, "the cancelled job is still cleaning up");

        using ShareCopyResult first1 = Wait(one);
        // The first job also ends Cancelled once its cleanup is done.
        Check.Equal(ShareCopyOutcome.Cancelled, first1.Outcome);
        // Gives any job the second asker might have started time to show up in the counters.
        Thread.Sleep(100); // nothing becomes of it after both were cancelled
        // One probe and one transcode, both from the first job.
        Check.Equal((1, 1), (rig.Fake.Probes, rig.Fake.Transcodes), "the second asker started no job of its own");
        // It said Waiting, and nothing else.
        Check.Equal([ShareCopyStage.Waiting], sink.Seen.Select(p => p.Stage).ToArray(),
            "it only said Waiting (F4), nothing about a copy");
        // Neither the part nor the final copy remains.
        Check.False(File.Exists(rig.Part(clip)) || File.Exists(rig.Final(clip)), "nothing is left");
        // Neither asker left a mark.
        Check.False(rig.Cache.IsInUse(rig.Key(clip)), "and no mark");
    }

    /// <summary>
    /// A window that joins a queued job gets its catch-up first. Even when delivering the catch-up
    /// is slow and the job moves on meanwhile, no stale Waiting arrives after Working.
    /// </summary>
    [UnitTest]
    public static void A_late_asker_is_told_where_the_job_was_before_anything_newer_even_when_the_catch_up_is_slow()
    {
        // A window that joins a waiting job gets the catch-up first; even when delivering it is
        // slow and the job moves on meanwhile, no stale Waiting arrives after Working, and later
        // reports come in the job's order.
        using Rig rig = new();
        ClipEntry first = rig.Clip("front.mp4", 6000000, 5);
        ClipEntry second = rig.Clip("queued.mp4", 6_100_000, 5);
        TaskCompletionSource gateA = new();
        TaskCompletionSource gateB = new();
        // Each clip's transcode waits on its own gate.
        rig.Fake.Hold = (src, ct) => (src == first.Path ? gateA : gateB).Task.WaitAsync(ct);

        Task<ShareCopyResult> a = rig.Ask(first);
        // The first clip holds the slot.
        Spin(() => rig.Fake.Transcodes == 1, "the first copy to hold the slot");
        Sink sinkB = new();
        Task<ShareCopyResult> b = rig.Ask(second, sinkB);
        // The second job is queued and has reported Waiting.
        Spin(() => sinkB.Seen.Any(p => p.Stage == ShareCopyStage.Waiting), "the second to say it waits");

        using ManualResetEventSlim inCatchUp = new(), letGo = new();
        // The late sink's first report, the catch-up, signals inCatchUp and then blocks for up to
        // 20 s until letGo is set. Before runs ahead of recording, so the catch-up is not yet in
        // Seen while it is held.
        Sink late = new() { Before = n =>
         { if (n == 1) { inCatchUp.Set(); letGo.Wait(TimeSpan.FromSeconds(20)); } } };
        // The late window joins the queued job, and its catch-up is Waiting.
        Task<ShareCopyResult?> window2 = rig.App.FindShareCopyAsync(second, rig.Target, late);
        try
        {
            // The catch-up call is now blocked inside the sink.
            Check.True(inCatchUp.Wait(TimeSpan.FromSeconds(10)), "the catch-up is being delivered");
            // Releasing the first copy lets the queued job start while the catch-up is still
            // blocked.
            gateA.SetResult(); // the queued job starts while the catch-up is held
            // The queued job is working and has reached 0.5.
            Spin(() => sinkB.Seen.Any(p => p.Stage == ShareCopyStage.Working && p.Fraction >= 0.5),
                "the queued job to be working, at 0.5");
        }
        finally { letGo.Set(); }
        // Once released, the late window sees the job's progress up to 0.5.
        Spin(() => late.Seen.Any(p => p.Fraction >= 0.5), "the late window to catch up");

        ShareCopyProgress[] seen = late.Seen;
        // The blocked catch-up was still the first report recorded.
        Check.Equal(ShareCopyStage.Waiting, seen[0].Stage, "the catch-up first");
        int lastWaiting = Array.FindLastIndex(seen, p => p.Stage == ShareCopyStage.Waiting);
        int working = Array.FindIndex(seen, p => p.Stage == ShareCopyStage.Working);
        // Only the catch-up is Waiting, and the very next report is Working, so no stale Waiting
        // was delivered later.
        Check.True(lastWaiting == 0 && working == 1, "no stale Waiting after Working: "
            + string.Join(", ", seen.Select(p => $"{p.Stage} {p.Fraction}")));
        // From the first Working report on, fractions never go down, which means reports arrived
        // in the order the job made them.
        for (int i = 2; i < seen.Length; i++) Check.True(seen[i].Fraction >= seen[i - 1].Fraction, "in the job's order");

        // Release the second job so every task can finish.
        gateB.SetResult();
        using ShareCopyResult r1 = Wait(a);
        using ShareCopyResult r2 = Wait(b);
        using ShareCopyResult r3 = Wait(window2)!;
        // The queued job's own asker gets the copy.
        Check.Equal(ShareCopyOutcome.UseCopy, r2.Outcome, r2.Error);
        // The late window gets the same successful result.
        Check.Equal(ShareCopyOutcome.UseCopy, r3.Outcome, r3.Error);
    }

    // ------------------------------------------ the window may go away while another view is told

    [UnitTest]
    public static void An_asker_that_leaves_between_storing_and_attaching_its_listening_is_never_called()
    {
        // An asker whose task is abandoned after its listener is stored but before it is attached
        // must never be called: neither with the catch-up nor with any later report.
        using Rig rig = new();
        // Over the limit, so a job runs and parks on the gate.
        ClipEntry clip = rig.Clip("gap.mp4", 6000000, 5);
        TaskCompletionSource gate = new();
        rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
        Sink maker = new();
        Task<ShareCopyResult> make = rig.Ask(clip, maker);
        // At 0.5 the job has a catch-up to give a joiner.
        Spin(() => maker.Seen.Any(p => p.Fraction >= 0.5),
            "the job to be at 0.5 (a catch-up exists for a joiner)");

        // Maps each attempt's sink to its attempt, so the hook can pick out the test's own sinks
        // among all the listeners it is called with.
        ConcurrentDictionary<IProgress<ShareCopyProgress>, GapAttempt> byListener = new();
        // Every task handed out, so each can be waited on and its result disposed at the end.
        List<Task<ShareCopyResult?>> tasks = new();
        // The hook is called with a listener in the gap between storing it and attaching it.
        AppController.ListenGapHook = sink =>
        {
            // Listeners the test did not register, such as the maker's, are let through.
            if (!byListener.TryGetValue(sink, out GapAttempt? attempt)) return; // the other viewers
            // If the gap is reached on the asking thread itself, FindShareCopyAsync has not
            // returned yet and no task exists to abandon. Waiting for it here would deadlock, so
            // the attempt is marked as missed.
            if (ReferenceEquals(Thread.CurrentThread, attempt.Thread)) { attempt.Outcome.TrySetResult(false); return; }
            try
            {
                // Abandon the asker's task while its listener is not yet attached.
                if (!attempt.Handed.Task.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("the test never got the task");
                // The asker leaves in the gap, before its listener is attached.
                ShareCopyResult.Abandon(attempt.Handed.Task.Result);
                // This attempt hit the gap on another thread, which is the case under test.
                attempt.Outcome.TrySetResult(true);
            }
            catch (Exception e) { attempt.Outcome.TrySetException(e); throw; }
        };
        // The finally block resets the static hook even if a check fails.
        try
        {
            GapAttempt? window = null;
            // Up to 50 tries, because whether the gap is reached on another thread depends on
            // timing.
            for (int i = 0; i < 50 && window is null; i++)
            {
                // Each try gets a fresh sink, thread and pair of completion sources.
                GapAttempt attempt = new();
                // Registered before the thread starts, so the hook can find it.
                byListener[attempt.Sink] = attempt;
                // A dedicated thread asks, so the hook can tell the asking thread from any other.
                attempt.Thread = new Thread(() =>
                {
                    try { attempt.Handed.SetResult(rig.App.FindShareCopyAsync(clip, rig.Target, attempt.Sink)); }
                    catch (Exception e) { attempt.Handed.TrySetException(e); }
                }) { IsBackground = true, Name = "gap-finder" };
                // The new asker joins the job already running.
                attempt.Thread.Start(); // a new asker of the running job
                // The thread only starts the find, so it should return quickly.
                Check.True(attempt.Thread.Join(TimeSpan.FromSeconds(10)), "the finder thread to return");
                // Handed is typed as a Task, so the result is cast back to the find's result type.
                tasks.Add((Task<ShareCopyResult?>)attempt.Handed.Task.Result);
                // Waits for the hook's verdict on this try.
                Check.True(attempt.Outcome.Task.Wait(TimeSpan.FromSeconds(10)), "the attempt's gap to be reached");
                // A try that reached the gap off the asking thread ends the loop.
                if (attempt.Outcome.Task.Result) window = attempt;
            }
            // Fails if 50 tries never reached the gap off the asking thread.
            Check.True(window is not null, "the asker to leave in the gap (50 attempts: the pool's work was never slower than the await)");

            // Sends a new report straight through the progress object the Fake was given, while
            // the asker that left is gone.
            rig.Fake.LastProgress!.Report(0.75); // the job moves on while the window is gone
            // Releasing the gate lets the job finish.
            gate.SetResult();
            using ShareCopyResult r = Wait(make);
            foreach (Task<ShareCopyResult?> task in tasks) using (Wait(task)) { }
            // The sink that left in the gap received nothing: no catch-up and no later report.
            Check.Equal(0, window!.Sink.Seen.Length, "neither the catch-up nor any later report reached the sink that had left");
            // The 0.75 report still reached the maker.
            Check.True(maker.Seen.Any(p => p.Fraction >= 0.75), "the other asker still hears the job");
        }
        finally
        {
            // Resets the static hook so other tests are not affected.
            AppController.ListenGapHook = null;
            // Frees the gated transcode if a check threw before the gate was released.
            gate.TrySetResult(); // nothing is left blocked if an expectation fired mid-loop
        }
    }

    // ---------------------------------------- a copy whose cleanup may yet run is not reused

    [UnitTest]
    public static void A_copy_whose_folder_may_still_be_being_cleaned_up_is_made_again_not_reused()
    {
        using Rig rig = new();
        // Over the limit, so a copy is made into the cache.
        ClipEntry clip = rig.Clip("settled.mp4", 6000000, 5);
        // The key names the copy's folder, which the delete hook matches against.
        string key = rig.Key(clip);

        // A copy, made and disposed: still there, no mark on it.
        using (ShareCopyResult first = Wait(rig.Ask(clip))) Check.Equal(ShareCopyOutcome.UseCopy, first.Outcome, first.Error);
        // The copy exists and has no mark, so cleanup is allowed to remove it.
        Check.True(File.Exists(rig.Final(clip)) && !rig.Cache.IsInUse(key));

        // The cleanup is stopped while it deletes the copy's folder, until the copy has been
        // asked for again.
        rig.Cache.MarkWait = TimeSpan.FromMilliseconds(400);
        using ManualResetEventSlim entered = new(), release = new();
        // The first delete of a path containing the key sets entered, then blocks for up to 15 s
        // until release is set. That holds cleanup halfway through deleting the copy's folder.
        rig.Cache.BeforeEachDeleteHook = path =>
        { if (!entered.IsSet && path.Contains(key, StringComparison.Ordinal)) { entered.Set(); release.Wait(TimeSpan.FromSeconds(15)); } };
        // Cleanup runs on the pool with a time three days past now. The next checks confirm it
        // reached this copy's folder.
        Task<ShareCache.CleanupResult> cleanup = Task.Run(() => rig.Cache.Cleanup(DateTime.UtcNow + TimeSpan.FromDays(3)));
        try
        {
            // Cleanup is now blocked in the middle of deleting the folder.
            Check.True(entered.Wait(TimeSpan.FromSeconds(5)), "cleanup started deleting the copy's folder");
            // The cache reports the key as being deleted.
            Check.True(rig.Cache.IsBeingDeleted(key));

            // The copy is asked for while it is being deleted: the call returns at once, and the
            // copy is made again rather than reused.
            Stopwatch sw = Stopwatch.StartNew();
            // Asked while the folder is being deleted, with a mark wait of 400 ms set on the
            // cache.
            Task<ShareCopyResult> jump = rig.App.MakeShareCopyAsync(clip, rig.Target);
            // The time taken for the call itself to return, before any waiting on its task.
            long askedAfterMs = sw.ElapsedMilliseconds;
            // Under 300 ms shows the call did not block for the 400 ms mark wait.
            Check.True(askedAfterMs < 300, $"the call returned at once, not after the 400 ms mark wait ({askedAfterMs} ms)");
            // The job is still working, so the call returned before the copy was ready.
            Check.False(jump.IsCompleted);

            using ShareCopyResult made = Wait(jump);
            Check.Equal(ShareCopyOutcome.UseCopy, made.Outcome, made.Error);
            // A folder caught mid-delete is not trusted, so its contents are not reused.
            Check.False(made.Reused, "not settled: what is in the folder is not trusted");
            // The copy was made a second time.
            Check.Equal(2, rig.Fake.Transcodes, "the copy was made again");
            // Lets the blocked delete go on.
            release.Set();
            // Cleanup finishes within 10 s of being released.
            Check.True(cleanup.Wait(TimeSpan.FromSeconds(10)), "cleanup ended");
            // The new copy is intact at the Fake's 1,800,000 bytes, so the delete did not remove
            // it after the key was marked in use.
            Check.True(File.Exists(made.Path) && new FileInfo(made.Path).Length == 1800000,
                "the new copy is there: the delete stopped once the key was in use");
        }
        finally
        {
            // The finally block releases the hook and waits for cleanup even when a check above
            // failed, so no delete is left blocked.
            release.Set();
            // Waits for cleanup so the rig's folder is not removed while cleanup is still using
            // it.
            cleanup.Wait(TimeSpan.FromSeconds(10));
        }
    }

    // -------------------------------------------------------------- real ffmpeg, real clip

    [UnitTest]
    public static void A_real_clip_over_the_limit_gets_a_real_smaller_copy_end_to_end()
    {
        // The other tests use the fake transcoder; this one runs a synthetic over-limit clip
        // through the real pipeline on the GPU. It only runs when GPU tests are turned on.
        if (!GpuTestsOn) { NotRun("A_real_clip_over_the_limit_gets_a_real_smaller_copy_end_to_end"); return; }

        using TempDir dir = new();
        // Assigned inside the OnMta callback, so it needs a starting value.
        string src = "";
        // MakeClip runs on an MTA thread and builds a 1280x720, 60 fps, 5 s clip with two audio
        // tracks, named Mix and Game.
        OnMta(() => src = MakeClip(dir, "game clip.mp4", 1280, 720, 60, 5, ["Mix", "Game"]));
        // The file's real size becomes the library size and the baseline for the
        // untouched-original check.
        long before = new FileInfo(src).Length;

        // Settings are read from the temporary folder.
        Settings.DirOverride = dir.Path;
        // Default settings, from an empty JSON object.
        Settings s = Settings.FromJson("{}");
        using ShareCache cache = new(dir.File("cache"), null, null, null, () => false);
        using AppController app = new(s, new Updater(s)) { ShareCacheOverride = cache, GameOrFullScreenProbe = () => false };

        // A 1 MB target: the original is over the limit, so a re-encode is made.
        ShareFitTarget target = new(1_000_000, 0, "Discord test (1 MB)");
        // Fails rather than passes if the generated clip is not over 1,000,000 bytes, since then
        // no copy would be made.
        Check.True(before > target.LimitBytes, $"the synthetic clip ({before} B) is over the 1 MB limit");
        // Duration 0 leaves the length to the probe.
        ClipEntry entry = new() { Path = src, Size = before, Duration = 0 };

        // Records the progress reports for the summary line.
        Sink sink = new();
        Stopwatch wall = Stopwatch.StartNew();
        using ShareCopyResult result = Task.Run(() => app.MakeShareCopyAsync(entry, target, sink)).GetAwaiter().GetResult();
        wall.Stop();

        // A machine that cannot transcode is a skip, never a pass.
        if (result.Outcome == ShareCopyOutcome.Failed &&
            result.ErrorKind is ShareCopyError.TranscodeFailed or ShareCopyError.DecoderMissing)
            Check.Skip($"CLINK_TESTS_GPU=1 but {result.Error}");
        // Anything other than a copy, apart from the skips above, fails the test.
        Check.Equal(ShareCopyOutcome.UseCopy, result.Outcome, result.Error);

        // Prints sizes, label, wall time and the number of reports for the log.
        Console.WriteLine($"      end to end: {before / 1024} KB -> {result.Bytes / 1024} KB as {result.Label} in {wall.ElapsedMilliseconds} ms ({sink.Seen.Length} progress reports)");
        // The real copy is under the 1,000,000-byte limit and not empty.
        Check.True(result.Bytes <= target.LimitBytes && result.Bytes > 0, $"{result.Bytes} B is within {target.LimitBytes} B");
        // The copy is stored under the cache root.
        Check.True(File.Exists(result.Path) && result.Path.StartsWith(cache.Root, StringComparison.OrdinalIgnoreCase), "the copy is in the cache");
        // The copy keeps the original file name.
        Check.True(result.Path.EndsWith("game clip.mp4", StringComparison.OrdinalIgnoreCase), "under the original name");
        // A plan exists, which means the copy was re-encoded, not stream-copied.
        Check.NotNull(result.Plan, "a re-encode");

        // The copy as written: its codec, its one audio track, its size and length.
        ShareProbeResult copy = ShareProbe.Read(result.Path, 1);
        // The copy is H.264.
        Check.Equal("h264", copy.Codec);
        // Only one audio track, the Mix, is kept.
        Check.Equal(1, copy.AudioTracks, "only the Mix");
        // The remaining track's name is read back from the file.
        Check.Equal(["Mix"], Trimmer.ReadAudioTrackNames(result.Path));
        // The copy's frame size matches the plan's.
        Check.Equal((result.Plan.Width, result.Plan.Height), (copy.Width, copy.Height));
        // The plan lowered the width below the original's 1280.
        Check.True(copy.Width < 1280, "smaller than the original");
        // The length is within 1.5 s of the 5 s source.
        Check.Near(5, copy.DurationSeconds, 1.5, "the same length");

        // The original is exactly as it was; no part or temporary file is left.
        Check.True(new FileInfo(src).Length == before, "the original is untouched");
        // The copy's folder holds only the copy itself.
        Check.Equal([], Directory.GetFiles(Path.GetDirectoryName(result.Path)!)
            .Where(f => !string.Equals(f, result.Path, StringComparison.OrdinalIgnoreCase)).Select(Path.GetFileName).ToArray(),
            "no part or temporary file left");

        // And it is reused, not made again.
        using ShareCopyResult again = Task.Run(() => app.MakeShareCopyAsync(entry, target)).GetAwaiter().GetResult();
        // The second request reuses the copy without making it again.
        Check.True(again.Reused && again.Outcome == ShareCopyOutcome.UseCopy, "reused");
    }

    // ---------------------------------------------------------------- fakes and rig

    /// <summary>A stand-in for the hardware: it reports a little progress, optionally holds on a
    /// task the test also releases, and comes out the size the test asks for.</summary>
    internal sealed class Fake : IShareTranscoder
    {
        /// <summary>
        /// Every request in the order received. The list is also the lock that guards the counters
        /// and Outputs.
        /// </summary>
        public readonly List<ShareTranscodeRequest> Requests = new();
        /// <summary>
        /// Every output path the transcoder was given, from transcodes and remuxes alike.
        /// </summary>
        public readonly List<string> Outputs = new();
        /// <summary>
        /// When set, Run waits on it after reporting 0.5. Tests use it to hold a run, cancel it or
        /// throw.
        /// </summary>
        public Func<string, CancellationToken, Task>? Hold; // waits on this before pretending
        /// <summary>
        /// The default probe: 5 s of H.264 at 1920x1080, 60 fps.
        /// </summary>
        public Func<string, ShareProbeResult> ProbeFor = _ => new ShareProbeResult(5, "h264", 1920, 1080, 60, 1, 1);
        /// <summary>
        /// Receives the attempt number, which counts every transcode on this Fake, not just one
        /// job's. Its result is the output size.
        /// </summary>
        public Func<int, long> TranscodeSize = _ => 1800000; // the size attempt n comes out
        /// <summary>
        /// The output size of every remux.
        /// </summary>
        public long RemuxSize = 1800000;
        /// <summary>
        /// The output length written into each result.
        /// </summary>
        public double OutSeconds = 5;
        /// <summary>
        /// Runs before ProbeFor on each probe. Tests use it to observe or change state at the
        /// moment a job probes.
        /// </summary>
        public Action<string>? OnProbe; // run once per probe, before the clip is read
        /// <summary>
        /// After a cancel, Run waits this many milliseconds before setting CleanedUp and
        /// rethrowing.
        /// </summary>
        public int CleanupDelayMs;      // simulates ffmpeg still winding down after a cancel
        /// <summary>
        /// The progress object from the latest run, so a test can send a report straight through
        /// it.
        /// </summary>
        public volatile IProgress<double>? LastProgress; // captured in Run
        /// <summary>
        /// Total transcodes, also used as the attempt number.
        /// </summary>
        public int Transcodes;
        public int Remuxes;
        public int Probes;
        /// <summary>
        /// Runs in progress at this moment.
        /// </summary>
        public int Concurrent;
        /// <summary>
        /// The highest value Concurrent has reached.
        /// </summary>
        public int MaxConcurrent;
        /// <summary>
        /// Set when a run sees cancellation. Volatile so polling threads see the write.
        /// </summary>
        public volatile bool SawCancel;
        /// <summary>
        /// Set once the cleanup delay after a cancel has passed.
        /// </summary>
        public volatile bool CleanedUp;

        /// <summary>
        /// Counts the probe, runs OnProbe, then returns ProbeFor's answer with the keyframe
        /// interval clamped the same way ShareProbe clamps it.
        /// </summary>
        public ShareProbeResult Probe(string path, double keyframeSeconds)
        {
            Interlocked.Increment(ref Probes);
            OnProbe?.Invoke(path);
            return ProbeFor(path) with { KeyframeSeconds = ShareProbe.ClampKeyframe(keyframeSeconds) };
        }

        /// <summary>
        /// Records the request and output under the lock, then runs with the size TranscodeSize
        /// gives for this attempt number.
        /// </summary>
        public Task<ShareTranscodeResult> TranscodeAsync(string sourcePath, string outputPath,
            ShareTranscodeRequest request, IProgress<double>? progress, CancellationToken ct)
        {
            int attempt;
            // Numbering the attempt inside the lock keeps the numbers unique and in step with
            // Requests when transcodes overlap.
            lock (Requests) { Requests.Add(request); attempt = ++Transcodes; Outputs.Add(outputPath); }
            return Run(sourcePath, outputPath, TranscodeSize(attempt), request.Width, request.Height,
                request.Fps, progress, ct);
        }

        /// <summary>
        /// A remux is counted separately and takes its frame size and rate from ProbeFor. It does
        /// not add a request.
        /// </summary>
        public Task<ShareTranscodeResult> RemuxMixOnlyAsync(string sourcePath, string outputPath,
            IProgress<double>? progress, CancellationToken ct)
        {
            lock (Requests) { Remuxes++; Outputs.Add(outputPath); }
            // Calls ProbeFor directly, so a remux does not add to Probes or run OnProbe.
            ShareProbeResult probe = ProbeFor(sourcePath);
            // The rate is rounded to whole frames per second for the result.
            return Run(sourcePath, outputPath, RemuxSize, probe.Width, probe.Height,
                (int)Math.Round(probe.Fps), progress, ct);
        }

        /// <summary>
        /// Creates the output at the requested size, reports 0.5, waits on Hold if one is set,
        /// reports 1.0 and returns a result with a single Mix track. A cancel marks SawCancel,
        /// waits out the cleanup delay, marks CleanedUp and rethrows.
        /// </summary>
        private async Task<ShareTranscodeResult> Run(string src, string dst, long size, int w, int h, int fps,
            IProgress<double>? progress, CancellationToken ct)
        {
            // The concurrent count is taken before any work, so overlapping runs are seen.
            int now = Interlocked.Increment(ref Concurrent);
            // The lock keeps the read-compare-write of the maximum from losing an update.
            lock (Requests) MaxConcurrent = Math.Max(MaxConcurrent, now);
            try
            {
                // The output exists at its final size before the first report, which is why tests
                // can see the part file during Hold.
                using (FileStream f = File.Create(dst)) f.SetLength(size);
                // Stored before the first report, so a test that waits for 0.5 will find it set.
                LastProgress = progress;
                progress?.Report(0.5);
                if (Hold is not null) await Hold(src, ct);
                // Catches a cancel when Hold is not set, or when Hold finished without looking at
                // the token.
                ct.ThrowIfCancellationRequested();
                progress?.Report(1.0);
                // The result lists one audio track named "Mix", and its measured rate equals the
                // requested rate.
                return new ShareTranscodeResult(dst, size, TimeSpan.FromSeconds(OutSeconds), 300, w, h, fps,
                    new[] { "Mix" }, "Fake") { MeasuredFps = fps };
            }
            catch (OperationCanceledException)
            {
                // Only OperationCanceledException reaches this block. Other exceptions from Hold
                // pass straight through.
                SawCancel = true;
                // The delay ignores the token, because the cleanup is meant to finish after the
                // cancel.
                if (CleanupDelayMs > 0) await Task.Delay(CleanupDelayMs);
                CleanedUp = true;
                // Rethrows so the job sees the cancellation.
                throw;
            }
            finally { Interlocked.Decrement(ref Concurrent); }
        }
    }

    /// <summary>A progress sink as a window would give one. Every report is recorded in the order
    /// it arrived, and a test may hold a report before it is recorded.</summary>
    internal sealed class Sink : IProgress<ShareCopyProgress>
    {
        /// <summary>
        /// Guarded by its own lock, because reports can arrive on pool threads while tests read
        /// Seen.
        /// </summary>
        private readonly List<ShareCopyProgress> _seen = new();
        /// <summary>
        /// A 1-based count of calls, taken before the report is recorded.
        /// </summary>
        private int _calls;
        /// <summary>
        /// Runs with the call number before the report is recorded, so a test can block a given
        /// report.
        /// </summary>
        public Action<int>? Before;

        public void Report(ShareCopyProgress value)
        {
            // The call number is taken atomically, so Before can single out one report even if
            // calls overlap.
            Before?.Invoke(Interlocked.Increment(ref _calls));
            lock (_seen) _seen.Add(value);
        }

        /// <summary>
        /// Returns a copy, so callers can inspect it while new reports arrive.
        /// </summary>
        public ShareCopyProgress[] Seen { get { lock (_seen) return _seen.ToArray(); } }
    }

    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// Every path the rig uses lies under this temporary folder.
        /// </summary>
        public readonly TempDir Dir = new();
        public readonly Settings S;
        public readonly ShareCache Cache;
        public readonly AppController App;
        public readonly Fake Fake = new();
        /// <summary>
        /// A 2,000,000-byte limit named "Discord test (2 MB)", which is the name and size the
        /// expected texts contain.
        /// </summary>
        public readonly ShareFitTarget Target = new(2000000, 0, "Discord test (2 MB)");

        /// <summary>
        /// elevated is the cache's elevation check, and it defaults to never elevated.
        /// </summary>
        public Rig(Func<bool>? elevated = null)
        {
            // The static override is set before settings are read, so they are read from the rig's
            // folder.
            Settings.DirOverride = Dir.Path;
            S = Settings.FromJson("{}");
            // Clips live in the rig's own clips folder.
            S.ClipsFolder = Dir.File("clips");
            // The cache sits under the rig's folder and uses the given elevation check.
            Cache = new ShareCache(Dir.File("cache"), null, null, null, elevated ?? (() => false));
            // The controller uses this cache instead of building its own.
            App = new AppController(S, new Updater(S)) { ShareCacheOverride = Cache };
            // Never the machine's disk, never this machine's GPU, never the screen: the test's
            // own clips and their cache are what is measured.
            App.ShareTranscoderImpl = Fake;
            // Free space is reported as unlimited, so the disk check never blocks unless a test
            // replaces it.
            App.FreeSpaceProbe = _ => long.MaxValue;
            // No adapter is chosen by default.
            App.AdapterLuidOverride = () => null;
            // No game is in front by default.
            App.GameOrFullScreenProbe = () => false;
        }

        /// <summary>
        /// Writes a file of the given size under the rig's clips folder, then returns a library
        /// entry with that size and duration.
        /// </summary>
        public ClipEntry Clip(string name, long size, double seconds = 5)
        {
            Directory.CreateDirectory(Dir.File("clips"));
            string path = Path.Combine(Dir.File("clips"), name);
            // SetLength gives the file its size without writing any content.
            using (FileStream f = File.Create(path)) f.SetLength(size);
            return new ClipEntry { Path = path, Size = size, Duration = seconds };
        }

        /// <summary>
        /// The limit, the "h264" codec and the "fit-v1" string give the key the tests use to find
        /// the cache folder.
        /// </summary>
        public string Key(ClipEntry e) => ShareCache.KeyFor(e.Path, Target.LimitBytes, "h264", "fit-v1");
        /// <summary>
        /// The path where a job writes its copy before it is complete.
        /// </summary>
        public string Part(ClipEntry e) => Cache.PartPathFor(Key(e), Path.GetFileName(e.Path));
        /// <summary>
        /// The path of the finished copy in the cache.
        /// </summary>
        public string Final(ClipEntry e) => Cache.PathFor(Key(e), Path.GetFileName(e.Path));

        /// <summary>
        /// Runs MakeShareCopyAsync on the pool, so its synchronous part does not run on the test's
        /// thread.
        /// </summary>
        public Task<ShareCopyResult> Ask(ClipEntry e, IProgress<ShareCopyProgress>? progress = null,
            CancellationToken ct = default) => Task.Run(() => App.MakeShareCopyAsync(e, Target, progress, ct));

        /// <summary>
        /// Disposes in dependency order: controller, then cache, then the folder they use.
        /// </summary>
        public void Dispose()
        {
            // Some tests dispose App themselves first, so anything thrown here is ignored.
            try { App.Dispose(); } catch { /* nothing to undo */ }
            Cache.Dispose();
            Dir.Dispose();
        }
    }

    /// <summary>One asker in the gap between storing and attaching its listener: the task it was
    /// handed, its sink, and the thread that asked. Outcome tells whether the gap was reached on
    /// another thread than the asking one.</summary>
    private sealed class GapAttempt
    {
        /// <summary>
        /// The asking thread, which the hook compares against the thread it runs on.
        /// </summary>
        public Thread? Thread;
        /// <summary>
        /// The sink this attempt passes to Find, which is also its key in byListener.
        /// </summary>
        public readonly Sink Sink = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the finder thread's SetResult from running waiters'
        /// code inline on that thread.
        /// </summary>
        public readonly TaskCompletionSource<Task> Handed =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// True if the gap was reached on another thread, false if it was reached on the asking
        /// thread.
        /// </summary>
        public readonly TaskCompletionSource<bool> Outcome =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
