// The WinEvent hook quiet mode watches foreground changes and shown windows with (winuser.h), and
// what it reads of a shown window to classify it.

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>The foreground window changed (EVENT_SYSTEM_FOREGROUND).</summary>
        internal const uint EVENT_SYSTEM_FOREGROUND = 0x0003u;

        /// <summary>A hidden object is shown (EVENT_OBJECT_SHOW); for a window, idObject is OBJID_WINDOW.</summary>
        internal const uint EVENT_OBJECT_SHOW = 0x8002u;

        /// <summary>The event is about the window itself, not a part of it (OBJID_WINDOW).</summary>
        internal const int OBJID_WINDOW = 0;

        /// <summary>The callback runs in this process, on the thread that set the hook (WINEVENT_OUTOFCONTEXT).</summary>
        internal const uint WINEVENT_OUTOFCONTEXT = 0x0000u;

        [global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "SetWinEventHook", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc,
            global::Windows.Win32.UI.Accessibility.WINEVENTPROC pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "UnhookWinEvent", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.BOOL UnhookWinEvent(nint hWinEventHook);

        /// <summary>Copies up to nMaxCount - 1 characters of the title and a terminator; returns the length copied.</summary>
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "GetWindowTextW", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern int GetWindowText(global::Windows.Win32.Foundation.HWND hWnd, global::Windows.Win32.Foundation.PWSTR lpString, int nMaxCount);

        /// <summary>The desktop window: the parent (GA_PARENT) of every top-level window that is not message-only.</summary>
        [global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "GetDesktopWindow", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.HWND GetDesktopWindow();
    }
}

namespace Windows.Win32.UI.Accessibility
{
    [global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
    internal delegate void WINEVENTPROC(nint hWinEventHook, uint @event, nint hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime);
}
