using Clink.Services.Localization;

namespace Clink.Services;

// The state of the Make a smaller copy row.
internal sealed record ShareFitState(ShareFitStateKind Kind)
{
    public static readonly ShareFitState Fits = new(ShareFitStateKind.Fits);
    public static readonly ShareFitState Over = new(ShareFitStateKind.Over);

    public static readonly ShareFitState Waiting = new(ShareFitStateKind.Waiting);
    public static readonly ShareFitState Preparing = new(ShareFitStateKind.Preparing);

    public double Progress { get; init; }
    public ShareFitPlan? Plan { get; init; }
    public ShareCopyResult? Copy { get; init; }
    public int MaxSeconds { get; init; }
    public string? Reason { get; init; }
    public Note? ReasonNote { get; init; }
    public ShareUnavailableKind Why { get; init; }
    public ShareCopyError ErrorKind { get; init; }

    public static ShareFitState Working(double progress, ShareFitPlan plan) =>
        new(ShareFitStateKind.Working) { Progress = Math.Clamp(progress, 0, 1), Plan = plan };

    public static ShareFitState Done(ShareCopyResult copy) =>
        new(ShareFitStateKind.Done) { Copy = copy };

    public static ShareFitState CantFit(int maxSeconds) =>
        new(ShareFitStateKind.CantFit) { MaxSeconds = maxSeconds };

    public static ShareFitState Failed(string reason, ShareCopyError kind) =>
        new(ShareFitStateKind.Failed) { Reason = reason, ErrorKind = kind };

    public static ShareFitState Unavailable(ShareUnavailableKind why) =>
        new(ShareFitStateKind.Unavailable) { Why = why, Reason = ShareFitModel.UnavailableReason(why) };

    public static ShareFitState Refused(string text) =>
        new(ShareFitStateKind.Refused) { Reason = text };
}

// Pure helpers for the Make a smaller copy row and the copying line. Every
// end-user string goes through L.T or L.Plural, which read the language at
// call time.
internal static class ShareFitModel
{
    // Cache variant tag for fit copies.
    public const string CacheVariant = "fit-v1";

    // The codec used for fit copies.
    public const string Codec = "h264";

    // The English detail reason for a copy that stayed too big.
    public const string StayedTooBigReason = "the copy stayed too big";

    public static string UseOriginalText => L.T("Use the original");
    public static string WaitingText => L.T("Waiting...");
    public static string PreparingText => L.T("Preparing...");
    public static string CancelText => L.T("Cancel");

    public static IReadOnlyList<(string Id, string Label)> DiscordPlanChoices()
    {
        return Settings.DiscordPlans
            .Select(id => (Id: id, Label: Capabilities.SizeTargetFor(TargetIdFor(id)).Name))
            .ToArray();
    }

    public static long RequiredFreeBytes(long limitBytes)
    {
        // A negative limit counts as zero, so the result is never below the 64 MiB margin.
        long maxBytes = Math.Max(0L, limitBytes);
        const long safetyBytes = 64L * 1024L * 1024L;
        // Budget is the limit times 2.2, rounded up, plus a fixed 64 MiB margin. For a 10,000,000
        // byte limit: (110,000,000 + 4) / 5 = 22,000,000, plus 67,108,864, gives 89,108,864 bytes.
        // The +4 turns the integer divide by 5 into a ceiling.
        return ((maxBytes * 11L) + 4L) / 5L + safetyBytes;
    }

    // Saved plan id to sizing rule id. Missing or unknown values use the
    // smallest target.
    public static string TargetIdFor(string plan)
    {
        // A null plan is treated as empty. Case and surrounding spaces are ignored, and anything
        // unrecognised maps to discord10.
        return (plan ?? "").Trim().ToLowerInvariant() switch
        {
            "basic" => "discord50",
            "nitro" => "discord500",
            _ => "discord10",
        };
    }

    // The Discord target for a plan: its byte ceiling, seconds cap, and label
    // from Capabilities.
    public static ShareFitTarget ForPlan(string plan)
    {
        SizeTargetInfo t = Capabilities.SizeTargetFor(TargetIdFor(plan));
        return new ShareFitTarget(LimitBytes: t.Bytes, MaxSeconds: t.MaxSeconds, Label: t.Name) { NameKey = t.NameKey };
    }

    // The settings driven target.
    public static ShareFitTarget ForSettings(Settings settings)
    {
        // The plan is normalised together with the legacy SizeTarget setting before the lookup.
        string idPlan = Settings.NormalizeDiscordPlan(settings.DiscordPlan, settings.SizeTarget);
        return ForPlan(idPlan);
    }

    // Sydalor targets, separate from the Discord targets.
    public static ShareFitTarget ForSydalor(bool premium)
    {
        SizeTargetInfo t = Capabilities.SizeTargetFor(premium ? "copiumplus" : "sydalor200");
        return new ShareFitTarget(
            LimitBytes: t.Bytes,
            MaxSeconds: t.MaxSeconds,
            Label: t.Name)
        {
            Service = "Sydalor",
            ShortLabel = premium ? "Sydalor Plus" : "Sydalor",
            NameKey = t.NameKey
        };
    }

    // What a fresh clip of `originalBytes` calls for right now. Strictly above
    // the target is Over; exactly at it (or anything smaller) fits with no
    // wording.
    public static ShareFitState StateFor(long originalBytes, ShareFitTarget target)
    {
        // A zero or negative limit means no ceiling, so every clip fits. Only sizes strictly above
        // the limit are Over.
        return target.LimitBytes > 0 && originalBytes > target.LimitBytes ? ShareFitState.Over : ShareFitState.Fits;
    }

    // Live per clip progress to the row state: waiting until the pass reports
    // a stage, then working with the percent.
    public static ShareFitState StateFor(ShareCopyProgress progress)
    {
        // The default stage value means the pass has not reported yet.
        return progress.Stage != default(ShareCopyStage)
            ? ShareFitState.Working(progress.Fraction, progress.Plan)
            : ShareFitState.Waiting;
    }

    // The row state from a clip's finished result: a usable copy, the real
    // limit, no producer available, a refusal, or a failure.
    public static ShareFitState StateFor(ShareCopyResult result)
    {
        // Arm order matters. UseOriginal with no error means the clip simply fits. UseOriginal
        // with an error means no producer was available.
        return result.Outcome switch
        {
            ShareCopyOutcome.UseCopy => ShareFitState.Done(result),
            ShareCopyOutcome.UseOriginal when result.Error == null => ShareFitState.Fits,
            ShareCopyOutcome.UseOriginal => ShareFitState.Unavailable(result.Unavailable),
            ShareCopyOutcome.CantFit => ShareFitState.CantFit(result.MaxSeconds),
            ShareCopyOutcome.Refused =>
                ShareFitState.Refused(result.Error ?? "") with
                {
                    ErrorKind = result.ErrorKind
                },
            // A cancelled copy returns the row to Over.
            ShareCopyOutcome.Cancelled => ShareFitState.Over,
            _ =>
                ShareFitState.Failed(result.Error ?? "something went wrong", result.ErrorKind) with
                {
                    MaxSeconds = result.MaxSeconds,
                    ReasonNote = result.ErrorNote
                        ?? (result.Error == null ? Note.Of("reason|something went wrong") : null),
                },
        };
    }

    public static Note OverNote(ShareFitTarget target, long originalBytes) =>
        Note.Of(
            "Too big for {label}: this clip is {size}",
            ("label", target.LabelNote),
            ("size", Note.Size(originalBytes)));

    // Row label for Over.
    public static string OverText(ShareFitTarget target, long originalBytes) =>
        OverNote(target, originalBytes).Shown;

    // Row label for the copy button, e.g. Make a 10 MB copy.
    public static string MakeCopyText(ShareFitTarget target) =>
        L.T("Make a {size} copy", ("size", Capabilities.FormatBytes(target.LimitBytes)));

    // The copying line while a copy works, with the plan's label and rate
    // when a plan is known.
    public static Note WorkingNote(ShareFitTarget target, ShareFitPlan? plan, double progress)
    {
        // The fraction is clamped and then rounded half away from zero to a whole percent, e.g.
        // 0.125 gives 13. It is divided back by 100 so that "P0" formats it in the user's culture.
        int percent = (int)Math.Round(
            Math.Clamp(progress, 0.0, 1.0) * 100.0,
            MidpointRounding.AwayFromZero);
        var pct = ("percent", (percent / 100.0).ToString("P0", L.FormatCulture));
        // Sydalor copies have no plan line, just making the copy.
        if (target.Service == "Sydalor")
        {
            return Note.Of("Making a smaller copy for Sydalor... {percent}", pct);
        }

        var size = ("size", Note.Size(target.LimitBytes));
        var service = ("service", target.Service);
        if (plan is null)
        {
            return Note.Of(
                "Making a {size} copy for {service}... {percent}",
                size, service, pct);
        }

        return Note.Of(
            "Making a {size} copy for {service}: {label} at {mbps} Mbps... {percent}",
            size, service,
            ("label", plan.Label),
            ("mbps", plan.VideoMbps.ToString("0.#", L.FormatCulture)), pct);
    }

    public static string WorkingText(ShareFitTarget target, ShareFitPlan? plan, double progress) =>
        WorkingNote(target, plan, progress).Shown;

    // Details of a ready copy: size, clip length, and the label when given,
    // e.g. 8.7 MB · 00:13.
    public static string DoneDetails(long bytes, double seconds, string label)
    {
        // Sizes from 1 MB up to just under 1 GB show one decimal of decimal megabytes, e.g.
        // 8,700,000 bytes gives 8.7 MB. Other sizes use the shared byte formatter.
        string size = bytes >= 1_000_000 && bytes < 1_000_000_000
            ? L.T("unit|{n} MB", ("n", (bytes / 1e6).ToString("0.0", L.FormatCulture)))
            : Capabilities.FormatBytes(bytes);
        string head = size + " · " + Capabilities.FormatClipLength(seconds);
        // A null or empty label leaves the trailing separator off.
        return string.IsNullOrEmpty(label) ? head : head + " · " + label;
    }

    public static string TrimHint(int maxSeconds) =>
        L.T("Trim it to about {length}", ("length", Capabilities.FormatClipLength(maxSeconds)));

    // The copy could not fit. maxSeconds is the clip length at which this
    // target could fit; 0 leaves the trim hint out.
    public static Note CantFitNote(ShareFitTarget target, double clipSeconds, int maxSeconds)
    {
        var size = ("size", Note.Size(target.LimitBytes));
        var length = ("length", Capabilities.FormatClipLength(clipSeconds));
        var trim = ("trim", Capabilities.FormatClipLength(maxSeconds));
        // A non-positive clip length drops the length wording and says "This clip" instead.
        if (clipSeconds > 0)
        {
            // A non-positive maxSeconds drops the trim sentence.
            return maxSeconds <= 0
                ? Note.Of("A {length} clip can't fit in {size}.", length, size)
                : Note.Of("A {length} clip can't fit in {size}. Trim it to about {trim}.", length, size, trim);
        }

        return maxSeconds <= 0
            ? Note.Of("This clip can't fit in {size}.", size)
            : Note.Of("This clip can't fit in {size}. Trim it to about {trim}.", size, trim);
    }

    public static string CantFitText(ShareFitTarget target, double clipSeconds, int maxSeconds) =>
        CantFitNote(target, clipSeconds, maxSeconds).Shown;

    // The reason used when the copy stayed over its budget.
    public static Note StayedTooBigReasonNote => Note.Of("reason|the copy stayed too big");

    // Detail reason when there is not enough free disk space for the copy.
    public static Note LowDiskNote(long limitBytes) =>
        Note.Of(
            "reason|there is not enough free disk space (about {size} are needed)",
            ("size", Note.Size(RequiredFreeBytes(limitBytes))));

    // One note for a reason in either shape: a carried note or plain reason
    // text. Low disk space with a known limit and the stayed too big case
    // are regenerated locally.
    public static Note ReasonNote(Note? reason, string english, ShareCopyError kind = ShareCopyError.None, long limitBytes = 0)
    {
        // Low disk is rebuilt from the current limit only when that limit is known (positive).
        // Otherwise the carried note or the English text is used.
        if (kind == ShareCopyError.LowDisk && limitBytes > 0)
        {
            return LowDiskNote(limitBytes);
        }
        // StayedTooBig always uses the local note, whatever reason was carried.
        if (kind == ShareCopyError.StayedTooBig)
        {
            return StayedTooBigReasonNote;
        }
        // A carried note wins over the plain English text.
        return reason ?? Note.Verbatim(english);
    }

    public static Note FailedNote(ShareFitTarget target, string reason, long originalBytes, ShareCopyError kind = ShareCopyError.None) =>
        FailedNote(target, null, reason, originalBytes, kind);

    public static Note FailedNote(
        ShareFitTarget target, Note? reason, string english, long originalBytes, ShareCopyError kind = ShareCopyError.None) =>
        Note.Of(
            "Couldn't make a smaller copy: {reason}. The original is {size}, over {limit}.",
            ("reason", ReasonNote(reason, english, kind, target.LimitBytes)),
            ("size", Note.Size(originalBytes)),
            ("limit", target.LabelNote));

    // Copy failed line as display text.
    public static string FailedText(ShareFitTarget target, string reason, long originalBytes) =>
        FailedNote(target, reason, originalBytes).Shown;

    // Detail text for StayedTooBig: as failed, but the trim length is only
    // stated when it is known (a positive hint).
    public static Note StayedTooBigNote(ShareFitTarget target, long originalBytes, int maxSeconds)
    {
        // With no positive trim length, this falls back to the plain failed line, which carries
        // the StayedTooBig kind.
        if (maxSeconds <= 0)
        {
            return FailedNote(
                target, StayedTooBigReasonNote, StayedTooBigReason, originalBytes,
                ShareCopyError.StayedTooBig);
        }
        var size = ("size", Note.Size(originalBytes));
        var limit = ("limit", target.LabelNote);
        var trim = ("trim", Capabilities.FormatClipLength(maxSeconds));
        return Note.Of(
            "Couldn't make a smaller copy: the copy stayed too big. The original is {size}, over {limit}. Trim it to about {trim}.",
            size, limit, trim);
    }

    public static string StayedTooBigText(ShareFitTarget target, long originalBytes, int maxSeconds) =>
        StayedTooBigNote(target, originalBytes, maxSeconds).Shown;

    // The no producer lines, one per ShareUnavailableKind.
    public static Note UnavailableNote(ShareFitTarget target, ShareUnavailableKind why, long originalBytes)
    {
        var size = ("size", Note.Size(originalBytes));
        var limit = ("limit", target.LabelNote);
        return why switch
        {
            ShareUnavailableKind.Elevated => Note.Of(
                "Smaller copies are not available while Clink runs as administrator. The original is {size}, over {limit}.", size, limit),
            ShareUnavailableKind.Redirected => Note.Of(
                "Smaller copies are not available because the share cache folder is redirected somewhere else (a junction or link). The original is {size}, over {limit}.", size, limit),
            ShareUnavailableKind.Linked => Note.Of(
                "Smaller copies are not available because the share cache folder for this copy is a junction or link. The original is {size}, over {limit}.", size, limit),
            _ => Note.Of("Smaller copies are not available. The original is {size}, over {limit}.", size, limit),
        };
    }

    public static string UnavailableText(ShareFitTarget target, ShareUnavailableKind why, long originalBytes) =>
        UnavailableNote(target, why, originalBytes).Shown;

    // The reason text for a no producer refusal.
    public static string UnavailableReason(ShareUnavailableKind why) =>
        why switch
        {
            ShareUnavailableKind.Elevated => "not available while Clink runs as administrator",
            ShareUnavailableKind.Redirected =>
                "not available because the share cache folder is redirected somewhere else (a junction or link)",
            ShareUnavailableKind.Linked =>
                "not available because the share cache folder for this copy is a junction or link",
            _ => "not available",
        };

    // The refusal line pointing to Clink to make the copy.
    public static Note GameRefusalNote(ShareFitTarget target) =>
        Note.Of(
            "Too big for {label}: open Clink to make a smaller copy",
            ("label", target.ShortLabelNote));

    public static string GameRefusalText(ShareFitTarget target) =>
        GameRefusalNote(target).Shown;

    // Guidance when several files are over the limit; null when none are.
    public static string MultiFileNote(ShareFitTarget target, int overCount)
    {
        if (overCount <= 0)
        {
            // None over the limit gives null, even though the return type is non-nullable.
            return null!;
        }
        // The single-file case has its own sentence, asking to share the file on its own rather
        // than one at a time.
        if (overCount == 1)
        {
            return L.T(
                "1 file is over {label}: share it on its own.", ("label", target.Label));
        }
        return L.Plural(
            "{count} files are over {label}: share them one at a time.",
            overCount,
            ("label", target.Label));
    }

    // The low disk space reason in English, with the size formatted for "en".
    public static string LowDiskReason(long limitBytes)
    {
        long required = RequiredFreeBytes(limitBytes);
        // The size is always formatted for "en", so this text matches the English reason whatever
        // the UI language is.
        return "there is not enough free disk space (about " +
            L.BytesIn("en", required) + " are needed)";
    }

    // The row wording, one phrase per state. A null return means the status
    // stays blank.
    public static Note TextNote(
        ShareFitState state, ShareFitTarget target, long originalBytes, double clipSeconds)
    {
        // Fits and any unlisted kind return null, so the caller leaves the status blank instead of
        // showing text.
        return state.Kind switch
        {
            ShareFitStateKind.Fits => null,
            ShareFitStateKind.Over => OverNote(target, originalBytes),
            ShareFitStateKind.Preparing => Note.Of("Preparing..."),
            ShareFitStateKind.Working => WorkingNote(target, state.Plan, state.Progress),
            ShareFitStateKind.Waiting => Note.Of("Waiting..."),
            // The copy's own measured length, not a recomputation.
            ShareFitStateKind.Done when state.Copy is { } done =>
                Note.Verbatim(DoneDetails(done.Bytes, done.Seconds, done.Label)),
            ShareFitStateKind.Done => Note.Verbatim(""),
            ShareFitStateKind.CantFit => CantFitNote(target, clipSeconds, state.MaxSeconds),
            ShareFitStateKind.Failed when state.ErrorKind == ShareCopyError.StayedTooBig =>
                StayedTooBigNote(target, originalBytes, state.MaxSeconds),
            ShareFitStateKind.Failed => FailedNote(
                target, state.ReasonNote, state.Reason ?? "something went wrong",
                originalBytes, state.ErrorKind),
            ShareFitStateKind.Unavailable => UnavailableNote(target, state.Why, originalBytes),
            // A game in front, or a refusal without a reason, points to Clink.
            ShareFitStateKind.Refused when state.ErrorKind == ShareCopyError.GameInFront
                || string.IsNullOrEmpty(state.Reason) => GameRefusalNote(target),
            ShareFitStateKind.Refused => Note.Verbatim(state.Reason!),
            _ => null,
        };
    }

    // Status text as display text, or null when the status stays blank.
    public static string Text(
        ShareFitState state, ShareFitTarget target, long originalBytes, double clipSeconds) =>
        TextNote(state, target, originalBytes, clipSeconds)?.Shown;

    // Whether the row may offer the Make a copy button: Over, some failures,
    // and refusals.
    public static bool CanMakeCopy(ShareFitState state)
    {
        // Only Over, Refused and the listed Failed kinds offer the button. Every other Failed
        // kind, and every working, waiting, done or unavailable state, hides it.
        return state.Kind switch
        {
            ShareFitStateKind.Over => true,
            ShareFitStateKind.Failed =>
                state.ErrorKind is ShareCopyError.None or ShareCopyError.LowDisk
                    or ShareCopyError.DiskFull or ShareCopyError.GpuLost
                    or ShareCopyError.Failed,
            ShareFitStateKind.Refused => true,
            _ => false,
        };
    }
}

// How a shortcut action resolved. Ok covers Created, AlreadyShown and Removed.
internal readonly record struct ShortcutResult(ShortcutOutcome Outcome, string Path, string? Detail = null)
{
    /// <summary>
    /// Any other outcome counts as not Ok.
    /// </summary>
    public bool Ok =>
        Outcome is ShortcutOutcome.Created or ShortcutOutcome.AlreadyShown
            or ShortcutOutcome.Removed;
}
