using Clink.Engine;

namespace Clink.Tests;

/// <summary>
/// <see cref="MixPlan"/> is the decision behind both exports: whether the Mix is copied or rendered,
/// what each track is worth in it, and what the preview plays for a given Listen state. These tests
/// pin that decision down without any audio.
/// </summary>
internal static class MixPlanTests
{
    private static readonly string[] FiveTracks = ["Mix", "Game", "Mic", "Voice", "Desktop"];

    private static TrackRole[] Roles(params string[] names) => MixPlan.Roles(names, names.Length);

    private static bool[] All(int n, bool value = true) => [.. Enumerable.Repeat(value, n)];

    private static float[] Gains(params float[] g) => g;

    /*************************************************************
     * 1. Roles come from names, and an unusable file has none.
     *************************************************************/

    /// <summary>Clink's own file names its tracks; that is the whole basis of the Mix mode.</summary>
    [UnitTest]
    public static void Roles_come_from_the_names_of_a_Clink_file()
    {
        Check.Equal(
            new[]
            {
                TrackRole.Mix, TrackRole.Game, TrackRole.Mic, TrackRole.Voice, TrackRole.Desktop,
            },
            Roles(FiveTracks));

        // A file can hold fewer tracks (only two sources were used); what is there is what has a
        // role, in order.
        Check.Equal(
            new[] { TrackRole.Mix, TrackRole.Game, TrackRole.Desktop },
            Roles("Mix", "Game", "Desktop"));
        Check.Equal(new[] { TrackRole.Mix }, Roles("Mix"));

        // A null list of names with a count of zero gives an empty role array, not an exception.
        Check.Equal(0, MixPlan.Roles(null, 0).Length);
    }

    /// <summary>
    /// Anything that is not one of those names — OBS' "All audio", another app's file — has no role,
    /// and a file with none cannot be remixed at all. Per track, so a joint mix is not misattributed.
    /// </summary>
    [UnitTest]
    public static void A_file_without_usable_names_has_no_roles_and_no_remix()
    {
        // It has the tracks; they just cannot be identified.
        Check.Equal(
            new[] { TrackRole.Other, TrackRole.Other, TrackRole.Other },
            MixPlan.Roles(null, 3));

        // Names are only trusted when there is one per track.
        Check.Equal(
            new[] { TrackRole.Other, TrackRole.Other },
            MixPlan.Roles(FiveTracks, 2), "names that do not match the track count are not trusted");

        var roles = Roles("All audio", "Game", "Mic");
        Check.Equal(TrackRole.Other, roles[0]);
        Check.False(MixPlan.CanRemix(roles));
        Check.False(MixPlan.CanRebuild(roles));
        // With no names every track is Other, so a five-track file without names cannot be
        // remixed.
        Check.False(MixPlan.CanRemix(MixPlan.Roles(null, 5)));
    }

    /// <summary>
    /// The Mix keeps its place (the first track) and a name counts once — duplicates and a Mix that
    /// is not first are not a Mix.
    /// </summary>
    [UnitTest]
    public static void The_Mix_is_only_the_first_track_and_a_name_counts_once()
    {
        var roles = Roles("Game", "Mix", "Mic");
        Check.Equal(
            new[] { TrackRole.Game, TrackRole.Other, TrackRole.Mic }, roles,
            "a Mix that is not first is a stranger");
        Check.False(MixPlan.CanRemix(roles));

        Check.Equal(
            new[] { TrackRole.Mix, TrackRole.Game, TrackRole.Other },
            Roles("Mix", "Game", "Game"), "the second Game stands alone");

        Check.Equal(
            new[] { TrackRole.Mix, TrackRole.Other }, Roles("Mix", "mic"),
            "names are exact");
    }

    /*************************************************************
     * 2. When the Mix can be remixed and when it can be rebuilt.
     *************************************************************/

    /// <summary>
    /// A normal Clink file — the Mix plus at least one source — can be remixed, and with all three
    /// sources rebuilt. Anything less has nothing that can feed the Mix.
    /// </summary>
    [UnitTest]
    public static void A_Mix_with_a_source_can_be_remixed_and_with_all_three_rebuilt()
    {
        Check.True(MixPlan.CanRemix(Roles(FiveTracks)));
        Check.True(MixPlan.CanRebuild(Roles(FiveTracks)));

        Check.True(MixPlan.CanRemix(Roles("Mix", "Game", "Mic")));
        Check.False(MixPlan.CanRebuild(Roles("Mix", "Game", "Mic")));

        Check.True(MixPlan.CanRemix(Roles("Mix", "Desktop", "Voice")), "one source is enough");
        // Desktop does not count as a source, so a Mix plus Desktop alone cannot be remixed.
        Check.False(MixPlan.CanRemix(Roles("Mix", "Desktop")), "Desktop never feeds the Mix");
        Check.False(MixPlan.CanRemix(Roles("Mix")));
        // Rebuilding needs all of Game, Mic and Voice. Desktop does not make up for a missing one.
        Check.False(MixPlan.CanRebuild(Roles("Mix", "Game", "Mic", "Desktop")));

        // And which sources are absent, so that the window can say which ones cannot be turned up.
        Check.Equal(
            new[] { TrackRole.Voice }, MixPlan.MissingSources(Roles("Mix", "Game", "Mic", "Desktop")));
        Check.Equal(
            new[] { TrackRole.Game, TrackRole.Mic }, MixPlan.MissingSources(Roles("Mix", "Voice")));
        Check.Equal(0, MixPlan.MissingSources(Roles(FiveTracks)).Length);
        Check.Equal(
            0, MixPlan.MissingSources(Roles("Mix", "Desktop")).Length,
            "nothing to say when no source can be changed");

        // Which tracks feed the Mix at all, from the role list alone.
        var roles = Roles(FiveTracks);
        Check.Equal(
            new[] { false, true, true, true, false },
            Enumerable.Range(0, 5).Select(i => MixPlan.FeedsMix(roles, i)).ToArray());
    }

    /*************************************************************
     * 3. Rebuild mode: the sources are reproduced and rendered once.
     *************************************************************/

    /// <summary>
    /// The heart of it: Game, Mic and Voice are played at their volume, and the Mix becomes the
    /// render of those sources at the Mix's own volume — so a change to any of the four moves what
    /// is heard, and Desktop, which never fed it, is left out of the Mix.
    /// </summary>
    [UnitTest]
    public static void Rebuild_mode_plays_the_sources_at_their_volume_and_renders_the_mix_from_them()
    {
        var roles = Roles(FiveTracks);
        var listen = All(5);
        var gain = Gains(1f, 0.5f, 1f, 1f, 1f);

        // Rebuild mode: the Mix track is silenced and its sources play at volume × master (1
        // here). Desktop is 0 because it never feeds the Mix.
        Check.Equal(new[] { 0f, 0.5f, 1f, 1f, 0f }, MixPlan.PreviewGains(roles, listen, gain, 0));

        var mixes = MixPlan.Export(roles, listen, gain);
        Check.Equal(5, mixes.Length);

        // The Mix is the only one rendered: the sources at their volume, under its volume, Desktop
        // left out.
        Check.True(mixes[0].Include);
        Check.Equal(1f, mixes[0].Gain, "the master is the Mix's own volume");
        // Only sources whose volume is not zero appear in the sum, in track order, each at its own
        // volume.
        Check.Equal(
            new[] { new MixInput(1, 0.5f), new MixInput(2, 1f), new MixInput(3, 1f) },
            mixes[0].Sum);

        // And everything else is copied or scaled on its own, at its volume.
        for (var i = 1; i < 5; i++)
        {
            Check.Null(mixes[i].Sum, $"track {i} is copied or scaled on its own");
            Check.Equal(gain[i], mixes[i].Gain);
            Check.True(mixes[i].Include);
        }
    }

    /// <summary>
    /// The Mix's volume is its master in this mode (already decided for the preview), on top of the
    /// part its sources keep — they each have their own volume too, and turning the Mix as a whole
    /// down is not instead of turning a source down.
    /// </summary>
    [UnitTest]
    public static void Rebuild_mode_applies_the_mix_volume_as_the_master()
    {
        var roles = Roles(FiveTracks);
        var gain = Gains(0.5f, 0.5f, 1f, 2f, 1f);

        // Each source is multiplied by the Mix's master 0.5: Game 0.5 × 0.5 = 0.25, Mic 1 × 0.5 =
        // 0.5, Voice 2 × 0.5 = 1. The Mix track itself is silent because it is rebuilt rather than
        // played.
        Check.Equal(
            new[] { 0f, 0.25f, 0.5f, 1f, 0f },
            MixPlan.PreviewGains(roles, All(5), gain, 0));

        var mixes = MixPlan.Export(roles, All(5), gain);
        Check.Equal(.5f, mixes[0].Gain);
        // The sum keeps each source's own volume, unmultiplied, so the 0.5 master from
        // mixes[0].Gain is applied only once.
        Check.Equal(
            new[] { new MixInput(1, 0.5f), new MixInput(2, 1f), new MixInput(3, 2f) },
            mixes[0].Sum);
    }

    /// <summary>
    /// A source turned to 0% drops out of the render — and with all four at 0 the Mix is still
    /// rendered, as a silent track of its name, so a file with nothing in it was one the user asked
    /// for. And the preview agrees.
    /// </summary>
    [UnitTest]
    public static void A_source_at_zero_drops_out_and_all_at_zero_is_a_silent_mix()
    {
        var roles = Roles(FiveTracks);

        var mixes = MixPlan.Export(roles, All(5), Gains(1f, 0f, 1f, 1f, 1f));
        Check.Equal(
            new[] { new MixInput(2, 1f), new MixInput(3, 1f) }, mixes[0].Sum);

        var none = MixPlan.Export(roles, All(5), Gains(1f, 0f, 0f, 0f, 1f));
        Check.NotNull(none[0].Sum, "a Mix of nothing is still rendered (as silence), not copied");
        // An empty array, as opposed to null, means rendering silence. Null means the track is
        // copied.
        Check.Equal(0, none[0].Sum.Length);

        Check.Equal(new[] { 0f, 0f, 0f, 0f, 0f }, MixPlan.PreviewGains(roles, All(5), Gains(1f, 0f, 0f, 0f, 1f), 0));
    }

    /*************************************************************
     * 4. Delta mode: the saved file kept as it is, the difference added.
     *************************************************************/

    /// <summary>
    /// Turning Game to 0 means its track is worth -1 in the Mix: it is subtracted, which cancels
    /// what it added, while the Mic is left alone. Mic over 100% would be a plain positive addition.
    /// </summary>
    [UnitTest]
    public static void Delta_mode_subtracts_a_source_that_was_turned_down()
    {
        var roles = Roles("Mix", "Game", "Mic");

        Check.Equal(
            new[] { 1f, -1f, 0f }, MixPlan.PreviewGains(roles, All(3), Gains(1f, 0f, 1f), 0));

        // The Mix itself at 100%, Game at -100%, Mic untouched; the master is the Mix's own volume.
        var mixes = MixPlan.Export(roles, All(3), Gains(1f, 0f, 1f));
        Check.Equal(
            new[] { new MixInput(0, 1f), new MixInput(1, -1f) }, mixes[0].Sum,
            "the mix itself and Game taken out again; Mic at 100% adds nothing");
        Check.Equal(1f, mixes[0].Gain);
    }

    /// <summary>
    /// Above 100% is a plain addition, and the whole is scaled by the Mix's volume as the master.
    /// </summary>
    [UnitTest]
    public static void Delta_mode_can_turn_a_source_up_and_scales_by_the_master()
    {
        var roles = Roles("Mix", "Game", "Mic", "Desktop");
        var gain = Gains(0.5f, 1.5f, 0.5f, 1f);

        var preview = MixPlan.PreviewGains(roles, All(4), gain, 0);
        Check.Near(0.5, preview[0]);
        // Gain 1.5 with the master 0.5 is a delta of +0.5 on Game, scaled by the master 0.5: (1.5
        // - 1) × 0.5 = 0.25.
        Check.Near(0.25, preview[1]);
        // Mic at 0.5 is a delta of -0.5, which the master 0.5 halves to -0.25. The Mix itself
        // plays at the master, 0.5.
        Check.Near(-0.25, preview[2]);
        Check.Near(0, preview[3]);

        var mixes = MixPlan.Export(roles, All(4), gain);
        Check.Equal(0.5f, mixes[0].Gain);
        Check.Equal(3, mixes[0].Sum!.Length);
        Check.Equal(new MixInput(0, 1f), mixes[0].Sum[0]);
        Check.Equal(1, mixes[0].Sum[1].Track);
        // The export holds the unscaled delta, 1.5 - 1 = 0.5. The master is applied once, through
        // mixes[0].Gain, so scaling it here as well would halve the result twice.
        Check.Near(0.5, mixes[0].Sum[1].Gain);
        Check.Equal(2, mixes[0].Sum[2].Track);
        // Mic at 0.5 gives a delta of 0.5 - 1 = -0.5. Desktop is absent from the sum because it
        // never fed the Mix.
        Check.Near(-0.5, mixes[0].Sum[2].Gain);
    }

    /*************************************************************
     * 5. Nothing changed: the file is copied, not rendered.
     *************************************************************/

    /// <summary>
    /// Every source at 100% — even a nearly-equal volume — is still the baked Mix, so the Mix is
    /// copied straight from the file and no audio is rendered.
    /// </summary>
    [UnitTest]
    public static void With_every_source_at_100_percent_the_baked_mix_is_used_as_it_is()
    {
        var roles = Roles(FiveTracks);

        foreach (var mixes in new[]
        {
            MixPlan.Export(roles, All(5), Gains(1f, 1f, 1f, 1f, 1f)),
            MixPlan.Export(Roles("Mix", "Game", "Mic"), All(3), Gains(1f, 1f, 1f)),
        })
        {
            foreach (var mix in mixes)
            {
                Check.Null(mix.Sum, "no rendering: the Mix is copied untouched");
            }
        }

        // The preview plays the Mix as the file holds it, and the Mix's own volume scales it
        // without anything being rebuilt.
        Check.Equal(
            new[] { 1f, 0f, 0f, 0f, 0f },
            MixPlan.PreviewGains(roles, All(5), Gains(1f, 1f, 1f, 1f, 1f), 0),
            "the preview plays the file's own All audio");
        var baked = MixPlan.Export(roles, All(5), Gains(1.5f, 1f, 1f, 1f, 1f));
        Check.Null(baked[0].Sum);
        // Even without rendering, the Mix's own volume of 1.5 still applies when it is copied.
        Check.Equal(1.5f, baked[0].Gain);
        Check.Equal(new[] { 1.5f, 0f, 0f, 0f, 0f }, MixPlan.PreviewGains(roles, All(5), Gains(1.5f, 1f, 1f, 1f, 1f), 0));

        // A volume within 0.1% of 100% is not different enough to rebuild for.
        Check.Null(
            MixPlan.Export(roles, All(5), Gains(1f, 0.9996f, 1f, 1.0004f, 1f))[0].Sum);
    }

    /*************************************************************
     * 6. Listen: one track at a time, everything else off.
     *************************************************************/

    /// <summary>
    /// Listening to any other track plays that track alone at its own volume, however the Mix and
    /// the other sources are set.
    /// </summary>
    [UnitTest]
    public static void Listening_to_any_other_track_plays_that_track_at_its_own_volume()
    {
        var roles = Roles(FiveTracks);
        var gain = Gains(1f, 0.5f, 1f, 1f, 0.8f);

        // Each track on its own, from the file's own volume — the listened track is not the Mix,
        // even when it is a source that feeds it.
        Check.Equal(new[] { 0f, 0.5f, 0f, 0f, 0f }, MixPlan.PreviewGains(roles, All(5), gain, 1));
        Check.Equal(new[] { 0f, 0f, 0f, 0f, 0.8f }, MixPlan.PreviewGains(roles, All(5), gain, 4));

        // Mic on its own is its track from the file at its own volume.
        Check.Equal(new[] { 0f, 0f, 1f, 0f, 0f }, MixPlan.PreviewGains(roles, All(5), gain, 2));
    }

    /// <summary>
    /// A track that has no audio of its own cannot be listened to on its own; a request for a track
    /// that is not there is not one that does anything.
    /// </summary>
    [UnitTest]
    public static void A_track_that_is_not_in_the_file_cannot_be_listened_to()
    {
        var roles = Roles(FiveTracks);
        var gain = Gains(1f, 0.5f, 1f, 1f, 1f);
        var included = new[] { true, false, true, true, true };

        // Listening to an unticked track plays nothing at all, rather than falling back to the
        // Mix.
        Check.Equal(new float[5], MixPlan.PreviewGains(roles, included, gain, 1));

        // A Mix that is not ticked is not played either, nor is a track number out of range.
        var noMix = new[] { false, true, true, true, true };
        Check.Equal(new float[5], MixPlan.PreviewGains(roles, noMix, gain, 0));
        // Indexes outside 0..4, whether negative or too large, give silence and do not throw.
        Check.Equal(new float[5], MixPlan.PreviewGains(roles, All(5), gain, -1));
        Check.Equal(new float[5], MixPlan.PreviewGains(roles, All(5), gain, 9));
    }

    /*************************************************************
     * 7. A source that is not saved on its own still rebuilds the Mix.
     *************************************************************/

    /// <summary>
    /// Game may not be one of the checked tracks — its untouched source still feeds the Mix, and
    /// changing its volume should still change what is heard, and be heard when the file is
    /// rebuilt. Written into the file it is not there (the checkbox decides that), but it is still
    /// taken out of All audio.
    /// </summary>
    [UnitTest]
    public static void A_source_that_is_not_saved_on_its_own_still_shapes_All_audio()
    {
        var roles = Roles(FiveTracks);
        var gain = Gains(1f, 0f, 1f, 1f, 1f);
        var listen = new[] { true, false, true, true, true }; // Game off

        // A source that is not ticked is still mixed at its own volume, 0 for Game here. Ticking
        // decides only whether its own track is written.
        Check.Equal(new[] { 0f, 0f, 1f, 1f, 0f }, MixPlan.PreviewGains(roles, listen, gain, 0));

        var mixes = MixPlan.Export(roles, listen, gain);
        Check.False(mixes[1].Include, "Game's own track is dropped from the file");
        Check.Equal(
            new[] { new MixInput(2, 1f), new MixInput(3, 1f) }, mixes[0].Sum,
            "but it was taken out of All audio");

        // With the Mix itself unticked it is left out of the file and not rendered.
        var empty = MixPlan.Export(roles, [false, true, true, true, true], Gains(1f, .5f, 1f, 1f, 1f));
        Check.False(empty[0].Include);
        // An unticked Mix is neither written nor rendered, even though Game at 0.5 would otherwise
        // call for a rebuild.
        Check.Null(empty[0].Sum);
    }

    /*************************************************************
     * 8. The headless trim reads a volume in either of its two spellings.
     *************************************************************/

    /// <summary>
    /// The headless trim gives each track a volume, by name; it is read as a factor (Mic=0.5) or a
    /// percentage (Voice=150%), nothing else. Garbage has to fail loudly — a typo must not quietly
    /// export at full volume.
    /// </summary>
    [UnitTest]
    public static void The_headless_trim_reads_a_volume_as_a_factor_or_a_percentage()
    {
        Check.Equal(("Game", 0f), TrimCli.ParseGain("Game=0"));
        Check.Equal(("Mic", .5f), TrimCli.ParseGain("Mic=0.5"));
        Check.Equal(("Voice", 1.5f), TrimCli.ParseGain("Voice=150%"));
        // Whitespace around the name, the number and the percent sign is trimmed, so " 25 % "
        // reads as 0.25.
        Check.Equal(("Mix", .25f), TrimCli.ParseGain(" Mix = 25 % "));

        // These must fail: no '=', an empty value, an empty name, a non-number, a negative value,
        // and a bare '%'.
        string[] @throws = ["Game", "Game=", "=1", "Game=loud", "Game=-1", "Game=%"];
        for (var i = 0; i < @throws.Length; i++)
        {
            var bad = @throws[i];
            // bad is copied per iteration so that each lambda captures its own string.
            Check.Throws<ArgumentException>(() => TrimCli.ParseGain(bad), bad);
        }
    }

    /// <summary>
    /// Without roles every track keeps the volume it has and is exported only when ticked, and the
    /// preview plays the first track.
    /// </summary>
    [UnitTest]
    public static void Without_roles_every_track_is_exported_as_ticked_at_its_own_volume()
    {
        var roles = MixPlan.Roles(null, 3);

        var mixes = MixPlan.Export(roles, [true, false, true], Gains(1f, .5f, 2f));

        Check.Equal(
            [
                new TrackMix(Include: true, Gain: 1f, Sum: null),
                new TrackMix(Include: false, Gain: .5f, Sum: null),
                new TrackMix(Include: true, Gain: 2f, Sum: null),
            ],
            mixes);

        Check.Equal(
            new[] { .7f, 0f, 0f },
            MixPlan.PreviewGains(roles, All(3), Gains(.7f, .5f, 2f), 0));

        // A file with no tracks exports an empty plan instead of throwing.
        Check.Equal(0, MixPlan.Export(MixPlan.Roles(null, 0), [], []).Length);
    }
}
