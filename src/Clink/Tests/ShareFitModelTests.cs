/*
 * Checks that ShareFitModel turns a plan name, the settings or a premium flag into a size target,
 * builds the share window's strings from that target, and maps clip sizes, copy progress and copy
 * results onto ShareFitState values. Each test calls the model's static methods directly and
 * mostly compares exact strings or state kinds. Numbers inside the expected strings are formatted
 * through the helpers below with L.FormatCulture, not the machine's current culture. DesignPlan
 * calls ShareFit.Plan on each use to supply a real encoding plan for the working texts. The tests
 * share no mutable state.
 */
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.Tests;

/// <summary>
/// ShareFitModel: the one place a size target's text and the share window's
/// texts are defined, and the share window's state machine. Tests run with
/// English selected.
/// </summary>
internal static class ShareFitModelTests
{
    /// <summary>
    /// Separator that DoneDetails puts between its parts, such as size and length.
    /// </summary>
    private const string Dot = " · ";

    /// <summary>
    /// The 20 MB free-tier target that most expectations below are written against.
    /// </summary>
    private static ShareFitTarget Free => ShareFitModel.ForPlan("free");

    /// <summary>
    /// P0 gives a whole percent, so 0.42 becomes 42 % in the form that L.FormatCulture prints.
    /// </summary>
    private static string Pct(double fraction) => fraction.ToString("P0", L.FormatCulture);
    /// <summary>
    /// "0.#" keeps at most one decimal and drops a trailing zero, so 3.1 stays 3.1 and 3.0 prints
    /// as 3.
    /// </summary>
    private static string One(double value) => value.ToString("0.#", L.FormatCulture);
    /// <summary>
    /// "0.0" always keeps one decimal, matching the MB figure in the done details (19.1).
    /// </summary>
    private static string Tenths(double value) => value.ToString("0.0", L.FormatCulture);

    /// <summary>The working numbers: a 720p plan for a 46 MB clip on a
    /// 20 MB limit.</summary>
    private static ShareFitPlan DesignPlan()
    {
        // The first assertion makes the test fail here if the planner ever stops returning a plan
        // for this clip. The label check pins the "720p60" string that the working and done texts
        // embed.
        var result = ShareFit.Plan(1920, 1080, 60, 45, 46_000_000, 20_000_000, "h264", 192, 1, "h264", 1.0, true);
        Check.Equal(ShareFitKind.Plan, result.Kind);
        Check.Equal("720p60", result.Plan.Label);
        return result.Plan;
    }

    [UnitTest]
    public static void A_Discord_plan_maps_to_the_size_targets_and_nothing_else()
    {
        // The three levels, all from Capabilities.SizeTargets.
        foreach (var (plan, targetId) in new[] { ("free", "discord10"), ("basic", "discord50"), ("nitro", "discord500") })
        {
            // Both sides come from independent lookups, so the model must take its bytes and label
            // from Capabilities rather than keep its own table.
            var target = ShareFitModel.ForPlan(plan);
            var size = Capabilities.SizeTargetFor(targetId);
            Check.Equal(size.Bytes, target.LimitBytes, $"{plan}: the bytes come from Capabilities");
            Check.Equal(size.Name, target.Label, $"{plan}: and so does the label");
            // MaxSeconds 0 means no length limit, which is the Discord case. Sydalor sets a real
            // one below.
            Check.Equal(0, target.MaxSeconds, $"{plan}: Discord has no length limit");
            Check.Equal("Discord", target.Service);
            Check.Equal(targetId, ShareFitModel.TargetIdFor(plan));
        }

        Check.Equal(20_000_000L, ShareFitModel.ForPlan("free").LimitBytes);
        Check.Equal("Discord free (20 MB)", ShareFitModel.ForPlan("free").Label);
        Check.Equal("Discord Nitro Basic (50 MB)", ShareFitModel.ForPlan("basic").Label);
        Check.Equal("Discord Nitro (1 GB)", ShareFitModel.ForPlan("nitro").Label);
        Check.Equal(1_000_000_000L, ShareFitModel.ForPlan("nitro").LimitBytes);

        // Anything that is not a known level is the free-tier limit.
        foreach (var plan in new string?[] { null, "", "gold", "NITRO ", "discord50" })
        {
            // The expected value trims and lower-cases the plan, so "NITRO " still maps to 1 GB.
            // null, "", "gold" and the target id "discord50" all fall back to the 20 MB limit.
            var expected = plan?.Trim().ToLowerInvariant() == "nitro" ? 1_000_000_000L : 20_000_000L;
            Check.Equal(expected, ShareFitModel.ForPlan(plan).LimitBytes, $"'{plan}'");
        }

        // A setting is the user's own clip size target, surviving Settings'
        // normalization, so the offer and the dialog can never disagree.
        var settings = Settings.FromJson(@"{ ""SizeTarget"": ""discord50"" }");
        // The JSON sets only SizeTarget. The 50 MB limit shows that ForSettings reads the plan
        // that Settings derives from that target.
        Check.Equal(50_000_000L, ShareFitModel.ForSettings(settings).LimitBytes, "the setting, normalized from the size target");
        // Changing DiscordPlan afterwards must change the target, so ForSettings reads the plan at
        // call time.
        settings.DiscordPlan = "nitro";
        Check.Equal("Discord Nitro (1 GB)", ShareFitModel.ForSettings(settings).Label);

        // The Sydalor ceiling is the service's, not re-derived: 200 MB for a free
        // account, 2 GB for Sydalor Plus, a 10-minute free-tier length limit.
        var free = ShareFitModel.ForSydalor(premium: false);
        // Tuples compare the limit, the length limit in seconds and the service in one check. 600
        // s is the 10-minute free limit.
        Check.Equal((200_000_000L, 600, "Sydalor"), (free.LimitBytes, free.MaxSeconds, free.Service));
        var plus = ShareFitModel.ForSydalor(premium: true);
        Check.Equal((2_000_000_000L, 3600), (plus.LimitBytes, plus.MaxSeconds));
    }

    [UnitTest]
    public static void The_Discord_plan_choices_are_the_three_exact_labels_in_order_from_the_size_targets()
    {
        // The dialog's radio group and the context menu's submenu are this list,
        // label for label and in the same order: never separate copies of them.
        var choices = ShareFitModel.DiscordPlanChoices();
        // Id holds the plan key and Label holds the display label. The order here is the order
        // in the UI.
        Check.Equal(new[] { "free", "basic", "nitro" }, choices.Select(c => c.Id).ToArray());
        // Labels must match exactly and in this order, because the UI lists are built from this
        // sequence.
        Check.Equal(
            new[] { "Discord free (20 MB)", "Discord Nitro Basic (50 MB)", "Discord Nitro (1 GB)" },
            choices.Select(c => c.Label).ToArray());
        // The first element is the plan key, so each choice's text must equal what ForPlan gives
        // for that key.
        foreach (var (label, text) in choices)
            Check.Equal(ShareFitModel.ForPlan(label).Label, text, $"{label}: one source for the label");
    }

    [UnitTest]
    public static void The_preparing_state_has_its_text_and_a_clip_of_unknown_length_has_a_can_not_fit_text()
    {
        // Preparing ignores the size and length arguments and yields its fixed text.
        Check.Equal("Preparing...", ShareFitModel.Text(ShareFitState.Preparing, Free, 46_000_000, 45));
        Check.Equal(ShareFitStateKind.Preparing, ShareFitState.Preparing.Kind);

        // 0 length is a clip the window never saw the header of. The text must
        // still not say nonsense.
        Check.Equal("This clip can't fit in 20 MB. Trim it to about 0:55.",
            ShareFitModel.CantFitText(Free, 0, maxSeconds: 55), "a clip found in the folder has no length");
        // With a length of 0 the "A m:ss clip" prefix is dropped, and with maxSeconds 0 the trim
        // sentence is dropped too.
        Check.Equal("This clip can't fit in 20 MB.", ShareFitModel.CantFitText(Free, 0, maxSeconds: 0));
    }

    [UnitTest]
    public static void The_share_window_texts_are_exactly_the_designed_ones()
    {
        // The clip's bytes are shown in whole MB: 46,000,000 reads as 46 MB.
        Check.Equal("Too big for Discord free (20 MB): this clip is 46 MB", ShareFitModel.OverText(Free, 46_000_000));

        Check.Equal("Make a 20 MB copy", ShareFitModel.MakeCopyText(Free));
        Check.Equal("Make a 50 MB copy", ShareFitModel.MakeCopyText(ShareFitModel.ForPlan("basic")));
        Check.Equal("Make a 1 GB copy", ShareFitModel.MakeCopyText(ShareFitModel.ForPlan("nitro")));

        // The plan's label and bitrate appear only when a plan is passed in; the null-plan cases
        // below keep just the target and the percentage.
        Check.Equal(
            $"Making a 20 MB copy for Discord: 720p60 at {One(3.1)} Mbps... {Pct(0.42)}",
            ShareFitModel.WorkingText(Free, DesignPlan(), 0.42));
        Check.Equal(
            $"Making a 20 MB copy for Discord... {Pct(0.03)}",
            ShareFitModel.WorkingText(Free, null, 0.03), "before the clip has been planned");
        // A progress of 7 is clamped and reads 100 %, so callers may pass out-of-range fractions.
        Check.Equal($"Making a 20 MB copy for Discord... {Pct(1)}",
            ShareFitModel.WorkingText(Free, null, 7), "clamped");

        Check.Equal("Waiting...", ShareFitModel.WaitingText);
        Check.Equal("Use the original", ShareFitModel.UseOriginalText);

        // 19,100,000 bytes is 19.1 MB and 45 s is 0:45. The parts are joined with Dot.
        Check.Equal(
            $"{Tenths(19.1)} MB{Dot}0:45{Dot}720p60",
            ShareFitModel.DoneDetails(19_100_000, 45, "720p60"));
        Check.Equal($"{Tenths(19.1)} MB{Dot}0:45", ShareFitModel.DoneDetails(19_100_000, 45, ""), "without a label");
        // An empty or null label drops the last part. Below 1,000,000 bytes the size switches to
        // kB: 820,000 reads as 820 kB, and 65 s reads as 1:05.
        Check.Equal($"820 kB{Dot}1:05", ShareFitModel.DoneDetails(820_000, 65, null), "below 1 MB it is kB");

        Check.Equal("Trim it to about 0:55", ShareFitModel.TrimHint(55));
        // 3900 s is 1 h 5 min 0 s, so the hint uses h:mm:ss and reads 1:05:00.
        Check.Equal("Trim it to about 1:05:00", ShareFitModel.TrimHint(3900), "an hour or more reads h:mm:ss");

        // 200 s formats as 3:20 in the prefix, and maxSeconds 55 gives the 0:55 hint.
        Check.Equal(
            "A 3:20 clip can't fit in 20 MB. Trim it to about 0:55.",
            ShareFitModel.CantFitText(Free, 200, maxSeconds: 55));
        Check.Equal("A 3:20 clip can't fit in 20 MB.",
            ShareFitModel.CantFitText(Free, 200, maxSeconds: 0), "nothing to trim to");

        // The reason string is inserted as given between the prefix and the original-size
        // sentence.
        Check.Equal(
            "Couldn't make a smaller copy: the disk is full. The original is 46 MB, over Discord free (20 MB).",
            ShareFitModel.FailedText(Free, "the disk is full", 46_000_000));
        // The trim hint is appended only for this stayed-too-big wording, using the seconds
        // argument (30 reads as 0:30).
        Check.Equal(
            "Couldn't make a smaller copy: the copy stayed too big. The original is 46 MB, over Discord free (20 MB). Trim it to about 0:30.",
            ShareFitModel.StayedTooBigText(Free, 46_000_000, 30));

        Check.Equal(
            "Smaller copies are not available while Clink runs as administrator. The original is 46 MB, over Discord free (20 MB).",
            ShareFitModel.UnavailableText(Free, ShareUnavailableKind.Elevated, 46_000_000));

        // The cancel and unknown-error refusals, in the game's own service name.
        Check.Equal("Too big for Discord free (20 MB): open Clink to make a smaller copy", ShareFitModel.GameRefusalText(Free));
        // With Sydalor the refusal names the service, Sydalor or Sydalor Plus, rather than the size
        // label.
        Check.Equal("Too big for Sydalor: open Clink to make a smaller copy",
            ShareFitModel.GameRefusalText(ShareFitModel.ForSydalor(premium: false)));
        // The premium target names the service instead of a size label.
        Check.Equal("Too big for Sydalor Plus: open Clink to make a smaller copy",
            ShareFitModel.GameRefusalText(ShareFitModel.ForSydalor(premium: true)));
        // The Sydalor working text gives no size or plan details, even when a plan is passed in.
        Check.Equal("Making a smaller copy for Sydalor... " + Pct(0.4),
            ShareFitModel.WorkingText(ShareFitModel.ForSydalor(premium: false), DesignPlan(), 0.4));

        // The dialog's note, counted from the game's one-per-window signal.
        Check.Equal(
            "2 files are over Discord free (20 MB): share them one at a time.",
            ShareFitModel.MultiFileNote(Free, 2));
        Check.Equal(
            "3 files are over Discord Nitro Basic (50 MB): share them one at a time.",
            ShareFitModel.MultiFileNote(ShareFitModel.ForPlan("basic"), 3));
        Check.Equal(
            "1 file is over Discord free (20 MB): share it on its own.",
            ShareFitModel.MultiFileNote(Free, 1), "one file gets a note too");
        Check.Equal(
            "1 file is over Discord Nitro Basic (50 MB): share it on its own.",
            ShareFitModel.MultiFileNote(ShareFitModel.ForPlan("basic"), 1),
            "the label comes from the plan");
        // A count of zero or below yields null, meaning no note at all, while a count of 1 gets
        // the singular wording.
        Check.Null(ShareFitModel.MultiFileNote(Free, 0));
        Check.Null(ShareFitModel.MultiFileNote(Free, -1));

        // The disk reason, from the same numbers the runner preflights with.
        Check.Equal(
            "there is not enough free disk space (about 111 MB are needed)",
            ShareFitModel.LowDiskReason(20_000_000));
        // 2.2 × 20,000,000 = 44,000,000, plus 64 × 1024 × 1024 = 67,108,864, gives 111,108,864.
        // LowDiskReason rounds this to about 111 MB.
        Check.Equal(111_108_864L, ShareFitModel.RequiredFreeBytes(20_000_000), "2.2 x the limit + 64 MB");
    }

    [UnitTest]
    public static void The_make_button_is_offered_after_over_a_refusal_and_a_failure_another_try_may_cure_and_never_otherwise()
    {
        // CanMakeCopy decides from the state alone; no target or sizes are passed.
        Check.True(ShareFitModel.CanMakeCopy(ShareFitState.Over), "Over");
        Check.True(ShareFitModel.CanMakeCopy(ShareFitState.Refused("Too big for Discord free (20 MB): open Clink to make a smaller copy")),
            "Refused: asking again may work");
        // A low-disk failure keeps the button, since freeing space can make the next try succeed.
        Check.True(ShareFitModel.CanMakeCopy(ShareFitState.Failed(
            ShareFitModel.LowDiskReason(20_000_000), ShareCopyError.LowDisk)), "Failed: the disk");
        // ShareCopyError.None still offers a retry, so only the kinds tested below remove the
        // button.
        Check.True(ShareFitModel.CanMakeCopy(ShareFitState.Failed("something odd", ShareCopyError.None)), "Failed with no kind given: another try");
        // StayedTooBig removes the button, because the same limit would give the same result; the
        // text points to trimming instead.
        Check.False(ShareFitModel.CanMakeCopy(ShareFitState.Failed("the copy stayed too big", ShareCopyError.StayedTooBig)),
            "stayed too big: the same again, trim the clip");
        Check.False(ShareFitModel.CanMakeCopy(ShareFitState.CantFit(55)), "CantFit");
        Check.False(ShareFitModel.CanMakeCopy(ShareFitState.Unavailable(ShareUnavailableKind.Elevated)), "Unavailable");
        // Fits, Preparing, Waiting and Working have either nothing to make or a copy already under
        // way.
        foreach (var state in new[] { ShareFitState.Fits, ShareFitState.Preparing, ShareFitState.Waiting, ShareFitState.Working(0.2, null) })
            Check.False(ShareFitModel.CanMakeCopy(state), $"{state.Kind}: busy or nothing to make");
    }

    [UnitTest]
    public static void A_failed_state_carries_the_failure_kind_and_the_button_comes_back_only_for_kinds_a_retry_can_cure()
    {
        // The engine's own failure kinds: a low disk or a full disk may clear, a
        // broken runner, an encoder that is gone or a decoder that lacks the
        // codec will fail the same way every time, and a clip with no usable
        // video stream has no second try either.
        ShareFitState Of(ShareCopyError kind) => ShareFitModel.StateFor(new ShareCopyResult(
            ShareCopyOutcome.Failed, "x.mp4", 1) { ErrorKind = kind, Error = "why" });

        // These kinds may clear on their own, so the button returns.
        foreach (var kind in new[] { ShareCopyError.LowDisk, ShareCopyError.DiskFull, ShareCopyError.GpuLost, ShareCopyError.Failed })
        {
            var state = Of(kind);
            Check.Equal(kind, state.ErrorKind);
            Check.True(ShareFitModel.CanMakeCopy(state), $"{kind}: another try may work (button)");
        }

        // These kinds repeat on every attempt, so the button stays hidden.
        foreach (var kind in new[] { ShareCopyError.StayedTooBig, ShareCopyError.DecoderMissing, ShareCopyError.Unsupported, ShareCopyError.NoHardwareEncoder, ShareCopyError.Unreadable })
        {
            var state = Of(kind);
            Check.Equal(kind, state.ErrorKind);
            Check.False(ShareFitModel.CanMakeCopy(state), $"{kind}: the same every time (no button)");
        }

        // and the wording comes from the result, not from words matched here.
        Check.Contains(
            ShareFitModel.Text(ShareFitModel.StateFor(new ShareCopyResult(ShareCopyOutcome.Failed, "x.mp4", 1)
                { ErrorKind = ShareCopyError.StayedTooBig, Error = "other words", MaxSeconds = 30 }),
                new ShareFitTarget(20_000_000, 0, "Discord free (20 MB)"), 40_000_000, 60),
            "30");
    }

    [UnitTest]
    public static void The_window_state_follows_the_clip_the_progress_and_the_result()
    {
        // The comparison is strictly greater-than, so a clip of exactly 20,000,000 bytes fits and
        // one byte more is over.
        Check.Equal(ShareFitStateKind.Fits, ShareFitModel.StateFor(20_000_000, Free).Kind, "exactly the limit fits");
        Check.Equal(ShareFitStateKind.Over, ShareFitModel.StateFor(20_000_001, Free).Kind);
        // A limit of 0 bytes means no limit, so any size fits.
        Check.Equal(ShareFitStateKind.Fits, ShareFitModel.StateFor(99, new ShareFitTarget(0, 0, "none")).Kind, "no limit");

        // A waiting progress becomes the Waiting state; its fraction and plan are not needed.
        var waiting = ShareFitModel.StateFor(new ShareCopyProgress(ShareCopyStage.Waiting, 0, null));
        Check.Equal(ShareFitStateKind.Waiting, waiting.Kind);

        var working = ShareFitModel.StateFor(new ShareCopyProgress(ShareCopyStage.Working, 0.42, DesignPlan()));
        Check.Equal(ShareFitStateKind.Working, working.Kind);
        // Progress is compared with a tolerance, so StateFor may store the fraction in another
        // numeric form.
        Check.Near(0.42, working.Progress, 1e-6);
        Check.Equal("720p60", working.Plan!.Label);
        // Text on a working state gives the same string as WorkingText with the state's plan and
        // progress.
        Check.Equal(
            $"Making a 20 MB copy for Discord: 720p60 at {One(3.1)} Mbps... {Pct(0.42)}",
            ShareFitModel.Text(working, Free, 46_000_000, 45));
        Check.Equal("Waiting...", ShareFitModel.Text(ShareFitState.Waiting, Free, 46_000_000, 45));

        // A state that says nothing leaves the window text alone.
        Check.Null(ShareFitModel.Text(ShareFitState.Fits, Free, 1, 1), "a clip that fits says nothing");
        Check.Equal(
            "Too big for Discord free (20 MB): this clip is 46 MB",
            ShareFitModel.Text(ShareFitState.Over, Free, 46_000_000, 45));

        var orig = new ShareCopyResult(ShareCopyOutcome.UseOriginal, @"C:\a.mp4", 46_000_000)
            { OriginalBytes = 46_000_000 };
        // UseOriginal without an error kind or an unavailable reason is treated as a clip that
        // fits.
        Check.Equal(ShareFitStateKind.Fits, ShareFitModel.StateFor(orig).Kind, "the original, no reason: it fits");

        // The record copy keeps the original's bytes. The Unavailable field, not the error text,
        // selects the Unavailable state and its wording.
        var unavailable = ShareFitModel.StateFor(orig with
        {
            ErrorKind = ShareCopyError.CacheUnavailable,
            Error = "not available while Clink runs as administrator",
            Unavailable = ShareUnavailableKind.Elevated
        });
        Check.Equal(ShareFitStateKind.Unavailable, unavailable.Kind);
        Check.Equal(
            "Smaller copies are not available while Clink runs as administrator. The original is 46 MB, over Discord free (20 MB).",
            ShareFitModel.Text(unavailable, Free, 46_000_000, 45));

        var done = new ShareCopyResult(ShareCopyOutcome.UseCopy, @"C:\cache\a.mp4", 19_100_000)
            { Label = "720p60", Seconds = 45 };
        var doneState = ShareFitModel.StateFor(done);
        Check.Equal(ShareFitStateKind.Done, doneState.Kind);
        // StateFor keeps the very result object, so the window can use the copy's path and size
        // from it.
        Check.True(ReferenceEquals(done, doneState.Copy));
        Check.Equal($"{Tenths(19.1)} MB{Dot}0:45{Dot}720p60",
            ShareFitModel.Text(doneState, Free, 46_000_000, 45));

        var cantFit = orig with { Outcome = ShareCopyOutcome.CantFit, MaxSeconds = 55 };
        var cantFitState = ShareFitModel.StateFor(cantFit);
        Check.Equal((ShareFitStateKind.CantFit, 55), (cantFitState.Kind, cantFitState.MaxSeconds));
        // The clip length in the text is the 200 s argument, not anything on the result, while the
        // 0:55 hint comes from the result's MaxSeconds.
        Check.Equal("A 3:20 clip can't fit in 20 MB. Trim it to about 0:55.",
            ShareFitModel.Text(cantFitState, Free, 46_000_000, 200));

        // Without an ErrorKind the failure text uses the Error string as its reason.
        var failed = orig with { Outcome = ShareCopyOutcome.Failed, Error = "the disk is full" };
        var failedState = ShareFitModel.StateFor(failed);
        Check.Equal(ShareFitStateKind.Failed, failedState.Kind);
        Check.Equal("Couldn't make a smaller copy: the disk is full. The original is 46 MB, over Discord free (20 MB).",
            ShareFitModel.Text(failedState, Free, 46_000_000, 45));

        var stayedBig = orig with
            { Outcome = ShareCopyOutcome.Failed, ErrorKind = ShareCopyError.StayedTooBig, Error = "the copy stayed too big", MaxSeconds = 30 };
        // StayedTooBig with MaxSeconds becomes a Failed state, not CantFit, so the failure wording
        // is kept and the trim hint is added.
        var stayedBigState = ShareFitModel.StateFor(stayedBig);
        Check.Equal(
            "Couldn't make a smaller copy: the copy stayed too big. The original is 46 MB, over Discord free (20 MB). Trim it to about 0:30.",
            ShareFitModel.Text(stayedBigState, Free, 46_000_000, 45),
            "stayed too big is a failure with a trim hint, not a can't-fit");

        // A refusal shows its Error string as the window text unchanged.
        var refused = orig with { Outcome = ShareCopyOutcome.Refused, Error = ShareFitModel.GameRefusalText(Free) };
        var refusedState = ShareFitModel.StateFor(refused);
        Check.Equal(ShareFitStateKind.Refused, refusedState.Kind);
        Check.Equal("Too big for Discord free (20 MB): open Clink to make a smaller copy",
            ShareFitModel.Text(refusedState, Free, 46_000_000, 45));

        // A cancel brings the button back beside the still-too-big text.
        Check.Equal(ShareFitStateKind.Over,
            ShareFitModel.StateFor(orig with { Outcome = ShareCopyOutcome.Cancelled }).Kind, "a cancel brings the button back");
    }
}
