using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;
using Clink.Native;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.WindowsAndMessaging;
using HWND = Windows.Win32.Foundation.HWND;

namespace Clink.Audio;

/// <summary>
/// Finds which process is the game, so the control panel can map the right slider strip.
/// Ranks the top z-order windows by how much of the display they cover: a
/// fullscreen or borderless window on the monitor outranks the ordinary ones,
/// and only then the foreground window. So a game sitting behind Chrome and
/// Discord still comes out on top, the way one covering the display has to.
/// </summary>
internal static partial class GameProcessTracker
{
    /// <summary>The covering window behind <see cref="Detect"/>: (pid, name, whether it covers the monitor).</summary>
    public readonly record struct Result(uint Pid, string Name, bool Fullscreen, bool InLibrary = false);

    /// <summary>The detected game: (pid, name, which rule found it).</summary>
    public readonly record struct GameResult(uint Pid, string Name, string Source);

    // Reused across EnumWindows calls so the C back-end has a plain static
    // signature (required for the unmanaged-callers pointer).
    [ThreadStatic]
    private static List<IntPtr> t_windows;

    /// <summary>The top-level windows, in the z-order EnumWindows gives them.</summary>
    private static unsafe List<IntPtr> TopLevelWindows()
    {
        t_windows = new List<IntPtr>();
        PInvoke.EnumWindows(&EnumProc, default);
        var found = t_windows;
        t_windows = null;
        return found;
    }

    /// <summary>
    /// Called once per top-level window by EnumWindows. It appends to this thread's list, so that
    /// list must be non-null on the enumerating thread before enumeration starts.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe BOOL EnumProc(HWND hwnd, LPARAM lparam)
    {
        t_windows.Add((nint)hwnd.Value);
        // Returning true tells EnumWindows to keep going, so every top-level window is collected.
        return true;
    }

    // System plumbing that merely happens to be on screen; fullscreen none the less
    // (the lock screen window covers the whole monitor, so a fullscreen detector reads
    // it as a game). Launchers, browsers, chat apps and media players are listed
    // too, since none of them is a game. The list is consumed by both the
    // detector and the sidebar's candidate listing.
    private static readonly HashSet<string> s_ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        // shell, lock screen, task view
        "clink", "explorer", "searchhost",
        "startmenuexperiencehost", "shellexperiencehost", "textinputhost",
        "lockapp", "logonui", "applicationframehost", "taskmgr",
        "systemsettings", "dwm", "sihost", "rundll32", "msedgewebview2",
        "widgets", "snippingtool", "screenclippinghost", "screensketch",
        "consent", "ctfmon", "securityhealthsystray",
        // consoles, editors, office and file tools; none is a game but one of
        // them can still hold a fullscreen window the moment its process exits,
        // which is what sent the mapping rule reading a shell as one
        "windowsterminal", "openconsole", "conhost", "cmd", "powershell", "pwsh",
        "code", "devenv", "notepad", "notepad++", "mspaint", "winword",
        "excel", "powerpnt", "outlook", "onenote", "regedit", "mmc", "control",
        "calculator", "calculatorapp", "photos", "microsoft.photos", "7zfm",
        "winrar", "acrobat", "acrord32", "tabtip", "widgetboard",
        "microsoftstartfeedprovider", "gamebar", "powertoys", "onedrive",
        "googledrivefs", "dropbox", "wavelink", "elgato.wavelink", "streamdeck",
        "camerahub", "camera hub", "sharex", "greenshot", "lightshot", "thunderbird",
        // game launcher helpers that sit behind the overlay
        "blizzarderror", "crashmailer_64", "blizzardbrowser",
        "crashreportclient", "unitycrashhandler64", "unitycrashhandler32",
        "start_protected_game", "eaanticheat.gameservicelauncher",
        "epiconlineservicesuihelper", "epiconlineservicesuserhelper",
        // the in-game overlay process (hooks D3D and moves the overlay
        // window above every fullscreen app); calling it the game replaces a
        // good title guess with a meaningless process name
        "gameoverlayui", "gameoverlayui64",
        // browsers and app shells
        "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi",
        "arc", "iexplore", "chromium", "librewolf", "waterfox", "floorp", "zen",
        // launchers
        "steam", "steamwebhelper", "steamservice", "steamerrorreporter",
        "epicgameslauncher", "epicwebhelper",
        "battle.net", "battle.net launcher",
        "riotclientservices", "riotclientux", "riotclientuxrender",
        "riotclientcrashhandler", "riot client",
        "leagueclient", "leagueclientux", "leagueclientuxrender", "vgtray",
        "eadesktop", "eabackgroundservice", "origin", "originwebhelperservice",
        "galaxyclient", "galaxyclient helper", "ubisoftconnect", "upc", "uplaywebcore",
        "xboxapp", "xboxpcapp", "xboxpcappft", "gamingservices", "gamelaunchhelper", "launcher",
        "rockstarservice", "socialclubhelper",
        "playnite.desktopapp", "playnite.fullscreenapp",
        // voice and chat
        "discord", "discordptb", "discordcanary", "teamspeak", "ts3client_win64",
        "slack", "mumble", "zoom", "skype", "telegram", "whatsapp", "signal",
        "teams", "ms-teams", "cpthost",
        "claude",
        // 3D overlay utilities draw above fullscreen apps
        "nvidia overlay", "nvcontainer", "nvidia app", "nvidia share",
        "nvsphelper64", "nvdisplay.container", "radeonsoftware", "amdrsserv",
        "msiafterburner", "rtss", "obs64", "obs32", "streamlabs obs", "xsplit.core", "medal",
        // desktop space and media players: an animated wallpaper is Electron on
        // wallpaper32 filling the monitor during a slideshow, and Discord's
        // "take your activity fullscreen" is Discord on wallpaper32 across the
        // same monitor; players are application windows, not games
        "wallpaper32", "wallpaper64", "livelywpf", "lively",
        "vlc", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "mpv", "wmplayer",
        "video.ui", "microsoft.media.player", "potplayermini", "potplayermini64",
        "plex", "plex htpc", "netflix", "spotify", "kodi"
    };

    /// <summary>What the foreground window is (fallback when no window covers the monitor).</summary>
    public static unsafe Result? Detect(int monLeft, int monTop, int monRight, int monBottom, nint monitorHandle)
    {
        try
        {
            // Windows are tried in the order returned, and the first covering one with a
            // describable process wins. Later covering windows are never looked at.
            foreach (var ptr in TopLevelWindows())
            {
                var hwnd = new HWND((void*)ptr);
                if (CoversMonitor(hwnd, monLeft, monTop, monRight, monBottom)
                    && Describe(hwnd) is { } cover)
                {
                    // Describe always reports Fullscreen as false, so the covering case sets it
                    // here.
                    return cover with { Fullscreen = true };
                }
            }

            var fg = PInvoke.GetForegroundWindow();
            if (fg.IsNull) return null;
            // MONITOR_DEFAULTTONEAREST maps a window that lies off every monitor to the closest
            // one instead of returning no monitor.
            if ((nint)PInvoke.MonitorFromWindow(fg, MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST) != monitorHandle)
            {
                return null; // the foreground window lives on another monitor
            }
            return Describe(fg) is { } r ? r with { Fullscreen = false } : null;
        }
        catch
        {
            // Any failure while probing windows reads as nothing detected, never as an exception
            // to the caller.
            return null;
        }
    }

    /// <summary>
    /// The running game on the monitor.
    ///
    /// Prefers a fullscreen (borderless) visible window covering the monitor,
    /// which is what a game almost always is. When no fullscreen process has a
    /// window, a visible process that started under a known library folder
    /// (Steam, Epic, GOG, Riot, Battle.net, Ubisoft, EA, Xbox) still qualifies:
    /// a window-mode game no longer has to cover the monitor to be a game.
    /// Failing both, the first running process among the saved app names wins.
    /// </summary>
    public static unsafe GameResult? DetectGame(MonitorInfo monitor, IReadOnlyList<string>? customApps)
    {
        try
        {
            var l = monitor.Left; var t = monitor.Top;
            // Right and bottom are built from size, matching the exclusive edges CoversMonitor
            // expects.
            var r = monitor.Left + monitor.Width; var b = monitor.Top + monitor.Height;

            var windows = TopLevelWindows();

            // A fullscreen window covering the monitor is the game by definition.
            foreach (var ptr in windows)
            {
                var hwnd = new HWND((void*)ptr);
                if (!CoversMonitor(hwnd, l, t, r, b)) continue;
                if (Describe(hwnd) is { } cover)
                {
                    return new GameResult(cover.Pid, cover.Name, "fullscreen");
                }
            }

            // Otherwise a visible process that started under a game-library
            // folder is the running game, whether it is fullscreen or in a
            // window, so a game whose window is smaller than the monitor is
            // not skipped.
            var seen = new HashSet<uint>();
            foreach (var ptr in windows)
            {
                var hwnd = new HWND((void*)ptr);
                // These are the same visibility, cloak and tool-window filters CoversMonitor
                // applies, minus the size test. Untitled windows are also skipped.
                if (!PInvoke.IsWindowVisible(hwnd)) continue;
                if (IsCloaked(hwnd)) continue;
                if (PInvoke.GetWindowTextLength(hwnd) == 0) continue;

                // Only the low 32 bits of the extended style are kept, which is where the WS_EX
                // flags live.
                var ex = (uint)PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
                if ((ex & (uint)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW) != 0) continue;

                uint pid;
                PInvoke.GetWindowThreadProcessId(hwnd, out pid);
                // Pid 0 means the window vanished or could not be resolved. The mixer's own
                // windows are never the game.
                if (pid == 0 || pid == (uint)Environment.ProcessId) continue;
                if (!seen.Add(pid)) continue; // each process judged once, at its first window

                var proc = ProcessInfo(pid);
                // ProcessInfo returns null for ignored names and for processes that cannot be
                // opened, so both are skipped here as well.
                if (proc is not { InLibrary: true }) continue;

                return new GameResult(pid, proc.Value.Name, "library");
            }

            // Saved names, last: whatever is running under one of them is the
            // game the user asked for, and the control panel's picker points
            // the strip to that spot instead of looking for an auto game.
            if (customApps is not null)
            {
                foreach (var app in customApps)
                {
                    var name = NormalizeName(app);
                    // "auto" in the saved list means no fixed name and is passed over.
                    if (name == "auto") continue;
                    var hit = FindProcessByName(name);
                    if (hit is not null)
                    {
                        return new GameResult(hit.Value.Pid, hit.Value.Name, "custom");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and the method falls through to returning null.
            Log.Warn("game detection: " + ex.Message);
        }
        return null;
    }

    private static bool CoversMonitor(HWND hwnd, int l, int t, int r, int b)
    {
        if (!PInvoke.IsWindowVisible(hwnd) || PInvoke.IsIconic(hwnd)) return false;
        if (IsCloaked(hwnd)) return false;
        RECT wr;
        if (!PInvoke.GetWindowRect(hwnd, out wr)) return false;
        // The window rectangle must contain the whole monitor rectangle. Right and bottom are
        // exclusive edges. For example, a 2560-wide monitor at left 1920 gives r = 4480, so a
        // window reaching only 4479 fails.
        if (wr.left > l || wr.top > t || wr.right < r || wr.bottom < b) return false;
        var ex = (uint)PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
        // Tool, click-through and non-activating windows are skipped even when they cover the
        // monitor.
        if ((ex & (uint)(WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | WINDOW_EX_STYLE.WS_EX_TRANSPARENT | WINDOW_EX_STYLE.WS_EX_NOACTIVATE)) != 0) return false;

        // A borderless game: no caption and no sizable frame.
        var style = (WINDOW_STYLE)(uint)PInvoke.GetWindowLongPtr(hwnd, WINDOW_LONG_PTR_INDEX.GWL_STYLE);
        // WS_CAPTION is two style bits, so it counts as a caption only when both are set. A window
        // with just one of them still passes as borderless.
        if ((style & WINDOW_STYLE.WS_THICKFRAME) == 0
            && (style & WINDOW_STYLE.WS_CAPTION) != WINDOW_STYLE.WS_CAPTION)
        {
            return true;
        }

        // Maximized windows extend past the monitor by the invisible non-client
        // frame, so the coverage test above passes for every maximized window.
        // Treating one as fullscreen makes the chosen source depend on which
        // window happens to be on top (for example the strip naming "Teams"
        // instead of the Windows shell while a Teams window is maximized).
        // A maximized framed window is never counted; for the others, judge
        // coverage of the client area instead: a window whose client rect
        // covers the monitor is a real fullscreen window.
        if (PInvoke.IsZoomed(hwnd)) return false;
        RECT cr;
        if (!PInvoke.GetClientRect(hwnd, out cr)) return false;
        var origin = new System.Drawing.Point(0, 0);
        if (!PInvoke.ClientToScreen(hwnd, ref origin)) return false;
        // The client origin is in screen coordinates and the client rect starts at 0,0, so origin
        // plus right and bottom gives the client's screen edges.
        return origin.X <= l && origin.Y <= t && origin.X + cr.right >= r && origin.Y + cr.bottom >= b;
    }

    // Cloaked windows are not on screen: UWP apps that are suspended, Windows 11
    // virtual desktops and windows hidden by the Shell. IsWindowVisible reports all
    // of them as visible, and a maximized one passes the coverage test.
    private static unsafe bool IsCloaked(HWND hwnd)
    {
        uint cloaked = 0;
        // The 4 is the byte size of the uint being filled. If the DWM query fails, the window
        // counts as not cloaked.
        return PInvoke.DwmGetWindowAttribute(hwnd, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, &cloaked, 4).Succeeded
               && cloaked != 0;
    }

    private static Result? Describe(HWND hwnd)
    {
        uint pid;
        PInvoke.GetWindowThreadProcessId(hwnd, out pid);
        // This is the same self and zero-pid exclusion as the library scan.
        if (pid == 0 || pid == (uint)Environment.ProcessId) return null;
        var info = ProcessInfo(pid);
        if (info is null) return null;
        // Fullscreen is left false here and set by the caller that knows how the window was found.
        return new Result(pid, info.Value.Name, false, info.Value.InLibrary);
    }

    // One descriptor per candidate pid, valid while the process keeps the same
    // creation time (which also catches Windows reusing a pid).
    private readonly record struct ProcInfo(string Name, string? ImagePath, bool InLibrary, bool Ignored, long Created, DateTime Seen);
    private static readonly Dictionary<uint, ProcInfo> s_procCache = new();
    private static DateTime s_cacheSweep = DateTime.UtcNow;

    // Name, path and library check come from the cache or from one read the
    // first time a pid is seen. Entries not seen for a minute are swept, so
    // exited processes do not pile up.
    private static ProcInfo? ProcessInfo(uint pid)
    {
        // The same lock guards Forget, so a sweep and an explicit removal never touch the
        // dictionary at once.
        lock (s_procCache)
        {
            var now = DateTime.UtcNow;
            // The sweep runs at most once a minute, on whichever call comes first after that.
            // Between sweeps, stale entries are only replaced when their pid is looked up again.
            if (now - s_cacheSweep > TimeSpan.FromSeconds(60))
            {
                s_cacheSweep = now;
                foreach (var gone in s_procCache.Where(kv => now - kv.Value.Seen > TimeSpan.FromSeconds(60)).Select(kv => kv.Key).ToList())
                {
                    s_procCache.Remove(gone);
                }
            }

            var created = CreationTime(pid);
            if (s_procCache.TryGetValue(pid, out var cached))
            {
                // A creation time of 0 means it could not be read, so the entry cannot be checked
                // against a reused pid. It is dropped and the process is read again.
                if (created != 0 && cached.Created == created)
                {
                    s_procCache[pid] = cached with { Seen = now };
                    // Ignored processes stay in the cache so the name check and path read are not
                    // repeated. Callers still get null for them, exactly as on a fresh read.
                    return cached.Ignored ? null : cached;
                }
                s_procCache.Remove(pid);
            }

            string name;
            try
            {
                // ProcessName comes without the ".exe" suffix, which is the form the ignore list
                // uses.
                using var probe = Process.GetProcessById((int)pid);
                name = probe.ProcessName;
            }
            catch
            {
                return null;
            }

            var ignored = IsIgnored(name);
            // The image path is only read for processes that are not ignored. That path also feeds
            // both library checks.
            var path = ignored ? null : ImagePath(pid);
            var info = new ProcInfo(name, path,
                path is not null && (IsInLibrary(path) || IsBattleNetInstall(path)),
                ignored, created, now);
            // Processes whose creation time is unreadable are never cached, because a later lookup
            // could not tell them from a new process with the same pid.
            if (created != 0)
            {
                s_procCache[pid] = info;
            }
            return ignored ? null : info;
        }
    }

    /// <summary>Forgets one process's cached descriptor (it exited).</summary>
    public static void Forget(uint pid)
    {
        lock (s_procCache)
        {
            s_procCache.Remove(pid);
        }
    }

    private static long CreationTime(uint pid)
    {
        // Limited query access is enough for process times and succeeds on more processes than
        // full query rights. Any failure returns 0, never an exception.
        var h = PInvoke.OpenProcess(PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h.IsNull) return 0;
        try
        {
            System.Runtime.InteropServices.ComTypes.FILETIME created, exited, kernel, user;
            if (!PInvoke.GetProcessTimes(h, out created, out exited, out kernel, out user)) return 0;
            // FILETIME splits the 64-bit tick count into two 32-bit halves. Each half goes through
            // uint so a low word with its top bit set is not sign-extended over the high word. For
            // example, high 1 and low 0xFFFFFFFF give 0x1FFFFFFFF.
            return ((long)(uint)created.dwHighDateTime << 32) | (uint)created.dwLowDateTime;
        }
        catch { return 0; }
        finally { PInvoke.CloseHandle(h); }
    }

    /// <summary>QueryFullProcessImageName, shared by the game resolver and the
    /// candidate listing. Null when the process is gone or protected.</summary>
    public static string? ImagePath(uint pid)
    {
        var handle = PInvoke.OpenProcess(
            PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle.IsNull) return null;
        try
        {
            // The buffer holds 1024 characters. A longer path makes the call fail and returns
            // null. On success, size is updated to the characters written, excluding the
            // terminator.
            Span<char> buf = stackalloc char[1024];
            uint size = (uint)buf.Length;
            if (PInvoke.QueryFullProcessImageName(handle, PROCESS_NAME_FORMAT.PROCESS_NAME_WIN32, buf, ref size)
                && size > 0)
            {
                return new string(buf[..(int)size]);
            }
            return null;
        }
        catch { return null; }
        finally { PInvoke.CloseHandle(handle); }
    }

    // Folders the known launchers install games into. A window-mode game has
    // no covering window, so a window qualifies when its process executable
    // sits under one of these. Lower case, backslash-separated: the image path
    // uses backslashes and ignores case.
    private static readonly string[] s_libraryFolders =
    [
        "\\steamapps\\common\\",       // Steam
        "\\epic games\\",              // Epic Games Launcher default
        "\\riot games\\",              // Riot client
        "\\battle.net\\",              // Battle.net (game folders)
        "\\blizzard\\",                // Diablo III and other Blizzard titles
        "\\ubisoft game launcher\\games\\", // Ubisoft Connect
        "\\ea games\\",                // EA desktop (plus library subfolders)
        "\\origin games\\",            // Origin client
        "\\gog galaxy\\games\\",       // GOG Galaxy
        "\\xboxgames\\",               // Xbox / Game Pass home library
        "\\rockstar games\\",          // Rockstar Games Launcher
        "\\_retail_\\",                // every Battle.net client's installs carry a build folder
        "\\_classic_\\",
        "\\_classic_era_\\",
        "\\_ptr_\\",
        "\\_beta_\\",
    ];

    // The ".build.info" file the Battle.net agent drops beside every client
    // install. It is how a title installed outside the usual library folders
    // is recognized as a game.
    private static bool IsBattleNetInstall(string imagePath)
    {
        try
        {
            var path = Path.GetDirectoryName(imagePath);
            // This checks the executable's folder and at most two parents. For
            // C:\G\X\_retail_\x.exe it looks in _retail_, X and G. Any I/O error counts as no
            // marker.
            for (var i = 0; i < 3 && !string.IsNullOrEmpty(path); i++, path = Path.GetDirectoryName(path))
            {
                if (File.Exists(Path.Combine(path, ".build.info"))) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>True when the path is under a game-library folder of a known launcher.</summary>
    public static bool IsInLibrary(string imagePath)
    {
        // Forward slashes are turned into backslashes first so the backslash-delimited folder
        // names still match.
        var p = imagePath.Replace('/', '\\');
        foreach (var folder in s_libraryFolders)
        {
            if (p.Contains(folder, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>True while a process with that pid still runs.</summary>
    public static bool IsAlive(uint pid)
    {
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return !p.HasExited;
        }
        catch { return false; }
    }

    /// <summary>Canonical form of a saved app name: "auto" for the sentinel, otherwise trimmed with any trailing ".exe" removed (process names include it).</summary>
    public static string NormalizeName(string? name)
    {
        var n = (name ?? "").Trim();
        // For example, " Game.EXE " becomes "Game", while ".exe" alone becomes empty and so maps
        // to "auto".
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4].TrimEnd();
        return n.Length == 0 || n.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "auto" : n;
    }

    /// <summary>
    /// Null, empty, whitespace, ".exe" and any casing of "auto" all count as auto.
    /// </summary>
    public static bool IsAuto(string? name) => NormalizeName(name) == "auto";

    /// <summary>Running voice and chat apps. With "auto" any of them counts as voice; otherwise only the pick does.</summary>
    public static readonly string[] VoiceAppNames =
        ["Discord", "DiscordPTB", "DiscordCanary", "TeamSpeak", "ts3client_win64",
         "Slack", "Mumble", "Zoom", "Skype"];

    /// <summary>
    /// The voice or chat app currently running. With a chosen
    /// name only that app qualifies, so the "game" voice source (a CUSTOM
    /// strip) stops mapping to whatever app happens to be in voice.
    /// </summary>
    public static (uint Pid, string Name)? FindVoiceApp(string? preferredName)
    {
        // With a chosen name, a one-element list keeps the same loop. The names are tried in list
        // order and the first one running wins.
        var chosen = IsAuto(preferredName) ? VoiceAppNames : [NormalizeName(preferredName)];
        foreach (var name in chosen)
        {
            var found = FindProcessByName(name);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Finds a running process by its executable name (case-insensitive, ".exe"
    /// optional) and returns its pid and display name, or null when nothing with
    /// that name is running. Discord, Chrome and the rest run as a tree of
    /// same-named processes, so one instance has to be picked.
    /// </summary>
    public static (uint Pid, string Name)? FindProcessByName(string name)
    {
        var trimmed = name.Trim();
        // Only one trailing ".exe" is stripped, since GetProcessesByName expects the bare name.
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[..^4];
        if (trimmed.Length == 0) return null;

        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName(trimmed);
        }
        catch
        {
            return null;
        }
        if (processes.Length == 0) return null;

        // Oldest first is the root of every tree, so the actual main process
        // wins over any worker child. A process whose start time cannot be
        // read is only taken when nothing else was picked yet.
        Process? pick = null;
        var earliest = DateTime.MaxValue;
        foreach (var x in processes)
        {
            try
            {
                // StartTime can throw for processes this one may not inspect. An unreadable
                // process is kept only while nothing is picked yet. Because earliest stays at
                // MaxValue in that case, any later readable process still replaces it.
                if (x.StartTime < earliest)
                {
                    earliest = x.StartTime;
                    pick = x;
                }
            }
            catch { if (pick is null) pick = x; }
        }
        // The name returned is the trimmed input, not the process's own casing. The pid is read
        // before the processes are disposed below.
        var result = ((uint)(pick ?? processes[0]).Id, trimmed);
        // Every Process object is disposed, including the picked one, because only its id is kept.
        foreach (var p in processes) p.Dispose();
        return result;
    }

    /// <summary>Normal titled windows the candidate list offers, one per process.</summary>
    public readonly record struct Candidate(string Name, string Title, uint Pid);

    /// <summary>
    /// Processes with a visible titled window that are not system plumbing
    /// (the same ignore list the detector uses). Drives the picker that saves a
    /// name for a game the library folders know nothing about.
    /// </summary>
    public static List<Candidate> ListCandidates()
    {
        var list = new List<Candidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Processes without a main window report handle 0 or an empty title and are
                    // left out.
                    if (p.MainWindowHandle == 0 || string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                    if (p.Id == Environment.ProcessId) continue;
                    var name = p.ProcessName;
                    // Names are compared case-insensitively, and only the first process seen under
                    // a name is listed. Its title is the one shown.
                    if (IsIgnored(name) || !seen.Add(name)) continue;
                    list.Add(new Candidate(name, p.MainWindowTitle, (uint)p.Id));
                }
                catch { /* process exited */ }
                finally { p.Dispose(); }
            }
        }
        catch { }
        // The list is sorted by name so the picker order does not depend on enumeration order.
        return list.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>True when the process is on the ignore list or is a PowerToys module (system plumbing, not a game).</summary>
    public static bool IsIgnored(string processName) =>
        s_ignored.Contains(processName) || processName.StartsWith("PowerToys.", StringComparison.OrdinalIgnoreCase);
}
