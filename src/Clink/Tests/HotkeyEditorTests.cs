/*
 * Pins HotkeyListEditor in two layers: its static length helpers (AdditionalLengths,
 * DefaultNewLength, LengthChoices, LengthTip), and its WPF row UI. The UI tests drive it through
 * Load, the DefaultSeconds setter, button clicks and combo selections. The UI tests reach the
 * controls by child index. Each row Grid holds the key button at 0, the action combo at 1, the
 * length combo at 2 and the remove button at 3. Actions holds the caller's own HotkeyAction
 * objects, so edits show up on the instances passed to Load. Changed is counted after Load to see
 * which edits raise it. The last test checks Hotkeys.NeedsMenuMask on its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Clink.Services;
using Clink.UI;

namespace Clink.Tests;

/// <summary>The hotkey page's row model (`HotkeyListEditor`) on STA and with a fixed replay
/// length. What is pinned here: the main hotkey is shown on top and the others as rows below; a
/// list without a main gets an unset one in front of it; the main can be cleared but not removed,
/// and clearing it is an encoded-list change; new hotkeys start on the longest of 30/15/10/5 s
/// strictly below the replay and are clip rows; switching a row to clip gives it a fixed length
/// and removing a row takes away exactly that row.</summary>
internal static class HotkeyEditorTests
{
    /// <summary>
    /// Builds a HotkeyAction from a Windows virtual-key code, modifier flags, an action name and a
    /// length in seconds. A length of 0 is shown as the full replay.
    /// </summary>
    private static HotkeyAction Row(int vk, string action, int seconds, bool alt = false, bool shift = false, bool ctrl = false)
        => new() { Keys = new HotkeyBinding { Vk = vk, Alt = alt, Shift = shift, Ctrl = ctrl }, Action = action, Seconds = seconds };

    /// <summary>
    /// Raises the routed Click event directly, so the editor's Click handlers run with no window or
    /// mouse input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    [UnitTest]
    public static void Additional_lengths_are_the_scale_strictly_below_the_replay_length()
    {
        // The scale stops before 45, because a length equal to the replay is not offered.
        Check.Equal(new[] { 5, 10, 15, 20, 30 }, HotkeyListEditor.AdditionalLengths(45));
        // Five seconds is the bottom of the scale, so nothing is strictly below it and the list is
        // empty.
        Check.Equal(Array.Empty<int>(), HotkeyListEditor.AdditionalLengths(5));
        // An hour of replay offers the whole scale: sixteen steps, from 5 s up to 2700 s.
        Check.Equal(new[] { 5, 10, 15, 20, 30, 45, 60, 90, 120, 180, 300, 600, 900, 1200, 1800, 2700 }, HotkeyListEditor.AdditionalLengths(3600));
        // The strict bound at its edge: a replay of 30 drops the 30 s step, and 31 keeps it.
        Check.Equal(new[] { 5, 10, 15, 20 }, HotkeyListEditor.AdditionalLengths(30));
        Check.Equal(new[] { 5, 10, 15, 20, 30 }, HotkeyListEditor.AdditionalLengths(31));
        Check.Equal(Array.Empty<int>(), HotkeyListEditor.AdditionalLengths(0));
        // A step of 7 visits many uneven replay lengths. Each must give lengths below the replay
        // and in ascending order.
        for (int replay = 5; replay <= 3600; replay += 7)
        {
            int[] lengths = HotkeyListEditor.AdditionalLengths(replay);
            Check.True(lengths.All(l => l < replay), $"every length is under {replay} s");
            Check.Equal(lengths.OrderBy(l => l).ToArray(), lengths, $"ascending at {replay} s");
        }
    }

    [UnitTest]
    public static void A_new_hotkey_starts_on_the_longest_of_30_15_10_5_below_the_replay()
    {
        // Anything above 30 s starts new hotkeys on 30 s, however long the replay is.
        Check.Equal(30, HotkeyListEditor.DefaultNewLength(45));
        Check.Equal(30, HotkeyListEditor.DefaultNewLength(3600));
        Check.Equal(30, HotkeyListEditor.DefaultNewLength(31));
        // The strict bound steps down the list: 30 gives 15, 15 gives 10, and 10 gives 5.
        Check.Equal(15, HotkeyListEditor.DefaultNewLength(30), "strictly below 30 s");
        Check.Equal(15, HotkeyListEditor.DefaultNewLength(16));
        Check.Equal(10, HotkeyListEditor.DefaultNewLength(15));
        Check.Equal(5, HotkeyListEditor.DefaultNewLength(10));
        Check.Equal(5, HotkeyListEditor.DefaultNewLength(6));
        // At 5 s and below, the default stays at the 5 s floor even though that is not below the
        // replay.
        Check.Equal(5, HotkeyListEditor.DefaultNewLength(5), "nothing is shorter than the smallest replay: 5 s");
        Check.Equal(5, HotkeyListEditor.DefaultNewLength(0));
        // The loop starts at 6 because at 5 s AdditionalLengths is empty. Above that, the default
        // is always one of the offered lengths.
        for (int replay = 6; replay <= 3600; replay += 5)
            Check.True(HotkeyListEditor.AdditionalLengths(replay).Contains(HotkeyListEditor.DefaultNewLength(replay)), $"offered at {replay} s");
    }

    [UnitTest]
    public static void The_length_combo_lists_the_shorter_lengths_and_keeps_what_the_row_saved()
    {
        // A saved 30 s is already on the scale below 45, so no extra entry appears. Labels read "N
        // s".
        var items = HotkeyListEditor.LengthChoices(45, 30);
        Check.Equal(new[] { 5, 10, 15, 20, 30 }, items.Select(c => c.Length).ToArray());
        Check.Equal(new[] { "5 s", "10 s", "15 s", "20 s", "30 s" }, items.Select(c => c.Label).ToArray());

        // A saved 0 means the full replay. It is appended last, labelled with the replay in M:SS
        // form.
        var plain = HotkeyListEditor.LengthChoices(45, 0);
        Check.Equal(new[] { 5, 10, 15, 20, 30, 0 }, plain.Select(c => c.Length).ToArray());
        Check.Equal("Full replay (0:45)", plain[^1].Label);

        // A saved 600 s is longer than the 45 s replay. It is appended after the five scale steps,
        // labelled in M:SS form with a capped note, giving 6 entries.
        var over = HotkeyListEditor.LengthChoices(45, 600);
        Check.Equal((600, "10:00 (capped to replay)"), over[^1]);
        Check.Equal(6, over.Count);

        // A saved length equal to the replay also counts as capped, but its label stays in seconds
        // form.
        var atReplay = (45, "45 s (capped to replay)");
        var eq = HotkeyListEditor.LengthChoices(45, 45);
        Check.Equal(atReplay, eq[^1]);

        // A saved length between scale steps is slotted into sorted place (25 between 20 and 30),
        // not appended.
        var inside = HotkeyListEditor.LengthChoices(45, 25);
        Check.Equal(new[] { 5, 10, 15, 20, 25, 30 }, inside.Select(c => c.Length).ToArray());
        Check.Equal("25 s", inside.First(c => c.Length == 25).Label);

        // A five-second replay has no shorter length to offer: still a working choice.
        Check.Equal(new[] { (0, "Full replay (0:05)") },
            HotkeyListEditor.LengthChoices(5, 0).ToArray());
        Check.Equal(new[] { (5, "Full replay (0:05)") },
            HotkeyListEditor.LengthChoices(5, 5).ToArray());
        Check.Equal(new[] { (600, "Full replay (0:05)") },
            HotkeyListEditor.LengthChoices(5, 600).ToArray());
        Check.Equal(new[] { (3, "3 s") },
            HotkeyListEditor.LengthChoices(5, 3).ToArray());

        // Past an hour the wording keeps the H:MM:SS form.
        var bottom = (0, "Full replay (1:00:00)");
        // One hour of replay gives the H:MM:SS form, so the label reads 1:00:00 rather than 60:00.
        var longItems = HotkeyListEditor.LengthChoices(3600, 0);
        Check.Equal(bottom, longItems[^1]);
        const int fullValue = 0;
        // A saved −3 is listed with Length 0, the same value as the full replay.
        var negative = HotkeyListEditor.LengthChoices(45, -3);
        Check.Equal(fullValue, negative[^1].Length, "a negative length is the full replay too");

        // Every mix of short, exact and over-long replays and saved lengths, including −1, must
        // leave the combo something to select.
        foreach (int replayS in new[] { 5, 45, 3600 })
            foreach (int saved in new[] { -1, 0, 5, 25, 30, 45, 600, 3600 })
                Check.True(HotkeyListEditor.LengthChoices(replayS, saved).Count > 0, $"never empty ({replayS} s replay, {saved} s saved)");
    }

    [UnitTest]
    public static void The_length_tooltip_spells_out_what_the_closed_box_cuts_short()
    {
        // The tooltip writes out the replay and the saved length in full, since the closed combo
        // shows only one label.
        Check.Contains(HotkeyListEditor.LengthTip(45, 0), "full replay (0:45)");
        Check.Contains(HotkeyListEditor.LengthTip(45, 600), "replay is 0:45 long");
        Check.Contains(HotkeyListEditor.LengthTip(45, 600), "10:00 you set");
        Check.Contains(HotkeyListEditor.LengthTip(45, 45), "saves all of it");
        Check.Contains(HotkeyListEditor.LengthTip(45, 15), "shorter than the replay length");
        // A saved length below the replay must not be described as capped.
        Check.DoesNotContain(HotkeyListEditor.LengthTip(45, 15), "capped");
    }

    [UnitTest]
    public static void The_editor_shows_the_main_hotkey_on_top_and_the_other_hotkeys_as_rows()
    {
        var main = Row(0x43, "clip", 0, alt: true);                          // Alt+C — main, clip 0
        var clip = Row(0x78, "clip", 15, shift: true);                       // Shift+F9 — clip 15 s
        var pause = Row(0x79, "pause", 0);                                   // F10 — pause
        var editor = new HotkeyListEditor();
        // Load takes the hotkey list and the replay length in seconds. Here the first entry
        // becomes the main hotkey and the other two become rows.
        editor.Load([main, clip, pause], 45);
        Check.Equal(3, editor.Actions.Count);
        Check.True(ReferenceEquals(main, editor.Actions[0]), "the main is the first action");
        Check.Equal("Alt+C", editor.MainKeys.Content);
        // The main's Seconds is 0, so its hint names the full 45 s replay.
        Check.Equal("saves the full replay (0:45)", editor.MainHint.Text);
        Check.True(editor.MainClear.IsEnabled, "a main with keys can be cleared");
        Check.Equal(2, editor.Rows.Children.Count);
        Check.Equal(Visibility.Collapsed, editor.EmptyText.Visibility);
        var row = (Grid)editor.Rows.Children[0];
        // The clip row's length combo at index 2 offers AdditionalLengths(45). Its saved 15 s is
        // already among them, so it is selected without adding an entry.
        var length = (ComboBox)row.Children[2];
        Check.Equal("15 s", length.SelectedItem?.ToString());
        Check.Equal(5, length.Items.Count);
        // The pause row keeps a length combo but hides it, since only clip rows use a length.
        Check.Equal(Visibility.Collapsed, ((ComboBox)((Grid)editor.Rows.Children[1]).Children[2]).Visibility);
        // Changing the replay updates the main hint and the row combos. At 90 s the scale below it
        // is 5 through 60, which is seven entries.
        editor.DefaultSeconds = 90;
        Check.Equal("saves the full replay (1:30)", editor.MainHint.Text);
        Check.Equal(7, ((ComboBox)((Grid)editor.Rows.Children[0]).Children[2]).Items.Count);
        Check.True(ReferenceEquals(main, editor.Actions[0]) && ReferenceEquals(clip, editor.Actions[1]), "the rows are the same objects");
        // At a 10 s replay the saved 15 s is shown as capped and its tooltip says it saves all of
        // it, yet clip.Seconds stays 15. The cap only changes what is displayed.
        editor.DefaultSeconds = 10;                                          // 15 s is now ≥ the replay
        var length2 = (ComboBox)((Grid)editor.Rows.Children[0]).Children[2];
        Check.Equal("15 s (capped to replay)", length2.SelectedItem?.ToString());
        Check.Contains(length2.ToolTip as string, "saves all of it");
        Check.Equal(15, clip.Seconds);
    }

    [UnitTest]
    public static void A_list_without_a_main_hotkey_gets_an_unset_one_in_front()
    {
        var clip = Row(0x78, "clip", 15);
        var editor = new HotkeyListEditor();
        editor.Load([clip], 45);
        // Load put an unset main in front: key 0, action clip, full-replay length. The caller's
        // clip row follows it.
        Check.Equal(2, editor.Actions.Count);
        Check.Equal(0, editor.Actions[0].Keys.Vk);
        Check.Equal("clip", editor.Actions[0].Action);
        Check.Equal(0, editor.Actions[0].Seconds);
        Check.True(ReferenceEquals(clip, editor.Actions[1]));
        Check.Equal("Not set", editor.MainKeys.Content);
        Check.False(editor.MainClear.IsEnabled, "nothing to clear");
        // Even an empty list keeps the unset main in Actions. No rows are built, and the empty
        // text shows.
        editor.Load([], 45);
        Check.Equal(1, editor.Actions.Count);
        Check.Equal(Visibility.Visible, editor.EmptyText.Visibility);
        Check.Equal(0, editor.Rows.Children.Count);
    }

    [UnitTest]
    public static void The_main_hotkey_can_be_cleared_but_not_removed()
    {
        var main = Row(0x43, "clip", 0, alt: true);
        var other = Row(0x78, "clip", 15);
        var editor = new HotkeyListEditor();
        editor.Load([main, other], 45);
        // Subscribing after Load means the counter sees only the clear button's changes.
        int changed = 0;
        editor.Changed += () => changed++;
        // Clearing resets the keys and modifiers on the same object, keeps its action and length,
        // and raises Changed exactly once.
        Click(editor.MainClear);
        Check.Equal(1, changed, "clearing is a change");
        Check.Equal(2, editor.Actions.Count, "the main stays in the list");
        Check.True(ReferenceEquals(main, editor.Actions[0]));
        Check.Equal(0, editor.Actions[0].Keys.Vk);
        Check.False(editor.Actions[0].Keys.Alt, "no modifier is left over");
        Check.Equal("clip", editor.Actions[0].Action);
        Check.Equal(0, editor.Actions[0].Seconds);
        Check.Equal("Not set", editor.MainKeys.Content);
        Check.False(editor.MainClear.IsEnabled);
        Check.Equal(1, editor.Rows.Children.Count, "the other row is untouched");
    }

    [UnitTest]
    public static void Add_hotkey_adds_a_shorter_clip_row_and_waits_for_its_keys()
    {
        var editor = new HotkeyListEditor();
        // With only a main there are no rows, so the empty text is visible before the first add.
        editor.Load([Row(0x43, "clip", 0, alt: true)], 45);                  // Alt+C, main only
        Check.Equal(Visibility.Visible, editor.EmptyText.Visibility);
        int changed = 0;
        editor.Changed += () => changed++;
        try
        {
            // Add appends a clip row at DefaultNewLength(45) = 30 s with key 0. Its key button
            // reads "Press keys".
            Click(editor.AddButton);
            Check.Equal(2, editor.Actions.Count);
            var first = editor.Actions[1];
            Check.Equal("clip", first.Action);
            Check.Equal(30, first.Seconds);                                  // longest below the 45 s replay
            Check.Equal(0, first.Keys.Vk);                                   // capture not started yet
            Check.Equal(1, editor.Rows.Children.Count);
            Check.Equal(Visibility.Collapsed, editor.EmptyText.Visibility);
            Check.Equal("Press keys", ((Button)((Grid)editor.Rows.Children[0]).Children[0]).Content, "the new row is waiting for keys");
            Check.True(changed >= 1);
            // The default follows the current replay: 20 gives 15, and 5 gives the 5 s floor.
            editor.DefaultSeconds = 20;
            Click(editor.AddButton);
            Check.Equal(15, editor.Actions[2].Seconds);
            editor.DefaultSeconds = 5;                                       // nothing below 5 s
            Click(editor.AddButton);
            Check.Equal(5, editor.Actions[3].Seconds);
            Check.Equal(4, editor.Actions.Count);
        }
        finally { editor.CancelCapture(); }      // any waiting key button of this test must not survive it
    }

    [UnitTest]
    public static void A_row_switched_to_clip_gets_a_fixed_length_and_a_removed_row_goes()
    {
        var editor = new HotkeyListEditor();
        var pause = Row(0x79, "pause", 0);                                   // F10 — pause
        editor.Load([Row(0x43, "clip", 0, alt: true), pause, Row(0x7A, "share-last", 0)], 45);
        int changed = 0;
        editor.Changed += () => changed++;
        var row = (Grid)editor.Rows.Children[0];
        var action = (ComboBox)row.Children[1];
        // Index 0 of the action combo is clip. Switching to it sets Seconds to
        // DefaultNewLength(45) = 30 and shows the length combo with that value selected.
        action.SelectedIndex = 0;                                            // pause → clip
        Check.Equal("clip", pause.Action);
        Check.Equal(30, pause.Seconds, "a clip row starts on a fixed length, not on the full replay");
        Check.Equal(Visibility.Visible, ((ComboBox)row.Children[2]).Visibility);
        Check.Equal("30 s", ((ComboBox)row.Children[2]).SelectedItem?.ToString());
        Check.True(changed >= 1);
        // The remove button at index 3 drops only this row's object, so share-last moves up to
        // Actions[1].
        Click((Button)((Grid)editor.Rows.Children[0]).Children[3]);          // removes the pause row
        Check.Equal(2, editor.Actions.Count);
        Check.False(editor.Actions.Contains(pause));
        Check.Equal("share-last", editor.Actions[1].Action);
    }

    [UnitTest]
    public static void A_row_can_be_switched_to_start_stop_recording_and_a_saved_record_row_is_kept()
    {
        var editor = new HotkeyListEditor();
        var pause = Row(0x79, "pause", 0);
        editor.Load([Row(0x43, "clip", 0, alt: true), pause, Row(0x7A, "record", 0)], 45);
        var action = (ComboBox)((Grid)editor.Rows.Children[1]).Children[1];
        // The saved record row is the second row, and its action combo selects the "Start / stop
        // recording" entry.
        Check.Equal("Start / stop recording", action.SelectedItem?.ToString(), "a saved record row shows its action");
        Check.Equal("record", editor.Actions[2].Action);
        ((ComboBox)((Grid)editor.Rows.Children[0]).Children[1]).SelectedIndex = 3;
        // Index 3 of the action combo writes the action name record onto the row's object.
        Check.Equal("record", pause.Action);
    }

    [UnitTest]
    public static void A_key_swallowed_with_Alt_but_without_Ctrl_gets_the_menu_mask()
    {
        // `RegisterHotKey` answers any Alt combination with `WM_SYSKEYDOWN`, and
        // `DefWindowProc` opens the menu bar unless the key is masked.
        Check.True(Hotkeys.NeedsMenuMask(ctrl: false, alt: true), "Alt+C");
        // Only Alt without Ctrl needs the mask. A plain key and a Ctrl-only key need none.
        Check.False(Hotkeys.NeedsMenuMask(ctrl: true, alt: true), "Ctrl+Alt+C never opens the menu bar");
        Check.False(Hotkeys.NeedsMenuMask(ctrl: false, alt: false), "F9");
        Check.False(Hotkeys.NeedsMenuMask(ctrl: true, alt: false), "Ctrl+F9");
    }
}
