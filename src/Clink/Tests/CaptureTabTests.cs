/*
 * Tests check when SydalorPlusTick reports that the "copiumplus" target should be ticked, using
 * one instance's state across a sequence of Selected and FocusLeft calls. A Selected call with box
 * true ticks at once unless the tick is already shown. With box false, the tick waits for a
 * FocusLeft on that same target and fires only once. A FocusLeft with no preceding selection never
 * ticks.
 */
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// The Capture tab's Sydalor Plus scratch box: the keys that step its focus pass over it, and the
/// rule that says when Sydalor Plus counts as selected.
/// </summary>
static class CaptureTabTests
{
    [UnitTest]
    public static void A_pick_from_the_open_list_ticks_I_have_Sydalor_plus_at_once()
    {
        var tick = new SydalorPlusTick();

        Check.True(tick.Selected("copiumplus", box: true, shown: false), "Sydalor Plus picked from the list");
        Check.False(tick.Selected("copiumplus", box: true, shown: true), "nothing to tick when it already is");
        Check.False(tick.Selected("sydalor200", box: true, shown: false), "another target");
        Check.False(tick.Selected("none", box: true, shown: false));
        // Because the pick already ticked, a later FocusLeft on the same target returns false.
        Check.False(tick.FocusLeft("copiumplus", box: false), "a pick needs no second tick when the box loses the focus");
    }

    [UnitTest]
    public static void Stepping_onto_Sydalor_plus_with_the_keys_ticks_only_when_the_user_stops_there()
    {
        var tick = new SydalorPlusTick();

        Check.False(tick.Selected("discord500", box: false, shown: false));
        // With box false, the selection alone returns false; the tick is deferred to FocusLeft.
        Check.False(tick.Selected("copiumplus", box: false, shown: false), "reached with the keys");
        Check.True(tick.FocusLeft("copiumplus", box: false), "the user moved on with Sydalor Plus selected: that is a choice");
        // The focus-loss tick fires only once; a second FocusLeft returns false whatever the box
        // flag.
        Check.False(tick.FocusLeft("copiumplus", box: true), "once");
    }

    [UnitTest]
    public static void Passing_over_Sydalor_plus_on_the_way_to_another_target_never_ticks()
    {
        var tick = new SydalorPlusTick();

        Check.False(tick.Selected("copiumplus", box: false, shown: false));
        Check.False(tick.Selected("discord500", box: false, shown: false), "stepped on to another target");
        // Only the target current at focus loss matters; an earlier pass over Sydalor Plus is
        // forgotten.
        Check.False(tick.FocusLeft("discord500", box: false), "left the box on Discord Nitro: nothing is ticked");
        Check.False(tick.Selected("copiumplus", box: false, shown: false));
        // After "copiumplus" was selected, FocusLeft is given "sydalor200", so the target passed
        // at focus loss decides, not the last selection.
        Check.False(tick.FocusLeft("sydalor200", box: false), "the target is not Sydalor Plus any more");
    }

    [UnitTest]
    public static void Focusing_the_box_never_ticks_a_box_the_user_unticked()
    {
        var tick = new SydalorPlusTick();

        // Without any prior Selected call, FocusLeft returns false even for "copiumplus", and
        // repeating it changes nothing.
        Check.False(tick.FocusLeft("copiumplus", box: false), "no key was pressed on the box");
        Check.False(tick.FocusLeft("copiumplus", box: false));
        Check.False(tick.Selected("sydalor200", box: true, shown: false));
        // A box-true selection still ticks afterwards, so those focus losses left no state behind.
        Check.True(tick.Selected("copiumplus", box: true, shown: false));
    }
}
