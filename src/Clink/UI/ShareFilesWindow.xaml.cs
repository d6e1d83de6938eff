using Clink.Services;
using Clink.Services.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Clink.UI;

/// <summary>
/// Toast for sharing several files at once: drag them into Discord, a browser upload box or a folder,
/// or copy them. Files copy, they are never moved, so nothing leaves the library.
///
/// Only the files last found present are handed over (ShareWindow.FileState); the window checks again
/// whenever it is brought forward or activated.
/// </summary>
public partial class ShareFilesWindow : Window, ICaptureExcludedWindow
{
    // Margin from the work area, matching the clip box's toast.
    const int ToastMargin = 16;
    // Discord takes ten files per message.
    const int DiscordLimit = 10;

    readonly IReadOnlyList<ShareFileItem> _items;
    readonly bool _screenshots;            // the files are screenshots rather than clips
    List<string> _present;                        // full paths that exist right now
    bool _checking, _closed, _dragArmed;
    bool _openingFolder;                   // a folder lookup is still in flight
    bool _looking;                                // the first check after opening has not finished yet
    string _thumbFor;                             // file the thumbnail belongs to
    System.Windows.Point _dragFrom;
    bool _statusIsSummary;           // the status line currently reports how many made it across, so it survives focus gained or lost

    static ShareFilesWindow() => CaptureExclusion.Register();

    internal ShareFilesWindow(IReadOnlyList<ShareFileItem> items, bool screenshots)
    {
        _items = items;
        _screenshots = screenshots;
        InitializeComponent();
        CloseIconButton.ToolTip = L.T("Close ({keys})", ("keys", L.Ltr("Esc")));
        CopyButton.ToolTip = L.T("Copy the files, then paste them into Discord or a folder with {paste} ({copy} in this window does the same)",
            ("paste", L.Ltr("Ctrl+V")), ("copy", L.Ltr("Ctrl+C")));
        DiscordText.Text = L.Plural("Discord takes up to {count} files per message", DiscordLimit);
        AppIcons.Attach(this);
        Title = TitleText.Text = TitleFor(items.Count, screenshots);

        // Ready when cloud sharing is off or a Sydalor token is set; only then is the setup button hidden.
        bool sydalorReady = AppController.Instance is { Settings.CloudSharingEnabled: false } ||
                           AppController.Instance is { } app && app.HasSydalorToken;
        if (sydalorReady)
            SetUpSydalorButton.Visibility = Visibility.Collapsed;

        IntroText.Text = sydalorReady
            ? L.T("Drag the files where you want them, or copy them:")
            : L.T("No Sydalor token yet, so there is no link to copy. Share the files themselves:");

        // Archived files need a probe before they count, so at first only the non-archived ones
        // are offered. _looking stays true until the first check settles the rest.
        _present = items.Where(i => !i.IsArchived).Select(i => i.Path).ToList();
        _looking = items.Any(i => i.IsArchived);
        ShowState();

        Loaded += (_, _) => CheckAsync();
        // Being foregrounded is the cheap moment to find out whether files were moved or deleted since.
        Activated += (_, _) =>
        {
            if (!QuietMode.Active) Topmost = true;
            CheckAsync();
        };

        // Held topmost like every other toast, so it follows the clip box into exclusive fullscreen.
        // Yields while quiet mode is on.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)UpdateTopmost);
        SourceInitialized += (_, _) =>
        {
            ScreenPlacement.ExcludeFromCaptureUnlessDocShots(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // Subscribed here and removed in Closed, so the app controller does not keep a closed
            // window alive.
            AppController.Instance.StateChanged += OnStateTick;
        };
        Closed += (_, _) =>
        {
            // Set first, so async work still in flight sees the window as gone before anything
            // else runs.
            _closed = true;
            AppController.Instance.StateChanged -= OnStateTick;
        };
    }

    internal static string TitleFor(int count, bool screenshots) => BulkActions.ShareWindowTitle(count, screenshots);

    /// <summary>Full paths this window still believes it can hand over (test seam).</summary>
    internal IReadOnlyList<string> PresentPaths => _present;

    // ---- liveness ---------------------------------------------------------------------------------

    async Task CheckAsync()
    {
        // Activated, Loaded and BringForward can all fire together; one check runs at a time and
        // the others are dropped rather than queued.
        if (_checking || _closed) return;
        _checking = true;
        try
        {
            var items = _items;
            // With nothing known present, show the looking text instead of "0 files" while the
            // probe runs.
            if (_present.Count == 0) { _looking = true; ShowState(); }
            var states = await Task.Run(() => items.Select(i => ShareWindow.Probe(i.Path, i.IsArchived)).ToArray());
            // The window may have closed during the background probe. Touching controls or state
            // after that would act on a dead window.
            if (_closed) return;
            _looking = false;
            // Only files whose probe says Present are kept, in the order of _items. Anything else
            // (missing, unreachable) drops out of the drag, the copy and the totals until a later
            // check finds it again.
            _present = items.Where((_, k) => states[k] == ShareWindow.FileState.Present).Select(i => i.Path).ToList();
            ShowState();

            // Thumbnail of the first file — plenty for telling a pile of screenshots apart at a glance.
            var first = _present.Count > 0 ? _present[0] : null;
            if (first != null && _thumbFor != first)
            {
                // 176×100 is twice the 88×50 thumbnail box, so the image stays sharp on high-DPI
                // screens.
                var bmp = await Task.Run(() => Thumbnails.Get(first, 176, 100));
                // Apply the bitmap only if the first present file is still the one it was made
                // for. A newer check may have replaced it while the thumbnail loaded.
                if (!_closed && bmp != null && _present.Count > 0 && _present[0] == first)
                {
                    ThumbImage.Source = bmp;
                    _thumbFor = first;
                }
            }
        }
        catch (Exception ex) { Log.Warn("share files window: " + ex.Message); }
        finally { _checking = false; }
    }

    void ShowState()
    {
        bool any = _present.Count > 0;
        Card.IsEnabled = CopyButton.IsEnabled = any;
        // Contains keeps one entry per matching item, so a path listed twice in _items adds its
        // size twice.
        long total = _items.Where(i => _present.Contains(i.Path)).Sum(i => i.Size);
        int shown = any ? _present.Count : 0;
        NameText.Text = _looking && !any ? ClipRow.LookingText : L.Plural("{count} files", shown)
            + (total > 0 ? " · " + L.Bytes(total) : "");
        MoreBadge.Visibility = shown > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Only shown while shown > 1, so the badge never reads "+0" or "+-1".
        MoreText.Text = "+" + (shown - 1);
        // Nothing present means no thumbnail may linger. Clearing _thumbFor makes the next present
        // file load a fresh one.
        if (shown == 0) { ThumbImage.Source = null; _thumbFor = null; }

        DiscordText.Visibility = shown > DiscordLimit ? Visibility.Visible : Visibility.Collapsed;
        HintText.Text = any
            ? L.T("Drag into Discord, a browser upload box or a folder")
            : _looking ? ClipRow.LookingText
            : L.T("None of the files could be reached");
        if (any) HintText.ClearValue(TextBlock.ForegroundProperty);
        else if (!_looking) HintText.SetResourceReference(TextBlock.ForegroundProperty, "Warn");

        // In the status line rather than a tooltip, so it stays visible.
        var summary = _looking && !any ? null : BulkActions.ShareFilesSummary(_present.Count, _items.Count);
        if (summary != null) SetStatus(summary, "Warn");
        else if (_statusIsSummary) SetStatus(null);
        _statusIsSummary = summary != null;
        ShowOverNote();

        // Disabled when the files are spread over several folders: say so rather than picking one.
        int dirs = _present.Select(p => Path.GetDirectoryName(p) ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
        bool folderOk = any && dirs == 1;
        FolderButton.IsEnabled = folderOk;
        FolderButton.ToolTip = any && !folderOk ? L.T("The files are in different folders") : L.T("Show the first file in its folder");
        System.Windows.Automation.AutomationProperties.SetHelpText(FolderButton, (string)FolderButton.ToolTip);
    }

    /// <summary>
    /// Note on how many of the files are over the share target's size cap.
    /// Null for screenshots.
    /// </summary>
    internal static string OverNoteFor(IEnumerable<ShareFileItem> items, bool screenshots, ShareFitTarget target)
    {
        if (screenshots) return null;
        // One file over the cap is enough for MultiFileNote to be asked; a count of zero is left
        // to it to decide.
        int over = items.Count(i => ShareFitModel.StateFor(i.Size, target).Kind == ShareFitStateKind.Over);
        return ShareFitModel.MultiFileNote(target, over);
    }

    /// <summary>
    /// The note's live update, announced once when its text appears or changes.
    /// </summary>
    private void ShowOverNote()
    {
        string note = null;
        try
        {
            // Without a controller there are no settings to size against, and the note stays
            // hidden.
            if (AppController.Instance is { } app)
                note = OverNoteFor(_items.Where(i => _present.Contains(i.Path)), _screenshots,
                                   ShareFitModel.ForSettings(app.Settings));
        }
        catch (Exception ex) { Log.Warn("share files window: " + ex.Message); }
        // Compare before assigning so that a repeated tick with the same text announces nothing.
        // Null counts as empty, so a vanished note is not announced either.
        bool announce = (note ?? "") != OverNote.Text;
        OverNote.Text = note ?? "";
        OverNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
        if (announce && note != null) { OverNoteAnnouncements++; ShareWindow.RaiseLive(OverNote); }
    }

    /// <summary>How often the note was announced (test seam).</summary>
    internal int OverNoteAnnouncements { get; private set; }

    /// <summary>Called when the app's state changes: keeps the window placement and refreshes the note.</summary>
    internal void OnStateTick()
    {
        UpdateTopmost();
        if (!_closed) ShowOverNote();
    }

    /// <summary>The note's text while visible (test seam).</summary>
    internal string OverNoteText => OverNote.Visibility == Visibility.Visible ? OverNote.Text : null;

    void SetStatus(string text, string brush = "Accent2")
    {
        StatusText.Text = text ?? "";
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    internal void BringForward(bool activate = true)
    {
        if (_closed) return;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        CheckAsync();
        if (activate && !Clink.Services.QuietMode.Active) Activate();
    }

    internal void ShowOverGame(Clink.Native.MonitorInfo monitor, string toastPosition)
    {
        // Shown transparent and laid out first, so its real size is known for placing it in the
        // corner without a visible jump.
        ShowActivated = false; WindowStartupLocation = WindowStartupLocation.Manual; Opacity = 0; Show(); UpdateLayout();
        // Placed on the same monitor the clip box goes to, scaled for the window's DPI.
        var wa = ScreenPlacement.WorkAreaOf(monitor);
        ScreenPlacement.Place(this, (w, h) => ShareWindow.ToastCorner(wa.left, wa.top, wa.right, wa.bottom,
            toastPosition, w, h, (int)Math.Round(ToastMargin * ScreenPlacement.ScaleOf(this))));
        Opacity = 1;
    }

    void UpdateTopmost()
    {
        if (_closed || QuietMode.Active) return;
        ShareWindow.KeepBehindGame(this);
    }

    // ---- drag -------------------------------------------------------------------------------------

    void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragFrom = e.GetPosition(null);
        // Arm only when there is something to drag, so a press on an empty card never starts a
        // drag.
        _dragArmed = _present.Count > 0;
    }

    void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => _dragArmed = false;

    void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed) return;
        // The button may have been released outside the card, where MouseLeftButtonUp never
        // arrives.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragArmed = false; return; }
        var p = e.GetPosition(null);
        // The drag starts only once the pointer passes the system drag threshold on either axis,
        // so a plain click stays a click.
        if (Math.Abs(p.X - _dragFrom.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - _dragFrom.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        _dragArmed = false;
        StartDrag();
    }

    void StartDrag()
    {
        // Snapshot, because _present is replaced by checks that can finish while DoDragDrop's
        // modal loop runs.
        var paths = _present.ToList();
        if (paths.Count == 0) return;
        try
        {
            SetStatus(null);                 // a stale "Copied" should not stand while a drag is out
            // The status line no longer holds the summary, so a later ShowState will not clear the
            // drop message.
            _statusIsSummary = false;
            // Offered as Copy only, so a drop target cannot move the originals out of the library.
            var result = DragDrop.DoDragDrop(Card, ShareWindow.FileData(paths), DragDropEffects.Copy);
            if (result == DragDropEffects.Copy)
                SetStatus(L.T("Dropped. The originals stay in your library."));
            if ((result & DragDropEffects.Move) != 0) // by design we offer Copy only; log the anomaly
                Log.Warn($"share files window: a drop target answered {result} to the copy-only drag of {paths.Count} files");
            // A drop into a folder may go along with files being moved or deleted elsewhere; check
            // again.
            CheckAsync();
        }
        catch (Exception ex)
        {
            Log.Warn("share files window: drag failed: " + ex.Message);
            SetStatus(L.T("Could not start the drag: {error}", ("error", ex.Message)), "Warn");
        }
    }

    // ---- buttons ----------------------------------------------------------------------------------

    void CopyFiles_Click(object sender, RoutedEventArgs e) => CopyFiles();

    // Status text after a copy; extracted so tests can pin each language independently of the clipboard.
    internal static string CopiedText(int count) => count == 1
        ? L.T("File copied. Paste with {keys} into Discord or a folder.", ("keys", L.Ltr("Ctrl+V")))
        : L.T("Files copied. Paste with {keys} into Discord or a folder.", ("keys", L.Ltr("Ctrl+V")));

    void CopyFiles()
    {
        var paths = _present.ToList();
        if (paths.Count == 0) return;
        try
        {
            // true keeps the data on the clipboard after the app exits.
            Clipboard.SetDataObject(ShareWindow.FileData(paths), true);
            _statusIsSummary = false;
            SetStatus(CopiedText(paths.Count));
        }
        catch (Exception ex)
        {
            Log.Warn("share files window: clipboard: " + ex.Message);
            SetStatus(L.T("Could not copy the files: {error}", ("error", ex.Message)), "Warn");
        }
    }

    async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // A second click on a slow lookup would start another one; one is in flight at a time.
        if (!FolderButton.IsEnabled || _openingFolder || _present.Count == 0) return;
        _openingFolder = true;
        try
        {
            string path = _present[0];
            // The archived flag is taken from the first item with this path; if none matches, the
            // file is probed as not archived.
            bool archived = _items.FirstOrDefault(i => i.Path == path)?.IsArchived == true;
            var state = await Task.Run(() => ShareWindow.Probe(path, archived));
            if (_closed) return;
            // The file is gone since the last look: refresh the window instead of opening Explorer
            // on a missing path.
            if (state != ShareWindow.FileState.Present) { CheckAsync(); return; }   // file vanished since the last look
            // /select opens the folder with the file highlighted. The path is quoted so that
            // spaces in it survive.
            TestGuard.Start("explorer.exe", "/select,\"" + path + "\"");
        }
        catch (Exception ex)
        {
            Log.Warn("share files window: open folder: " + ex.Message);
            SetStatus(L.T("Could not open the folder: {error}", ("error", ex.Message)), "Warn");
        }
        finally { _openingFolder = false; }
    }

    void SetUpSydalor_Click(object sender, RoutedEventArgs e)
    {
        AppController.Instance.ShowSydalorSetup();
        // Closed so that the setup flow takes over; the window is not updated once a token exists.
        Close();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    // Header doubles as the drag handle for a frameless toast, same as the clip box.
    void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in preview so that Esc and Ctrl+C work whichever button has focus, and focused
        // controls do not swallow them first.
        if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
        // Ctrl+C copies the files.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; CopyFiles(); }
    }
}
