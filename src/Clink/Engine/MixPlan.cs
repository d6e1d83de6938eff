namespace Clink.Engine;

// How the audio tracks of a clip are previewed and exported. A first track named
// Mix can be rebuilt from its Game, Mic and Voice source tracks when all three are
// there; with fewer sources, each moved source is layered on top of the mix as the
// change from its original level.
internal static class MixPlan
{
    /// <summary>
    /// Gains within 0.001 of each other count as equal, so a fader a hair off 1 is not treated as
    /// moved.
    /// </summary>
    private const float Eps = 0.001f;

    // The role of each track by its name; without a name for every track, all are Other.
    public static TrackRole[] Roles(string[] names, int count)
    {
        var roles = new TrackRole[Math.Max(0, count)];
        Array.Fill(roles, TrackRole.Other);
        // A null array or one whose count differs gives no names to match, so every role stays
        // Other.
        if (names == null || names.Length != roles.Length)
            return roles;

        // Only the first track of each name gets its role.
        bool game = false, mic = false, voice = false, desktop = false;
        for (int i = 0; i < roles.Length; i++)
        {
            string name = names[i] ?? "";
            // Mix is only recognised at index 0, and a later track named Mix stays Other.
            if (i == 0 && name == "Mix")
                roles[i] = TrackRole.Mix;
            else if (name == "Game" && !game) { roles[i] = TrackRole.Game; game = true; }
            else if (name == "Mic" && !mic) { roles[i] = TrackRole.Mic; mic = true; }
            else if (name == "Voice" && !voice) { roles[i] = TrackRole.Voice; voice = true; }
            else if (name == "Desktop" && !desktop) { roles[i] = TrackRole.Desktop; desktop = true; }
        }
        return roles;
    }

    // A Mix first track with at least one source track for it to be a mix of.
    public static bool CanRemix(TrackRole[] r) => r.Length > 1 && r[0] == TrackRole.Mix && Sources(r).Count > 0;

    // All three sources under the mix, so it can be rebuilt from them.
    public static bool CanRebuild(TrackRole[] r) => r.Length > 3 && r[0] == TrackRole.Mix && Sources(r).Count == 3;

    // The source roles the file lacks, when it can be remixed at all.
    public static TrackRole[] MissingSources(TrackRole[] r)
    {
        if (!CanRemix(r))
            return Array.Empty<TrackRole>();
        return new[] { TrackRole.Game, TrackRole.Mic, TrackRole.Voice }.Where(role => Array.IndexOf(r, role) < 0).ToArray();
    }

    // Whether the track is a source of a mix that can be remixed.
    public static bool FeedsMix(TrackRole[] r, int index) =>
        index > 0 && index < r.Length && r[index] is TrackRole.Game or TrackRole.Mic or TrackRole.Voice && CanRemix(r);

    // The roles with the given source tracks turned into plain tracks.
    public static TrackRole[] WithoutTracks(TrackRole[] r, IEnumerable<int> indexes)
    {
        var next = (TrackRole[])r.Clone();
        foreach (int i in indexes)
            if (i > 0 && i < next.Length && next[i] is TrackRole.Game or TrackRole.Mic or TrackRole.Voice)
                next[i] = TrackRole.Other;
        return next;
    }

    // Whether the track listened to is the mix with a moved source, so the preview
    // has to remix it.
    public static bool PreviewIsRemix(TrackRole[] r, bool[] include, float[] gain, int listen) =>
        listen >= 0 && listen < r.Length && Included(include, listen) && r[listen] == TrackRole.Mix &&
        CanRemix(r) && !Untouched(Sources(r), gain);

    // Per track, the gain to play it at while one track is listened to:
    //   a plain track               that track alone, at its own gain
    //   the mix, no source moved    the mix alone
    //   the mix, rebuildable        the sources, each at mix * its gain
    //   the mix, otherwise          the mix, plus each source at mix * (gain - 1)
    public static float[] PreviewGains(TrackRole[] r, bool[] include, float[] gain, int listen)
    {
        var g = new float[r.Length];
        if (listen < 0 || listen >= r.Length || !Included(include, listen))
            return g;

        // A Mix with no sources, or any other role, is played alone at its own gain.
        if (r[listen] != TrackRole.Mix || !CanRemix(r))
        {
            // Not a mix, or nothing for it to be a mix of - a plain track.
            g[listen] = Gain(gain, listen);
            return g;
        }

        float mix = Gain(gain, 0);
        var sources = Sources(r);
        if (Untouched(sources, gain))
            g[0] = mix; // no source moved - the mix as it is
        else if (CanRebuild(r))
        {
            // The mix rebuilt from its sources.
            foreach (int t in sources)
                g[t] = mix * Gain(gain, t);
        }
        else
        {
            // The mix as it is, with each source's change from 1 added on top.
            g[0] = mix;
            foreach (int t in sources)
                g[t] = mix * (Gain(gain, t) - 1);
        }
        return g;
    }

    // One entry per track, in the shape the encoders take. A remixed first track
    // carries the inputs it is made of; every other track keeps its own gain.
    public static TrackMix[] Export(TrackRole[] r, bool[] include, float[] gain)
    {
        var tracks = new TrackMix[r.Length];
        for (int i = 0; i < r.Length; i++)
            tracks[i] = new TrackMix(Included(include, i), Gain(gain, i), null);
        // When the mix is excluded or cannot be remixed, every track is exported at its own gain
        // with no inputs.
        if (!CanRemix(r) || !tracks[0].Include)
            return tracks;

        var sources = Sources(r);
        if (Untouched(sources, gain))
            return tracks; // no source moved - the mix is kept as it is

        var mix = new List<MixInput>();
        if (CanRebuild(r))
        {
            // Rebuilt from the sources that are not silenced.
            foreach (int j in sources)
                if (Math.Abs(Gain(gain, j)) >= Eps)
                    mix.Add(new MixInput(j, Gain(gain, j)));
        }
        else
        {
            // The original mix, plus each moved source's change from 1.
            mix.Add(new MixInput(0, 1));
            foreach (int j in sources)
            {
                float offset = Gain(gain, j) - 1;
                if (Math.Abs(offset) >= Eps)
                    mix.Add(new MixInput(j, offset));
            }
        }
        // A remixed mix track is always included, since the early return already handled the
        // excluded case.
        tracks[0] = new TrackMix(true, Gain(gain, 0), mix.ToArray());
        return tracks;
    }

    // The indexes of the Game, Mic and Voice tracks under a Mix first track.
    private static List<int> Sources(TrackRole[] r)
    {
        var sources = new List<int>(3);
        if (r.Length == 0 || r[0] != TrackRole.Mix)
            return sources;
        for (int i = 1; i < r.Length; i++)
            if (r[i] is TrackRole.Game or TrackRole.Mic or TrackRole.Voice)
                sources.Add(i);
        return sources;
    }

    // No source was moved away from 1.
    private static bool Untouched(List<int> sources, float[] gain)
    {
        foreach (int i in sources)
            if (Math.Abs(Gain(gain, i) - 1) >= Eps)
                return false;
        return true;
    }

    /// <summary>
    /// A missing array or an index past its end counts as included at gain 1, so short arrays
    /// default every track they do not cover.
    /// </summary>
    private static bool Included(bool[] include, int i) => include == null || i >= include.Length || include[i];
    private static float Gain(float[] gain, int i) => gain == null || i >= gain.Length ? 1f : gain[i];
}
