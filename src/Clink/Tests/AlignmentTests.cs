/*
 * Tests that audio tracks keep their start positions and line up with one another. Synthetic clips
 * are written with chosen per-track starts. They are then trimmed, rendered or played through
 * `Trimmer` and `ClipPlayer`, and read back with `TestAudio` helpers. `TrackAlignment.Measure` and
 * `ClipAlignment.Read` are checked for the lag they find for each source against the Mix. They are
 * also checked for how a clip without a mark is lined up, or refused, before a source is
 * subtracted. Every test writes its files into a `TempDir` that is disposed at the end, and runs
 * its audio work inside `MixRenderTests.OnMta`. The shared `FourTracks` names and `GameOff`
 * sliders build the mix plans.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Clink.Audio;
using Clink.Engine;
using Clink.Playback;

namespace Clink.Tests;

/// <summary>
/// Every source starts where its edit list says, and the places recorded in the
/// clip tell the same truth as the file - in the file and in the player, at the
/// right sample rate, also when read from a clip of an older Clink.
/// </summary>
internal static class AlignmentTests
{
    /// <summary>How much of a signal's amplitude a tone of a given frequency is, as a
    /// fraction of the level it was written at - 1 if that is all there is at that tone.</summary>
    private static double Share(float[] x, double hz, double level) => TestAudio.Amplitude(x, 48000, hz) / level;

    /// <summary>
    /// A reporting aid rather than a check: it prints the measured lag of each source against the
    /// Mix for real clips, and asserts nothing.
    /// </summary>
    [UnitTest]
    public static void Alignment_of_clips_is_reported_when_asked_for()
    {
        // Without `CLINK_ALIGN_FILES` set (or when it is only whitespace) the test returns at
        // once, so ordinary runs do nothing here.
        var files = Environment.GetEnvironmentVariable("CLINK_ALIGN_FILES");
        if (string.IsNullOrWhiteSpace(files)) return;
        MixRenderTests.OnMta(() =>
        {
            // Paths are separated by semicolons, and empty entries are dropped, so a trailing ';'
            // adds no bogus file.
            foreach (var file in files.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var what = Trimmer.ReadClipTracks(file);
                // A null result from `ReadClipTracks` is reported as not a Clink file, and no
                // stream is opened for it.
                if (what is null)
                    Console.WriteLine($"  {Path.GetFileName(file)}: not a Clink file");
                else
                {
                    var streams = Trimmer.AudioStreamsOf(file);
                    var tracks = what.Audio.Select(t => t.Name).ToArray();
                    // `offs[i]` is the start in samples of track `i`, paired by index with
                    // `tracks` and `streams`.
                    var offs = what.Audio.Select(t => t.StartFrames).ToArray();
                    Console.WriteLine($"  {Path.GetFileName(file)}: marked {what.Marked}; tracks {string.Join(", ", tracks.Select((n, i) => $"{n}@{offs[i]}"))}");
                    // Starts at 1 because track 0 is the reference that every other track is
                    // measured against.
                    for (var t = 1; t < tracks.Length; t++)
                    {
                        // Only tracks named Game, Mic or Voice are measured; any other name,
                        // Desktop for example, is skipped.
                        if (tracks[t] is not ("Game" or "Mic" or "Voice")) continue;
                        // A new stopwatch per track, so each printed time covers one `Measure`
                        // call only.
                        var clock = Stopwatch.StartNew();
                        var measured = TrackAlignment.Measure(file, streams[0], offs[0], streams[t], offs[t]);
                        Console.WriteLine($"      {tracks[t],-6} against the Mix: reliable {measured.Reliable} lag {measured.Lag} peak {measured.Peak:0.000} ratio {measured.Ratio:0.00} \"{measured.Why}\" ({clock.ElapsedMilliseconds} ms)");
                    }
                }
            }
        });
    }

    /// <summary>
    /// Tracks with starts from 2000 samples before zero to 1200 after must all come back with their
    /// first packet at time 0.
    /// </summary>
    [UnitTest]
    public static void Every_track_is_read_from_its_first_sample_whatever_its_edit_list_says()
    {
        using var temp = new TempDir();
        var clip = temp.File("starts.mp4");
        MixRenderTests.OnMta(() =>
        {
            // Some less than a packet off, some by thousands of frames, some
            // behind the file's zero: 1024 samples is where AAC starts a second
            // packet.
            (string Name, int Start, float Level)[] tracks =
            [..new[] { -2000, -480, -37, 0, 1, 19, 47, 48, 49, 95, 480, 1023, 1024, 1200 }.Select(s => ($"T{s}", s, 1f))];
            // `WriteSame` writes the same content on every track, each shifted to its own start;
            // the discarded out value is not needed here.
            SyntheticClip.WriteSame(clip, 3, tracks, out _);
            var placed = TestAudio.Offsets(clip);
            // The decoded samples are thrown away, so only whether decoding with these arguments
            // completes matters at this point.
            _ = TestAudio.Decode(clip, 4, true);
            for (var t = 0; t < tracks.Length; t++)
            {
                // The timestamps of the first three packets, in 100 ns units: the
                // first is 0 and every one is 1024 samples after the last.
                var stamps = TestAudio.Timestamps(clip, t, exact: true);
                // The first stamp must be exactly 0 whatever the track's start, even for -2000 or
                // 1200.
                Check.Equal(0, stamps[0], $"track at {tracks[t].Start}: first packet");
                // 1024 samples at 48000 Hz is 0.0213333 s, so 213333.3 in 100 ns units; the
                // tolerance of 1 allows the rounding. `placed[t]` is only shown in the message.
                Check.Near(213333, stamps[1], 1, $"track at {tracks[t].Start} (read back at {placed[t]}): second packet");
                // Two packets is 2048 / 48000 s, so 426666.7 units, which rounds to 426667.
                Check.Near(426667, stamps[2], 1, $"track at {tracks[t].Start}: third packet");
            }
        });
    }

    [UnitTest]
    public static void Tracks_keep_their_places_through_a_cut_a_render_and_a_second_cut()
    {
        using var temp = new TempDir();
        var clip = temp.File("apart.mp4");
        var cut = temp.File("cut.mp4");
        var rendered = temp.File("rendered.mp4");
        var again = temp.File("again.mp4");
        MixRenderTests.OnMta(() =>
        {
            (string Name, int Start, float Level)[] tracks = [
                ("Mix", -480, 1f), ("Game", 0, 1f), ("Mic", 19, 1f), ("Voice", -37, 1f), ("Desktop", 1200, 1f)];
            SyntheticClip.WriteSame(clip, 8, tracks, out _);
            var wasAt = TestAudio.Offsets(clip);
            // The offsets read back equal the written starts exactly, negative ones included.
            Check.Equal(new long[] { -480, 0, 19, -37, 1200 }, wasAt);
            Check.True(Trimmer.ReadClipTracks(clip).Marked);

            // The same clip is cut three ways below; this plain cut copies the audio.
            Trimmer.Trim(clip, cut, 1, 6);
            var cutAt = TestAudio.Offsets(cut);
            Check.True(Trimmer.ReadClipTracks(cut).Marked, "the cut says its places are true");
            // Checks each track only lost whole 1024-sample frames. The double `% 1024` keeps the
            // result non-negative, since C# `%` takes the sign of the left operand. Example: a
            // track at 19 that is now at 147 gives 147 + 48000 - 19 = 48128 = 47 × 1024, which
            // yields 0.
            for (var t = 0; t < 5; t++)
                Check.Equal(0, ((cutAt[t] + 48000 - wasAt[t]) % 1024 + 1024) % 1024,
                    $"track {t + 1} lost only whole frames at its start (it was at {wasAt[t]}, now at {cutAt[t]})");
            // The shift 48000 is the number of samples of the whole clip that lie before the cut.
            AssertInLine(clip, cut, 48000, "after a plain cut");

            // Rendering puts them on one timeline; the next cut must keep them
            // there.
            var plan = Enumerable.Repeat(new TrackMix(true, 1, null), 5).ToArray();
            plan[1] = new TrackMix(true, 0.5f, null);
            plan[4] = new TrackMix(true, 2, null);
            // Passing a plan makes this trim render, unlike the plain copy above.
            Trimmer.Trim(clip, rendered, 1, 6, null, plan);
            Check.True(Trimmer.ReadClipTracks(rendered).Marked);
            AssertInLine(clip, rendered, 48000, "after a render");
            // Game (track 1) and Voice (track 3) were written at the same level 1. Over the same
            // 30000 samples from sample 40000, their RMS ratio should therefore be Game's 0.5
            // gain, within 0.06.
            var halved = TestAudio.Rms(TestAudio.Timeline(rendered, 1), 40000, 30000)
                         / TestAudio.Rms(TestAudio.Timeline(rendered, 3), 40000, 30000);
            Check.Near(0.5, halved, 0.06, "the rendered Game is half as loud as the copied Voice");

            // The second cut reads the rendered file, so the places written by the render must
            // hold through it.
            Trimmer.Trim(rendered, again, 1, 4);
            Check.True(Trimmer.ReadClipTracks(again).Marked);
            AssertInLine(rendered, again, 48000, "after a second cut");
        });

        // Wherever the marks put the clip's start on the timeline, the tracks of
        // the cut are the tracks of the whole clip there, and in line with Game.
        static void AssertInLine(string whole, string cut, int shift, string when)
        {
            // The track count is taken from the cut, and the whole clip is indexed with the same
            // numbers.
            var count = TestAudio.TrackCount(cut);
            var across = Enumerable.Range(0, count).Select(i => TestAudio.Timeline(whole, i)).ToArray();
            var local = Enumerable.Range(0, count).Select(i => TestAudio.Timeline(cut, i)).ToArray();
            for (var t = 0; t < count; t++)
            {
                // With shift 48000, the whole clip's sample 78000 and the cut's sample 30000 are
                // the same moment, so the best lag between them must be 0.
                var against = TestAudio.BestLag(across[t], shift + 30000, local[t], 30000, 30000, 4);
                Check.Equal(0, against, $"{when}: track {t + 1} against the same moment of the whole clip");
                // Track 1 of the cut is Game, so each track is also compared with Game at the same
                // position; for t = 1 this compares Game with itself.
                var against_game = TestAudio.BestLag(local[1], 30000, local[t], 30000, 30000, 4);
                Check.Equal(0, against_game, $"{when}: track {t + 1} against Game");
            }
        }
    }

    [UnitTest]
    public static void Delta_mode_removes_the_game_from_a_clip_that_was_trimmed_first()
    {
        using var temp = new TempDir();
        var clip = temp.File("four.mp4");
        var first = temp.File("first.mp4");
        var second = temp.File("second.mp4");
        MixRenderTests.OnMta(() =>
        {
            // One source clip, cut twice: first a plain cut, then a cut that subtracts the game.
            SyntheticClip.Write(clip, 10, false, 0.2f, cutAt: 1);
            // The first cut names four tracks, with no plan.
            Trimmer.Trim(clip, first, 1, 9, FourTracks);

            // All audio without the game: the Mix less the Game.
            var removal = MixRenderTests.PlanFor(FourTracks, GameOff, null);
            // The plan's Mix entry sums track 0 at weight 1 and track 1 at -1, i.e. the Mix minus
            // the Game.
            Check.Equal(
                new[] { new MixInput(0, 1), new MixInput(1, -1) },
                removal[0].Sum);

            // The delta is applied to a clip that has already been cut once, so its track places
            // come from the first trim.
            Trimmer.Trim(first, second, 1, 6, FourTracks, removal);
            var cut = TestAudio.Decode(second, 0, true);
            // The 440 Hz tone's amplitude as a share of the 0.2 it was written at; under 3% counts
            // as removed.
            var game = Share(cut, 440, 0.2);
            // Correlates the result's Mix with the first cut's Game track; a low value means the
            // game's noise, not only its tone, was cancelled.
            var noise = TestAudio.Correlation(TestAudio.Timeline(second, 0), TestAudio.Timeline(first, 1), 48000, 96000, 144000);
            Console.WriteLine($"  (the game left in All audio after a cut and a delta: its tone at {game:P1} of what it was, noise correlation {noise:0.000})");
            Check.True(game < 0.03, $"the game's tone is gone (left: {game:P1})");
            Check.True(noise < 0.15, $"and so is its noise (correlation {noise:0.000})");
            // The 880 Hz and 1320 Hz tones must stay at full share, within 0.07.
            Expect(cut, 880, 1, "the mic stays");
            Expect(cut, 1320, 1, "the voice, which has no track of its own, stays");
            Check.True(Trimmer.ReadClipTracks(second).Marked);
        });

        // Measures against level 0.2, the level the clip was written at.
        static void Expect(float[] track, double hz, double share, string what) =>
            Check.Near(share, Share(track, hz, 0.2), 0.07, $"{what}: level of the {hz:0} Hz tone");
    }

    [UnitTest]
    public static void A_clip_trimmed_by_an_older_Clink_is_lined_up_again_before_a_source_is_taken_out_of_it()
    {
        using var temp = new TempDir();
        var truth = temp.File("truth.mp4");
        var old = temp.File("old.mp4");
        var output = temp.File("out.mp4");
        var plain = temp.File("plain.mp4");
        MixRenderTests.OnMta(() =>
        {
            // The reference clip, written with a mark, against which the older-style clip is
            // compared.
            SyntheticClip.Write(truth, 8, false, 0.1f, cutAt: 6);
            // The same content, but with the Mix placed 400 samples off and no mark.
            SyntheticClip.Write(old, 8, false, 0.1f, cutAt: 6,
                offsets: [400, 0, 0, 0], marked: false);               // the Mix 400 samples off, and no mark

            // A marked clip's places are taken as they are, so `Calibrated` stays false.
            var recorded = ClipAlignment.Read(truth);
            Check.True(recorded.Marked, "the recording is marked, so its places are trusted as they are");
            Check.False(recorded.Calibrated, "and not looked at");

            var wasAt = TestAudio.Offsets(old);
            // The clip without a mark is measured against its Mix, so `Calibrated` must be true
            // and `Unlined` empty.
            var lined = ClipAlignment.Read(old);
            Console.WriteLine($"  (older clip: file says {string.Join(", ", wasAt)}; lined up {string.Join(", ", lined.OffsetFrames)}; recorded at {string.Join(", ", recorded.OffsetFrames)})");
            Check.False(lined.Marked, "no mark");
            Check.True(lined.Calibrated, "the sources were checked against the Mix");
            Check.Equal(0, lined.Unlined.Length, "and all of them could be lined up");
            Check.True(lined.Aligned);
            // The Mix offset is kept as the file has it, and Game is moved back to its recorded
            // offset.
            Check.Equal(recorded.OffsetFrames[0], lined.OffsetFrames[0], "the Mix stays where the file has it");
            Check.Equal(recorded.OffsetFrames[1], lined.OffsetFrames[1], "Game is back where it was recorded");
            // Mic is allowed to be one sample off its recorded place.
            Check.Near(recorded.OffsetFrames[2], lined.OffsetFrames[2], 1, "Mic is where it was recorded");

            // The cut that asks for the removed game is the one that had to line
            // the sources up at all; it then writes what it found, and says so.
            Trimmer.Trim(old, output, 1, 5, FourTracks, MixRenderTests.PlanFor(FourTracks, GameOff, null));
            // Output Mix against the reference's Game: a low correlation means the game was
            // cancelled with the right lag.
            var noise = TestAudio.Correlation(TestAudio.Timeline(output, 0), TestAudio.Timeline(truth, 1), 48000, 96000, 144000);
            // The baseline correlation in the reference itself must exceed 0.3, so that the low
            // value after the delta shows a real change.
            var before = TestAudio.Correlation(TestAudio.Timeline(truth, 0), TestAudio.Timeline(truth, 1), 48000, 144000, 144000);
            Console.WriteLine($"  (game noise in the Mix: {before:0.000} before, {noise:0.000} after the delta)");
            Check.True(before > 0.3, $"the game is in the Mix to begin with ({before:0.000})");
            Check.True(noise < 0.15, $"the game's noise is cancelled out (correlation {noise:0.000})");
            Check.True(Trimmer.ReadClipTracks(output).Marked, "the cut writes the places it found, and says so");

            // Without a source taken away, Game keeps its place against the Mix
            // as it was recorded, up to whole frames.
            Trimmer.Trim(old, plain, 1, 5, FourTracks);
            Check.True(Trimmer.ReadClipTracks(plain).Marked);
            var moved = TestAudio.Offsets(plain);
            var apart = moved[1] - moved[0];
            var always = recorded.OffsetFrames[1] - recorded.OffsetFrames[0];
            // Game's distance from the Mix may differ from the recorded one only by whole
            // 1024-sample frames; the same non-negative modulo is used as above.
            Check.Equal(0, ((apart - always) % 1024 + 1024) % 1024, $"Game sits against the Mix as it was recorded, up to whole frames ({apart} against {always})");
        });
    }

    [UnitTest]
    public static void A_source_that_cannot_be_found_in_the_Mix_is_left_out_of_it_and_the_clip_says_why()
    {
        using var temp = new TempDir();
        var old = temp.File("old.mp4");
        var output = temp.File("out.mp4");
        var refused = temp.File("refused.mp4");
        MixRenderTests.OnMta(() =>
        {
            // Only tones, which the search cannot settle.
            SyntheticClip.Write(old, 8, false, 0.2f, cutAt: 1, offsets: [400, 0, 0, 0], marked: false);
            var lined = ClipAlignment.Read(old);
            Console.WriteLine($"  (tones only: unlined tracks {string.Join(", ", lined.Unlined)})");
            Check.False(lined.Marked);
            Check.True(lined.Unlined.Contains(1), "Game could not be lined up");
            Check.False(lined.Aligned, "so nothing is vouched for");

            // A source that could not be lined up is not taken out of the Mix.
            var roles = MixPlan.WithoutTracks(MixPlan.Roles(FourTracks, 4), lined.Unlined);
            Check.Equal(TrackRole.Other, roles[1]);
            // With Game no longer a source, its 0 slider has nothing to subtract, so the Mix entry
            // has a null `Sum` and is copied.
            var plan = MixPlan.Export(roles, [true, true, true, true], GameOff);
            Check.Null(plan[0].Sum, "All audio is copied");
            Trimmer.Trim(old, output, 1, 5, FourTracks, plan);
            // The copied Mix must be the very same encoded frames, a slice of the original's.
            Check.True(TestAudio.IsSlice(TestAudio.Frames(old, 0, true), TestAudio.Frames(output, 0, true)), "the Mix is the very same frames");
            // Game's own track follows its slider of 0; an RMS below 0.002 counts as silent.
            Check.True(TestAudio.Rms(TestAudio.Decode(output, 1, true)) < 0.002, "Game's own track is silent, as its slider said");
            Check.False(Trimmer.ReadClipTracks(output).Marked, "and the cut does not say its places are true");

            // A cut that refuses to act on a removal refuses the whole plan, rather
            // than writing a Mix that is not it - and says what to do about it.
            var raw = MixPlan.Export(MixPlan.Roles(FourTracks, 4), [true, true, true, true], GameOff);
            Check.NotNull(raw[0].Sum, "the unchecked plan subtracts the game");
            var error = Check.Throws<InvalidOperationException>(() => Trimmer.Trim(old, refused, 1, 5, FourTracks, raw));
            Check.Contains(error.Message, "Recorded or trimmed by an older Clink");
            // A refused plan leaves no output file behind.
            Check.False(File.Exists(refused), "nothing was written");
        });
    }

    [UnitTest]
    public static void A_clip_with_all_its_sources_is_rebuilt_whatever_its_places_are()
    {
        using var temp = new TempDir();
        var old = temp.File("old.mp4");
        var output = temp.File("out.mp4");
        MixRenderTests.OnMta(() =>
        {
            // All five names, so the Mix can be rebuilt from its sources rather than by
            // subtraction.
            string[] all = ["Mix", "Game", "Mic", "Voice", "Desktop"];
            // Each source is placed differently from the Mix, and the clip is not marked.
            SyntheticClip.Write(old, 6, true, 0.2f, cutAt: 1, offsets: [400, -300, 150, 0], marked: false);
            var lined = ClipAlignment.Read(old);
            Check.False(lined.Marked);
            // With every source present, no lining up against the Mix is done.
            Check.False(lined.Calibrated, "nothing to check");
            Check.Equal(0, lined.Unlined.Length);

            Trimmer.Trim(old, output, 1, 5, all,
                MixRenderTests.PlanFor(all, [1, 0, 1, 1, 1], null));
            var mix = TestAudio.Decode(output, 0, true);
            Check.True(Share(mix, 440, 0.2) < 0.02, "no game in All audio");
            Expect(mix, 880, 1, "All audio");
            // The output of an unmarked clip stays unmarked.
            Check.False(Trimmer.ReadClipTracks(output).Marked, "the places of an older clip are not vouched for");
        });

        static void Expect(float[] track, double hz, double share, string what) =>
            Check.Near(share, Share(track, hz, 0.2), 0.07, $"{what}: level of the {hz:0} Hz tone");
    }

    [UnitTest]
    public static void The_lag_of_a_source_in_the_Mix_is_found_to_the_sample_and_a_tone_is_refused()
    {
        using var temp = new TempDir();
        var noisy = temp.File("noisy.mp4");
        var tones = temp.File("tones.mp4");
        MixRenderTests.OnMta(() =>
        {
            // A clip with noise in it, which gives the search a single clear peak.
            SyntheticClip.Write(noisy, 8, false, 0.1f, cutAt: 6);
            var starts = TestAudio.Offsets(noisy);
            var mix = TestAudio.StreamOf(noisy, 0);
            // `worst` and `weakest` start above any real value, so the first measurement replaces
            // them; they hold the lowest peak and ratio seen.
            var worst = 1.0;
            var weakest = 999.0;
            foreach (var track in new[] { 1, 2 })
            {
                var stream = TestAudio.StreamOf(noisy, track);
                // Offsets from -9000 to 9000 samples, including ±1 and values that are not whole
                // 1024-sample frames.
                foreach (var off in new[] { -9_000, -1_100, -37, -1, 0, 1, 384, 2487, 9_000 })
                {
                    var measured = TrackAlignment.Measure(noisy, mix, starts[0], stream, starts[track] + off);
                    Check.True(measured.Reliable, $"track {track + 1} placed {off} off is found ({measured.Why})");
                    // A source read `off` samples later than its true start is found at lag
                    // `-off`. For example, off 384 must give lag -384.
                    Check.Equal(-off, measured.Lag, $"track {track + 1} placed {off} samples off");
                    worst = Math.Min(worst, measured.Peak);
                    weakest = Math.Min(weakest, measured.Ratio);
                }
            }
            Console.WriteLine($"  (lags from -9000 to 9000 found to the sample; the weakest peak {worst:0.000}, the least clear {weakest:0.00}x its rival)");

            // Off by more than the search range: no lag is invented to fit.
            var too_far = TrackAlignment.Measure(noisy, mix, starts[0], TestAudio.StreamOf(noisy, 1), starts[1] + 20_000);
            Check.False(too_far.Reliable, "a lag outside the 0.3 s searched is not invented");

            // Sine tones repeat themselves a cycle away, so what matches at one
            // lag matches as well where that cycle comes around: there is no lag
            // that is clear, and a cut that needs one is refused rather than made
            // to guess.
            SyntheticClip.Write(tones, 8, false, 0.2f, cutAt: 1);
            var when = TestAudio.Offsets(tones);
            // Shifted 400 samples, but any lag found would be no clearer than its rivals.
            var ambiguous = TrackAlignment.Measure(tones, TestAudio.StreamOf(tones, 0), when[0], TestAudio.StreamOf(tones, 1), when[1] + 400);
            Console.WriteLine($"  (a pure tone: peak {ambiguous.Peak:0.000}, {ambiguous.Ratio:0.00}x its rival, \"{ambiguous.Why}\")");
            Check.False(ambiguous.Reliable, "a pure tone repeats itself: no lag is clear");
        });
    }

    [UnitTest]
    public static void A_source_with_nothing_in_it_needs_no_lining_up()
    {
        // A silent source matches the Mix at every lag, so it is lined up where
        // its own timestamps put it - and the reason says so.
        using var temp = new TempDir();
        var clip = temp.File("quiet.mp4");
        MixRenderTests.OnMta(() =>
        {
            // Game is written at level 0, so it is silent.
            SyntheticClip.WriteSame(clip, 6, [("Mix", -480, 1), ("Game", 0, 0)], out _, 0, false);
            var starts = TestAudio.Offsets(clip);
            // Both tracks are measured at their own recorded starts.
            var measured = TrackAlignment.Measure(clip, TestAudio.StreamOf(clip, 0), starts[0], TestAudio.StreamOf(clip, 1), starts[1]);
            Check.True(measured.Reliable, "a silent source is lined up trivially");
            // The reason string is "silent", telling this case apart from a match that was found.
            Check.Equal("silent", measured.Why);

            // A silent source does not count as unlined, so the clip is still calibrated.
            var alignment = ClipAlignment.Read(clip);
            Check.True(alignment.Calibrated);
            Check.Equal(0, alignment.Unlined.Length);
        });
    }

    [UnitTest]
    public static void Rendered_frames_are_stamped_at_their_exact_places_however_long_the_render_is()
    {
        // A frame's place, in 100 ns units, is worked out from its number, so
        // the rounding of one frame never adds up over the next.
        Check.Equal(0L, Trimmer.FramePts(0, 0));
        // 1024 / 48000 s is 213333.3 units, truncated to 213333.
        Check.Equal(213333L, Trimmer.FramePts(0, 1));
        // Three frames are exactly 0.064 s, so 640000 with no remainder.
        Check.Equal(640000L, Trimmer.FramePts(0, 3));
        // 1875 × 1024 = 1920000 samples, which is 40 s, so 400000000. Adding 213333 per frame 1875
        // times would give 399999375, 625 units short.
        Check.Equal(400000000L, Trimmer.FramePts(0, 1875));
        // The first argument is a base that is added as it is: 1000000000 + 400000000.
        Check.Equal(1400000000L, Trimmer.FramePts(1000000000, 1875));

        using var temp = new TempDir();
        var clip = temp.File("long.mp4");
        var output = temp.File("out.mp4");
        MixRenderTests.OnMta(() =>
        {
            // Both tracks share the same content, and the clip is long enough to give more than
            // 1900 frames.
            SyntheticClip.WriteSame(clip, 42, [("Mix", 0, 1), ("Game", 0, 1)], out _);
            var plan = new[] { new TrackMix(true, 1, null), new TrackMix(true, 0.5f, null) };
            // Game at gain 0.5 forces a render, so track 1's frames are stamped by the renderer.
            Trimmer.Trim(clip, output, 0, 41, null, plan);
            var stamps = TestAudio.Timestamps(output, 1, exact: true);
            Check.True(stamps.Count > 1900, $"a long render ({stamps.Count} frames)");

            var drift = 0L;
            for (var n = 0; n < stamps.Count; n++)
                drift = Math.Max(drift, Math.Abs(stamps[n] - Trimmer.FramePts(stamps[0], n)));
            Console.WriteLine($"  (the rendered track's {stamps.Count} frames are at most {drift} units (100 ns) off their places)");
            // A drift of up to 2 units is allowed over the whole render.
            Check.True(drift <= 2, $"no drift over {stamps.Count} frames (worst {drift} units)");
        });
    }

    [UnitTest]
    public static void A_packet_stamped_early_or_late_by_under_a_millisecond_follows_the_one_before_it()
    {
        // A source stamps its packets against its own clock, and some land early
        // or late; how many frames are handed out must not change for it.
        using var temp = new TempDir();
        var steady = temp.File("steady.mp4");
        var jittery = temp.File("jittery.mp4");
        MixRenderTests.OnMta(() =>
        {
            (string Name, int Start, float Level)[] track = [("Game", 0, 1)];
            SyntheticClip.WriteSame(steady, 5, track, out _);
            // The extra argument 19 sets how far the jittery clip's packet timestamps stray.
            SyntheticClip.WriteSame(jittery, 5, track, out _, 19);

            var exact = CountFrames(steady);
            var jittered = CountFrames(jittery);
            Console.WriteLine($"  (a steady stream hands out {exact} frames, one whose timestamps jitter {jittered})");
            // Jitter below a millisecond must not make the reader drop or add frames, so both
            // counts must be equal.
            Check.Equal(exact, jittered, "no frame was cut out or put in for the jitter, in either direction");
        });
    }

    [UnitTest]
    public static void The_player_puts_every_track_on_the_timeline_by_its_place_to_the_sample()
    {
        using var temp = new TempDir();
        var clip = temp.File("apart.mp4");
        MixRenderTests.OnMta(() =>
        {
            // Every track placed somewhere different.
            (string Name, int Start, float Level)[] tracks = [
                ("Mix", -480, 1), ("Game", 0, 1), ("Mic", 19, 1), ("Voice", -37, 1), ("Desktop", 1200, 1)];
            SyntheticClip.WriteSame(clip, 4, tracks, out _);
            // Both the offsets and the audio output of the player are checked.
            using var player = new ClipPlayer(clip, 0, true);
            Check.Equal(5, player.TrackCount);
            // The player's offsets must equal the edit-list starts that were written.
            Check.Equal(new long[] { -480, 0, 19, -37, 1200 }, player.TrackOffsets, "the places the file's edit lists give");

            // One track at a time, against the same track read off the timeline:
            // what the player puts out is the file's tone there, to the sample.
            for (var t = 0; t < tracks.Length; t++)
            {
                // Each pass unmutes one track at gain 1 and mutes the rest.
                for (var i = 0; i < tracks.Length; i++) { player.Gain[i] = 1; player.Muted[i] = i != t; }
                // The output is interleaved stereo, so `rendered[i * 2]` is the left channel. The
                // index `48000 + i` below means the render begins at timeline sample 48000.
                var rendered = player.RenderAudio(1, 24000);
                var timeline = TestAudio.Timeline(clip, t);
                var worst = 0.0;
                // Away from the edges of the rendered stretch.
                for (var i = 1000; i < 23000; i++)
                    worst = Math.Max(worst, Math.Abs(rendered[i * 2] - timeline[48000 + i]));
                // A tolerance of 1e-5 allows float rounding only; any shift by a sample would
                // exceed it on a tone.
                Check.True(worst < 1e-5, $"{tracks[t].Name}: what the player plays is the track on the timeline, sample for sample (worst difference {worst})");
            }
        });
    }

    [UnitTest]
    public static void The_preview_of_a_clip_that_was_cut_takes_the_game_out_of_All_audio_like_the_export_does()
    {
        using var temp = new TempDir();
        var clip = temp.File("four.mp4");
        var cut = temp.File("cut.mp4");
        MixRenderTests.OnMta(() =>
        {
            SyntheticClip.Write(clip, 8, false, 0.2f, cutAt: 1);
            // A cut first, so the preview reads the places written by `Trimmer`.
            Trimmer.Trim(clip, cut, 1, 7, FourTracks);
            using var player = new ClipPlayer(cut, 0, true);
            // Game's slider is 0, so the preview gains subtract Game from the Mix and leave the
            // sources themselves silent.
            var gains = MixPlan.PreviewGains(MixPlan.Roles(player.TrackNames, player.TrackCount), [true, true, true, true], GameOff, 0);
            Check.Equal([1f, -1f, 0f, 0f], gains, "the Mix and minus the Game");
            // Tracks with gain 0 are muted as well.
            for (var i = 0; i < gains.Length; i++) { player.Gain[i] = gains[i]; player.Muted[i] = gains[i] == 0; }
            var rendered = player.RenderAudio(1, 144000);
            var left = new float[rendered.Length / 2];
            // The interleaved stereo output is reduced to its left channel.
            for (int i = 0; i < left.Length; i++) left[i] = rendered[i * 2];
            var game = Share(left, 440, 0.2);
            Console.WriteLine($"  (the preview of the cut clip: game at {game:P1}, mic at {Share(left, 880, 0.2):P0}, voice at {Share(left, 1320, 0.2):P0})");
            Check.True(game < 0.03, $"the game is gone from the preview ({game:P1})");
            Expect(left, 880, 1, "preview");
            Expect(left, 1320, 1, "preview");
        });

        static void Expect(float[] track, double hz, double share, string what) =>
            Check.Near(share, Share(track, hz, 0.2), 0.07, $"{what}: level of the {hz:0} Hz tone");
    }

    [UnitTest]
    public static void A_Mix_put_together_from_its_sources_follows_the_soft_knee_of_the_recording()
    {
        using var temp = new TempDir();
        var clip = temp.File("loud.mp4");
        var output = temp.File("out.mp4");
        MixRenderTests.OnMta(() =>
        {
            // A full-scale square wave, and the Mix put together from the
            // sources the way a render would.
            string[] all = ["Mix", "Game", "Mic", "Voice", "Desktop"];
            // A full-scale square wave for track index 0 with a period of 109 samples: 55 at +1,
            // then 54 at -1. Every other track is silent.
            SyntheticClip.Write(clip, 6, true, 1f, cutAt: 0, tone: (track, n) => track == 0 ? (n % 109 < 55 ? 1f : -1f) : 0f);
            var plan = MixRenderTests.PlanFor(all, [1, 1, 1, 1, 1], null);
            // The Mix entry is rebuilt as the sum of tracks 1, 2 and 3 at weight 1.
            plan[0] = new TrackMix(true, 1, [new MixInput(1, 1), new MixInput(2, 1), new MixInput(3, 1)]);
            Trimmer.Trim(clip, output, 1, 5, all, plan);
            // `game` is the RMS of the input clip's track 0, `recorded` that of the output's track
            // 0, and `wants` that of the input's track 1.
            var game = TestAudio.Rms(TestAudio.Timeline(clip, 0), 96000, 96000);
            var recorded = TestAudio.Rms(TestAudio.Timeline(output, 0), 48000, 96000);
            var wants = TestAudio.Rms(TestAudio.Timeline(clip, 1), 96000, 96000);
            Console.WriteLine($"  (RMS of the square wave: Game {wants:0.000}, recorded Mix {game:0.000}, rebuilt Mix {recorded:0.000}; the plain clip would give about {Math.Min(wants, 1):0.000})");
            // The clip's track 0 must be at least 0.02 below its track 1.
            Check.True(game < wants - 0.02, $"the recorded Mix is limited by the knee ({game:0.000} against {wants:0.000})");
            // The rebuilt output track 0 must be within 0.02 of the clip's track 0.
            Check.Near(game, recorded, 0.02, "the rebuilt Mix has the recorded one's loud peaks");
        });
    }

    [UnitTest]
    public static void The_preview_limits_a_mix_of_sources_with_the_knee_and_one_track_with_the_plain_clip()
    {
        using var temp = new TempDir();
        var clip = temp.File("loud.mp4");
        MixRenderTests.OnMta(() =>
        {
            // The same kind of full-scale square wave, played back instead of exported.
            SyntheticClip.Write(clip, 4, true, 1f, cutAt: 0, tone: (track, n) => track == 0 ? (n % 109 < 55 ? 1f : -1f) : 0f);
            using var player = new ClipPlayer(clip, 0, true);
            // Only track 1 is heard, at gain 1.
            for (var t = 0; t < player.TrackCount; t++) { player.Gain[t] = 1; player.Muted[t] = t != 1; }
            var game = TestAudio.Timeline(clip, 1);
            var differ = 0.0;

            // With the soft knee on, the preview limits the way the recording
            // did; with it off, the plain clip does.
            foreach (var soft in new[] { false, true })
            {
                player.SoftKnee = soft;
                var rendered = player.RenderAudio(1, 24000);
                var worst = 0.0;
                for (var i = 1000; i < 23000; i++)
                {
                    var value = game[48000 + i];
                    // The plain clip divides by the larger of 1 and |value|, so 1.5 becomes 1 and
                    // 0.7 stays 0.7.
                    var expected = soft ? AudioTrack.SoftKnee(value) : value / MathF.Max(1, MathF.Abs(value));
                    worst = Math.Max(worst, Math.Abs(rendered[i * 2] - expected));
                    // `differ` is the largest gap between the two curves on this sound.
                    differ = Math.Max(differ, Math.Abs(AudioTrack.SoftKnee(value) - value / MathF.Max(1, MathF.Abs(value))));
                }
                Check.True(worst < 1e-5, $"{(soft ? "the recording's soft knee" : "the plain clip")} is what limits the preview (worst difference {worst})");
            }
            // Unless the curves differ by more than 0.03 somewhere, both passes above could pass
            // with either curve.
            Check.True(differ > 0.03, $"the two curves differ on this sound, so the check means something ({differ:0.000})");
        });
    }

    /// <summary>
    /// Track names for the four-track clips.
    /// </summary>
    private static readonly string[] FourTracks = ["Mix", "Game", "Mic", "Desktop"];
    /// <summary>
    /// Sliders for those four tracks: every track at 1 except Game, at index 1, which is 0.
    /// </summary>
    private static readonly float[] GameOff = [1, 0, 1, 1];

    /// <summary>
    /// Counts what the reader returns for stream 0 of the file; it is used to compare a steady clip
    /// with a jittery one.
    /// </summary>
    internal static long CountFrames(string path)
    {
        // Every frame the reader hands out for the first track, counted.
        using var reader = new Trimmer.PcmTrackReader(path, TestAudio.StreamOf(path, 0), 0, 0, 4_800_000);
        // The reader is drained in blocks of 2048 floats.
        var block = new float[2048];
        long frames = 0;
        int read;
        while ((read = reader.ReadBlock(block)) > 0) frames += read;
        return frames;
    }
}
