// The input half of the global hotkeys. Everything here runs on the decision and on the hook's
// bookkeeping stays inside it, so no window message, no SendInput and no WH_KEYBOARD_LL is
// involved.
namespace Clink.Tests;

using Clink.Services;
using static Clink.Services.Hotkeys;

/// <summary>
/// Drives Hotkeys.Decide with hand-built key events and checks each verdict, its mask flag and the
/// binding it picked. The swallowed flag that the hook would keep between calls is passed in by
/// each test, so a test that flips it between calls plays the part of the hook. Only the last tests
/// touch shared state: the live Actions list, which is restored afterwards, and the capture arming.
/// </summary>
internal static class HotkeyHookTests
{
    /// <summary>
    /// Named key codes as the tests press them. E8 is kept by its code alone, since the tests treat
    /// it only as a reserved key.
    /// </summary>
    private const int C = 0x43, A = 0x41, F5 = 0x74, F8 = 0x77, F9 = 0x78, E8 = 0xE8,
        Tab = 0x09, Esc = 0x1B, Enter = 0x0D, Space = 0x20, ScrollLock = 0x91, Break = 0x03,
        LAlt = 0xA4, Shift = 0x10, PrintScreen = 0x2C;

    /// <summary>
    /// Action and Seconds have defaults because most tests only look at which binding comes back.
    /// The PrintScreen test passes distinct actions so the two bindings on one key can be told
    /// apart.
    /// </summary>
    private static HotkeyAction Bind(int vk, bool alt = false, bool ctrl = false, bool shift = false,
        string action = "clip", int seconds = 0)
        => new() { Keys = new HotkeyBinding { Vk = vk, Alt = alt, Ctrl = ctrl, Shift = shift }, Action = action, Seconds = seconds };

    /// <summary>
    /// The argument order differs from KeyInput's (vk, raw, down, ctrl, alt, shift, win, marked,
    /// swallowed), so a change to KeyInput must keep this mapping. Raw falls back to vk when it is
    /// 0; it only differs when a test passes it, as with Ctrl+ScrollLock arriving as Break.
    /// </summary>
    private static KeyInput Press(int vk, bool alt = false, bool ctrl = false, bool shift = false,
        bool win = false, bool swallowed = false, bool marked = false, int raw = 0)
        => new(vk, raw == 0 ? vk : raw, true, ctrl, alt, shift, win, marked, swallowed);

    /// <summary>
    /// A release carries no modifiers. The tests treat a key-up as decided by its marked and
    /// swallowed flags, not by which modifiers are held.
    /// </summary>
    private static KeyInput Release(int vk, bool swallowed = false, bool marked = false)
        => new(vk, vk, false, false, false, false, false, marked, swallowed);

    /// <summary>
    /// A null binding list becomes an empty array. The game flag picks which of the two foreground
    /// delegates Decide receives.
    /// </summary>
    private static KeyDecision Decide(KeyInput key, HotkeyAction[]? bindings = null, bool capture = false, bool game = false)
        => Hotkeys.Decide(key, capture, bindings ?? [], game ? InGame : Desktop);

    /// <summary>
    /// Compares the verdict only; Mask and Binding are checked separately where a test cares.
    /// </summary>
    private static void Is(KeyVerdict verdict, KeyDecision actual, string? what = null)
        => Check.Equal(verdict, actual.Verdict, what);

    // ---- bindings -------------------------------------------------------------------------

    [UnitTest]
    public static void A_bound_key_fires_and_is_eaten_with_the_menu_mask_when_Alt_is_held()
    {
        var alt = Bind(C, alt: true);
        var got = Decide(Press(C, alt: true), [alt]);
        Is(KeyVerdict.Fire, got);
        Check.True(ReferenceEquals(alt, got.Binding), "the binding that fires");
        // Alt alone with the key is enough to ask for the menu mask on the desktop.
        Check.True(got.Mask, "Alt+C is masked");

        Check.True(Decide(Press(F9, alt: true, shift: true), [Bind(F9, alt: true, shift: true)]).Mask,
            "Alt+Shift+F9 is masked too");
    }

    [UnitTest]
    public static void No_mask_without_Alt_or_with_Ctrl_held()
    {
        // Each case still fires. None has Alt without Ctrl, so none gets a mask: the mask depends
        // on Alt being held and Ctrl not being held.
        foreach (var (key, bound) in new[]
        {
            (Press(F9), Bind(F9)),
            (Press(F9, shift: true), Bind(F9, shift: true)),
            (Press(F8, ctrl: true), Bind(F8, ctrl: true)),
            (Press(F8, alt: true, ctrl: true), Bind(F8, alt: true, ctrl: true)),
        })
        {
            var got = Decide(key, [bound]);
            Is(KeyVerdict.Fire, got, bound.Keys.ToString());
            Check.False(got.Mask, $"{bound.Keys} is not masked");
        }
    }

    [UnitTest]
    public static void No_mask_while_the_game_is_in_front_but_the_key_is_still_eaten()
    {
        var bound = Bind(C, alt: true);
        var desktop = Decide(Press(C, alt: true), [bound]);
        Check.True(desktop.Mask, "a desktop program gets the mask");

        // Same key, same binding, only the foreground delegate differs: the verdict stays Fire and
        // only the mask goes away.
        var game = Decide(Press(C, alt: true), [bound], game: true);
        Is(KeyVerdict.Fire, game, "the hotkey still fires in a game");
        Check.True(ReferenceEquals(bound, game.Binding));
        Check.False(game.Mask, "nothing synthetic is sent to a game");

        // A capture follows the same mask rule as a firing key, including dropping it while the
        // game is in front.
        var captured = Decide(Press(F8, alt: true), capture: true, game: true);
        Is(KeyVerdict.Capture, captured);
        Check.False(captured.Mask);
        Check.True(Decide(Press(F8, alt: true), capture: true).Mask, "the same capture on the desktop is masked");

        // With the game in front, an extra Alt still lets a plain F9 binding fire. On the desktop
        // the same chord passes to the program.
        var plainF9 = Decide(Press(F9, alt: true), [Bind(F9)], game: true);
        Is(KeyVerdict.Fire, plainF9);
        Check.False(plainF9.Mask);
        Is(KeyVerdict.Pass, Decide(Press(F9, alt: true), [Bind(F9)]), "on the desktop Alt+F9 is the program's");
    }

    // ---- the chord eating itself and the repeats ------------------------------------------

    [UnitTest]
    public static void A_repeat_of_an_eaten_key_is_eaten_again_without_firing_or_masking_again()
    {
        var bound = new[] { Bind(C, alt: true) };
        // Stands for the hook's record of whether this key's press was eaten. The test sets it
        // after the first press and clears it after the release, as the hook would.
        var swallowed = false;

        var first = Decide(Press(C, alt: true, swallowed: swallowed), bound);
        Is(KeyVerdict.Fire, first);
        Check.True(first.Mask, "the first press is masked");
        swallowed = true;

        // Once swallowed is set, every further press is a repeat. It is eaten with no binding and
        // no mask, so the action runs once per physical press.
        for (var repeat = 1; repeat <= 5; repeat++)
        {
            var next = Decide(Press(C, alt: true, swallowed: swallowed), bound);
            Is(KeyVerdict.EatRepeat, next, $"repeat {repeat}");
            Check.False(next.Mask, $"repeat {repeat} is not masked again");
            Check.Null(next.Binding, $"repeat {repeat} fires nothing");
        }
        // Swallowed alone decides a repeat: dropping Alt or switching to the game does not make
        // the held key fire or pass.
        Is(KeyVerdict.EatRepeat, Decide(Press(C, alt: false, swallowed: true), bound),
            "still eaten after Alt was let go while C is held");
        Is(KeyVerdict.EatRepeat, Decide(Press(C, alt: true, swallowed: true), bound, game: true), "and in a game");

        // The key-up of an eaten press is eaten too, so the program never sees an up without its
        // down. Clearing swallowed afterwards makes the next press a fresh one.
        var released = Decide(Release(C, swallowed: swallowed), bound);
        Is(KeyVerdict.EatRelease, released);
        Check.False(released.Mask);
        swallowed = false;

        var again = Decide(Press(C, alt: true, swallowed: swallowed), bound);
        Is(KeyVerdict.Fire, again, "a new press fires again");
        Check.True(again.Mask, "and is masked again");
    }

    [UnitTest]
    public static void A_release_is_eaten_only_when_its_press_was()
    {
        var bound = new[] { Bind(C, alt: true) };
        // A release is judged on swallowed alone: no binding, a missing list or the game in front
        // does not change the outcome.
        Is(KeyVerdict.Pass, Decide(Release(C, swallowed: false), bound),
            "the program saw this key go down: it sees it come up");
        Is(KeyVerdict.EatRelease, Decide(Release(C, swallowed: true), bound));
        Is(KeyVerdict.EatRelease, Decide(Release(C, swallowed: true), null), "even when the binding is gone by now");
        Is(KeyVerdict.EatRelease, Decide(Release(C, swallowed: true), bound, game: true));
        Is(KeyVerdict.Pass, Decide(Release(F5, swallowed: false), bound));
    }

    [UnitTest]
    public static void Modifiers_and_keys_nothing_is_bound_to_go_on()
    {
        var bound = new[] { Bind(C, alt: true) };
        Is(KeyVerdict.Pass, Decide(Press(LAlt, alt: true), bound), "the Alt key itself");
        Is(KeyVerdict.Pass, Decide(Press(Shift, shift: true), bound));
        Is(KeyVerdict.Pass, Decide(Press(F5), bound), "a key nothing is bound to");
        Is(KeyVerdict.Pass, Decide(Press(C), bound), "C without Alt");
        Is(KeyVerdict.Pass, Decide(Press(C, alt: true), null), "no bindings at all");
        // Zero and codes outside 1..255 pass rather than being looked up.
        Is(KeyVerdict.Pass, Decide(Press(0), bound), "no key");
        Is(KeyVerdict.Pass, Decide(Press(300), bound), "a code outside 1..255");
        Check.False(Decide(Press(F5), bound).Mask);
    }

    // ---- the dummy key that opens the menu ------------------------------------------------

    [UnitTest]
    public static void The_dummy_key_of_the_mask_is_never_a_hotkey_never_captured_and_never_eaten()
    {
        var bound = new[] { Bind(E8), Bind(C, alt: true) };
        // A marked key passes before any binding or capture is looked at, even when E8 itself is
        // bound.
        Is(KeyVerdict.Pass, Decide(Press(E8, alt: true, marked: true), bound), "the injected key goes straight on");
        Is(KeyVerdict.Pass, Decide(Release(E8, swallowed: false, marked: true), bound));
        Is(KeyVerdict.Pass, Decide(Press(E8, alt: true, marked: true), bound, capture: true), "a capture does not take it");

        // A C that is tagged as ours must not fire the Alt+C binding.
        var ours = Decide(Press(C, alt: true, marked: true), bound);
        Is(KeyVerdict.Pass, ours, "a tagged C does not fire the Alt+C binding");
        Check.False(ours.Mask);
        // Marked wins over swallowed: a tagged release passes even if the same code's press was
        // eaten.
        Is(KeyVerdict.Pass, Decide(Release(C, swallowed: true, marked: true), bound), "nor does a tagged release touch what was eaten");
    }

    [UnitTest]
    public static void Key_code_E8_is_reserved_it_is_never_a_hotkey_or_a_capturable_key()
    {
        // E8 is rejected even when a binding names it, bare or with Alt, on the desktop or in a
        // game.
        var bound = new[] { Bind(E8), Bind(E8, alt: true) };
        Is(KeyVerdict.Pass, Decide(Press(E8), bound), "not a hotkey (a hand-edited file may say so)");
        Is(KeyVerdict.Pass, Decide(Press(E8, alt: true), bound));
        Is(KeyVerdict.Pass, Decide(Press(E8, alt: true), bound, game: true));
        Is(KeyVerdict.Pass, Decide(Press(E8), capture: true), "not taken by a capture, and not refused either");
        Is(KeyVerdict.Pass, Decide(Press(E8, alt: true), capture: true));
        Is(KeyVerdict.Pass, Decide(Release(E8, swallowed: false)), "its release goes on");

        // Actions is shared static state. It is copied and restored in finally so a failed check
        // cannot leave other tests with the rebound list.
        var saved = Hotkeys.Actions.ToArray();
        try
        {
            Hotkeys.Rebind([Bind(E8), Bind(C, alt: true)]);
            // Rebind keeps the Alt+C binding and drops the one on E8, leaving a count of 1.
            Check.Equal(1, Hotkeys.Actions.Count);
            Check.Equal(C, Hotkeys.Actions[0].Keys.Vk);
        }
        finally { Hotkeys.Rebind(saved); }
    }

    // ---- capture --------------------------------------------------------------------------

    [UnitTest]
    public static void A_capture_takes_what_is_not_reserved_and_masks_it_with_Alt()
    {
        var plain = Decide(Press(F8, alt: true), capture: true);
        Is(KeyVerdict.Capture, plain);
        Check.True(plain.Mask, "Alt+F8");
        Check.False(Decide(Press(F8), capture: true).Mask, "F8 alone needs no mask");
        Is(KeyVerdict.Capture, Decide(Press(F8), capture: true));
        // Ctrl+Alt+F8 is still captured, but Ctrl held means no mask, the same rule as for firing.
        var refused = Decide(Press(F8, alt: true, ctrl: true), capture: true);
        Is(KeyVerdict.Capture, refused);
        Check.False(refused.Mask, "Ctrl+Alt+F8");

        // Ctrl is not among the reserved combos
        Is(KeyVerdict.Capture, Decide(Press(A, ctrl: true), capture: true), "Ctrl+A is fine");
        // ... and Esc must be reportable: the editor cancels on it.
        Is(KeyVerdict.Capture, Decide(Press(Esc), capture: true), "Esc is reported: the editor cancels on it");
    }

    [UnitTest]
    public static void A_capture_refuses_bare_typing_keys_and_leaves_the_systems_combos_alone()
    {
        // A bare typing key gets Refuse, not Pass, so the editor can tell the user. Shift does not
        // lift a letter out of that group.
        Is(KeyVerdict.Refuse, Decide(Press(A), capture: true), "a bare letter: the user is told, the key goes on");
        Is(KeyVerdict.Refuse, Decide(Press(A, shift: true), capture: true), "Shift only picks the character");
        // System chords, Win chords and bare Enter or Space pass untouched during a capture.
        Is(KeyVerdict.Pass, Decide(Press(Tab, alt: true), capture: true), "Alt+Tab is the system's, and not a typing key");
        Is(KeyVerdict.Pass, Decide(Press(Esc, alt: true), capture: true), "Alt+Esc");
        Is(KeyVerdict.Pass, Decide(Press(F8, win: true), capture: true), "a Win chord");
        Is(KeyVerdict.Pass, Decide(Press(Enter), capture: true), "a bare Enter");
        Is(KeyVerdict.Pass, Decide(Press(Space), capture: true), "a bare Space");
        // Neither Refuse nor Pass ever carries a mask.
        foreach (var passed in new[]
        {
            Decide(Press(A), capture: true),
            Decide(Press(Tab, alt: true), capture: true),
            Decide(Press(F8, win: true), capture: true),
        })
        {
            Check.False(passed.Mask, "a key that goes on is never masked");
        }
    }

    [UnitTest]
    public static void A_bound_key_does_not_fire_while_a_capture_is_armed()
    {
        var bindings = new[] { Bind(F9) };
        Is(KeyVerdict.Fire, Decide(Press(F9), bindings));
        // An armed capture takes precedence: the key goes to the capture and no binding comes
        // back.
        var taken = Decide(Press(F9), bindings, capture: true);
        Is(KeyVerdict.Capture, taken, "the capture gets it, the binding does not fire");
        Check.Null(taken.Binding);
    }

    // ---- PrintScreen ----------------------------------------------------------------------

    [UnitTest]
    public static void Bare_PrintScreen_is_named_fires_and_is_eaten_down_and_up_so_Windows_never_sees_it()
    {
        // KeyName gives the label. A binding without modifiers prints the key name alone, and
        // Shift is prefixed with a plus.
        Check.Equal("PrintScreen", Hotkeys.KeyName(PrintScreen));
        Check.Equal("PrintScreen", new HotkeyBinding { Vk = PrintScreen }.ToString(), "no modifier in the label");
        Check.Equal("Shift+PrintScreen", new HotkeyBinding { Vk = PrintScreen, Shift = true }.ToString());

        var bound = Bind(PrintScreen, action: "screenshot");
        var got = Decide(Press(PrintScreen), [bound]);
        Is(KeyVerdict.Fire, got, "a binding without modifiers is allowed");
        Check.True(ReferenceEquals(bound, got.Binding));
        Check.False(got.Mask, "no Alt, no mask");

        // The eaten-repeat and eaten-release rules hold for a binding with no modifiers, as for
        // Alt+C.
        Is(KeyVerdict.EatRepeat, Decide(Press(PrintScreen, swallowed: true), [bound]));
        Is(KeyVerdict.EatRelease, Decide(Release(PrintScreen, swallowed: true), [bound]),
            "the key-up never reaches Windows' own PrintScreen handling");
        Is(KeyVerdict.Pass, Decide(Release(PrintScreen, swallowed: false), [bound]),
            "a release whose press was not eaten goes on");

        // the modifier disambiguates between two actions that live side by side
        var edit = Bind(PrintScreen, shift: true, action: "screenshot-edit-last");
        // Two bindings on one key are told apart by the Shift state of the press, not by their
        // order in the list.
        var bindings = new[] { bound, edit };
        Check.True(ReferenceEquals(edit, Decide(Press(PrintScreen, shift: true), bindings).Binding));
        Check.True(ReferenceEquals(bound, Decide(Press(PrintScreen), bindings).Binding));
        Is(KeyVerdict.Pass, Decide(Press(PrintScreen), [Bind(F9)]));
    }

    [UnitTest]
    public static void A_capture_takes_a_bare_PrintScreen_so_it_can_be_chosen_in_the_hotkey_editor()
    {
        Is(KeyVerdict.Capture, Decide(Press(PrintScreen), capture: true), "PrintScreen alone is neither a typing key nor the system's");
        Is(KeyVerdict.Capture, Decide(Press(PrintScreen, shift: true), capture: true));
    }

    [UnitTest]
    public static void Extra_modifiers_still_fire_a_binding_only_while_the_game_is_in_front()
    {
        var scrollLock = Bind(ScrollLock);
        // The hook reports Ctrl+ScrollLock with vk ScrollLock and raw Break; raw is what the
        // Ctrl+Break binding below is found by.
        var ctrlScrollLock = Press(ScrollLock, ctrl: true, raw: Break);

        // Ctrl belongs to the program in front on the desktop ...
        Is(KeyVerdict.Pass, Decide(ctrlScrollLock, [scrollLock]), "on the desktop Ctrl+ScrollLock belongs to the program in front");

        // ... while in the game the binding still fires
        var inGame = Decide(ctrlScrollLock, [scrollLock], game: true);
        Is(KeyVerdict.Fire, inGame, "in the game it still clips");
        Check.True(ReferenceEquals(scrollLock, inGame.Binding));

        // Shift
        var plain = Bind(F9);
        var shifted = Bind(F9, shift: true);
        // An exact modifier match is found wherever it sits in the list, so plain F9 is not taken
        // by a Shift+F9 binding listed first.
        Check.True(ReferenceEquals(plain, Decide(Press(F9), [shifted, plain]).Binding));
        Check.True(ReferenceEquals(shifted, Decide(Press(F9, shift: true), [plain, shifted]).Binding));
        // In the game the extra Ctrl is tolerated, and the exact Shift match is still chosen over
        // the plain one.
        Check.True(ReferenceEquals(shifted, Decide(Press(F9, ctrl: true, shift: true), [plain, shifted], game: true).Binding));

        var ctrlBreak = Bind(Break, ctrl: true);
        // This binding is found from the same input that needs the game for the bare ScrollLock
        // binding.
        Check.True(ReferenceEquals(ctrlBreak, Decide(ctrlScrollLock, [ctrlBreak]).Binding));

        // Even in the game, Win chords and Alt+F4 stay with the system, although Alt on other keys
        // is tolerated there.
        Is(KeyVerdict.Pass, Decide(Press(F9, win: true), [plain], game: true), "Win+F9");
        Is(KeyVerdict.Pass, Decide(Press(115, alt: true), [Bind(115)], game: true), "Alt+F4 with F4 bound");
    }

    // ---- the worker thread ----------------------------------------------------------------

    [UnitTest]
    public static void A_capture_is_armed_only_outside_quiet_mode_and_live_only_in_the_foreground()
    {
        // The argument is whether the instance is quiet: a quiet instance is never allowed to arm.
        Check.True(Hotkeys.MayArm(false), "a normal or plain --dev instance arms a capture");
        Check.False(Hotkeys.MayArm(true), "a quiet instance never gets Deactivated, so it must not arm one");

        // only while the host has the foreground
        Check.True(Hotkeys.CaptureLive(armedNow: true, foreground: true));
        Check.False(Hotkeys.CaptureLive(armedNow: true, foreground: false), "another program has the focus: its keys are not ours");
        Check.False(Hotkeys.CaptureLive(armedNow: false, foreground: true));

        // CaptureNext consults QuietMode, so this precondition keeps the next two checks
        // meaningful. Passing a callback arms and passing null disarms; both return true here.
        Check.False(QuietMode.Active, "a test process is not quiet, so CaptureNext arms");
        Check.True(Hotkeys.CaptureNext((_, _, _, _, _) => { }), "armed");
        Check.True(Hotkeys.CaptureNext(null), "disarmed");
    }

    private static readonly Func<bool> Desktop = static () => false;
    private static readonly Func<bool> InGame = static () => true;
}
