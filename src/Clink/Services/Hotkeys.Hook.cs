using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clink.Services;

internal static partial class Hotkeys
{
    /// <summary>
    /// Sets the low-level keyboard hook on the hook thread, replacing the one it had (Windows drops
    /// a hook that answered too slowly without a word, so it is set again now and then). A reset
    /// (session switch, resume) also drops every suppression, as keys were released unseen.
    /// </summary>
    private static unsafe void Hook(bool reset)
    {
        if (reset) Reset();
        if (!s_hook.IsNull) PInvoke.UnhookWindowsHookEx(s_hook);
        var module = PInvoke.GetModuleHandle((string?)null);
        s_hook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_KEYBOARD_LL, &HookProc, (HINSTANCE)module.Value, 0);
        if (s_hook.IsNull) Log.Warn("hotkeys: the keyboard hook could not be set (error " + Marshal.GetLastPInvokeError() + ")");
    }
}
