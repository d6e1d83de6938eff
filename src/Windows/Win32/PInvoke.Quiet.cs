// The WinEvent hook quiet mode watches foreground changes with (winuser.h).

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>The foreground window changed (EVENT_SYSTEM_FOREGROUND).</summary>
        internal const uint EVENT_SYSTEM_FOREGROUND = 0x0003u;

        /// <summary>The callback runs in this process, on the thread that set the hook (WINEVENT_OUTOFCONTEXT).</summary>
        internal const uint WINEVENT_OUTOFCONTEXT = 0x0000u;

        [global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "SetWinEventHook", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc,
            global::Windows.Win32.UI.Accessibility.WINEVENTPROC pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [global::System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "UnhookWinEvent", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.BOOL UnhookWinEvent(nint hWinEventHook);
    }
}

namespace Windows.Win32.UI.Accessibility
{
    [global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
    internal delegate void WINEVENTPROC(nint hWinEventHook, uint @event, nint hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime);
}
