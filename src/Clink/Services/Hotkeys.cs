using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Timer = System.Threading.Timer;

namespace Clink.Services;

/// <summary>
/// System-wide hotkeys, each bound to an action, optionally after a delay.
/// </summary>
/// <remarks>
/// It is a low-level keyboard hook (<c>WH_KEYBOARD_LL</c>) on a thread of its own. Registering a
/// combination would let Windows swallow it; the hook lets every key it does not take through.
/// A key that only partially matches a binding fires its action only while the game is the
/// foreground window.
/// </remarks>
internal static partial class Hotkeys
{
    // 0xE8 is unassigned; it is sent as the mask key between an Alt press and its release, so
    // the foreground window does not activate its menu.
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12,
                      VK_LWIN = 0x5B, VK_RWIN = 0x5C,
                      VK_TAB = 0x09, VK_RETURN = 0x0D, VK_SPACE = 0x20, VK_ESCAPE = 0x1B,
                      VK_F4 = 0x73, VK_DELETE = 0x2E,
                      VK_CANCEL = 0x03, VK_PAUSE = 0x13, VK_SCROLL = 0x91;
    private const byte VK_MASK = 0xE8;
    private const uint WM_QUIT = 0x0012, WM_REHOOK = 0x804B;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint MaskTag = 0x4B4E4C43;   // 'KNLC'

    private static bool s_maskFailed;

    private static Windows.Win32.UI.WindowsAndMessaging.HHOOK s_hook;

    private static Thread? s_thread;
    private static uint s_threadId;
    private static Timer? s_rehookTimer;

    private static Action<HotkeyAction>? s_onPressed;

    // The capture request, shared with the hook thread, which is the only place a key is seen.
    private static Capture? s_capture;

    private static readonly Func<bool> s_gameInFront = GameInFront;

    private static bool s_sessionHooked;

    /// <summary>
    /// The game's pid (0 when there is none). It is written from outside and read by the hook
    /// thread.
    /// </summary>
    private static volatile uint s_gamePid;
    public static uint GamePid { get => s_gamePid; set => s_gamePid = value; }

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern int PeekMessage(out Msg msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    private static extern int PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);

    /// <summary>System.Environment has no thread id, and ManagedThreadId is not one.</summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    private static extern void KeybdEvent(byte vk, byte scan, uint flags, nuint extraInfo);

    /// <summary>The name a virtual-key code is shown under, the way the keyboard labels it.</summary>
    internal static string KeyName(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x60 and <= 0x69 => "Num" + (vk - 0x60),
        0x03 => "Break",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x13 => "Pause",
        0x1B => "Esc",
        0x20 => "Space",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2C => "PrintScreen",
        0x2D => "Insert",
        0x2E => "Delete",
        0x6A => "Num*",
        0x6B => "Num+",
        0x6D => "Num-",
        0x6E => "Num.",
        0x6F => "Num/",
        0x91 => "ScrollLock",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => "Key" + vk.ToString("X2"),
    };

    /// <summary>The bound actions.</summary>
    public static IReadOnlyList<HotkeyAction> Actions => s_actions;
    private static HotkeyAction[] s_actions = [];

    /// <summary>
    /// Binds <paramref name="actions"/> and starts watching the keyboard, on a free thread.
    /// </summary>
    /// <param name="onPressed">Called on that thread, never the UI one: the hook must not wait.</param>
    public static void Install(IReadOnlyList<HotkeyAction> actions, Action<HotkeyAction> onPressed)
    {
        Rebind(actions);
        s_onPressed = onPressed;
        if (s_thread is null)
        {
            // Nothing may consume a key before the hook is in place; see the wait below.
            var ready = new ManualResetEventSlim();
            s_thread = new Thread(() => HookThread(ready))
            {
                IsBackground = true, Priority = ThreadPriority.Highest, Name = "Clink hotkeys"
            };
            s_thread.Start();
            // If the wait times out, Install goes on without the hook in place; keys pressed
            // before it is installed are not seen.
            if (!ready.Wait(3000)) Log.Warn("hotkeys: the hook thread did not start");
            // Once a minute, independent of the session events, the hook is reinstalled.
            s_rehookTimer = new Timer(_ => Post(false), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        // A session switch or a resume from sleep reinstalls the hook.
        if (!s_sessionHooked)
            try
            {
                // The handlers are added once for the life of the process, because s_sessionHooked
                // is never reset, so a second Install adds no duplicates. Reinstalling passes
                // true, while the timer passes false.
                SystemEvents.SessionSwitch += (_, _) => Post(true);
                SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Resume) Post(true); };
                s_sessionHooked = true;
            }
            catch (Exception ex) { Log.Warn("hotkeys: session events: " + ex.Message); }
    }

    /// <summary>Drops every suppression.</summary>
    public static void Reset() => Array.Clear(s_swallowed);

    /// <summary>
    /// Changes the bound actions at once. Actions without a key, and any bound to the mask key,
    /// are dropped.
    /// </summary>
    public static void Rebind(IReadOnlyList<HotkeyAction> actions)
    {
        // Null actions, null keys and a vk of 0 or below are dropped before anything else reads
        // Keys.
        var hasKeys = actions.Where(a => a?.Keys is not null && a!.Keys.Vk > 0).ToArray();
        foreach (var a in hasKeys.Where(a => a.Keys.Vk == VK_MASK))
            Log.Warn($"hotkeys: {a.Keys} cannot be a hotkey (key code E8 is reserved for the menu mask); it is ignored");
        hasKeys = hasKeys.Where(a => a.Keys.Vk != VK_MASK).ToArray();

        // Two actions with the same trigger race at dispatch and mask ambiguously. The settings
        // window enforces one clip binding; this warning is the net for paths that can construct
        // bindings independently, such as a hand-edited settings file.
        foreach (var dup in hasKeys.GroupBy(a => (a.Keys.Vk, a.Keys.Ctrl, a.Keys.Alt, a.Keys.Shift, a.Keys.Win)).Where(g => g.Count() > 1))
            Log.Warn($"hotkeys: {dup.First().Keys} is bound {dup.Count()} times; only the first ({dup.First().Action}) fires");
        // The new array is swapped in as a whole reference, so the hook thread sees either the old
        // list or the new one, never a list half built.
        s_actions = hasKeys;
    }

    /// <summary>
    /// Rebinds only the clip binding — the settings window changes nothing else — and leaves
    /// any other action alone, so editing one never drops the rest.
    /// </summary>
    public static void Rebind(HotkeyBinding binding)
    {
        var list = s_actions.ToList();
        var clip = list.FirstOrDefault(a => IsClip(a.Action));
        // The existing clip action is changed in place, so the old array shares that object until
        // the swap in Rebind.
        if (clip is not null) clip.Keys = binding;
        else list.Add(new HotkeyAction { Keys = binding, Action = "clip", Seconds = 0 });
        Rebind(list);
    }

    /// <summary>
    /// An action with an empty or null name counts as the clip action.
    /// </summary>
    public static bool IsClip(string action) =>
        string.IsNullOrEmpty(action) || action.Equals("clip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the next valid chord, once, on the hook thread. A refused chord does not take
    /// the capture and is reported to <paramref name="refused"/>; a null handler clears the
    /// capture. Returns false when the capture could not be armed.
    /// </summary>
    public static bool CaptureNext(Action<int, bool, bool, bool, bool> handler, Action? refused = null)
    {
        // A null handler disarms the capture and still counts as success.
        if (handler is null) { s_capture = null; return true; }
        if (!MayArm(QuietMode.Active))
        {
            s_capture = null;
            Log.Info("hotkeys: a quiet instance does not capture keys; the capture is not armed");
            return false;
        }
        s_capture = new Capture { OnKeys = handler, OnRefused = refused };
        return true;
    }

    // True means arm the listener; false means don't intercept keys.
    internal static bool MayArm(bool quiet) => !quiet;

    // True means capture a key and continue. False means the capture request
    // is stale: no foreground, or some other process is in front.
    internal static bool CaptureLive(bool armedNow, bool foreground) => armedNow && foreground;

    /// <summary>
    /// Is one of this process's windows the foreground one? Capture must stand down when
    /// it isn't, or it would take keys meant for another process.
    /// </summary>
    private static bool OwnsForeground()
    {
        var fg = PInvoke.GetForegroundWindow();
        if (fg.IsNull) return false;
        PInvoke.GetWindowThreadProcessId(fg, out var pid);
        // GetWindowThreadProcessId returns a uint, which is compared here with the int process id.
        return (int)pid == Environment.ProcessId;
    }

    /// <summary>
    /// Removes the hook and stops its thread, then drops every suppression.
    /// </summary>
    public static void Uninstall()
    {
        s_rehookTimer?.Dispose(); s_rehookTimer = null;
        var t = s_thread;
        if (t is not null)
        {
            // The hook goes with the thread, and WM_QUIT is what ends its loop.
            PostThreadMessage(s_threadId, WM_QUIT, 0, 0);
            if (!t.Join(1000)) Log.Warn("hotkeys: the hook thread did not stop");
            // Fields are cleared even if Join timed out, so a later Install starts a new thread.
            s_thread = null; s_threadId = 0;
        }
        Reset();
    }

    private static void HookThread(ManualResetEventSlim ready)
    {
        // Post reads this id; while it is still 0, rehook requests are dropped.
        s_threadId = GetCurrentThreadId();

        // Creates the thread's message queue, so that messages posted to it are not lost.
        PeekMessage(out _, 0, 0, 0, 0);
        Hook(false);
        ready.Set();

        // GetMessage rather than a Sleep loop: the posted re-hook should not have to wait
        // for a sleep to end.
        while (GetMessage(out var msg, 0, 0, 0) > 0)
            if (msg.message == WM_REHOOK) Hook(msg.wParam != 0);

        if (!s_hook.IsNull) PInvoke.UnhookWindowsHookEx(s_hook);
        s_hook = default;
    }

    /// <summary>Asks the hook thread to remove and reinstall its hook — from outside it.</summary>
    private static void Post(bool reset)
    {
        var t = s_threadId;
        if (t != 0) PostThreadMessage(t, WM_REHOOK, reset ? 1 : 0, 0);
    }

    /// <summary>
    /// Whether a chord needs the mask key so that its Alt does not activate the foreground
    /// window's menu: Alt without Ctrl.
    /// </summary>
    internal static bool NeedsMenuMask(bool ctrl, bool alt) => alt && !ctrl;

    /// <summary>Sends the mask key so the foreground window sees a key between Alt's press and release.</summary>
    private static void MaskAlt()
    {
        try
        {
            KeybdEvent(VK_MASK, 0, 0, MaskTag);
            KeybdEvent(VK_MASK, 0, KEYEVENTF_KEYUP, MaskTag);
        }
        catch (Exception ex)
        {
            // If this fails, a combination the system menu claims cannot be delivered to the
            // game. That is a broken hotkey, so it must reach the log.
            if (!s_maskFailed) { s_maskFailed = true; Log.Warn("hotkeys: the menu mask key could not be sent: " + ex.Message); }
        }
    }

    /// <summary>
    /// Sends the mask key press and release unless the game is already in front; returns
    /// whether they were sent.
    /// </summary>
    public static bool GrantForeground()
    {
        // When the game is already in front, nothing is sent and the method returns false.
        if (GameInFront()) return false;
        try
        {
            KeybdEvent(VK_MASK, 0, 0, MaskTag);
            KeybdEvent(VK_MASK, 0, KEYEVENTF_KEYUP, MaskTag);
            return true;
        }
        catch (Exception ex)
        {
            if (!s_maskFailed) { s_maskFailed = true; Log.Warn("hotkeys: the foreground key could not be sent: " + ex.Message); }
            return false;
        }
    }

    private static bool IsModifier(int vk) =>
        vk is VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN or
              0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5;   // L/R shift, L/R control, L/R alt

    private static bool IsDown(int vk) => (PInvoke.GetAsyncKeyState(vk) & 0x8000) != 0;

    // Keys a game or a text field uses bare. Capture refuses a combination when the main key
    // is one of these without Ctrl or Alt.
    private static bool IsTypingKey(int vk) =>
        // Digits, the arrow keys, Delete and Backspace.
        vk is 0x30 or 0x31 or 0x32 or 0x33 or 0x34 or 0x35 or 0x36 or 0x37 or 0x38 or 0x39 or 0x25 or 0x26 or 0x27 or 0x28
             or 0x2E or 0x08
        or (>= 0x41 and <= 0x5A)             // A-Z
        or (>= 0xBA and <= 0xC0)             // ;=,-./` (US layout; close enough)
        or (>= 0xDB and <= 0xDE);            // [\]'

    private static bool IsReservedForCapture(int vk, bool ctrl, bool alt, bool shift, bool win)
    {
        // The mask key is reserved whatever modifiers are held.
        if (vk == VK_MASK) return true;   // the mask key is never a binding
        if (win) return true;
        if (alt && (vk is VK_TAB or VK_ESCAPE or VK_F4)) return true;
        // Ctrl+Esc and Ctrl+Alt+Delete belong to the system.
        if (ctrl && vk == VK_ESCAPE) return true;
        if (ctrl && alt && vk == VK_DELETE) return true;
        // Without parentheses, the "is ... or ..." pattern binds first, so this tests the whole
        // set of VK_TAB, VK_RETURN and VK_SPACE.
        if (!ctrl && !alt && !shift && vk is VK_TAB or VK_RETURN or VK_SPACE) return true;
        // Shift alone does not make a typing key bindable, so Shift+A is still refused.
        if (!ctrl && !alt && IsTypingKey(vk)) return true;
        return false;
    }

    /// <summary>What the hook does with a key.</summary>
    internal enum KeyVerdict
    {
        /// <summary>Not ours to take: a modifier, a synthetic key, an unmappable vk.</summary>
        Pass,
        /// <summary>A bare typing key while the capture is armed: reported, the request stays in place.</summary>
        Refuse,
        /// <summary>A swallowed key's auto-repeat: eaten, so nothing types into whatever has the focus.</summary>
        EatRepeat,
        /// <summary>A swallowed key's release: eaten, and the key is no longer swallowed.</summary>
        EatRelease,
        /// <summary>Takes a pending capture (the request is claimed by the caller).</summary>
        Capture,
        /// <summary>Fires a bound action.</summary>
        Fire,
    }

    internal readonly record struct KeyInput(
        int Vk, int Raw, bool Down,
        bool Ctrl, bool Alt, bool Shift, bool Win,
        bool Marked, bool Swallowed);

    internal readonly record struct KeyDecision(KeyVerdict Verdict, HotkeyAction? Binding = null, bool Mask = false);

    /// <summary>
    /// The keyboard hook: each key is judged by <see cref="Decide"/>, and what is taken is eaten.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe LRESULT HookProc(int code, WPARAM wParam, LPARAM lParam)
    {
        if (code >= 0)
        {
            try
            {
            // For WH_KEYBOARD_LL, lParam points to a KBDLLHOOKSTRUCT.
            var data = (KBDLLHOOKSTRUCT*)(nint)lParam.Value;
            var message = (uint)wParam.Value;
            var down = message is 0x100 or 0x104;   // WM_KEYDOWN, WM_SYSKEYDOWN

            int vk = (int)data->vkCode, raw = vk;
            // Pause and Scroll Lock can arrive as VK_CANCEL with scan code 0x46; the extended flag
            // tells them apart. The original code is kept in raw so an exact binding of either
            // code still matches.
            if (vk == VK_CANCEL && data->scanCode == 0x46)
                vk = (data->flags & KBDLLHOOKSTRUCT_FLAGS.LLKHF_EXTENDED) != 0 ? VK_PAUSE : VK_SCROLL;

            // Keys this class sends carry MaskTag as their extra info, so the hook can recognise
            // and pass its own mask presses instead of judging them again.
            var marked = (nint)data->dwExtraInfo == (nint)MaskTag;
            var inRange = vk is > 0 and < 256;
            var swallowed = inRange && s_swallowed[vk];

            var ctrl = false; var alt = false; var shift = false; var win = false;
            // Modifier state is read only for a fresh, unmarked, non-modifier press; every other
            // case either passes or is eaten without looking at modifiers, so the flags stay
            // false.
            if (down && inRange && !marked && !swallowed && !IsModifier(vk))
            {
                ctrl = IsDown(VK_CONTROL);
                alt = IsDown(VK_MENU);
                shift = IsDown(VK_SHIFT);
                win = IsDown(VK_LWIN) || IsDown(VK_RWIN);
            }

            var capture = s_capture;
            var decision = Decide(
                new KeyInput(vk, raw, down, ctrl, alt, shift, win, marked, swallowed),
                captureArmed: CaptureLive(capture is not null, capture is not null && OwnsForeground()),
                s_actions, s_gameInFront);

            switch (decision.Verdict)
            {
            case KeyVerdict.EatRelease:
                // The release clears the flag set on press, so the next press of this key is
                // judged afresh rather than eaten as a repeat.
                s_swallowed[vk] = false;
                return (LRESULT)1;
            case KeyVerdict.EatRepeat:
                return (LRESULT)1;
            case KeyVerdict.Refuse:
                // Not claimed, not swallowed: the key goes on and the capture stays armed.
                capture?.OnRefused?.Invoke();
                break;
            case KeyVerdict.Capture:
                // The exchange claims the request only if it is still the one read above; if
                // CaptureNext replaced or cleared it meanwhile, the key is not taken and passes
                // on.
                if (capture is not null && Interlocked.CompareExchange(ref s_capture, null, capture) == capture)
                {
                    // Without MaskAlt an Alt chord would foreground the menu bar, and the
                    // chord would either type into it or end the capture unanswered.
                    if (decision.Mask) MaskAlt();
                    capture.OnKeys(vk, ctrl, alt, shift, win);
                    // Claimed means swallowed — an unclaimed key (the exchange above lost
                    // a race) must not be eaten.
                    s_swallowed[vk] = true;
                    return (LRESULT)1;
                }
                break;
            case KeyVerdict.Fire:
                // Without MaskAlt a bound Alt chord would activate the menu bar.
                if (decision.Mask) MaskAlt();
                s_onPressed?.Invoke(decision.Binding!);
                // Marking the key makes its auto-repeats and its release eaten too; otherwise the
                // foreground window would see a release, or repeats, with no matching press.
                s_swallowed[vk] = true;
                return (LRESULT)1;
            }
            }

            // A hook proc must never throw into the native caller: a managed exception
            // unwound through an unmanaged frame is fail-fast territory.
            catch { }
        }

        return PInvoke.CallNextHookEx(s_hook, code, wParam, lParam);
    }

    /// <remarks>
    /// An exact chord matches first. Otherwise, unless the chord is reserved, the most specific
    /// binding of this key whose modifiers are all held matches, but only while the game is in
    /// front.
    /// </remarks>
    private static HotkeyAction? Match(IReadOnlyList<HotkeyAction> actions, int vk, int raw, bool ctrl, bool alt, bool shift, bool win, Func<bool> gameInFront)
    {
        // Exact trigger (including modifiers) is always eligible.
        for (int i = 0; i < actions.Count; i++)
        {
            var k = actions[i].Keys;
            if (vk != k.Vk && raw != k.Vk) continue;
            // The first exact match in list order wins, which is why Rebind warns that only the
            // first of a set of duplicates fires.
            if (ctrl == k.Ctrl && alt == k.Alt && shift == k.Shift && win == k.Win) return actions[i];
        }

        // A reserved chord can still fire through an exact match above, but it never fires as a
        // partial match.
        if (IsReservedForCapture(vk, ctrl, alt, shift, win)) return null;

        // Partial-modifier match: a configured binding of this key whose every configured
        // modifier is held. Most specific wins; the Win bit must match exactly.
        HotkeyAction? best = null; int bestScore = -1;
        for (int i = 0; i < actions.Count; i++)
        {
            var k = actions[i].Keys;
            // Unlike the exact pass, only the mapped vk is compared here, and Win must agree, so a
            // bare binding never fires while Win is held.
            if (vk != k.Vk || win != k.Win) continue;
            if (k.Ctrl && !ctrl) continue;
            if (k.Alt && !alt) continue;
            if (k.Shift && !shift) continue;

            // The score counts the bound modifiers that are held. With Ctrl+Shift held, a Ctrl
            // binding scores 1 and a Ctrl+Shift binding scores 2, so the second wins. On a tie the
            // earlier action keeps the match, because only a strictly higher score replaces it.
            var score = (k.Ctrl ? 1 : 0) + (k.Alt ? 1 : 0) + (k.Shift ? 1 : 0);
            if (score > bestScore) { best = actions[i]; bestScore = score; }
        }

        // Checked last so the foreground lookup runs only when a partial match exists.
        return best is not null && gameInFront() ? best : null;
    }

    /// <summary>
    /// Suppression, per virtual key: what was swallowed on press is what is swallowed on
    /// release, so nothing is left stuck.
    /// </summary>
    private static readonly bool[] s_swallowed = new bool[256];

    /// <summary>Is the game's window the foreground one?</summary>
    public static bool GameInFront()
    {
        var pid = s_gamePid;
        if (pid == 0) return false;
        // Foreground match only: an action must not fire while another window is in front.
        var fg = PInvoke.GetForegroundWindow();
        if (fg.IsNull) return false;
        PInvoke.GetWindowThreadProcessId(fg, out var fgPid);
        return fgPid == pid;
    }
    /// <summary>
    /// The decision the hook makes, but as a pure function, so it can be tested without an
    /// installed hook.
    /// </summary>
    internal static KeyDecision Decide(
        KeyInput k, bool captureArmed, IReadOnlyList<HotkeyAction> actions, Func<bool> gameInFront)
    {
        // A key we sent ourselves, the mask key, an out-of-range code or a modifier is never
        // claimed as a binding.
        if (k.Marked || k.Vk == VK_MASK || k.Vk <= 0 || k.Vk >= 256 || IsModifier(k.Vk))
            return new(KeyVerdict.Pass);

        // A release that was not swallowed passes; only the release of a swallowed key is eaten.
        if (!k.Down)
            return new(k.Swallowed ? KeyVerdict.EatRelease : KeyVerdict.Pass);

        // A swallowed key pressed again is its auto-repeat.
        if (k.Swallowed)
            return new(KeyVerdict.EatRepeat);

        if (captureArmed)
        {
            // Reserved chords are checked before Capture, so a system chord or a bare typing key
            // is never taken as the new binding.
            if (IsReservedForCapture(k.Vk, k.Ctrl, k.Alt, k.Shift, k.Win))
                // A bare typing key is refused, so the user learns it cannot be bound; a
                // system chord goes on to the system.
                return new(!k.Ctrl && !k.Alt && !k.Win && IsTypingKey(k.Vk) ? KeyVerdict.Refuse : KeyVerdict.Pass);
            // The mask is sent only for Alt without Ctrl, and only when the game is not in front.
            return new(KeyVerdict.Capture, Mask: WantsMask(k, gameInFront));
        }

        var action = Match(actions, k.Vk, k.Raw, k.Ctrl, k.Alt, k.Shift, k.Win, gameInFront);
        return action is not null
            ? new(KeyVerdict.Fire, action, WantsMask(k, gameInFront))
            : new(KeyVerdict.Pass);
    }

    private static bool WantsMask(KeyInput k, Func<bool> gameInFront) =>
        NeedsMenuMask(k.Ctrl, k.Alt) && !gameInFront();

    private sealed class Capture
    {
        public required Action<int, bool, bool, bool, bool> OnKeys;
        public Action? OnRefused;
    }

    // MSG, declared by hand for the message-loop imports above.
    private struct Msg { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; public uint lPrivate; }
}
