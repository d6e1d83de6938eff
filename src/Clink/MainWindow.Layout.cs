using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink;

public partial class MainWindow
{
    internal Func<IReadOnlyList<string>> WindowsLanguages { get; set; } = LanguageNegotiation.WindowsPreferred;

    private readonly AppController _app = AppController.Instance;
    private readonly ObservableCollection<string> _customApps = [];
    private bool _loading = true;
    private readonly SydalorPlusTick _sydalorPlusTick = new();
    private DateTime _versionPopupClosed = DateTime.MinValue;
    private DateTime _noticeUntil = DateTime.MinValue;
    private bool _clipsShown = true;

    public MainWindow()
    {
        InitializeComponent();
        BuildArchiveRulesRow();
        SizeTargetCombo.ToolTip = L.T("Lowers the bitrate when needed so a clip of the replay length fits the limit (audio tracks counted); never raises it. None = always the bitrate above. Sydalor and Sydalor Plus also limit how long a clip may be, and picking Sydalor Plus ticks \"{label}\"",
            ("label", L.T("I have Sydalor+")));
        AppIcons.Attach(this);
        ApplyDevMarker();
        StatusHost.SizeChanged += (_, _) => UpdateHeaderFit();
        // Debounce engine restarts.
        _restartTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
        _restartTimer.Tick += (_, _) => { _restartTimer.Stop(); _app.RequestEngineRestart(); };
        // Geometry changes fire continuously while dragging; coalesce writes.
        _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
        // Nothing is written while the window is still loading and applying saved values.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); if (!_loading) _app.Settings.Save(); };
        _bannerTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
        _bannerTimer.Tick += (_, _) => { _bannerTimer.Stop(); MarkAudioSetupSeen(); };
        CustomAppsList.ItemsSource = _customApps;
        PreviewMouseWheel += ScrollPastClosedCombo;
        var s = _app.Settings;
        RestoreWindowBounds(s);
        if (QuietMode.Active)
            QuietMode.PlaceMainWindow(this);
        Loaded += (_, _) => { ApplyLayout(); Populate(); };
        // Close hides to tray; the app lives there.
        Closing += (_, e) => { e.Cancel = true; HideToTray(); };
        LocationChanged += (_, _) =>
        { if (!_loading && !QuietMode.Active && IsVisible && WindowState == WindowState.Normal) { s.WindowX = Left; s.WindowY = Top; ScheduleSave(); } };
        SizeChanged += (_, _) =>
        { ApplyLayout(); if (!_loading && !QuietMode.Active && IsVisible && WindowState == WindowState.Normal) { s.WindowWidth = ActualWidth; s.WindowHeight = ActualHeight; ScheduleSave(); } };

        _app.StateChanged += RefreshStatus;
        _app.CaptureBorderChanged += RefreshBorderText;
        RefreshBorderText();
        _app.Notice += msg => Dispatcher.BeginInvoke(() =>
        {
            FooterText.Text = msg;
            // One second per 15 characters, held between 4 and 10 seconds: a 90-character notice
            // shows for 6.
            _noticeUntil = DateTime.UtcNow.AddSeconds(Math.Clamp(msg.Length / 15.0, 4, 10));
        });
        _app.ClipSaved += _ => Dispatcher.BeginInvoke(Clips.Refresh);

        // Single-instance requests land on the pool thread; marshal to the UI thread.
        _app.ShowRequested += () => Dispatcher.BeginInvoke(ShowFromTray);
        _app.SydalorSetupRequested += () => Dispatcher.BeginInvoke(FocusTokenBox);
        _app.SydalorWelcomeNeeded += ShowSydalorWelcome;
        _app.CloudSharingChanged += () => Dispatcher.BeginInvoke(UpdateCloudUi);
        _app.SignInChanged += state => { RenderSydalorCard(state); Clips.RefreshShareButtons(); };
        _app.Consent.ConsentChanged += () => Dispatcher.BeginInvoke(SyncScreenshotChecks);
        _app.FeaturesChanged += () => Dispatcher.BeginInvoke(SyncFeatureUi);
        _app.TrimLastRequested += () => Dispatcher.BeginInvoke(async () =>
        {
            var entries = _app.Library.Entries;
            ClipEntry? newest = null;
            try
            {
                // Off the UI thread: Exists is a file stat per entry. A clip still
                // being recorded is skipped.
                newest = await Task.Run(() => entries.FirstOrDefault(e => !_app.IsRecordingEntry(e) && e.Exists));
            }
            catch (Exception ex) { Log.Warn("trim last: " + ex.Message); }
            if (newest != null)
                OpenTrim(newest);
            else
                _app.SayT("No clips to trim yet");
        });
        _app.TrimRequested += entry => Dispatcher.BeginInvoke(() => OpenTrim(entry));

        _app.Library.Changed += () => Dispatcher.BeginInvoke(Clips.Refresh);
        _app.UpdateStateChanged += () => Dispatcher.BeginInvoke(RefreshUpdateState);
        _app.Archive.Changed += () => Dispatcher.BeginInvoke(RefreshArchiveStatus);
        Clips.TrimRequested += OpenTrim;
        Clips.PlayRequested += entry => OpenClip(entry, false);
        Clips.ViewChanged += () =>
        {
            // Setting up the library view during load must not write back over the saved choice.
            if (_loading) return;
            _app.Settings.LibraryFeature = LibraryView.Key(Clips.WantedFeature);
            _app.Settings.LibraryLevel = LibraryView.Key(Clips.Level);
            ScheduleSave();
        };

        HotkeyEditor.Changed += HotkeysChanged;

        // Drag updates the estimate live; release persists and restarts.
        ReplaySlider.ValueChanged += v => { if (!_loading) UpdateEstimates(v); };
        ReplaySlider.ValueCommitted += ReplayLengthCommitted;
    }

    // A wheel over a closed combo box scrolls the page around it instead of
    // changing the combo's selection.
    private void ScrollPastClosedCombo(object sender, MouseWheelEventArgs e)
    {
        DependencyObject? src = e.OriginalSource as DependencyObject;
        while (src != null)
        {
            if (src is ComboBox cb)
            {
                // An open combo scrolls its own item list; passing that along would
                // slide one item per notch, which feels broken.
                if (cb.IsDropDownOpen) return;
                e.Handled = true;
                for (DependencyObject? d = cb; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ScrollViewer sv)
                    {
                        // A fresh event is raised on the ScrollViewer because the original is
                        // already marked handled.
                        sv.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                            { RoutedEvent = MouseWheelEvent });
                        return;
                    }
                }
                return;
            }
            // Non-visual elements such as content in text have no visual parent, so the walk falls
            // back to the logical tree.
            src = src is Visual
                ? VisualTreeHelper.GetParent(src) : LogicalTreeHelper.GetParent(src);
        }
    }

    private void RestoreWindowBounds(Settings s)
    {
        if (s.WindowWidth is double w && w >= MinWidth) Width = w;
        if (s.WindowHeight is double h && h >= MinHeight) Height = h;

        // Quiet mode places the window itself; otherwise the last position is
        // restored only while it still sits on a screen.
        var (areas, work) = WorkAreas();
        if (!QuietMode.Active && s.WindowX is { } x0 && s.WindowY is { } y0
            && double.IsFinite(x0) && double.IsFinite(y0))
        {
            // Only what sits on screen matters: the toggles column is transparent,
            // so a window docked to the right edge still has its real controls on
            // the monitor it came from.
            double drag = DragStart(Width);
            // The test rect is only the header row from the drag start rightward, so a transparent
            // left stretch off-screen does not count as being on screen.
            var live = new Rect(x0 + drag, y0, Width - drag, HeaderHeight);
            double overlap = 0;
            foreach (var area in areas)
            {
                var o = Rect.Intersect(live, area);
                // Slivers under 120×22 DIP are ignored so a window that barely grazes a monitor is
                // not restored there; the largest qualifying overlap picks the monitor used for
                // the clamp below.
                if (o.IsEmpty || o.Width < 120 || o.Height < 22 || o.Width * o.Height <= overlap)
                    continue;
                overlap = o.Width * o.Height;
                work = area;
            }
            // No qualifying overlap leaves the startup location as set, so the window opens at its
            // default place instead of at the saved one.
            if (overlap > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = x0; Top = y0;
            }
        }

        // DIP, like every WPF size, so this clamp and starting on the monitor
        // we measured agree even at 125% scaling where the two differ.
        if (work.Width < 1 || work.Height < 1) return;
        // Minimums are lowered first so a work area smaller than the design minimum can still hold
        // the whole window.
        MinWidth = Math.Min(MinWidth, work.Width);
        MinHeight = Math.Min(MinHeight, work.Height);
        Width = Math.Min(Width, work.Width);
        Height = Math.Min(Height, work.Height);
        if (WindowStartupLocation == WindowStartupLocation.Manual)
        {
            var pos = KeepDragAreaReachable(work, new Point(Left, Top), Width);
            Left = pos.X; Top = pos.Y;
        }
    }

    /// <summary>
    /// Keep at least 120 DIP of the header's draggable stretch (which begins at
    /// DragStart) on the work area, and the header row inside its height.
    /// </summary>
    internal static Point KeepDragAreaReachable(Rect area, Point position, double width)
    {
        // Plain header (no left spacer): 120 visible px = [start, 120] in DIP.
        // Wide header: the spacer ends at 470, 120 px from there = [470, 590].
        double start = DragStart(width);
        // For a window narrower than 120 past the drag start, the whole remaining width must stay
        // visible.
        double visible = Math.Min(120, width - start);
        // Example: plain header, width 900, area 0..1920: x lies between 0+120-900 = -780 and
        // 1920-120-0 = 1800, so 120 DIP of header always stays on screen at either edge.
        double x = Math.Max(area.Left + visible - width, Math.Min(position.X, area.Right - visible - start));
        // The top is kept below the area top so the title row cannot go above the screen, and at
        // most HeaderHeight above the bottom.
        double y = Math.Max(area.Top, Math.Min(position.Y, area.Bottom - HeaderHeight));
        return new(x, y);
    }

    /// <summary>
    /// 470 must match where the wide header's spacer ends; SyncHeader warns once when the tab strip
    /// grows past it.
    /// </summary>
    private static double DragStart(double width) => width >= WideWidth ? 470 : 0;

    // Work areas of all screens and of the screen under the cursor, in DIP.
    // Screens report device pixels, scaled here by the primary screen's factor.
    private static (List<Rect> Areas, Rect Primary) WorkAreas()
    {
        var areas = new List<Rect>();
        var primary = SystemParameters.WorkArea;
        try
        {
            var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;
            // Example: a primary screen 2400 px wide that WPF reports as 1920 DIP gives scale
            // 1.25; every screen is divided by that one factor.
            double scale = primaryScreen is not null && SystemParameters.PrimaryScreenWidth > 0
                ? primaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth : 1;
            Rect Dip(System.Drawing.Rectangle r) =>
                new(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale);
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                areas.Add(Dip(screen.WorkingArea));
            // Despite the name, this is the cursor's screen; if the Forms calls throw, it stays
            // the primary work area and the list may be empty.
            primary = Dip(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea);
        }
        catch (Exception e) { Log.Warn("work areas: " + e.Message); }
        return (areas, primary);
    }

    private void ApplyLayout()
    {
        bool wide = ActualWidth >= WideWidth;
        bool libraryShown = LibraryView.ShowLibrary(_app.Settings.ClipsEnabled,
            _app.Settings.ScreenshotsEnabled);
        // Resizes fire constantly; re-layout only when the wide/narrow or library-shown state
        // actually flips.
        if (_layoutApplied && wide == _wide && libraryShown == _clipsShown) return;
        _wide = wide; _clipsShown = libraryShown; _layoutApplied = true;

        // The toggles and the tab strip share the row: wide puts the tabs right
        // of the toggles (the empty end of the window) in the spare height.
        PlaceHeader();

        if (wide && libraryShown)
        {
            // Clips must leave the tab before going into RightHost, since a WPF element can have
            // only one parent.
            ClipsTab.Content = null;          // hosted in the right pane below
            // Selecting another tab first keeps a collapsed tab from staying selected with no
            // content.
            if (Tabs.SelectedItem == ClipsTab) Tabs.SelectedIndex = 0;
            ClipsTab.Visibility = Visibility.Collapsed;
            RightHost.Child = Clips;
            Clips.Margin = new(0);
            RightHost.Visibility = Visibility.Visible;
            SplitCol.Width = new(16);
            RightCol.Width = new(1.15, GridUnitType.Star);
        }
        else
        {
            RightHost.Child = null;
            RightHost.Visibility = Visibility.Collapsed;
            SplitCol.Width = new(0);
            RightCol.Width = new(0);
            Clips.Margin = new(0, 8, 0, 0);
            ClipsTab.Content = Clips;
            ClipsTab.Visibility = libraryShown ? Visibility.Visible : Visibility.Collapsed;
            if (!libraryShown && Tabs.SelectedItem == ClipsTab)
                SelectFirstVisibleTab();
        }
    }

    private void PlaceHeader()
    {
        FindTabStrip();
        // Before the template is built the strip has no size, so the header stays stacked until it
        // exists.
        bool onRow = _wide && _tabStrip != null;   // unbuilt strip = not measurable yet

        // On one row the tabs span both rows, so their strip sits in the header.
        Grid.SetRow(Tabs, onRow ? 0 : 1);
        Grid.SetRowSpan(Tabs, onRow ? 2 : 1);
        StatusHost.Margin = new(onRow ? 12 : 0, 0, 6, 0);

        // The header is Body's first child when stacked and its last when it
        // shares the row with the tabs.
        int was = Body.Children.IndexOf(HeaderBar);
        // With the header last, it draws over the tabs that now span row 0, keeping its toggles
        // clickable.
        int want = onRow ? Body.Children.Count - 1 : 0;
        if (was >= 0 && was != want)
        {
            // Remove/insert re-parents the header, which drops keyboard focus from
            // any control inside it. Restore focus once layout has settled.
            var focus = Keyboard.FocusedElement as DependencyObject;
            bool moved = focus is Visual v && HeaderBar.IsAncestorOf(v);
            Body.Children.RemoveAt(was);
            Body.Children.Insert(want, HeaderBar);
            if (moved && focus is IInputElement ie)
            {
                HeaderBar.UpdateLayout();
                // Keyboard.Focus returns the element that ends up focused; anything else means the
                // control was not focusable yet.
                if (Keyboard.Focus(ie) != ie)
                {
                    // Moved focus to the window instead: re-run once the new layout is
                    // measurable, and only if nothing else took it in the meantime.
                    Dispatcher.BeginInvoke(() =>
                    {
                        var now = Keyboard.FocusedElement;
                        // Focus is restored only if nothing else claimed it in the meantime, so a
                        // user's click is not overridden.
                        if (now == null || now == this) Keyboard.Focus(ie);
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
            }
        }

        SyncHeader();
    }

    /// Find our tab strip inside the tab control's template once, and follow its size.
    private void FindTabStrip()
    {
        if (_tabStrip != null) return;
        Tabs.ApplyTemplate();
        _tabStrip = Tabs.Template?.FindName("PART_TabStrip", Tabs) as FrameworkElement;
        if (_tabStrip != null)
            _tabStrip.SizeChanged += (_, _) => SyncHeader();
    }

    /// Size the header to the tab strip: the toggles column column is as wide as the
    /// strip (so the window's drag area covers exactly what the strip doesn't), and
    /// the header row matches the strip's height so the toggles line up through the
    /// middle of it instead of sitting above it. A single un-wrapped row can only be
    /// that tall, so this also pins the toggles' own minimum height.
    private void SyncHeader()
    {
        FindTabStrip();
        if (_wide && _tabStrip != null)
        {
            TabsSpacer.Width = new(_tabStrip.ActualWidth);
            // Logged once per run so a resize does not flood the log.
            if (!_loggedStripWidth && 16 + _tabStrip.ActualWidth > DragStart(ActualWidth))
            {
                _loggedStripWidth = true;
                Log.Warn($"header: the tab strip ({_tabStrip.ActualWidth:0} DIP + 16) is wider than the {DragStart(ActualWidth):0} DIP the window clamp assumes for it");
            }
            // The header never drops below its own minimum even if the strip is shorter.
            HeaderBar.Height = Math.Max(_tabStrip.ActualHeight, HeaderBar.MinHeight);
        }
        else
        {
            TabsSpacer.Width = new(0);
            // NaN is WPF's auto size.
            HeaderBar.Height = double.NaN;  // back to auto: the toggles decide
        }
    }

    /// <summary>Yellow frame, DEV chip and window title that follow the tray icon: a test copy stands out, behind its border.</summary>
    private void ApplyDevMarker()
    {
        if (!AppController.ShowsDevMarker) return;
        var yellow = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
            .ConvertFromInvariantString("#FFD400")!;
        WindowFrame.BorderBrush = yellow;
        WindowFrame.BorderThickness = new(3);
        TestBadge.Visibility = Visibility.Visible;
        TestBadge.ToolTip = DevInstanceMarker.BadgeTooltip(Settings.Dir);
        TestBadgeText.Text = DevInstanceMarker.BadgeText(Settings.Dir, false);
        Title = DevInstanceMarker.WindowTitle(Settings.Dir);
    }

    /// <summary>
    /// Keep the status on one line: the dev badge falls back to its short text and
    /// the status words give way when the width runs out.
    /// Re-runs on resize since the budget is the window width itself.
    /// </summary>
    private void UpdateHeaderFit()
    {
        // Only a test copy shows the badge. Skip, rather than measure, until the
        // host has a real width: at 0 wide the budget would come out negative.
        if (!AppController.IsDev || TestBadge.Visibility != Visibility.Visible
            || StatusHost.ActualWidth <= 0) return;

        // The long text is reset before measuring so a badge shortened on an earlier narrow pass
        // can widen again.
        TestBadgeText.Text = DevInstanceMarker.BadgeText(Settings.Dir, false);
        TestBadge.MaxWidth = double.PositiveInfinity;
        TestBadge.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        StatusLead.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        double badge = TestBadge.DesiredSize.Width;
        double lead = StatusLead.DesiredSize.Width;

        // 90 is passed as the room reserved for the status words; FitHeader decides whether they
        // still fit and whether the badge must go short.
        var (words, compact) = DevInstanceMarker.FitHeader(StatusHost.ActualWidth, lead, badge, 90, true);
        StatusText.Visibility = words ? Visibility.Visible : Visibility.Collapsed;
        if (compact)
            TestBadgeText.Text = DevInstanceMarker.BadgeText(Settings.Dir, true);

        // At least 24 DIP so the badge never collapses to nothing.
        TestBadge.MaxWidth = Math.Max(24, StatusHost.ActualWidth - lead);
    }

    private void SelectFirstVisibleTab()
    {
        var first = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Visibility == Visibility.Visible);
        if (first != null)
            Tabs.SelectedItem = first;
    }

    private void SyncFeatureUi()
    {
        var s = _app.Settings;
        // The flag stops the programmatic IsChecked changes from re-entering FeatureChanged.
        _syncingUi = true;
        try
        {
            FeatureClipsCheck.IsChecked = s.ClipsEnabled;
            FeatureScreenshotsCheck.IsChecked = s.ScreenshotsEnabled;
        }
        finally { _syncingUi = false; }

        // The last enabled feature cannot be unchecked: at least one of clips and screenshots
        // always stays on, and the hint explains why a box is greyed.
        FeatureClipsCheck.IsEnabled = !s.ClipsEnabled || s.ScreenshotsEnabled;
        FeatureScreenshotsCheck.IsEnabled = !s.ScreenshotsEnabled || s.ClipsEnabled;
        FeaturesHint.Visibility = FeatureClipsCheck.IsEnabled && FeatureScreenshotsCheck.IsEnabled
            ? Visibility.Collapsed : Visibility.Visible;

        CaptureTab.Visibility = Visibility.Visible;
        SydalorTab.Visibility = s.ClipsEnabled ? Visibility.Visible : Visibility.Collapsed;

        ClipSettingsPanel.Visibility = s.ClipsEnabled ? Visibility.Visible : Visibility.Collapsed;
        ClipNowButton.Visibility = s.ClipsEnabled ? Visibility.Visible : Visibility.Collapsed;
        ClipsOffHotkeyHint.Visibility = s.ClipsEnabled ? Visibility.Collapsed : Visibility.Visible;
        ScreenshotsTab.Visibility = s.ScreenshotsEnabled ? Visibility.Visible : Visibility.Collapsed;

        FolderButton.Visibility = s.ClipsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // Force a re-layout: where the library pane goes depends on the features.
        _layoutApplied = false;
        ApplyLayout();
        Clips.Refresh();
        // A feature switched off may have hidden the selected tab.
        if (Tabs.SelectedItem is TabItem t && t.Visibility != Visibility.Visible)
            SelectFirstVisibleTab();
        RefreshStatus();
    }

    private void FeatureChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || _syncingUi) return;
        var s = _app.Settings;
        bool clips = FeatureClipsCheck.IsChecked == true;
        bool shots = FeatureScreenshotsCheck.IsChecked == true;
        if (clips != s.ClipsEnabled) _app.SetClipsEnabled(clips);
        if (shots != s.ScreenshotsEnabled) _app.SetScreenshotsEnabled(shots);
        SyncFeatureUi();
        UpdateScreenshotTab();
    }

    private void UpdateCloudUi()
    {
        bool cloud = _app.Settings.CloudSharingEnabled;
        _syncingUi = true;
        try { CloudSharingCheck.IsChecked = cloud; }
        finally { _syncingUi = false; }

        SydalorCard.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        SydalorCloudOffCard.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        // Only once the Sydalor card has been set up.
        if (_sydalorReady)
            RenderSydalorCard(_app.SignIn.Current);
        ScreenshotCloudOffHint.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        UpdateScreenshotTab();
        Clips.RefreshShareButtons();
    }

    private void CloudSharingChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || _syncingUi) return;
        _app.SetCloudSharing(CloudSharingCheck.IsChecked == true);
        UpdateCloudUi();
    }

    private void ScheduleSave()
    {
        // Restarting the timer pushes the save out 800 ms after the last change.
        _saveTimer.Stop();
        _saveTimer.Start();
    }
}
