using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Clink.Screenshots;
using Clink.Services;
using Localization = Clink.Services.Localization;
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace Clink.UI;

public partial class ToastWindow : Window, ICaptureExcludedWindow
{
    /// <summary>
    /// This constructor makes a hostless toast with the 7-second default. _preview is false, so its
    /// buttons act on real files and links.
    /// </summary>
    public ToastWindow() : this(null, "clip", null, null, Localization.L.T("Clip saved"), "", TimeSpan.FromSeconds(7), false) { }

    private static readonly TimeSpan FadeInTime = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan FadeOutTime = TimeSpan.FromMilliseconds(260);

    static ToastWindow()
    {
        // The static constructor runs once, before the first toast is built, so registration
        // happens only once per process.
        CaptureExclusion.Register();
    }

    private readonly DispatcherTimer _hide = new();
    private readonly Toasts? _owner;
    private readonly TimeSpan _duration;
    private readonly bool _preview;
    private bool _busy;
    private bool _menuOpen;
    private System.Windows.Controls.ContextMenu? _menu;
    private bool _dismissed;

    private string? _shotLink;
    private bool _uploading;
    private string? _subtitleBeforeUpload;

    /// <summary>The toast's kind ("clip", "screenshot", "shared", "recording", "paused", "border", ...) — lets the host know how to treat this toast.</summary>
    internal string Kind { get; } = "clip";
    internal ClipEntry? Entry { get; }
    internal string? Link { get; }
    /// <summary>The file behind a screenshot toast; null for everything else.</summary>
    internal ScreenshotEntry? Shot { get; }
    internal bool IsDismissed => _dismissed;
    /// <summary>The running screenshot upload's cancel action, when there is one.</summary>
    internal Action? CancelHandler { get; set; }
    /// <summary>Backs the toast's "Don't show again" button, when the toast offers one.</summary>
    internal Action? DontShowAction { get; init; }
    private Action? _openSetting;
    /// <summary>Backs the toast's "Setting…" button, shown only when the toast carries it.</summary>
    internal Action? OpenSettingAction
    {
        get => _openSetting;
        // Init setters run after the constructor, so InitializeComponent has already created
        // OpenSettingButton by the time it is toggled here.
        init
        {
            _openSetting = value;
            OpenSettingButton.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    internal ToastWindow(Toasts? owner, string kind, ClipEntry? entry, string? link, string title, string subtitle, TimeSpan duration, bool dismissOnClick, ScreenshotEntry? shot = null, bool offerUpload = false)
    {
        InitializeComponent();
        // A wide yellow border and the tag mark a toast shown in test mode.
        if (AppController.ShowsDevMarker)
        {
            TestTag.Visibility = Visibility.Visible;
            Card.BorderBrush = new SolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString("#FFD400"));
            Card.BorderThickness = new Thickness(3);
            Card.Padding = new Thickness(12, 10, 12, 10);
        }
        _owner = owner;
        Kind = kind;
        Entry = entry;
        Link = link;
        Shot = shot;
        _duration = duration;
        _preview = dismissOnClick;
        TitleText.Text = title;
        Subtitle.Text = subtitle;
        Subtitle.ToolTip = kind == "shared" ? Localization.L.Ltr(subtitle) : subtitle; // a shared link's URL reads wrong inside an RTL sentence
        Dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, kind switch
        {
            "shared" or "info" => "Accent", "record" or "recording" => "Danger", "border" or "problem" => "Warn", "paused" => "Muted", _ => "Good",
        });
        // Problem and border notices carry text worth reading in full, so they wrap.
        if (kind is "problem" or "border")
        {
            Subtitle.TextWrapping = TextWrapping.Wrap;
        }
        NoticeButtons.Visibility = kind == "border" ? Visibility.Visible : Visibility.Collapsed;
        ClipButtons.Visibility = kind == "clip" ? Visibility.Visible : Visibility.Collapsed;
        SharedButtons.Visibility = kind == "shared" ? Visibility.Visible : Visibility.Collapsed;
        // A screenshot toast without a file shows no button row at all.
        ScreenshotButtons.Visibility = kind == "screenshot" && shot != null ? Visibility.Visible : Visibility.Collapsed;
        // A screenshot that already has a Sydalor link shows it; one that can still be uploaded gets the Upload button.
        if (kind == "screenshot" && shot != null)
        {
            if (!string.IsNullOrEmpty(shot.SydalorLink))
            {
                _shotLink = shot.SydalorLink;
                ShowLinkButton();
            }
            else if (offerUpload && CloudOn)
            {
                ShotUploadButton.Visibility = Visibility.Visible;
            }
        }
        // Cloud disabled: a clip toast offers no share surfaces.
        if (kind == "clip" && !CloudOn)
        {
            ShareGroup.Visibility = Visibility.Collapsed;
        }
        if (kind == "clip")
        {
            ShareButton.Content = ShareChoices.ToastLabel(CloudOn, HasToken, entry?.IsShared == true);
            string? shareName = ShareChoices.ButtonName(HasToken, CloudOn, entry?.IsShared == true);
            if (shareName is not null) // default name otherwise: the visible label says what the button does
            {
                System.Windows.Automation.AutomationProperties.SetName(ShareButton, shareName);
            }
            if (ShareChoices.IsSplit(HasToken, CloudOn, entry?.IsShared == true))
            {
                ApplySplitLayout();
            }
        }
        _hide.Interval = duration;
        // A tick while an action runs or the menu is open is ignored. Those paths restart the
        // timer themselves when they finish.
        _hide.Tick += (_, _) => { if (!_busy && !_menuOpen) Dismiss(); };
        MouseEnter += (_, _) => _hide.Stop();
        // Leaving the card restarts the full countdown, never the remainder, because StartTimer
        // and Start both reset the interval.
        MouseLeave += (_, _) => { if (!_busy && !_dismissed && !_menuOpen) _hide.Start(); };
        // A taller layout re-settles the toast's spot so it stays on screen.
        SizeChanged += (_, e) => NoteSizeChanged(e.HeightChanged);
        // The native handle exists only from SourceInitialized on, so the capture exclusion can't
        // be applied any earlier.
        SourceInitialized += (_, _) => ScreenPlacement.ExcludeFromCaptureUnlessDocShots(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    /// <summary>A toast whose window changed height asks its host to lay the toasts out again; width changes are ignored, and a toast without a host does nothing.</summary>
    internal void NoteSizeChanged(bool heightChanged)
    {
        if (heightChanged)
        {
            _owner?.Relayout();
        }
    }

    /// <summary>The share button's widest status label: the button's minimum width is sized to it so the width doesn't change as the status comes and goes.</summary>
    internal static string WidestShareStatus => UploadingText(1);

    private static string UploadingText(double fraction) => Localization.L.T("Uploading… {percent}", ("percent", fraction.ToString("P0", Localization.L.FormatCulture)));
    private static string SavingText(double fraction) => Localization.L.T("Saving… {percent}", ("percent", fraction.ToString("P0", Localization.L.FormatCulture)));

    /// <summary>The clip toast's share button becomes the split main and a chevron the arrow; the main's minimum width is reserved for the widest status label so it keeps one width.</summary>
    internal void ApplySplitLayout()
    {
        object content = ShareButton.Content;
        ShareButton.Style = (Style)FindResource("AccentSplitMain");
        ShareButton.MinWidth = 0;
        ShareButton.Content = WidestShareStatus;
        // The button is measured with unbounded space to get its natural width for the widest
        // status text. The real content is put back two lines down.
        ShareButton.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // The width is rounded up so layout rounding can't leave the longest status a fraction too
        // narrow and trimmed.
        ShareButton.MinWidth = System.Math.Ceiling(ShareButton.DesiredSize.Width);
        ShareButton.Content = content;
        ShareButton.ToolTip = ShareChoices.SplitMainTip;
        ShareArrow.Content = "▾";
        ShareArrow.ToolTip = ShareChoices.SplitArrowTip;
        System.Windows.Automation.AutomationProperties.SetName(ShareArrow, ShareChoices.SplitArrowName);
        ShareArrow.Visibility = Visibility.Visible;
        foreach (System.Windows.Controls.Button secondary in new[] { TrimButton, FolderButton })
        {
            secondary.Margin = new Thickness(6, 0, 0, 4);
        }
    }

    /// <summary>The confirmation notice for a recorded clip — "Clip saved".</summary>
    internal void Show(ClipEntry entry) => AppController.Instance?.Toasts.ShowClipSaved(entry);

    internal void StartTimer()
    {
        if (_dismissed) return;
        // Stopping first makes Start begin a fresh interval. The interval is reset to _duration
        // because the failure paths stretch it to 8 seconds.
        _hide.Stop();
        _hide.Interval = _duration;
        _hide.Start();
    }

    internal void FadeIn()
    {
        if (_dismissed) return;
        Opacity = 1;
        // FillBehavior.Stop hands opacity back to the local value of 1 once the animation ends, so
        // later animations start from a settled value.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, FadeInTime) { FillBehavior = FillBehavior.Stop });
    }

    internal void Dismiss()
    {
        if (_dismissed) return;
        _dismissed = true;
        _hide.Stop();
        // An open share menu is closed with the toast so it isn't left floating without its owner.
        if (_menu is { IsOpen: true })
        {
            _menu.IsOpen = false;
        }
        // Clicks are refused from here on, so a button can't act on a toast that is already fading
        // away.
        IsHitTestVisible = false;
        // With only a target given, the fade starts from the current opacity, so a toast still
        // fading in goes out smoothly. HoldEnd keeps it at 0 until Close runs.
        var fade = new DoubleAnimation(0, FadeOutTime) { FillBehavior = FillBehavior.HoldEnd };
        fade.Completed += (_, _) =>
        {
            // Any exception from Close is swallowed so the animation's completion handler never
            // throws on the dispatcher.
            try { Close(); } catch { }
        };
        BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped so a pending tick can't reach Dismiss on a window that is already
        // closed.
        _hide.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// With no app controller the cloud counts as on, so share surfaces are shown by default.
    /// </summary>
    private static bool CloudOn => AppController.Instance?.Settings.CloudSharingEnabled ?? true;
    // Decided by the sign-in token alone, read fresh each time like the cloud setting
    private static bool HasToken => AppController.Instance?.HasSydalorToken ?? false;

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        if (Entry is null || _busy || _preview) return;
        // In the split layout the main button shares the file; the other choices are on the arrow's menu.
        if (ShareChoices.IsSplit(HasToken, CloudOn, Entry.IsShared))
        {
            _hide.Stop();
            await RunChoiceAsync(ShareChoice.ShareFile);
            return;
        }
        await UploadAsync();
    }

    private void ShareArrow_Click(object sender, RoutedEventArgs e) => OpenShareMenu();

    // The arrow's menu also opens from the keyboard on the main button.
    private void ShareButton_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (ShareArrow.Visibility != Visibility.Visible || !ShareMenu.IsOpenKey(e))
        {
            return;
        }
        e.Handled = true;
        OpenShareMenu();
    }

    /// <summary>The attached menu: the choices for the clip's state; a pick runs through RunChoiceAsync, and closing without a pick restarts the countdown.</summary>
    private void OpenShareMenu()
    {
        if (Entry is null || _busy || _preview || _menuOpen)
        {
            return;
        }
        IReadOnlyList<ShareChoiceItem>? items = ShareChoices.For(HasToken, CloudOn, Entry.IsShared);
        if (items is null)
        {
            return;
        }
        _hide.Stop();
        bool picked = false;
        // The menu is tracked so Dismiss can close it if the toast goes away while it is open.
        _menuOpen = true; // the tick and the mouse-leave restart check this: the toast must not expire under its own open menu
        _menu = ShareMenu.Open(ShareArrow, items, choice =>
        {
            picked = true;
            _ = RunChoiceAsync(choice);
        }, () =>
        {
            _menuOpen = false;
            // A pick starts its own flow, which owns the timer. Only a close with no pick, busy
            // state or hover restarts the countdown here.
            if (!picked && !_busy && !_dismissed && !IsMouseOver)
            {
                StartTimer();
            }
        }, ShareButton);
    }

    private void SetShareEnabled(bool enabled) => ShareButton.IsEnabled = ShareArrow.IsEnabled = enabled;

    /// <summary>Runs one share choice against this toast's own clip and shows its outcome on the toast.</summary>
    internal async Task RunChoiceAsync(ShareChoice choice)
    {
        try
        {
            switch (choice)
            {
                case ShareChoice.ShareFile:
                    if (Entry is not null)
                    {
                        if (AppController.Instance.ShareFile(Entry))
                        {
                            Dismiss();
                            return;
                        }
                        string say = Localization.L.T("Could not open the share window");
                        ShowShareFailure(Localization.L.T("Share failed"), say, say);
                        // A failure stays up for 8 seconds so it can be read. The next StartTimer
                        // puts back the normal duration.
                        _hide.Interval = TimeSpan.FromSeconds(8);
                        _hide.Start();
                        return;
                    }
                    break;
                case ShareChoice.SaveCopy:
                    await SaveCopyAsync();
                    return;
                default: // Sydalor, cloud on
                    await UploadAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("toast share choice", ex);
            _busy = false;
            if (!_dismissed)
            {
                RestoreShareLabel();
                StartTimer();
            }
        }
    }

    /// <summary>Saves a local copy of the clip: the Saving… label with progress, then the folder it went to underneath; a cancel restores the button and a failure shows the reason.</summary>
    private async Task SaveCopyAsync()
    {
        if (Entry is null || _busy || _preview) return;
        var app = AppController.Instance;
        _busy = true;
        _hide.Stop();
        ShareButton.ToolTip = null;
        SetShareStatus(Localization.L.T("Saving…"));
        SetShareEnabled(false);
        var progress = new Progress<double>(p => SetShareStatus(SavingText(p)));
        SaveResult result;
        try
        {
            result = await app.SaveCopyAsync(Entry, this, progress);
        }
        finally
        {
            // Clearing _busy in finally means a throwing save still frees the toast. The exception
            // then reaches RunChoiceAsync's catch, which restores the label and the countdown.
            _busy = false;
        }
        // The toast may have been dismissed while the save ran. In that case nothing on it is
        // touched, not even the buttons.
        if (_dismissed)
        {
            return;
        }
        SetShareEnabled(true);
        switch (result.Outcome)
        {
            case SaveOutcome.Saved:
                string saved = Path.GetDirectoryName(result.SavedTo) ?? "";
                // "D:\Clips\a.mp4" shows "Clips". "D:\a.mp4" has the directory "D:\", whose file
                // name is empty, so the whole "D:\" is shown.
                string folder = Path.GetFileName(saved) is { Length: > 0 } name ? name : saved; // a root folder has no name of its own
                ShowSubtitle(Localization.L.T("Saved to {folder}", ("folder", Localization.L.Ltr(folder))), false);
                RestoreShareLabel();
                StartTimer();
                break;
            case SaveOutcome.Cancelled:
                RestoreShareLabel();
                StartTimer();
                break;
            default:
                ShowShareFailure(Localization.L.T("Save failed"), result.Error, result.Error);
                _hide.Interval = TimeSpan.FromSeconds(8);
                _hide.Start();
                break;
        }
    }

    /// <summary>A failure's wording: without the arrow the button carries the word and the subtitle the details; with the arrow the button keeps its normal label and the details go to the subtitle and the tooltip.</summary>
    private void ShowShareFailure(string label, string? tip, string? subtitle)
    {
        if (ShareArrow.Visibility != Visibility.Visible)
        {
            SetShareStatus(label);
            ShareButton.ToolTip = tip;
            if (subtitle is not null)
            {
                ShowSubtitle(subtitle, true);
            }
            return;
        }
        // The fallback chain always puts some text in the subtitle, even when neither a tip nor
        // details were given.
        ShowSubtitle(subtitle ?? tip ?? label, true); // the failure words belong in the subtitle; the button holds its normal label
        RestoreShareLabel();
        ShareButton.ToolTip = tip ?? label;
    }

    private void SetShareStatus(string text)
    {
        ShareButton.Content = text;
        // Clearing the name lets screen readers follow the changing status text instead of an
        // older fixed name.
        ShareButton.ClearValue(System.Windows.Automation.AutomationProperties.NameProperty); // back to the default name from the visible label
    }

    /// <summary>Back to the clip's own share label and tooltip.</summary>
    private void RestoreShareLabel()
    {
        ShareButton.Content = ShareChoices.ToastLabel(CloudOn, HasToken, Entry?.IsShared == true);
        string? name = ShareChoices.ButtonName(HasToken, CloudOn, Entry?.IsShared == true);
        if (name is not null)
        {
            System.Windows.Automation.AutomationProperties.SetName(ShareButton, name);
        }
        if (ShareArrow.Visibility == Visibility.Visible)
        {
            ShareButton.ToolTip = ShareChoices.SplitMainTip;
        }
        SetShareEnabled(true);
    }

    private void ShowSubtitle(string text, bool wrap)
    {
        Subtitle.Text = text;
        Subtitle.ToolTip = text;
        if (wrap)
        {
            Subtitle.TextWrapping = TextWrapping.Wrap;
        }
        // The layout pass runs now so a taller wrapped subtitle raises SizeChanged and the toasts
        // are laid out again at once.
        UpdateLayout();
    }

    private async Task UploadAsync()
    {
        if (Entry is null || _busy || _preview) return;
        _busy = true;
        _hide.Stop();
        SetShareEnabled(false);
        ShareButton.ToolTip = null;
        SetShareStatus(Localization.L.T("Uploading…"));
        // Progress was created on the UI thread, so each report runs there and can set the button
        // content directly.
        var progress = new Progress<double>(p => SetShareStatus(AppController.Instance.ShareProgressText(Entry, p)));
        string? afterCopy = null;
        bool ok = await AppController.Instance.ShareAsync(Entry, progress, consentAlreadyGranted: false, consentContext: ConsentContext.ClipShare, showResult: false,
            release: null, protectLocalShare: true, afterCopy: reason => afterCopy = reason);
        _busy = false;
        if (ok)
        {
            Dismiss();
            return;
        }
        var app = AppController.Instance;
        // If the share fell back to the system share window, that counts as done and the toast
        // goes away like a success.
        if (app.LastShareOutcome == ShareOutcome.FileShareOpened)
        {
            Dismiss();
            return;
        }
        if (_dismissed) // the toast went away while the attempt was in flight: don't relabel it
        {
            return;
        }
        if (afterCopy is not null)
        {
            ShowShareFailure(Localization.L.T("Not shared"), afterCopy, afterCopy);
            SetShareEnabled(true);
            if (!CloudOn)
            {
                ShareGroup.Visibility = Visibility.Collapsed; // sharing is off now
            }
            _hide.Interval = TimeSpan.FromSeconds(8);
            _hide.Start();
            return;
        }
        if (app.LastShareOutcome == ShareOutcome.Declined)
        {
            // Approval refused: silent, but the button returns to its label and the countdown restarts.
            RestoreShareLabel();
            if (!CloudOn)
            {
                ShareGroup.Visibility = Visibility.Collapsed; // same: sharing is off now
            }
            StartTimer();
            return;
        }
        // A size refusal names the plan's limit; any other failure says whether the share window or the upload failed, with the message underneath.
        ShowShareFailure(
            label: app.ShareRefusal is not null
                ? (app.Settings.SydalorPlus ? Localization.L.T("Over Plus limit") : Localization.L.T("Over free limit"))
                : app.LastShareOutcome == ShareOutcome.WindowFailed ? Localization.L.T("Share failed") : Localization.L.T("Upload failed"),
            tip: app.ShareRefusal ?? app.ShareError,
            subtitle: app.ShareRefusal is null ? app.ShareError : null);
        SetShareEnabled(true);
        _hide.Interval = TimeSpan.FromSeconds(8); // the failure needs a read before the toast goes
        _hide.Start();
    }

    private void Trim_Click(object sender, RoutedEventArgs e)
    {
        if (Entry is null || _preview) return;
        // The toast goes away before the trim request, so it never sits over the trim window.
        Dismiss();
        if (!AppController.Instance.RequestTrim(Entry))
        {
            var owner = WpfApp.Current?.MainWindow;
            TestGuard.CheckLaunch("the trim window");
            // The trim window gets the main window as its owner only while that window is visible.
            // Otherwise it opens unowned.
            new TrimWindow(Entry, trimMode: true) { Owner = owner?.IsVisible == true ? owner : null }.Show();
        }
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // A preview toast reveals nothing: its clip doesn't exist.
        if (Entry is not null && !_preview) AppController.Instance.OpenFolder(Entry.Path);
        Dismiss();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Link is not null && !_preview) AppController.Instance.CopyToClipboard(Link);
        // The "Copied ✓" label changes even for a preview toast, so the preview looks like the
        // real thing.
        CopyButton.Content = Localization.L.T("Copied ✓");
        StartTimer(); // keep it on a beat longer so the confirmation registers
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // A clip's page URL wins over the plain link. Only an https address is opened.
        string? target = Entry?.SydalorPageUrl ?? Link; // open the Sydalor page, not the local file
        if (target is not null && !_preview)
        {
            if (!SydalorClient.IsHttpsUrl(target, out Uri? webPage))
            {
                Log.Warn("toast: not opened: the clip's link is not an https address");
            }
            else
            {
                try
                {
                    TestGuard.Start(new System.Diagnostics.ProcessStartInfo(webPage!.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppController.Instance.SayT("Could not open the browser: {error}", ("error", ex.Message));
                }
            }
        }
        Dismiss();
    }

    /// <summary>Turns the screenshot toast's upload button into a Copy link button for a file that already has a link.</summary>
    private void ShowLinkButton()
    {
        ShotUploadButton.Visibility = Visibility.Visible;
        ShotUploadButton.IsEnabled = true;
        ShotUploadButton.Content = Localization.L.T("Copy link");
        ShotUploadButton.ToolTip = Localization.L.T("Copy the Sydalor link");
        ShotUploadButton.SetResourceReference(StyleProperty, "AccentButton"); // the primary action when there's a link
    }

    /// <summary>The file is going up: "Uploading…" on the card, and the upload button becomes Cancel while that attempt is underway.</summary>
    internal void BeginUpload()
    {
        if (_dismissed || Shot is null) return;
        _busy = true;
        _hide.Stop();
        // The subtitle from before the first attempt is kept across a Retry and restored when the upload ends.
        if (!_uploading)
        {
            _subtitleBeforeUpload = Subtitle.Text;
        }
        _uploading = true;
        TitleText.Text = Localization.L.T("Uploading screenshot…");
        Subtitle.Text = Localization.L.T("Uploading…");
        ShotUploadButton.Visibility = Visibility.Visible;
        // Cancel is clickable only while a cancel action is set. Without one the button is shown
        // but disabled.
        ShotUploadButton.IsEnabled = CancelHandler is not null;
        ShotUploadButton.Content = Localization.L.T("Cancel");
        ShotUploadButton.ToolTip = Localization.L.T("Stop uploading this screenshot (it stays saved; Retry uploads it again)");
        System.Windows.Automation.AutomationProperties.SetName(ShotUploadButton, Localization.L.T("Cancel the upload")); // default name otherwise would be the visible label's "Cancel"
    }

    /// <summary>The upload's fraction so far (0–1): reads as "Uploading… 40%" underneath; 100% reads as the plain uploading status.</summary>
    internal void SetUploadProgress(double fraction)
    {
        if (_dismissed || !_busy) return;
        string line = UploadingText(Math.Clamp(fraction, 0, 1));
        // P0 rounds, so a fraction like 0.996 already formats as the widest "100%" text. Both that
        // and a real 1 show the plain uploading status instead.
        Subtitle.Text = fraction >= 1 || line == WidestShareStatus ? Localization.L.T("Uploading…") : line;
    }

    /// <summary>Back to the idle screenshot card: the subtitle returns to what it had before the upload began.</summary>
    private void EndUploadState()
    {
        _uploading = false;
        CancelHandler = null;
        if (_subtitleBeforeUpload is not null)
        {
            Subtitle.Text = _subtitleBeforeUpload;
            _subtitleBeforeUpload = null;
        }
        System.Windows.Automation.AutomationProperties.SetName(ShotUploadButton, Localization.L.T("Upload the screenshot to Sydalor"));
    }

    internal void UploadSucceeded(string link, bool copied)
    {
        // _busy is cleared before the dismissed check, so even a toast that went away is no longer
        // marked busy.
        _busy = false;
        if (_dismissed || Shot is null) return;
        EndUploadState();
        _shotLink = link;
        TitleText.Text = copied ? Localization.L.T("Screenshot saved · link copied") : Localization.L.T("Screenshot saved · uploaded");
        Subtitle.Text = link;
        Subtitle.ToolTip = Localization.L.Ltr(link); // URL kept left-to-right inside an RTL sentence
        ShowLinkButton();
        if (!string.IsNullOrEmpty(Shot.SydalorPageUrl))
        {
            ShotOpenButton.ToolTip = Localization.L.T("Open the screenshot on Sydalor");
        }
        StartTimer(); // give the copied-link confirmation its beat
    }

    internal void UploadFailed()
    {
        _busy = false;
        if (_dismissed || Shot is null) return;
        EndUploadState();
        TitleText.Text = Localization.L.T("Screenshot saved");
        ShotUploadButton.IsEnabled = true;
        ShotUploadButton.Content = Localization.L.T("Retry");
        ShotUploadButton.ToolTip = Localization.L.T("Upload the screenshot to Sydalor again");
        StartTimer(); // a toast nobody touches must not sit forever
    }

    internal void UploadDeclined()
    {
        _busy = false;
        if (_dismissed || Shot is null) return;
        EndUploadState();
        TitleText.Text = Localization.L.T("Screenshot saved");
        ShotUploadButton.Visibility = Visibility.Collapsed;
        StartTimer();
    }

    private async void ShotUpload_Click(object sender, RoutedEventArgs e)
    {
        if (Shot is null || _preview) return;
        // This check comes before the _busy test because _busy stays true for the whole upload,
        // and Cancel must still work then.
        if (_uploading)
        {
            // Cancel: the card updates when the cancel actually lands.
            ShotUploadButton.IsEnabled = false;
            ShotUploadButton.Content = Localization.L.T("Cancelling…");
            CancelHandler?.Invoke();
            return;
        }
        // Past the cancel branch, a consent ask or a copy already in progress ignores further
        // clicks.
        if (_busy) return;
        // A file that already has a link copies it instead of uploading again.
        if (_shotLink is { } link)
        {
            AppController.Instance.CopyToClipboard(link);
            ShotUploadButton.Content = Localization.L.T("Copied ✓");
            StartTimer();
            return;
        }
        _busy = true;
        _hide.Stop();
        bool consent;
        try
        {
            consent = await AppController.Instance.EnsureSydalorConsentAsync(ConsentContext.ScreenshotUploadManual);
        }
        finally
        {
            _busy = false; // set it back even when asking threw
        }
        if (!consent)
        {
            if (!CloudOn && !_dismissed)
            {
                ShotUploadButton.Visibility = Visibility.Collapsed; // cloud switched off during the ask
            }
            StartTimer();
            return;
        }
        // A toast dismissed during the consent ask starts no upload.
        if (_dismissed) return; // the toast went away while the ask was open
        BeginUpload();
        bool ok = false;
        try
        {
            ok = await AppController.Instance.Screenshots.UploadAsync(Shot, manual: true, consentContext: ConsentContext.ScreenshotUploadManual); // manual: the ask above already granted consent for this upload
        }
        catch (Exception ex)
        {
            Log.Error("screenshot: upload", ex);
        }
        // A Cancel landed while the upload was running: its outcome owns the result now.
        if (!_busy || _dismissed)
        {
            return;
        }
        // Success needs both a true result and a link stored on the entry. Otherwise the card
        // offers Retry.
        if (ok && Shot.SydalorLink is { } newLink)
        {
            UploadSucceeded(newLink, false);
        }
        else
        {
            UploadFailed();
        }
    }

    private void ShotOpen_Click(object sender, RoutedEventArgs e)
    {
        // An uploaded screenshot opens its Sydalor page, https only.
        if (Shot is not null && !_preview && _shotLink is not null
            && Uri.TryCreate(Shot.SydalorPageUrl, UriKind.Absolute, out Uri? page) && page.Scheme == Uri.UriSchemeHttps)
        {
            try
            {
                TestGuard.Start(new System.Diagnostics.ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppController.Instance.SayT("Could not open the browser: {error}", ("error", ex.Message));
            }
            Dismiss();
            return;
        }
        // Otherwise the local file opens, but only a file the screenshots store considers openable.
        else if (Shot is not null && !_preview && File.Exists(Shot.Path))
        {
            if (!AppController.Instance.Screenshots.IsOpenableEntry(Shot.Path))
            {
                Log.Warn("screenshot: not opened: not a .png in a screenshots folder");
                AppController.Instance.SayT("Could not open the screenshot: it is not in the screenshots folder");
            }
            else try
            {
                TestGuard.Start(new System.Diagnostics.ProcessStartInfo(Shot.Path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppController.Instance.SayT("Could not open the screenshot: {error}", ("error", ex.Message));
            }
        }
        Dismiss();
    }

    private void ShotEdit_Click(object sender, RoutedEventArgs e)
    {
        if (Shot is not null && !_preview)
        {
            AppController.Instance.Screenshots.EditFile(Shot.Path, false);
        }
        Dismiss();
    }

    private void ShotFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Shot is not null && !_preview)
        {
            // A file that is gone opens the screenshots folder instead of its own folder.
            if (File.Exists(Shot.Path))
            {
                AppController.Instance.OpenFolder(Shot.Path);
            }
            else
            {
                AppController.Instance.OpenScreenshotsFolder();
            }
        }
        Dismiss();
    }

    private void DontShow_Click(object sender, RoutedEventArgs e)
    {
        // A throwing "Don't show again" action is only logged, and the toast still dismisses.
        try { DontShowAction?.Invoke(); }
        catch (Exception ex) { Log.Warn("Don't show again: " + ex.Message); }
        Dismiss();
    }

    private void OpenSetting_Click(object sender, RoutedEventArgs e)
    {
        // This button leaves the toast open, so its countdown keeps running.
        try { OpenSettingAction?.Invoke(); }
        catch (Exception ex) { Log.Warn("Open setting: " + ex.Message); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();
}
