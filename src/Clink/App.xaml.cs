/*
 * Routes each launch by its first argument. The update-apply, preflight, packaging-check,
 * unit-test, encoder-bench, self-test, probe, trim and sample-clip modes each do their work, pick
 * an exit code and shut down without reaching RunNormal or its single-instance lock. Any other
 * launch goes through RunNormal, which works in this order: apply dev switches, take the
 * single-instance lock or warn about another copy, open the log, load or import settings, set the
 * language, run the first-run flow, possibly hand over to a pending update, then build the
 * controller and main window. OnExit stops recording and disposes the controller.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Clink.Diagnostics;
using Clink.Services;
using Clink.Services.Localization;
using Windows.Win32;

namespace Clink;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Created near the end of RunNormal and null until then, which is why the startup-failure path
    /// and OnExit reach it with ?.
    /// </summary>
    private AppController? _controller;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only the first argument selects a mode; the later arguments belong to that mode.
        var args = e.Args;

        // Applies a downloaded update and exits with the updater's result code.
        if (args.Length > 0 && args[0].Equals("--apply-update", StringComparison.OrdinalIgnoreCase))
        {
            int code;
            try { code = Updater.RunApplyUpdate(args); }
            catch (Exception ex)
            {
                Log.Error("[update] apply crashed", ex);
                // A crash inside the updater still reports a nonzero result to whatever launched
                // this mode.
                code = 1;
            }
            Shutdown(code);
            return;
        }

        // Only checks that the app can be started at all.
        if (args.Length > 0 && args[0].Equals("--preflight", StringComparison.OrdinalIgnoreCase))
        {
            Shutdown(0);
            return;
        }

        // Attached to the parent console because a GUI subsystem app writes nothing to stdout otherwise.
        if (args.Length > 0 && args[0].Equals("--packaging-check", StringComparison.OrdinalIgnoreCase))
        {
            // No leading blank line here, so the check's output starts on the first line.
            AttachParentConsole(blankLine: false);
            int code;
            try { code = PackagingCheck.Run(args); }
            catch (Exception ex)
            {
                Console.WriteLine("packaging-check failed: " + ex.Message);
                // The check's own failure code is used rather than a generic 1.
                code = PackagingCheck.ExitFailed;
            }
            Shutdown(code);
            return;
        }

        // These handlers are installed only after the first three modes, so those modes run
        // without them. ExceptionObject need not be an Exception, so anything else is wrapped
        // using its text.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            Log.Error("Unhandled", ex.ExceptionObject as Exception ?? new System.Exception(ex.ExceptionObject?.ToString()));
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Error("UI exception", ex.Exception);
            // Marking the UI-thread exception handled keeps the app running instead of letting WPF
            // end the process.
            ex.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log.Error("Task exception", ex.Exception);
            // SetObserved stops the unobserved task exception from escalating any further.
            ex.SetObserved();
        };

        if (args.Length > 0 && args[0].Equals("--unittest", StringComparison.OrdinalIgnoreCase))
        {
            // The unit-test log goes to a clink-unittest folder under the temp path, under the CLI
            // file name, rather than the data folder.
            Services.TestGuard.Enable();
            Log.Init(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "clink-unittest"), Log.CliFile);
            AttachParentConsole();
            Tests.EditListEmulation.StartFromEnvironment(args);
            int code;
            try { code = Tests.TestRunner.Run(args); }
            catch (Exception ex)
            {
                Log.Error("[unittest] the runner crashed", ex);
                System.Console.WriteLine(ex);
                code = 1;
            }
            // The scratch folder is deleted only if the guard recorded one and it still exists;
            // failures are ignored so the exit code still goes out.
            try { if (TestGuard.StartupScratch is { } scratch && System.IO.Directory.Exists(scratch)) System.IO.Directory.Delete(scratch, true); }
            catch { }
            // Any nonzero runner result collapses to 1; zero stays 0.
            Shutdown(code != 0 ? 1 : 0);
            return;
        }

        // Encoder benchmark, attached to the console. Like --selftest, never enters the single-instance path.
        if (args.Length > 0 && args[0].Equals("--encoder-bench", StringComparison.OrdinalIgnoreCase))
        {
            AttachParentConsole();
            var code = 2;
            // The WPF startup thread is STA, so the work runs on its own foreground MTA thread.
            // Join blocks until it finishes, so Shutdown receives the code that thread set.
            var thread = new System.Threading.Thread(() =>
            {
                try { code = Engine.EncoderBench.Run(args); }
                catch (Exception ex)
                {
                    code = 1;
                    // Each report step has its own try, so a console that cannot be written does
                    // not stop the log entry.
                    try { Console.WriteLine("encoder-bench: failed: " + ex.Message); } catch { }
                    try { Log.Error("[encoder-bench] failed", ex); } catch { }
                }
            }) { IsBackground = false };
            thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            thread.Start();
            thread.Join();
            Shutdown(code);
            return;
        }

        if (args.Length > 0 && args[0].Equals("--selftest", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(Settings.Dir, Log.CliFile);
            AttachParentConsole();
            var code = 1;
            // The code stays 1 only until SelfTest.Run returns its own result.
            var thread = new System.Threading.Thread(() => code = SelfTest.Run(args)) { IsBackground = false };
            thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            thread.Start();
            thread.Join();
            Shutdown(code);
            return;
        }

        // Diagnostic: report on a media file; given an output path (and optionally a time in seconds),
        // decode a frame and save it to a PNG.
        if (args.Length > 1 && args[0].Equals("--probe", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(Settings.Dir, Log.CliFile);
            AttachParentConsole();
            Tests.EditListEmulation.StartFromEnvironment(args);
            // Exit codes: 0 on success, 4 when no frame could be decoded, 5 on any exception.
            var code = 0;
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    var report = Engine.MediaProbe.Report(args[1]);
                    System.Console.WriteLine(report); Log.Info("[probe]\n" + report);
                    // --levels anywhere after the media path adds a levels report.
                    if (args.Skip(2).Any(a => a.Equals("--levels", StringComparison.OrdinalIgnoreCase)))
                    {
                        var lv = Engine.MediaProbe.Levels(args[1]);
                        System.Console.WriteLine(lv); Log.Info("[probe]\n" + lv);
                    }
                    // A third argument that does not start with "--" is taken as the PNG output
                    // path.
                    if (args.Length > 2 && !args[2].StartsWith("--", StringComparison.Ordinal))
                    {
                        // Seconds become 100-ns units: "1.5" gives 15,000,000. A missing or
                        // unparsable time gives 0, the start of the file.
                        long hns = args.Length > 3 && double.TryParse(args[3], out var sec) ? (long)(sec * 1e7) : 0;
                        var frame = Engine.MediaProbe.DecodeFrame(args[1], hns);
                        if (frame is { } p)
                        {
                            Engine.MediaProbe.SavePng(args[2], p.W, p.H, p.Bgra);
                            Log.Info("[probe] frame saved to " + args[2]); System.Console.WriteLine("frame saved to " + args[2]);
                        }
                        else { Log.Warn("[probe] no frame decoded"); code = 4; }
                    }
                }
                catch (Exception ex) { Log.Error("[probe] failed", ex); System.Console.WriteLine(ex); code = 5; }
            });
            thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            thread.Start();
            thread.Join();
            Shutdown(code);
            return;
        }

        // Diagnostic: trim a source file to a destination file.
        if (args.Length > 1 && args[0].Equals("--trim", StringComparison.OrdinalIgnoreCase))
        {
            Log.Init(Settings.Dir, Log.CliFile);
            AttachParentConsole();
            Tests.EditListEmulation.StartFromEnvironment(args);
            // 0 on success, 5 if the trim throws; "ok" is printed only on success.
            var code = 0;
            var thread = new System.Threading.Thread(() =>
            {
                try { Engine.TrimCli.Run(args); System.Console.WriteLine("ok"); }
                catch (Exception ex) { Log.Error("[trim] failed", ex); System.Console.WriteLine(ex); code = 5; }
            });
            thread.SetApartmentState(System.Threading.ApartmentState.MTA);
            thread.Start();
            thread.Join();
            Shutdown(code);
            return;
        }

        // When the sample-clip commands claim the arguments, their exit code ends the launch. The
        // console is attached only if one of them actually starts.
        if (SampleClips.TryRunCli(args, onStart: () => AttachParentConsole(), out var offerExit)) { Shutdown(offerExit); return; }

        // If RunNormal fails, the log is opened if needed and the controller is disposed. The
        // single-instance lock is released, a dialog names the error and the log location, and the
        // launch exits with 1.
        try
        {
            RunNormal(args);
        }
        catch (Exception ex)
        {
            // Log.Path is null when Init never ran or failed, so the main log is opened in the
            // data folder.
            if (Log.Path is null) Log.Init(Settings.Dir);
            Log.Error("Startup failed", ex);
            try { _controller?.Dispose(); } catch { }
            AppController.ReleaseSingleInstance();
            // The dialog is wrapped in a try so a failure to show it cannot skip the Shutdown
            // below.
            try { UI.Dialog.Show(null, L.T("Clink could not start: {error}\n\nDetails: {details}", ("error", ex.Message), ("details", L.Ltr(Log.Path ?? Settings.Dir))), MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
            Shutdown(1);
        }
    }

    private void RunNormal(string[] args)
    {
        DevOptions? dev;
        try
        {
            // A null result means no dev options, so this launch runs as a normal copy. An
            // ArgumentException means bad dev arguments: they are printed and the launch exits
            // with 2.
            dev = DevOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            AttachParentConsole();
            Console.WriteLine("Clink: " + ex.Message);
            Shutdown(2);
            return;
        }
        if (dev is not null)
        {
            // All dev switches are set before Settings.Dir, the log or the single-instance lock
            // are used, because each of those reads them.
            Settings.DirOverride = dev.Folder;
            AppController.InstanceSuffix = dev.InstanceSuffix;
            AppController.DevHotkeys = dev.BindHotkeys;
            AppController.DevAcceptImport = dev.AcceptImport;
            AppController.DevToken = dev.AllowToken;
            AppController.DevRecord = dev.Record;
            AppController.DevQuiet = dev.Quiet;
            AppController.DevQuietRecord = dev.QuietRecord;
            AppController.DevNoMarker = dev.NoMarker;
            AppController.DevDemoStatus = dev.DemoStatus;
            AppController.DevLanguage = dev.Language;

            SettingsImport.PackagesRoot = dev.PackagesRoot;
            // Imported settings pass through the dev isolation without being treated as fresh.
            SettingsImport.ForeignGuard = s => dev.Isolate(s, fresh: false);
        }

        // A restart names the old copy: wait until it has really gone.
        var restartOf = AppController.AfterPid(args);
        // With no restart this counts as already exited. Otherwise it waits up to 10 s, and the
        // launch goes on either way; the result is only logged later.
        var exited = restartOf is { } pid ? AppController.WaitForExit(pid, TimeSpan.FromSeconds(10)) : true;

        // Losing the lock ends this launch with 0, after an optional notice about the other copy.
        if (!AppController.AcquireSingleInstance(args))
        {
            // The language is chosen here only for a plain launch with no dev options, no restart
            // and no forwarded command. In those cases the notice below may need it.
            if (dev is null && restartOf is null && AppController.CommandFromArgs(args) is null)
                try { L.Init(null); }
                catch (Exception ex) { Log.Error("[l10n] could not choose the language for the older-copy message", ex); }
            if (dev is null)
            {
                // OlderRunningCopy returns null when no notice should be shown.
                var warning = AppController.OlderRunningCopy(
                    AppController.RunningClinks(), Environment.ProcessPath,
                    AppController.OwnFileVersion(), Environment.ProcessId, AppController.CurrentSessionId,
                    AppController.CommandFromArgs(args), dev: false,
                    restart: restartOf is not null);
                if (warning is not null)
                    try { UI.Dialog.Show(null, warning, MessageBoxButton.OK, MessageBoxImage.Information); } catch { }
            }
            Shutdown(0);
            return;
        }

        // The log opens only after the lock is held and after the restart wait.
        Log.Init(Settings.Dir);
        // Quiet mode: work like a normal copy, but keep the windows off the screen.
        if (AppController.IsQuiet) { QuietMode.InstallWindowHook(); QuietMode.RegisterWindowHandlers(); }
        if (restartOf is not null)
            Log.Info($"restart: the Clink with pid {restartOf} {(exited ? "has ended" : "was still running after 10 s")}");
        if (dev is null)
            AppDataRedirect.Detect();
        var settings = Settings.Load();
        // Fresh means no settings file was loaded.
        bool fresh = !settings.LoadedFromFile;
        SettingsImport.RetryPendingClipMerge();
        if (SettingsImport.CanTakeOverAtStart(fresh, dev is not null))
        {
            var origin = SettingsImport.ImportNewest();
            // After an import, settings are reloaded from disk and their origin is recorded.
            if (origin is not null) { settings = Settings.Load(); settings.ImportedFrom = origin; }
        }
        if (dev is not null)
        {
            // Isolate returns the entries it kept away from the outside world; they are only
            // logged.
            var kept = dev.Isolate(settings, fresh: fresh);
            if (kept.Count > 0) Log.Info("dev: kept away from the real world: " + string.Join("; ", kept));
            // After an import, the isolated settings are written back.
            if (settings.ImportedFrom is not null) settings.Save();
        }
        // The language is set before the first-run flow because that flow shows translated
        // dialogs.
        ApplyLanguage(settings);
        var firstRun = FirstRunFlow(args, dev, settings, fresh);
        // A null result means this process handed over to an installed copy. The lock is released
        // before exiting.
        if (firstRun is null) { AppController.ReleaseSingleInstance(); Shutdown(0); return; }
        var updater = new Updater(settings);
        updater.LogSource();

        // Dev instances and --no-update never install a pending update.
        bool skipUpdate = dev is not null || args.Any(a => a.Equals("--no-update", StringComparison.OrdinalIgnoreCase));
        if (updater.UpdatesEnabled && settings.AutoUpdate && !skipUpdate
            && updater.TryGetPendingUpdate(out var pendingSource, out var pendingVersion))
        {
            Log.Info($"Installing downloaded update v{pendingVersion} from {pendingSource}");
            try
            {
                // The updater gets this exe and the arguments minus --no-update. On success this
                // copy releases the lock and exits; if the launch throws, the failure is reported
                // and this version keeps starting.
                updater.LaunchApply(pendingSource, Environment.ProcessPath!,
                    args.Where(a => !a.Equals("--no-update", StringComparison.OrdinalIgnoreCase)));
                AppController.ReleaseSingleInstance();
                Shutdown(0);
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Could not start the update, continuing with this version", ex);
                updater.ReportInstallFailure(ex, pendingVersion, pendingSource);
            }
        }

        // The theme is applied before the first window is created.
        UI.ThemeManager.Apply(settings.Theme, settings.Accent);
        _controller = new AppController(settings, updater);
        // At session end recording stops with switchTo false, unlike OnExit, which passes true.
        SessionEnding += (_, _) =>
        {
            _controller?.StopRecordingForExit(switchTo: false);
            // Unsaved editor changes are saved before the session ends.
            _controller?.SaveEditorForSessionEnd();
        };
        var window = new MainWindow();
        // The dev marker goes in the main window's title and, through the class handler, in every
        // later window's title.
        if (dev is not null && AppController.ShowsDevMarker)
        {
            window.Title = DevInstanceMarker.WindowTitle(dev.Folder);
            TagTestWindows();
        }
        // MainWindow is assigned before the controller starts.
        MainWindow = window;
        _controller.Start();
        var startCommand = AppController.CommandFromArgs(args);
        // The start-minimized setting, a start command and --minimized keep the window hidden;
        // --show wins over all of them.
        bool startHidden = firstRun == FirstRunMode.None && (settings.StartMinimized || startCommand is not null)
            || firstRun == FirstRunMode.None && args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
        if (args.Any(a => a.Equals("--show", StringComparison.OrdinalIgnoreCase)) || !startHidden)
            window.Show();
        Log.Info("Clink v" + updater.VersionDisplay + " started" + (dev is null ? "" :
            $" (--dev: data in {dev.Folder}, hotkeys {(dev.BindHotkeys ? "on" : "off")}{(AppController.IsQuiet ? ", quiet" : "")})"));
        // The start command runs last, after the window exists and the start line is logged.
        if (startCommand is not null)
            _controller.RunStartupCommand(startCommand);
    }

    /// <summary>
    /// The first-run step of this launch (FirstRun.Decide). A full first run asks, then installs Clink
    /// into the user's Programs folder with a Start-menu shortcut and hands over to the installed copy:
    /// null then, and this process ends. The installed copy's continuation recycles the file the user
    /// started from. Any first run that goes on here shows the setup window, then the main window.
    /// </summary>
    private static FirstRunMode? FirstRunFlow(string[] args, DevOptions? dev, Settings settings, bool fresh)
    {
        // Empty when the process path is unknown.
        string exe = Environment.ProcessPath ?? "";
        int moved = Array.FindIndex(args, a => a.Equals("--setup-moved-from", StringComparison.OrdinalIgnoreCase));
        // --setup-moved-from needs two values after it, a path and then a SHA-256. With only one
        // value present, e.g. [--setup-moved-from, X], 0+2<2 fails and both stay null.
        string? movedFrom = moved >= 0 && moved + 2 < args.Length ? args[moved + 1] : null;
        string? movedSha = moved >= 0 && moved + 2 < args.Length ? args[moved + 2] : null;
        bool elevated = Environment.IsPrivilegedProcess;
        var inputs = new FirstRunInputs(
            Dev: dev is not null,
            DevFirstRun: args.Any(a => a.Equals("--dev-first-run", StringComparison.OrdinalIgnoreCase)),
            SettingsLoadedFromFile: !fresh,
            SettingsImported: settings.ImportedFrom is not null,
            ForwardedCommand: AppController.CommandFromArgs(args) is not null,
            Minimized: args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)),
            SetupContinue: args.Any(a => a.Equals("--setup-continue", StringComparison.OrdinalIgnoreCase)),
            Elevated: elevated,
            Location: InstallLocation.Classify(exe, InstallEnvironment.FromSystem()),
            MovedFrom: movedFrom!, MovedFromSha256: movedSha!);
        // Every flag above feeds FirstRun.Decide, which alone picks the mode.
        var mode = FirstRun.Decide(inputs);
        Log.Info("first run: " + mode);
        var sys = new SelfInstallSystem();
        // A continuation cleans up the copy this one was moved from, checked against the passed
        // hash.
        if (inputs.IsContinuation)
        {
            var cleanup = SelfInstall.CleanupOldCopy(movedFrom!, movedSha!, exe, sys, elevated);
            Log.Info("first run: the copy started from: " + cleanup);
        }
        else if (mode == FirstRunMode.Full && AppController.OwnFileVersion() is { } version)
        {
            string target = SelfInstall.DefaultTargetFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // A dev instance installs into its own folder instead of the default folder under
            // local app data.
            var plan = SelfInstall.Plan(exe, dev?.Folder ?? target, elevated, version, sys, dev?.Folder);
            // The confirmation the plan is made for: only a move or a start of the installed copy
            // is asked, and on No this copy runs from where it is.
            if (plan.Kind is RelocationKind.Install or RelocationKind.LaunchExisting
                && UI.Dialog.Show(null, L.T("Install Clink in {folder} and run it from there?\n\nChoose No to run Clink from where it is now.",
                    ("folder", L.Ltr(Path.GetDirectoryName(plan.Target) ?? plan.Target))),
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                Log.Info("first run: install declined, running from " + exe);
            else
            {
                // A dev instance's installed copy keeps its dev switches, or it would start as a real one.
                var result = SelfInstall.Execute(plan, Environment.ProcessId, dev is not null ? AppController.DevSwitches() : null, sys);
                // An install error is only logged; the flow continues with this copy.
                if (result.Error is not null) Log.Warn("first run: install: " + result.Error);
                // A Start-menu shortcut is made only when the file was actually moved. Dev
                // instances put it in their folder rather than Programs.
                if (result.Outcome == RelocationOutcome.Moved)
                {
                    var shortcut = Shortcuts.Create(dev?.Folder ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                        plan.Target, devFolder: dev?.Folder);
                    Log.Info("first run: shortcut: " + shortcut.Outcome);
                }
                // When the install says to exit, null tells RunNormal to release the lock and shut
                // down.
                if (result.ShouldExit) return null;
            }
        }
        // This also runs when the install was declined or did not exit, so the Options step still
        // appears.
        if (mode is FirstRunMode.Full or FirstRunMode.OptionsOnly)
        {
            // The Options step, before the main window exists: closing it must not count as the
            // app's last window closing.
            var shutdownMode = Current.ShutdownMode;
            // The previous shutdown mode comes back in the finally block, even if the window
            // throws.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try { new UI.SetupWindow(settings).ShowDialog(); }
            finally { Current.ShutdownMode = shutdownMode; }
        }
        return mode;
    }

    private static void ApplyLanguage(Settings settings)
    {
        // English stays the fallback even when nothing has loaded.
        var language = "en";
        // A failure anywhere in this block leaves the language as far as it got and only logs the
        // error.
        try
        {
            // L.Init returns the language it actually chose from the setting.
            language = L.Init(settings.Language);
            // The forced dev language applies only to a --dev instance.
            if (AppController.IsDev && AppController.DevLanguage is { } forced)
            {
                language = L.SetForDev(forced);
                Log.Info("language: --dev-language " + forced + " in force (this --dev instance only)");
            }

            var uiCulture = L.UiCulture;
            // As the log text below says, auto plus English leaves Windows' UI culture and WPF's
            // XAML language untouched.
            bool applyUiCulture = L.ShouldApplyUiCulture(settings.Language, language);
            if (applyUiCulture)
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = uiCulture;
                // Also the default for threads created later.
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
                // Installed before any window is created.
                System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement),
                    new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(uiCulture.IetfLanguageTag)));
            }
            Log.Info($"language: {language} (setting \"{settings.Language}\"; "
                + (applyUiCulture ? "UI culture and XAML language set" : "auto and English: Windows' UI culture and WPF's XAML language left as they are") + ")");
        }
        catch (Exception ex)
        {
            Log.Error("Could not apply the UI language, continuing as is", ex);
        }

        // The right-to-left step runs even when the block above failed, using whatever L reports.
        if (!L.IsRtl) return;

        try
        {
            // Failure here leaves windows left-to-right and only logs it.
            RtlWindows.Register();
            Log.Info($"language {language} is right-to-left: window contents are set to RightToLeft when a window loads (pinned LTR: {string.Join(", ", RtlWindows.PinnedLtr.Select(t => t.Name))})");
        }
        catch (Exception ex)
        {
            Log.Error("Could not make the windows right-to-left, they stay left-to-right", ex);
        }
    }

    /// <summary>
    /// Keeps the --dev instance tag in the title of every window once it has loaded.
    /// </summary>
    private static void TagTestWindows()
    {
        // A class handler on Window covers every window, including ones created later.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, e) =>
            {
                // Loaded events raised for anything other than the window itself are skipped.
                if (sender is not Window window || !ReferenceEquals(e.OriginalSource, window)) return;
                DevInstanceMarker.KeepTitleTagged(window);
            }));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stops recording with switchTo true before the controller is disposed.
        _controller?.StopRecordingForExit(switchTo: true);
        _controller?.Dispose();
        // Removes the quiet-mode window hook installed at startup, if any.
        QuietMode.RemoveWindowHook();
        base.OnExit(e);
    }

    // A GUI-subsystem process has no console; attach to the parent's so CLI commands can print.
    private static void AttachParentConsole(bool blankLine = true)
    {
        try
        {
            // False means there is no parent console, and output stays discarded.
            if (PInvoke.AttachConsole(PInvoke.ATTACH_PARENT_PROCESS))
            {
                // AutoFlush makes each line appear at once; stderr shares the same writer.
                var stdout = new System.IO.StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                Console.SetOut(stdout);
                Console.SetError(stdout);
                // The blank line moves output below the prompt the parent shell already printed.
                if (blankLine) Console.WriteLine();
            }
        }
        catch { /* no parent console; output is discarded */ }
    }
}
