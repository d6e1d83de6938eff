using Clink.Engine;

namespace Clink.Services;

/// <summary>
/// Preset model for Basic mode (Light / Balanced / High /
/// Custom). Each named preset maps to a (resolution, fps, bitrate)
/// triple — we serialize the triple, never the name, so a preset
/// detected by eye ("does it look like 'High'?") and a preset re-detected
/// after a config round-trip always agree.
///
/// Defaults mirror the decisions taken on the setup screen: 1080p/60/20
/// Mbps balanced, with 720p30 light and 1440p60 high as the other two
/// points on the same scale. Anything else shows as Custom.
/// </summary>
internal static class SetupPresets
{
    public const QualityPreset DefaultQuality = QualityPreset.Balanced;

    /// <summary>Default replay-buffer window, shown as "45 s".</summary>
    public const int DefaultReplaySeconds = 45;

    /// <summary>The selectable replay preset windows, in seconds (30 s .. 5 min).</summary>
    public static readonly IReadOnlyList<int> ReplayChoices = new[] { 30, 45, 60, 120, 300 };

    /// <summary>
    /// The bitrate drop-down's own choices: a rough ladder from a light
    /// stream to a lossless-ish one, so every default point below is
    /// itself a selectable choice. Whatever the saved config has beyond
    /// this list gets appended when it's loaded — nothing migrates.
    /// </summary>
    public static readonly IReadOnlyList<int> BitrateChoices = new[]
    {
        4, 6, 8, 10, 12, 14, 16, 20, 25, 30, 40, 50, 60, 80, 100,
    };

    /// <summary>The triple this preset maps to, or null for Custom.</summary>
    public static (string Resolution, int Fps, int BitrateMbps)? ValuesOf(QualityPreset preset) =>
        preset switch
        {
            QualityPreset.Light    => ("720p",  30,  8),
            QualityPreset.Balanced => ("1080p", 60, 20),
            QualityPreset.High     => ("1440p", 60, 40),
            _                      => null,
        };

    /// <summary>
    /// The bitrate, in whole Mbps, that Clink seeds for a resolution/fps/
    /// codec combination: the matching preset's bitrate scaled for the
    /// chosen codec, snapped to the nearest value on the drop-down's own
    /// ladder — so a suggestion is always one the control can show. Null
    /// for a combination that matches no named preset.
    /// </summary>
    public static int? DefaultBitrateMbps(string resolution, int fps, string codec)
    {
        // Only the three named presets are scanned, so Custom never reaches ValuesOf. That is why
        // the "!" on the next line cannot fail.
        foreach (var preset in new[] { QualityPreset.Light, QualityPreset.Balanced, QualityPreset.High })
        {
            var values = ValuesOf(preset)!.Value;
            // Resolution matches case-insensitively, so "1080P" counts as "1080p". Fps must match
            // exactly.
            if (string.Equals(values.Resolution, resolution, StringComparison.OrdinalIgnoreCase)
                && values.Fps == fps)
            {
                var scale = EngineConfig.NormalizeCodec(codec) switch
                {
                    "hevc" => 65, // ~35% smaller bitstream
                    "av1"  => 50, // ~50% smaller bitstream
                    _      => 100,
                };
                // Scale is a percentage, so the product is in hundredths of Mbps. Example:
                // Balanced 20 Mbps at hevc gives 20 * 65 = 1300, which snaps to 14; at av1, 20 *
                // 50 = 1000 gives 10.
                return NearestChoice(values.BitrateMbps * scale);
            }
        }

        // Null means no named preset has this resolution/fps. Callers treat that as "no
        // suggestion".
        return null;
    }

    /// The drop-down choice closest to a bitrate given in hundredths of Mbps.
    private static int NearestChoice(int hundredths)
    {
        // Starting from the first choice makes any input below the ladder snap to 4 and any input
        // above it snap to 100, since each closer rung replaces it.
        var nearest = BitrateChoices[0];
        foreach (var choice in BitrateChoices)
        {
            // The "<=" lets a later, larger choice win a tie, so a value exactly between two rungs
            // rounds up. Example: 1300 sits 100 from both 12 and 14 and yields 14. This relies on
            // BitrateChoices being in ascending order.
            if (Math.Abs(choice * 100 - hundredths) <= Math.Abs(nearest * 100 - hundredths))
            {
                nearest = choice;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Applies the bitrate drop-down: a positive pick other than the value
    /// shown sets it, and a user pick (not a codec-driven recommendation)
    /// pins it so later codec changes leave it alone. Returns whether the
    /// value actually changed. Shared by the setup window and Settings.
    /// </summary>
    public static bool PickBitrate(Settings s, int picked, bool userChanged)
    {
        // Zero, negative or unchanged picks leave settings, including BitrateChosen, untouched and
        // report no change.
        if (picked <= 0 || picked == s.BitrateMbps)
        {
            return false;
        }

        s.BitrateMbps = picked;
        // A codec-driven pick changes the value but keeps it unpinned, so the next codec switch
        // can still move it.
        if (userChanged)
        {
            s.BitrateChosen = true;
        }

        return true;
    }

    /// <summary>
    /// The drop-down list for a stored bitrate: the fixed choices plus any
    /// imported/hand-edited value nothing else would show. Nothing migrates
    /// — the saved value is only altered when the user picks something.
    /// </summary>
    public static IReadOnlyList<int> BitrateItems(int stored) =>
        stored <= 0 || BitrateChoices.Contains(stored)
            ? BitrateChoices
            : BitrateChoices.Append(stored).OrderBy(x => x).ToArray();

    /// <summary>
    /// Which preset a settings triple represents — the name of an exact
    /// match to a named preset, QualityPreset.Custom otherwise.
    /// </summary>
    public static QualityPreset PresetOf(string resolution, int fps, int bitrateMbps)
    {
        foreach (var preset in new[] { QualityPreset.Light, QualityPreset.Balanced, QualityPreset.High })
        {
            var values = ValuesOf(preset)!.Value;
            if (string.Equals(values.Resolution, resolution, StringComparison.OrdinalIgnoreCase)
                && values.Fps == fps
                && values.BitrateMbps == bitrateMbps)
            {
                return preset;
            }
        }

        return QualityPreset.Custom;
    }

    /// <summary>
    /// Which preset a full settings object represents. A triple that
    /// matches no named preset is Custom — unless the bitrate is at the
    /// combination's recommended default, so a codec switch (which moves
    /// the recommendation along) still reads as the named preset it is at
    /// another codec.
    /// </summary>
    public static QualityPreset PresetOf(Settings s)
    {
        // An exact match to a preset's base triple wins, whatever the codec.
        var direct = PresetOf(s.Resolution, s.Fps, s.BitrateMbps);
        if (direct != QualityPreset.Custom)
        {
            return direct;
        }

        // Here the triple is not an exact preset. It still counts as a named preset only when the
        // bitrate equals the codec-scaled suggestion for its resolution/fps. Example: 1080p/60 at
        // 14 Mbps with hevc reads as Balanced, but the same triple with h264 reads as Custom.
        if (DefaultBitrateMbps(s.Resolution, s.Fps, s.Codec) != s.BitrateMbps)
        {
            return QualityPreset.Custom;
        }

        // Reaching this loop means DefaultBitrateMbps found a match, so one of these presets has
        // this resolution and fps. The return after the loop is only a fallback.
        foreach (var preset in new[] { QualityPreset.Light, QualityPreset.Balanced, QualityPreset.High })
        {
            var values = ValuesOf(preset)!.Value;
            if (string.Equals(values.Resolution, s.Resolution, StringComparison.OrdinalIgnoreCase)
                && values.Fps == s.Fps)
            {
                return preset;
            }
        }

        return QualityPreset.Custom;
    }

    /// <summary>
    /// Writes a named preset's resolution/fps into a settings object and
    /// seeds the bitrate from the currently-selected codec. No-op for
    /// Custom.
    ///
    /// <c>BitrateMbps</c> at the moment the user switches a quality slot is
    /// also a potential codec re-suggestion point (a later codec change
    /// will honor a saved value as intentional). We therefore treat "this
    /// is the default for the preset/codec I'm applying now" as not a user
    /// choice, so subsequent codec changes can still re-seed toward that
    /// recommendation — otherwise picking a codec before a quality slot
    /// would lock the slot's bitrate forever and never offer the codec's
    /// equivalent bandwidth. The user can still override later via the
    /// bitrate drop-down, which pins it explicitly.
    /// </summary>
    public static void Apply(Settings s, QualityPreset preset)
    {
        if (ValuesOf(preset) is not { } values)
        {
            return;
        }

        s.Resolution = values.Resolution;
        s.Fps = values.Fps;
        // The "??" fallback never triggers for a named preset, because its own resolution/fps
        // always matches in DefaultBitrateMbps. It only keeps the expression non-null.
        s.BitrateMbps = DefaultBitrateMbps(values.Resolution, values.Fps, s.Codec) ?? values.BitrateMbps;
        // Clears any earlier pin so a later codec change can re-seed this seeded bitrate, as the
        // summary explains.
        s.BitrateChosen = false;
    }

    /// <summary>Whether a replay window is one of the preset choices.</summary>
    public static bool IsReplayChoice(int seconds) =>
        ReplayChoices.Contains(seconds);

    /// <summary>Writes a replay preset into a settings object. No-op for non-preset values.</summary>
    public static void ApplyReplay(Settings s, int seconds)
    {
        // Values outside ReplayChoices are ignored silently, so an existing custom buffer length
        // survives.
        if (IsReplayChoice(seconds))
        {
            s.BufferSeconds = seconds;
        }
    }

    /// <summary>"45 s", "2 min", "5 min" — the spinner's own display, shared with the setup window.</summary>
    public static string ReplayLabel(int seconds) =>
        seconds % 60 == 0 && seconds >= 60
            ? $"{seconds / 60} min"
            : $"{seconds} s";

    /// <summary>Applies the default preset (Balanced) and default replay window to settings.</summary>
    public static void ApplyDefaults(Settings s)
    {
        // Apply runs before the buffer is set. It reads s.Codec, so the codec should already be
        // set for the bitrate to be scaled.
        Apply(s, DefaultQuality);
        s.BufferSeconds = DefaultReplaySeconds;
    }
}
