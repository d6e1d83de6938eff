/*
 * Tests the rule that decides whether a wanted recording goes on as a new part after it ends, and
 * the texts, status dot colour, command-line verb and library flag that go with recordings. The
 * exhaustive test derives its expected answer from the Continuing array and the stop cause, while
 * the named-case test pins single combinations, so a change to the rule shows up in both. The
 * library test points the static ClipLibrary.IndexPathOverride at a temporary folder and restores
 * it afterwards, and the Result helper builds end results that differ only in path, reason and
 * error.
 */
namespace Clink.Tests;

using Clink.Engine;
using Clink.Services;
using Clink.UI;

/// What Clink does after a manual recording ended and what it says about it: the decision rule
/// and the texts, and the recording mark on a library clip.
internal static class RecordingPolicyTests
{
    /// <summary>
    /// The end reasons that continue a wanted recording whenever the stop cause is None or
    /// Technical; the exhaustive test uses this array as its oracle, so adding a reason here
    /// changes what that test expects.
    /// </summary>
    static readonly RecordingEndReason[] Continuing =
    {
        RecordingEndReason.EngineStopped, RecordingEndReason.MaxDuration, RecordingEndReason.Discontinuity,
    };

    [UnitTest]
    public static void RecordingPolicy_continues_only_a_wanted_recording_that_ended_for_a_technical_reason()
    {
        // Every combination: a kept recording is continued exactly when it ended for a reason
        // that should not stop it, the game still plays, and it is wanted.
        foreach (var reason in Enum.GetValues<RecordingEndReason>())
        {
            // Every stop cause is crossed with every end reason and both start kinds, so a newly
            // added enum member is checked without editing the test.
            foreach (var cause in Enum.GetValues<EngineStopCause>())
            {
                foreach (var automatic in new[] { false, true })
                {
                    // Empty continues only for an automatic start: for example, Empty with
                    // Technical and automatic true gives true, but Empty with Pause gives false
                    // because Pause is neither None nor Technical.
                    var expected = (Continuing.Contains(reason) || reason == RecordingEndReason.Empty && automatic)
                                   && cause is EngineStopCause.None or EngineStopCause.Technical;
                    Check.Equal(expected, RecordingPolicy.ShouldStartNewPart(reason, cause, wanted: true, automatic),
                                $"{reason} / {cause} / auto {automatic} / wanted");
                    // An unwanted recording never continues, whatever the reason, cause or start
                    // kind.
                    Check.False(RecordingPolicy.ShouldStartNewPart(reason, cause, wanted: false, automatic),
                                $"{reason} / {cause} / auto {automatic} / not wanted");
                }
            }
        }
    }

    [UnitTest]
    public static void RecordingPolicy_the_named_cases()
    {
        // The reasons the user sees as a part boundary.
        Check.True(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.EngineStopped, EngineStopCause.Technical,
                                                      wanted: true, automaticStart: false),
                   "display change / resume");
        // With cause None the engine stopped on its own, which still counts as a technical end and
        // continues.
        Check.True(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.EngineStopped, EngineStopCause.None,
                                                      wanted: true, automaticStart: false),
                   "the engine failed by itself (GPU reset)");
        Check.True(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.MaxDuration, EngineStopCause.None,
                                                      wanted: true, automaticStart: false),
                   "the 4 h limit");
        Check.True(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.Discontinuity, EngineStopCause.None,
                                                      wanted: true, automaticStart: true),
                   "a capture stall");
        Check.True(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.Empty, EngineStopCause.None,
                                                      wanted: true, automaticStart: true),
                   "an automatic part that recorded nothing goes on");
        // Technical here is the restart that cut the part, so the automatic empty part is still
        // continued.
        Check.True(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.Empty, EngineStopCause.Technical,
                                                      wanted: true, automaticStart: true),
                   "an automatic part cut by a restart goes on");
        Check.False(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.Empty, EngineStopCause.None,
                                                       wanted: true, automaticStart: false),
                    "the user's own start recorded nothing: told");
        // Pause beats the automatic start: even an empty automatic part stops.
        Check.False(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.Empty, EngineStopCause.Pause,
                                                       wanted: true, automaticStart: true),
                    "an empty part never outlives a pause");
        Check.False(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.EngineStopped, EngineStopCause.Pause,
                                                       wanted: true, automaticStart: false),
                    "paused");
        Check.False(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.EngineStopped, EngineStopCause.GameEnded,
                                                       wanted: true, automaticStart: false),
                    "game-only: the game ended");
        Check.False(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.EngineStopped, EngineStopCause.Shutdown,
                                                       wanted: true, automaticStart: false),
                    "Clink is going");
        // UserStopped is not in Continuing, so even an automatic start ends here.
        Check.False(RecordingPolicy.ShouldStartNewPart(RecordingEndReason.UserStopped, EngineStopCause.None,
                                                       wanted: true, automaticStart: true),
                    "the user stopped");

        // The reasons that never continue, game still playing or not.
        foreach (var reason in new[] { RecordingEndReason.DiskFull, RecordingEndReason.WriteFailed,
                                       RecordingEndReason.Overflow, RecordingEndReason.Unrecoverable, RecordingEndReason.MaxSize })
            foreach (var automatic in new[] { false, true })
                Check.False(RecordingPolicy.ShouldStartNewPart(reason, EngineStopCause.Technical,
                                                               wanted: true, automatic), reason + " never continues");
    }

    [UnitTest]
    public static void RecordingPolicy_texts()
    {
        // Zero seconds still shows two padded fields.
        Check.Equal("00:00", RecordingPolicy.Elapsed(0));
        // Fractions are dropped rather than rounded: 12.9 seconds shows as 00:12, not 00:13.
        Check.Equal("00:12", RecordingPolicy.Elapsed(12.9));
        Check.Equal("12:34", RecordingPolicy.Elapsed(12 * 60 + 34));
        // From 3600 seconds an hour field appears without padding: 3723 seconds is 1 h 2 min 3 s,
        // giving 1:02:03.
        Check.Equal("1:02:03", RecordingPolicy.Elapsed(3600 + 2 * 60 + 3));
        // Negative input clamps to 00:00 instead of showing a minus sign.
        Check.Equal("00:00", RecordingPolicy.Elapsed(-5));

        // Without a game name the separator and name are left out entirely.
        Check.Equal("Recording 00:12", RecordingPolicy.StatusLine(12, null));
        Check.Equal("Recording 00:12 · Overwatch", RecordingPolicy.StatusLine(12, "Overwatch"));
        // 754 seconds is 12 min 34 s; 1,200,000,000 bytes reads as 1.2 GB, which matches dividing
        // by 10^9 rather than 2^30, since 2^30 would give about 1.1.
        Check.Equal("12:34 · 1.2 GB", RecordingPolicy.SavedSummary(754, 1_200_000_000));
        // The noun is singular for exactly one and plural otherwise.
        Check.Equal("Recovered 1 recording", RecordingPolicy.RecoveredTitle(1));
        Check.Equal("Recovered 3 recordings", RecordingPolicy.RecoveredTitle(3));
    }

    [UnitTest]
    public static void RecordingPolicy_problem_texts_say_when_the_recording_was_recovered()
    {
        // A user's stop and an empty file are not problems.
        Check.True(RecordingPolicy.Problem(Result(path: "a.mp4", RecordingEndReason.UserStopped)) == null, "a stop is no problem");
        // An empty result yields no problem here, so the caller has to report it by other means.
        Check.True(RecordingPolicy.Problem(Result(null, RecordingEndReason.Empty)) == null, "empty is told apart by the caller");

        // The duration limit is no problem either.
        Check.True(RecordingPolicy.Problem(Result(path: "a.mp4", RecordingEndReason.MaxDuration)) == null, "a limit is no problem");

        // A full disk keeps the file: the text says so, and no recovery.
        var disk = RecordingPolicy.Problem(Result("a.mp4", RecordingEndReason.DiskFull, error: "The disk is nearly full"));
        // A full disk is a problem even though the file was kept.
        Check.NotNull(disk);
        Check.Contains(disk!.Value.detail, "disk is nearly full");
        // The error text is passed through and the detail says the file was saved.
        Check.Contains(disk.Value.detail, "saved", "a file was kept");
        Check.False(disk.Value.detail.Contains("recovered"), "a full disk finishes the file cleanly: nothing was recovered");

        // A failed write that left a file says it was recovered.
        var recovered = RecordingPolicy.Problem(Result("a.mp4", RecordingEndReason.WriteFailed, error: "x"));
        // With a path present, a failed write is reported as recovered.
        Check.Contains(recovered!.Value.detail, "recovered", "a failed write that left a file was recovered");

        // Without a file there is nothing to say it was recovered.
        var lost = RecordingPolicy.Problem(Result(null, RecordingEndReason.WriteFailed, error: "device not ready"));
        // A missing file still produces a problem, carrying the raw error text.
        Check.NotNull(lost);
        Check.Contains(lost!.Value.detail, "device not ready");
        Check.False(lost.Value.detail.Contains("recovered"), "no file, nothing recovered");

        // Overflow is a problem even with no path and no error text.
        Check.NotNull(RecordingPolicy.Problem(Result(null, RecordingEndReason.Overflow)));
        Check.NotNull(RecordingPolicy.Problem(Result(null, RecordingEndReason.Unrecoverable, error: "x")));
    }

    [UnitTest]
    public static void RecordingPolicy_status_dot_is_red_for_a_manual_recording_and_green_for_the_buffer()
    {
        // The recording and the buffer use one circle; only the colour tells them apart.
        Check.Equal("Good", StatusDotWindow.KeyFor(RecordingState.Recording, manual: false));
        Check.Equal("Danger", StatusDotWindow.KeyFor(RecordingState.Recording, manual: true));
        // Paused maps to Muted even when the manual flag is set.
        Check.Equal("Muted", StatusDotWindow.KeyFor(RecordingState.Paused, manual: true), "paused wins: no recording is going");
        // Error uses the same Danger key as a manual recording.
        Check.Equal("Danger", StatusDotWindow.KeyFor(RecordingState.Error, manual: false));
        Check.Equal("Warn", StatusDotWindow.KeyFor(RecordingState.WaitingForGame, manual: false));
    }

    [UnitTest]
    public static void RecordingPolicy_the_record_verb_is_a_command_line_command()
    {
        // The leading dashes are stripped to give the command name.
        Check.Equal("record", AppController.CommandFromArgs(new[] { "--record" }));
        Check.Equal("clip", AppController.CommandFromArgs(new[] { "--clip" }));
        // RestartArguments drops --record, so a restarted process does not toggle recording a
        // second time.
        Check.False(AppController.RestartArguments(new[] { "--record", "--show" }).Contains("--record"),
                    "a restart does not toggle again");
    }

    [UnitTest]
    public static void ClipEntry_IsRecording_round_trips_and_an_older_index_loads_as_false()
    {
        // A unique temporary folder keeps runs from sharing files.
        var dir = Path.Combine(Path.GetTempPath(), "clink-rec-" + Guid.NewGuid().ToString("N"));
        var clips = Path.Combine(dir, "clips");
        Directory.CreateDirectory(clips);
        // The override is static, so the old value is saved here and put back in finally, keeping
        // it from leaking into other tests.
        var oldOverride = ClipLibrary.IndexPathOverride;
        try
        {
            // Both library instances read and write the index at this path.
            ClipLibrary.IndexPathOverride = Path.Combine(dir, "clips.json");

            // The recording lies outside the folder later passed to Load, while the clip lies
            // inside it.
            var afterRecording = Path.Combine(dir, "other", "rec.mp4");
            var clip = Path.Combine(clips, "old.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(afterRecording)!);
            // Both files are written with real content so the entries point at files that exist.
            File.WriteAllText(afterRecording, "x");
            File.WriteAllText(clip, "x");

            // Add on this instance writes both entries to the overridden index.
            var library = new ClipLibrary();
            library.Add(afterRecording, 10, 1, null, Array.Empty<string>(),
                        false, null, isRecording: true);
            library.Add(clip, 10, 1, null, Array.Empty<string>(), false, null, isRecording: false);

            // A fresh instance reads back only what the first one stored, so the flag has to come
            // from the index.
            var reloaded = new ClipLibrary();
            reloaded.Load(clips);
            Check.True(reloaded.Find(afterRecording).IsRecording, "the flag survives a reload");
            Check.False(reloaded.Find(clip).IsRecording, "a clip is not a recording");

            // An index written before the field existed loads as false.
            var legacy = "[{\"Path\":" + System.Text.Json.JsonSerializer.Serialize(clip) +
                         ",\"Created\":\"2026-01-01T00:00:00\",\"Duration\":1,\"Size\":1}]";
            // The hand-written index has no IsRecording field, standing for a file saved before
            // the field existed; a missing bool deserialises as false.
            File.WriteAllText(ClipLibrary.IndexPathOverride, legacy);
            var older = new ClipLibrary();
            older.Load(clips);
            Check.False(older.Find(clip).IsRecording, "a legacy entry without the field loads as false");
        }
        finally
        {
            ClipLibrary.IndexPathOverride = oldOverride;
            // Cleanup errors are swallowed so that a locked file cannot fail a test that already
            // passed.
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Apart from path, reason and error, every result gets the same fixed values, no game, no tags
    /// and zero dropped frames, so only the fields under test differ.
    /// </summary>
    internal static RecordingResult Result(string? path, RecordingEndReason reason, string? error = null)
        => new(path, 10, 1000, Game: null, Array.Empty<string>(), reason, error, DroppedVideoFrames: 0);
}
