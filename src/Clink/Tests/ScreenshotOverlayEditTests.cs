/*
 * Tests the overlay's edit phase, its key handling, its idle watchdog, rebasing onto a crop, and
 * the screenshot-mode settings. The Wired helper joins a RegionSelection to an OverlayEditState.
 * It gives them a clock the test sets by hand, so every selection change counts as input and every
 * commit is passed to SelectionCommitted, whose returned phase is recorded. Most geometry tests
 * run a drag through Wired and then read the phase, the crop and the toolbar position. Key tests
 * call OverlayEditKeys.Decide through the Key helper with explicit gesture, selection, tool and
 * focus flags. The rebase tests build a DocumentState with objects, rebase it and compare the
 * exported pixels.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Clink;
using Clink.Screenshots;
using Clink.Screenshots.Editing;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Services;
using MediaColors = System.Windows.Media.Colors;

namespace Clink.Tests;

/// <summary>
/// Screenshot tool, edit phase inside the overlay: the pure rules of
/// <see cref="OverlayEditState"/>. With "edit before sharing" on, a committed selection on
/// one monitor starts the <see cref="OverlayPhase.Editing"/> phase with the selection as
/// the crop rectangle. The compact toolbar follows the crop, idle time is measured from
/// the last input, Esc backs out one step at a time, and only one of Done and Cancel takes
/// effect. Rebasing onto the crop moves the objects. The settings surface is pinned as
/// well: the Screenshots tab's combo offers each of the <see cref="ScreenshotModes"/>.
/// </summary>
internal static class ScreenshotOverlayEditTests
{
    // The monitors used by most tests: 1920x1080 at the left, 1280x1024 at the right.
    private static readonly RectI M0 = new(0, 0, 1920, 1080);
    /// <summary>
    /// M1 starts at virtual x 1920, so its local x is the virtual x minus 1920: virtual 2000
    /// becomes local 80, as the crop test checks.
    /// </summary>
    private static readonly RectI M1 = new(1920, 0, 1280, 1024);
    /// <summary>
    /// The order sets the monitor indexes: M0 is index 0 and M1 is index 1, which is what the
    /// MonitorIndex checks compare against.
    /// </summary>
    private static readonly IReadOnlyList<RectI> TwoMonitors = [M0, M1];

    /// <summary>Interactive selection + edit state, wired together.</summary>
    private sealed class Wired
    {
        /// <summary>
        /// The interactive selection that the test drives with BeginDrag, MoveCursor, EndDrag and
        /// Confirm.
        /// </summary>
        public readonly RegionSelection Selection;
        /// <summary>
        /// The edit state under test; it only learns of the selection through the two event
        /// handlers wired in the constructor.
        /// </summary>
        public readonly OverlayEditState State;
        /// <summary>
        /// The clock the edit state reads through the lambda given to its constructor; the idle
        /// tests treat it as milliseconds, where 120_000 is two minutes.
        /// </summary>
        public long Now;
        /// <summary>
        /// One entry per Committed event, holding the phase SelectionCommitted returned for it, so
        /// a test can check how many commits happened and what each one led to.
        /// </summary>
        public readonly List<OverlayPhase> Outcomes = [];

        public Wired(bool editBefore, IReadOnlyList<RectI>? monitors = null)
        {
            // Without an explicit list, the selection uses the two side-by-side monitors.
            Selection = new RegionSelection(monitors ?? TwoMonitors);
            // The state is built from the selection's own monitor list. The lambda captures this
            // object, so each later assignment to Now moves the state's time too.
            State = new OverlayEditState(Selection.Monitors, editBefore, () => Now);
            // Every selection change counts as input. That is why the drag that starts editing
            // also restarts the idle timer in the idle tests.
            Selection.Changed += State.NoteInput;
            // The committed rectangle goes straight to SelectionCommitted, and the phase it
            // returns is kept in Outcomes.
            Selection.Committed += rect => Outcomes.Add(State.SelectionCommitted(rect));
        }

        /// <summary>
        /// A full press, move and release with commit: true, so the tests see exactly one entry in
        /// Outcomes per drag.
        /// </summary>
        public void Drag(int x1, int y1, int x2, int y2)
        {
            Selection.BeginDrag(x1, y1);
            Selection.MoveCursor(x2, y2);
            // square: false keeps the drag rectangle free-form; commit: true makes the release
            // fire Committed.
            Selection.EndDrag(x2, y2, square: false, commit: true);
        }
    }

    // -------- Edit before sharing: entry, crop, toolbar (geometry rules) --------

    [UnitTest]
    public static void Without_editing_a_committed_selection_completes_the_pick()
    {
        var w = new Wired(editBefore: false);
        w.Drag(100, 100, 400, 300);

        // One commit, and with editing off it finishes the pick right away.
        Check.Equal(new[] { OverlayPhase.Done }, w.Outcomes.ToArray());
        Check.Equal(OverlayPhase.Done, w.State.Phase);
        // With no edit, MonitorIndex stays at -1 to say that no monitor was chosen.
        Check.Equal(-1, w.State.MonitorIndex, "nothing is edited");
        Check.True(w.State.IsEnded);
    }

    [UnitTest]
    public static void In_mode_before_the_mouse_up_enters_the_editing_phase_instead_of_committing()
    {
        var w = new Wired(editBefore: true);
        w.Drag(100, 100, 400, 300);

        // With editing on, the same drag leads to Editing instead of Done.
        Check.Equal(new[] { OverlayPhase.Editing }, w.Outcomes.ToArray());
        Check.True(w.State.IsEditing);
        Check.False(w.State.IsEnded, "the pick is not complete");
        Check.Equal(0, w.State.MonitorIndex);
        Check.Equal(w.Selection.Result, w.State.Crop, "the crop starts as the selection");
        Check.Equal(w.State.Crop, w.State.CropVirtual, "(on the first monitor the two are the same)");
        // Both end pixels are included, so 100..400 by 100..300 gives a width of 400 - 100 + 1 =
        // 301 and a height of 300 - 100 + 1 = 201.
        Check.Equal(new RectI(100, 100, 301, 201), w.State.Crop,
            "a drag between two pixels holds both");
    }

    [UnitTest]
    public static void The_crop_is_in_the_pixels_of_the_monitor_it_is_on()
    {
        var w = new Wired(editBefore: true);
        // 2000..2299 by 100..299 gives 300 by 200, all inside M1 (x from 1920 to 3199).
        w.Drag(2000, 100, 2299, 299);

        Check.Equal(OverlayPhase.Editing, w.State.Phase);
        Check.Equal(1, w.State.MonitorIndex);
        // The local x is 2000 - 1920 = 80; y does not change because M1's top is 0.
        Check.Equal(new RectI(80, 100, 300, 200), w.State.Crop, "monitor-local");
        Check.Equal(new RectI(2000, 100, 300, 200), w.State.CropVirtual,
            "and as virtual-screen pixels");
        Check.Equal(M1, w.State.MonitorBounds);
    }

    [UnitTest]
    public static void Enter_without_a_band_edits_the_whole_monitor_under_the_pointer()
    {
        var w = new Wired(editBefore: true);
        // The cursor moves but no drag begins, so Confirm has no band and falls back to the
        // monitor under the pointer: x 2500 lies in M1.
        w.Selection.MoveCursor(2500, 500);  // no drag
        w.Selection.Confirm();

        Check.Equal(OverlayPhase.Editing, w.State.Phase);
        Check.Equal(1, w.State.MonitorIndex);
        // The crop is the whole of M1 in its own pixels, so its origin is 0,0 and not 1920,0.
        Check.Equal(new RectI(0, 0, 1280, 1024), w.State.Crop,
            "the whole monitor, in its own pixels");
        Check.Equal(PickOutcome.WholeMonitor, w.Selection.Outcome);
    }

    [UnitTest]
    public static void A_selection_over_several_monitors_is_not_edited_in_the_overlay()
    {
        var w = new Wired(editBefore: true);
        // x 1800..2100 crosses the boundary at 1920, so the selection lies on both monitors.
        w.Drag(1800, 100, 2100, 300);   // across the boundary

        Check.Equal(new[] { OverlayPhase.SpansMonitors }, w.Outcomes.ToArray());
        Check.True(w.State.IsEnded);
        Check.False(w.State.IsEditing);
        // The state still keeps the virtual-screen selection after ending, so the caller can read
        // it.
        Check.Equal(w.Selection.Result, w.State.Selection,
            "the service composes this rectangle for the editor window");
    }

    [UnitTest]
    public static void A_selection_in_a_gap_between_monitors_or_past_a_monitors_edge_is_handled()
    {
        // Two 100-pixel monitors with a gap at x 100..199.
        RectI[] gap = [new(0, 0, 100, 100), new(200, 0, 100, 100)];
        var w = new Wired(editBefore: true, gap);
        // Called on the state directly, without the selection, to try rectangles that a drag would
        // not produce.
        w.State.SelectionCommitted(new RectI(110, 10, 50, 50));
        // x 110..159 lies wholly in the gap, so no monitor gets the selection and the phase is
        // Cancelled.
        Check.Equal(OverlayPhase.Cancelled, w.State.Phase, "over nothing at all");

        var w2 = new Wired(editBefore: true, gap);
        // x 80..129 overlaps the first monitor only at 80..99.
        w2.State.SelectionCommitted(new RectI(80, 10, 50, 50));   // sticks out to the right
        Check.Equal(OverlayPhase.Editing, w2.State.Phase);
        // The crop is clipped to that overlap: width 100 - 80 = 20.
        Check.Equal(new RectI(80, 10, 20, 50), w2.State.Crop, "only the part on the monitor");
    }

    /// <summary>
    /// Dragging a crop handle changes the crop, the toolbar follows it, and the crop stays
    /// on the monitor it is on. Coordinates are monitor-local.
    /// </summary>
    [UnitTest]
    public static void Dragging_a_crop_handle_updates_the_crop_replaces_the_toolbar_and_stays_on_the_monitor()
    {
        // Gives the crop (100, 100, 300, 200).
        var w = new Wired(editBefore: true);
        w.Drag(100, 100, 399, 299);
        int changes = 0;
        // Counts CropChanged events, to show which SetCrop calls raise one.
        w.State.CropChanged += () => changes++;
        // Only Height takes part in the arithmetic below: a toolbar 120 high with an 8 pixel gap.
        var monitor = (Width: 800, Height: 120);
        // Below the crop: bottom 100 + 200 = 300, plus an 8 pixel gap, gives y 308.
        Check.Equal((100, 308), w.State.ToolbarPosition(monitor), "below the crop");

        // A new crop raises CropChanged once.
        w.State.SetCrop(new RectI(100, 100, 500, 400));
        Check.Equal(1, changes);
        Check.Equal(new RectI(100, 100, 500, 400), w.State.Crop);
        // The new bottom is 100 + 400 = 500, so the toolbar moves to y 508.
        Check.Equal((100, 508), w.State.ToolbarPosition(monitor), "follows the crop");

        // The same rectangle again: no event.
        w.State.SetCrop(new RectI(100, 100, 500, 400));
        Check.Equal(1, changes, "an unchanged crop is not a change");
        // An empty rectangle is dropped, and the previous crop stays.
        w.State.SetCrop(RectI.Empty);
        Check.Equal(new RectI(100, 100, 500, 400), w.State.Crop, "an empty crop is ignored");

        // A rectangle past both edges is clipped to M0; the clipped crop differs from the old one,
        // so it does count as a change.
        w.State.SetCrop(new RectI(-50, -50, 5000, 5000));   // past both edges
        Check.Equal(new RectI(0, 0, 1920, 1080), w.State.Crop, "kept on the monitor");
        // No room below a crop that ends at 1080, so the toolbar goes inside at 1080 - 120 - 8 =
        // 952.
        Check.Equal((0, 952), w.State.ToolbarPosition(monitor),
            "a crop that fills the monitor: the toolbar sits inside, at the bottom");
        Check.Equal(2, changes);
    }

    [UnitTest]
    public static void Done_ends_the_editing_once_and_Esc_cancels_it_and_nothing_changes_after_the_end()
    {
        var w = new Wired(editBefore: true);
        w.Drag(100, 100, 399, 299);

        // Confirm returns true only when it ends the editing.
        Check.True(w.State.Confirm(), "Enter / Done");
        Check.Equal(OverlayPhase.Done, w.State.Phase);
        // A second Confirm returns false, so Done takes effect once.
        Check.False(w.State.Confirm(), "once");

        // After Done, Cancel and SetCrop are both ignored.
        w.State.Cancel();
        Check.Equal(OverlayPhase.Done, w.State.Phase, "a cancel after the end changes nothing");
        w.State.SetCrop(new RectI(0, 0, 10, 10));
        // The crop is still the one from the drag, 100..399 by 100..299.
        Check.Equal(new RectI(100, 100, 300, 200), w.State.Crop,
            "and neither does the crop");

        var w2 = new Wired(editBefore: true);
        w2.Drag(100, 100, 399, 299);
        // Esc while editing ends the edit as Cancelled.
        w2.State.Cancel();
        Check.Equal(OverlayPhase.Cancelled, w2.State.Phase);
        Check.False(w2.State.Confirm(), "no Done after Esc");

        var w3 = new Wired(editBefore: true);
        // Before any selection there is no edit, so Confirm returns false.
        Check.False(w3.State.Confirm(), "nothing to confirm before a selection");
        w3.State.Cancel();
        Check.Equal(OverlayPhase.Cancelled, w3.State.Phase);
        // After a cancel, a commit returns Cancelled and does not reopen editing.
        Check.Equal(OverlayPhase.Cancelled, w3.State.SelectionCommitted(new RectI(0, 0, 50, 50)),
            "a late commit is ignored");
    }

    [UnitTest]
    public static void Editor_input_resets_the_idle_timer()
    {
        var w = new Wired(editBefore: true);
        var limit = TimeSpan.FromMinutes(2);
        // The idle time is measured from the last NoteInput, here at 1000 ms.
        w.Now = 1000;
        w.State.NoteInput();
        // The drag happens while Now is still 1000, so it also counts as input at 1000 ms.
        w.Drag(100, 100, 399, 299);          // the edit starts: input
        w.Now = 120_000;
        // 120_000 - 1000 = 119 s, under the 120 s limit given here.
        Check.False(w.State.IsIdle(limit), "just under two minutes");
        // Input at 120_000 restarts the count.
        w.State.NoteInput();
        w.Now = 239_000;
        // 239_000 - 120_000 = 119 s: still under the limit.
        Check.False(w.State.IsIdle(limit), "the input restarted the two minutes");
        w.Now += 2000;
        // 241_000 - 120_000 = 121 s: over it. The limit is passed in, so here the two minutes hold
        // even while editing.
        Check.True(w.State.IsIdle(limit), "and without any more the watchdog cancels");
    }

    // -------- The compact toolbar (placement rules pinned in arithmetic) --------

    [UnitTest]
    public static void The_compact_toolbar_is_placed_at_all_four_screen_edges_and_for_a_full_monitor_selection()
    {
        // A 1920x1080 screen, a 900x150 toolbar and an 8 pixel gap, used in every call below.
        RectI screen = new(0, 0, 1920, 1080);
        var size = (Width: 900, Height: 150);

        // The selection ends at 600 + 480 = 1080, so there is no room below; above it, y = 600 -
        // 150 - 8 = 442.
        Check.Equal((600, 442), ToolbarPlacement.Place(new RectI(600, 600, 400, 480), size, screen, 8),
            "selection touching the bottom: above it");
        // Below a selection at the top: y = 0 + 100 + 8 = 108.
        Check.Equal((600, 108), ToolbarPlacement.Place(new RectI(600, 0, 400, 100), size, screen, 8),
            "selection touching the top: below it");
        // The selection ends at y 500, so the toolbar sits below at 508, left-aligned at x 0.
        Check.Equal((0, 508), ToolbarPlacement.Place(new RectI(0, 200, 300, 300), size, screen, 8),
            "selection touching the left edge");
        // Left-aligned at 1620 the toolbar would end at 2520, so it is pulled back to 1920 - 900 =
        // 1020.
        Check.Equal((1020, 508), ToolbarPlacement.Place(new RectI(1620, 200, 300, 300), size, screen, 8),
            "selection touching the right edge");
        // A full-monitor selection: no outside room — inside the crop at the bottom edge
        // is the last resort that always keeps all the buttons on the screen.
        Check.Equal((0, 922), ToolbarPlacement.Place(screen, size, screen, 8),
            "a full-monitor selection: inside at the bottom");
        // There are 20 pixels above and 10 below, both less than 158, so the toolbar goes inside:
        // bottom 1070 - 150 - 8 = 912.
        Check.Equal((10, 912), ToolbarPlacement.Place(new RectI(10, 20, 1900, 1050), size, screen, 8),
            "no room above or below: inside, 8 px above the selection's bottom");

        // And so is the edit state's own toolbar, once editing has started.
        var state = new OverlayEditState(TwoMonitors, editBefore: true);
        // Committing all of M1 starts editing with the crop (0, 0, 1280, 1024) in local pixels.
        Check.Equal(OverlayPhase.Editing, state.SelectionCommitted(M1));
        // Inside at the bottom of M1: 1024 - 150 - 8 = 866.
        Check.Equal((0, 866), state.ToolbarPosition((Width: 900, Height: 150)),
            "inside at the bottom of that monitor");
    }

    // -------- Mode "Edit before sharing": settings surface --------

    [UnitTest]
    public static void Mode_before_is_a_known_mode_that_survives_a_save_and_a_load()
    {
        // The known modes in this exact order; each one normalizes to itself.
        Check.Equal(new[] { "none", "before", "after" }, ScreenshotModes.All);
        foreach (string mode in ScreenshotModes.All)
            Check.Equal(mode, ScreenshotModes.Normalize(mode), mode);

        // The settings directory points to a temporary folder, so Save and Load below only touch
        // that folder.
        using var dir = new TempDir();
        Settings.DirOverride = dir.Path;
        // The stored value has spaces and a capital letter; Normalize trims it and lowercases it,
        // and does not reject it.
        var fromDisk = Settings.FromJson("{ \"ScreenshotMode\": \" Before \" }");
        Check.Equal("before", fromDisk.ScreenshotMode, "tidied, not reset to none");
        fromDisk.Save();
        // A save and a load keep "before".
        Check.Equal("before", Settings.Load().ScreenshotMode);
    }

    [UnitTest]
    public static void The_screenshots_tab_combo_has_an_enabled_item_for_each_of_the_three_modes()
    {
        // Each choice is a tuple of value, label and tooltip.
        var choices = ScreenshotModes.Choices;
        Check.Equal(3, choices.Length, "one item per mode");
        // The values are sorted before the comparison, so the combo's own order is not pinned.
        Check.Equal(new[] { "after", "before", "none" }, choices.Select(c => c.Value).OrderBy(x => x).ToArray());
        Check.Equal(ScreenshotModes.All.OrderBy(x => x).ToArray(), choices.Select(c => c.Value).OrderBy(x => x).ToArray(), "every known mode");
        // The label, tooltip and stored value of each item.
        foreach (var (value, label, tooltip) in choices)
        {
            // Normalizing a choice's value gives it back unchanged, so the combo stores the value
            // as it is.
            Check.Equal(value, ScreenshotModes.Normalize(value), $"the value is stored as it is: {value}");
            Check.False(string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(tooltip), $"label and tooltip: {value}");
            Check.False((label + tooltip).Contains("coming soon", StringComparison.OrdinalIgnoreCase), $"no 'coming soon' left: {value}");
        }
        Check.Equal(3, choices.Select(c => c.Label).Distinct().Count(), "distinct labels");
        // The before mode is the one shown as "Edit on screen".
        Check.Equal("Edit on screen", choices.First(c => c.Value == "before").Label);
    }

    // -------- The live editor --------

    private static OverlayKeyAction Key(Key key, bool gesture = false, bool selection = false,
        bool selectTool = true, OverlayKeyFocus focus = OverlayKeyFocus.Canvas,
        bool repeat = false, ModifierKeys mods = ModifierKeys.None)
        => OverlayEditKeys.Decide(key, mods, gesture, selection, selectTool, focus, repeat);

    /// <summary>
    /// Esc steps back one level at a time: a gesture in progress, then the selection, then
    /// the selection tool. Only then does it cancel the capture — and never while a text
    /// box, a slider or a combo has the keyboard focus.
    /// </summary>
    [UnitTest]
    public static void Esc_drops_a_gesture_then_deselects_then_resets_the_tool_and_only_then_cancels_the_capture()
    {
        // The loop below starts with every level active: a gesture, a selection, and a tool other
        // than select.
        var esc = System.Windows.Input.Key.Escape;
        bool gesture = true, selection = true, selectTool = false;
        var a = new List<OverlayKeyAction>();
        for (int i = 0; i < 4; i++)
        {
            // Each press passes the current flags; the others keep the helper's defaults,
            // including Canvas focus and no modifiers.
            var action = Key(esc, gesture: gesture, selection: selection, selectTool: selectTool);
            a.Add(action);
            // Any result other than Canvas ends the loop: it is the cancel of the capture.
            if (action != OverlayKeyAction.Canvas) break;          // the capture's (cancel)
            // Stands in for the canvas handling the Esc by dropping the innermost level that is
            // still active.
            if (gesture) gesture = false;
            else if (selection) selection = false;
            else selectTool = true;
        }
        // Three Canvas results, one for each level, and then Cancel once nothing is left.
        Check.Equal(new[]
        {
            OverlayKeyAction.Canvas, OverlayKeyAction.Canvas, OverlayKeyAction.Canvas, OverlayKeyAction.Cancel,
        }, a.ToArray(), "gesture, deselect, tool reset, then cancel");

        // Each step alone; a focused button still lets Esc cancel.
        Check.Equal(OverlayKeyAction.Canvas, Key(esc, gesture: true), "a drag alone");
        // Each level on its own is enough to keep Esc on the canvas.
        Check.Equal(OverlayKeyAction.Canvas, Key(esc, selection: true), "a selection alone");
        Check.Equal(OverlayKeyAction.Canvas, Key(esc, selectTool: false), "another tool alone");
        // Button focus is not a level, so Esc with nothing active still cancels.
        Check.Equal(OverlayKeyAction.Cancel, Key(esc, focus: OverlayKeyFocus.Button),
            "a focused button does not keep Esc from cancelling");
        // With Typing focus Esc is passed on to the control and does not cancel.
        Check.Equal(OverlayKeyAction.Pass, Key(esc, focus: OverlayKeyFocus.Typing),
            "a text box / slider / combo has its own Esc");
        // With a modifier held, Esc goes to the canvas and does not cancel.
        Check.Equal(OverlayKeyAction.Canvas, Key(esc, mods: ModifierKeys.Control), "Ctrl+Esc is not a cancel");
    }

    /// <summary>
    /// Enter and Space press a focused button and go through the canvas otherwise, and a
    /// held Enter — Done from the keyboard — does not finish the edit a second time.
    /// </summary>
    [UnitTest]
    public static void Enter_and_Space_reach_a_focused_button_and_a_held_Enter_does_not_finish_the_edit()
    {
        const Key Return = System.Windows.Input.Key.Return, Space = System.Windows.Input.Key.Space;
        // Enter with Canvas focus and no repeat is Done.
        Check.Equal(OverlayKeyAction.Commit, Key(Return), "Enter finishes");
        // A repeated Enter, such as one still held from the selection, is swallowed and does not
        // finish the edit.
        Check.Equal(OverlayKeyAction.Swallow, Key(Return, repeat: true), "a held Enter (from choosing the area) does not");
        Check.Equal(OverlayKeyAction.Pass, Key(Return, focus: OverlayKeyFocus.Button), "Enter on a button presses it");
        // With a button focused, even a repeated Enter is passed to it.
        Check.Equal(OverlayKeyAction.Pass, Key(Return, focus: OverlayKeyFocus.Button, repeat: true));
        Check.Equal(OverlayKeyAction.Pass, Key(Return, focus: OverlayKeyFocus.Typing), "typing");
        // With Alt held, Enter goes to the canvas and is not Done.
        Check.Equal(OverlayKeyAction.Canvas, Key(Return, mods: ModifierKeys.Alt), "Alt+Enter is not Done");
        // Space with nothing to press does nothing: the view is fixed.
        Check.Equal(OverlayKeyAction.Swallow, Key(Space), "the view is fixed: Space does nothing");
        Check.Equal(OverlayKeyAction.Pass, Key(Space, focus: OverlayKeyFocus.Button), "Space on a button presses it");
        Check.Equal(OverlayKeyAction.Pass, Key(Space, focus: OverlayKeyFocus.Typing));
        // Keys with no special rule go to the canvas, unless a typing control has the focus.
        Check.Equal(OverlayKeyAction.Canvas, Key(System.Windows.Input.Key.Delete), "other keys are the canvas's");
        Check.Equal(OverlayKeyAction.Pass, Key(System.Windows.Input.Key.Delete, focus: OverlayKeyFocus.Typing));
    }

    /// <summary>
    /// The idle watchdog is switched off while a modal dialog of the editor is open, and
    /// closing the dialog counts as input.
    /// </summary>
    [UnitTest]
    public static void The_idle_watchdog_is_off_while_a_dialog_is_open_and_counts_again_from_its_close()
    {
        var w = new Wired(editBefore: true);
        var limit = TimeSpan.FromMinutes(2);
        // The drag happens at Now 0; the NoteInput below moves the last input to 1000 ms.
        w.Drag(100, 100, 399, 299);          // editing starts: input
        w.Now = 1000;
        w.State.NoteInput();

        // The picker runs modally for half an hour: nothing is idle.
        w.State.Suspend();
        // 1_800_000 ms is thirty minutes.
        w.Now += 1_800_000;
        Check.False(w.State.IsIdle(limit), "half an hour in the Insert-image dialog: not idle");

        // Back in the editor, the close counts as input: two minutes from now.
        w.State.Resume();
        Check.False(w.State.IsIdle(limit), "closing the dialog is input");
        // 119 s after the resume: under the limit.
        w.Now += 119_000;
        Check.False(w.State.IsIdle(limit), null);
        // 121 s after the resume: idle again, as without the dialog.
        w.Now += 2000;
        Check.True(w.State.IsIdle(limit), "and after the dialog, two quiet minutes cancel as before");
    }

    /// <summary>
    /// Rebasing onto the crop with objects that straddle its edge keeps every object, and
    /// both the original and the rebased state export at the crop's size.
    /// </summary>
    [UnitTest]
    public static void Rebase_with_objects_straddling_the_crop_edge_keeps_the_sizes_and_exports()
    {
        // A 200x150 image with varied pixels.
        var image = new BgraImage(200, 150);
        for (int y = 0; y < 150; y++)
            for (int x = 0; x < 200; x++)
                image.SetPixel(x, y, (byte)(x % 256), (byte)(y * 3 % 256), (byte)(x * y % 256), 255);
        // The crop covers x 50..149 and y 40..109.
        RectI crop = new(50, 40, 100, 70);      // 100x70
        var state = DocumentState.Create(image).WithCrop(crop);
        // Each object lies partly outside the crop, to show that rebasing keeps them and does not
        // drop them.
        foreach (EditorObject o in new EditorObject[]
        {
            new BlurRegion(0, new RectI(30, 30, 40, 30), 2, false, 4),   // partly outside the crop
            new BlurRegion(0, new RectI(130, 90, 40, 40), 0, true, 4),   // partly outside the crop (smart blur)
            new SmartEraseRect(0, new RectI(40, 60, 20, 20)),            // partly outside the crop
            new SpotlightBox(0, new RectI(120, 30, 60, 40), 0.5, 10, false, 0), // partly outside the crop
            new RectOutline(0, new Rect(140, 100, 30, 30), MediaColors.Red, 3), // partly outside the crop
        })
            state = state.Add(o, out _);

        // Rebasing cuts the base to the crop, so the new base is 100x70 and the crop covers all of
        // it.
        DocumentState cropped = state.Rebase(crop);
        Check.Equal(100, cropped.Base.Width);
        Check.Equal(70, cropped.Base.Height);
        Check.Equal(new RectI(0, 0, 100, 70), cropped.Crop);
        // Raster and vector counts are summed, so the check holds even if an object moves from one
        // list to the other.
        Check.Equal(state.Raster.Count + state.Vector.Count, cropped.Raster.Count + cropped.Vector.Count);

        // Both exports come out at the crop's 100x70 size, whether the crop is a rectangle inside
        // a larger base or the whole base.
        var exportedOriginal = Exporter.Export(state, null);
        var exportedCropped = Exporter.Export(cropped, null);
        Check.Equal((100, 70), (exportedOriginal.Width, exportedOriginal.Height));
        Check.Equal((100, 70), (exportedCropped.Width, exportedCropped.Height));
    }

    [UnitTest]
    public static void The_idle_limit_while_editing_is_twenty_minutes_and_while_selecting_two()
    {
        // Before any selection is committed, the limit is the two-minute selecting one.
        var w = new Wired(editBefore: true);
        Check.Equal(TimeSpan.FromMinutes(2), w.State.IdleLimit, "selecting");
        w.Now = 1000;
        w.State.NoteInput();
        w.Now += 180_000;
        // 181_000 - 1000 = 180 s, over 120 s.
        Check.True(w.State.IsIdle(w.State.IdleLimit), "three quiet minutes while selecting: idle");

        // The drag at 181_000 starts editing and counts as input, which raises the limit to twenty
        // minutes.
        w.Drag(100, 100, 399, 299);
        Check.True(w.State.IsEditing);
        Check.Equal(TimeSpan.FromMinutes(20), w.State.IdleLimit, "editing");
        w.Now += 1_140_000;
        // 1_140_000 ms is 19 minutes, under the twenty.
        Check.False(w.State.IsIdle(w.State.IdleLimit), "19 quiet minutes while editing: not idle");
        w.Now += 120_000;
        // 19 + 2 = 21 minutes since the drag: idle.
        Check.True(w.State.IsIdle(w.State.IdleLimit), "21: idle");
    }

    [UnitTest]
    public static void Enter_on_a_focused_toggle_commits_but_Space_on_it_does_not()
    {
        const Key Return = System.Windows.Input.Key.Return, Space = System.Windows.Input.Key.Space;
        // With the last flag false, Enter is classified as Canvas and not as a button press.
        Check.Equal(OverlayKeyFocus.Canvas, OverlayEditKeys.Classify(Return, false, true, false),
            "a toggle: Enter is not its press");
        // With the last flag true, Enter is classified as Button.
        Check.Equal(OverlayKeyFocus.Button, OverlayEditKeys.Classify(Return, false, true, true),
            "a real button");
        // Space is classified as Button even with the last flag false.
        Check.Equal(OverlayKeyFocus.Button, OverlayEditKeys.Classify(Space, false, true, false),
            "Space presses any button base");
        // With the first flag true the focus is Typing, whatever the key.
        Check.Equal(OverlayKeyFocus.Typing, OverlayEditKeys.Classify(Return, true, true, true));

        // Put together with Decide, Enter on such a control becomes Commit, while Space on it is
        // passed on to the control.
        Check.Equal(OverlayKeyAction.Commit, Key(Return, focus: OverlayEditKeys.Classify(Return, false, true, false)));
        Check.Equal(OverlayKeyAction.Pass, Key(Space, focus: OverlayEditKeys.Classify(Space, false, true, false)));
    }

    [UnitTest]
    public static void A_close_during_the_insert_dialogs_waits_until_they_return()
    {
        var w = new Wired(editBefore: true);
        w.Drag(100, 100, 399, 299);

        // TryDeferClose returns false when no insert dialog is open, so the caller closes right
        // away.
        Check.False(w.State.TryDeferClose(), "no insert: closes at once");
        w.State.BeginInsert();
        // While an insert is open, the close is held back; asking again still returns true.
        Check.True(w.State.TryDeferClose(), "the picker is modal: deferred");
        Check.True(w.State.TryDeferClose());
        // EndInsert returns true once if a close was held back, telling the caller to run it now.
        Check.True(w.State.EndInsert(), "the dialog returned: the deferred close runs");
        // The held close has already been used, so a second EndInsert returns false.
        Check.False(w.State.EndInsert(), "once");

        w.State.BeginInsert();
        // An insert with no close request returns false from EndInsert.
        Check.False(w.State.EndInsert(), "nothing was deferred: nothing to run");
        // After EndInsert no insert is open, so a close is not held back.
        Check.False(w.State.TryDeferClose());
    }

    /// <summary>
    /// Rebasing onto the crop moves every kind of object by the crop's origin, keeps the
    /// ids and the order, and exports the same pixels as the cropped original.
    /// </summary>
    [UnitTest]
    public static void Rebase_moves_every_kind_of_object_and_exports_the_same_pixels_as_the_cropped_original()
    {
        static System.Windows.Point P(double x, double y) => new(x, y);

        // A 120x90 base image.
        var image = new BgraImage(120, 90);
        for (int y = 0; y < 90; y++)
            for (int x = 0; x < 120; x++)
                image.SetPixel(x, y, (byte)(x * 2), (byte)(y * 2 + 10), (byte)((x + y) % 256), 255);
        // A 6x4 picture for the InsertedImage object.
        var picture = new BgraImage(6, 4);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 6; x++)
                picture.SetPixel(x, y, 200, (byte)(x * 40), 30, 255);

        // Rebasing moves every point by -(20, 15), the crop's origin.
        RectI base2 = new(20, 15, 80, 60);
        Color red = MediaColors.Red;
        var state = DocumentState.Create(image).WithCrop(base2);

        // One of each object kind. Add sorts them into Vector (pen, line, freehand arrow,
        // rectangle, text) or Raster (the rest), and the index checks below rely on that order.
        var objects = new EditorObject[]
        {
            new PenStroke(0, ImmutableArray.Create(P(40, 30), P(50, 35), P(60, 30)), red, 3),
            new LineShape(0, P(35, 25), P(85, 60), red, 2, Arrow: true),
            new FreehandArrow(0, ImmutableArray.Create(P(45, 55), P(55, 62), P(70, 58)), red, 3),
            new RectOutline(0, new Rect(30, 28, 20, 12), red, 2),
            new TextNote(0, P(50, 40), "Hi", 16, red, true, TextBackdrop.None, MediaColors.Black),
            new BlurRegion(0, new RectI(45, 35, 15, 12), 2, false, 4),
            new BlurRegion(0, new RectI(60, 40, 16, 12), 0, Pixelate: true, Block: 4),
            new HighlightRect(0, new RectI(70, 25, 15, 8), MediaColors.Yellow),
            new HighlightStroke(0, ImmutableArray.Create(P(35, 50), P(60, 52)), 6, MediaColors.Yellow),
            new SpotlightBox(0, new RectI(50, 30, 30, 20), 0.5, 0, false, 0),
            new MagnifyBox(0, new RectI(30, 40, 8, 6), new RectI(75, 55, 16, 12), red, 2, false),
            new SmartEraseRect(0, new RectI(38, 22, 6, 5)),
            new InsertedImage(0, picture, new RectI(80, 45, 6, 4), 1),
        };
        foreach (var o in objects)
            state = state.Add(o, out _);

        DocumentState rebased = state.Rebase(base2);
        Check.Equal(80, rebased.Base.Width);
        Check.Equal(60, rebased.Base.Height);
        Check.Equal(new RectI(0, 0, 80, 60), rebased.Crop, "the crop is the whole new base");
        Check.Equal(state.Raster.Count, rebased.Raster.Count);
        Check.Equal(state.Vector.Count, rebased.Vector.Count);
        // NextId is carried over, so new objects after a rebase do not reuse ids.
        Check.Equal(state.NextId, rebased.NextId);
        // The crop's top-left pixel becomes the new base's pixel 0,0.
        Check.Equal(state.Base.GetPixel(base2.X, base2.Y), rebased.Base.GetPixel(0, 0),
            "the base is the cropped picture");

        var pen = (PenStroke)rebased.Vector[0];
        // (40, 30) - (20, 15) = (20, 15).
        Check.Equal(P(20, 15), pen.Pts[0]);
        var line = (LineShape)rebased.Vector[1];
        // (35, 25) and (85, 60) become (15, 10) and (65, 45).
        Check.Equal((P(15, 10), P(65, 45)), (line.A, line.B));
        Check.Equal(P(25, 40), ((FreehandArrow)rebased.Vector[2]).Pts[0]);
        // The rectangle's origin moves from (30, 28) to (10, 13); its size stays 20x12.
        Check.Equal(new Rect(10, 13, 20, 12), ((RectOutline)rebased.Vector[3]).R);
        Check.Equal(P(30, 25), ((TextNote)rebased.Vector[4]).Origin);

        var raster = rebased.Raster;
        // The blur at (45, 35) becomes (25, 20); the size does not change.
        Check.Equal(new RectI(25, 20, 15, 12), ((BlurRegion)raster[0]).R);             // moved
        Check.Equal(new RectI(40, 25, 16, 12), ((BlurRegion)raster[1]).R);
        Check.Equal(new RectI(50, 10, 15, 8), ((HighlightRect)raster[2]).R);
        Check.Equal(P(15, 35), ((HighlightStroke)raster[3]).Pts[0]);
        Check.Equal(new RectI(30, 15, 30, 20), ((SpotlightBox)raster[4]).Box);
        var magnify = (MagnifyBox)raster[5];
        // MagnifyBox moves both of its rectangles: the source and the destination.
        Check.Equal((new RectI(10, 25, 8, 6), new RectI(55, 40, 16, 12)), (magnify.Source, magnify.Dest));
        Check.Equal(new RectI(18, 7, 6, 5), ((SmartEraseRect)raster[6]).R);
        // The inserted picture's destination moves from (80, 45) to (60, 30).
        Check.Equal(new RectI(60, 30, 6, 4), ((InsertedImage)raster[7]).Dest);

        // The export of the rebased state keeps the cropped original's pixels: without
        // text byte for byte, with text within one level per channel.
        DocumentState bare = DocumentState.Create(image).WithCrop(base2);
        // The same document without the text note, for a byte-for-byte check.
        foreach (EditorObject o in objects) if (o is not TextNote) bare = bare.Add(o, out _);
        var bareA = Exporter.Export(bare, null);
        var bareB = Exporter.Export(bare.Rebase(base2), null);
        Check.Equal((bareA.Width, bareA.Height), (bareB.Width, bareB.Height));
        // Without text, exporting the cropped original and exporting the rebased copy give
        // identical bytes.
        Check.True(bareA.AsSpan().SequenceEqual(bareB.AsSpan()),
            "without text the export is byte for byte the cropped original's");

        var exportA = Exporter.Export(state, null);
        var exportB = Exporter.Export(rebased, null);
        Check.Equal((exportA.Width, exportA.Height), (exportB.Width, exportB.Height));
        int maxDiff = 0;
        var a = exportA.AsSpan();
        var b = exportB.AsSpan();
        // The largest absolute difference over every byte of the two exports.
        for (int i = 0; i < a.Length; i++) maxDiff = Math.Max(maxDiff, Math.Abs(a[i] - b[i]));
        // With text, each channel may differ by at most one level.
        Check.True(maxDiff <= 1, $"with text the export differs by at most 1 level per channel (was {maxDiff})");

        // Empty crop: nothing changes at all.
        Check.True(ReferenceEquals(state, state.Rebase(RectI.Empty)), "an empty crop changes nothing");
    }
}
