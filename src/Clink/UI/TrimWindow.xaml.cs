using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clink.Engine;
using Clink.Playback;
using Clink.Services;
using Clink.Services.Localization;

namespace Clink.UI;

/// <summary>Trim a saved clip down to a start/end, played back in our own player.</summary>
public partial class TrimWindow : Window
{
    // The preview is decoded at most this wide; only the saved file keeps the full resolution.
    private const int PreviewMaxWidth = 1280;
    private const double FallbackFrameStep = 1.0 / 60.0;

    /// <summary>One row per audio track in the file.</summary>
    private sealed class TrackRow
    {
        public string Name = "";          // the track's own name, passed to the trim
        public string Label = "";         // the text the row shows
        public CheckBox Include = null!;
        public TextBlock NameText = null!;
        public RadioButton Listen = null!;
        public Slider Volume = null!;
        public TextBlock Percent = null!;
        public bool Included => Include.IsChecked == true;
        public float Gain => (float)(Volume.Value / 100.0);
    }

    private readonly ClipEntry _entry;
    // An error whose message is meant for the user.
    private sealed class ShownException : InvalidOperationException
    {
        public ShownException(Note note) : base(note.English)
        {
            UserText.Attach(this, note);
        }
    }
    private readonly DispatcherTimer _tick;
    private readonly List<TrackRow> _rows = [];

    private ClipPlayer? _player;
    private WriteableBitmap? _bitmap;
    private double _duration;
    private bool _playing;
    private bool _closed;
    private bool _audioWarned;
    /// <summary>The preview's reader has been closed (Replace the original releases its file handle), so it reopens rather than
    /// seeks a dead player.</summary>
    private bool _playerReleased;
    private bool _busyNow;
    // Trimming or sharing is running; the mode toggle waits for it.
    private bool _busy { get => _busyNow; set { _busyNow = value; TrimToggle.IsEnabled = !value; } }
    /// <summary>Counts opens of the preview, so a keyframe scan runs once per open and a stale scan's result is dropped.</summary>
    private int _openGen;
    // Where the user is dragging to. Applied when the drag ends: scrubbing the file over and over decodes what is discarded and stalls the
    // window.
    private double _dragSeek = double.NaN;
    /// <summary>The PTS of the frame in <see cref="_bitmap"/>, or NaN before any has been shown. Lets Step tell what is already on screen
    /// apart from a timestamp that only moved by float error over many frames.</summary>
    private double _shownPts = double.NaN;
    // Which row the preview hears: its own track, or All audio, once something is still shaped through the mix.
    private int _monitor = -1;
    // The tracks' roles with tracks the reader could not line up left out of the mix, the roles those tracks lost, and whether the
    // reader's alignment was untrusted.
    private TrackRole[] _roles = [], _unlined = [];
    private bool _untrusted;
    private string _savedKey = "";
    private ClipEntry? _saved;
    private bool _trimMode;
    private bool _settingMode;
    private long _openedAt;

    /// <summary>The clip already saved from this exact selection and mix, so sharing it again does not write another
    /// "(trim 2).mp4".</summary>
    private ClipEntry? SavedToReuse()
    {
        var saved = _saved;
        // The file is reused only if it still exists and the selection, Replace and every track
        // tick and volume match the key taken when it was saved.
        if (saved != null && _savedKey == OutputKey() && File.Exists(saved.Path)) return saved;
        _saved = null;
        return null;
    }

    // The state that produced the kept file: the source, the selection, Replace and each track's tick and volume.
    private string OutputKey()
    {
        // Invariant: the value's own culture would write the separator as "," in some languages, and distinct values would be keys
        // "12,5" and "125".
        var c = System.Globalization.CultureInfo.InvariantCulture;
        var key = new System.Text.StringBuilder();
        // "R" round-trips the double, so two selections that differ only in a late digit still
        // give different keys.
        key.Append(_entry.Path).Append('|').Append(Timeline.SelectionStart.ToString("R", c)).Append('|').Append(Timeline.SelectionEnd.ToString("R", c))
            .Append('|').Append(ReplaceCheck.IsChecked == true ? 'R' : '-');
        foreach (var row in _rows) key.Append('|').Append(row.Included ? '1' : '0').Append(':').Append(row.Volume.Value.ToString("R", c));
        return key.ToString();
    }

    private void RememberSaved(ClipEntry clip)
    {
        if (_closed) return;
        _saved = clip;
        _savedKey = OutputKey();
    }

    private static bool HasToken => AppController.Instance?.HasSydalorToken ?? false;
    private static bool CloudOn => AppController.Instance?.Settings.CloudSharingEnabled ?? true;

    /// <summary>Shows the plain share button or the split button with its menu of choices, by the account and whether cloud sharing
    /// is on.</summary>
    internal void UpdateShareButtons()
    {
        var split = ShareChoices.TrimSplit(HasToken, CloudOn);
        SaveShareButton.Visibility = CloudOn && !split ? Visibility.Visible : Visibility.Collapsed;
        SaveShareSplit.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
    }

    static readonly List<TrimWindow> s_open = [];

    /// <summary>Brings the editor already on screen to the front, in the mode asked for. The mode is left alone while a save is
    /// running.</summary>
    internal void Reveal(bool trim)
    {
        _openedAt = Environment.TickCount64;
        if (!_busy && trim != _trimMode) SetTrimMode(trim);
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>The editor already on screen for this clip, if any, so Edit raises it instead of stacking a second one.</summary>
    internal static TrimWindow? Find(ClipEntry entry) => s_open.FirstOrDefault(w =>
        ReferenceEquals(w._entry, entry) || string.Equals(w._entry.Path, entry.Path, StringComparison.OrdinalIgnoreCase));

    internal TrimWindow(ClipEntry entry, bool trimMode = true)
    {
        _entry = entry;
        InitializeComponent();
        if (L.IsRtl) HintText.FlowDirection = FlowDirection.RightToLeft;
        PlayButton.ToolTip = L.T("Play / pause ({keys})", ("keys", L.Ltr("Space")));
        System.Windows.Automation.AutomationProperties.SetName(PlayButton, L.T("Play / pause ({keys})", ("keys", L.Ltr("Space"))));
        SetInButton.ToolTip = L.T("Set the start to the playhead ({keys})", ("keys", L.Ltr("I")));
        SetOutButton.ToolTip = L.T("Set the end to the playhead ({keys})", ("keys", L.Ltr("O")));
        TrimToggle.Content = "✂ " + L.T("Trim");
        AppIcons.Attach(this);
        // Some files don't report a duration until a whole file has been read. Give the slider
        // a sane interim range instead of treating missing length as "0 → 0" (which would be the
        // same as dragging both endpoints and saving an empty trim).
        _duration = Math.Max(0.2, entry.Duration);
        Timeline.Duration = _duration;
        Timeline.SelectionStart = 0;
        Timeline.SelectionEnd = _duration;
        Timeline.PositionSeeked += OnScrub;
        Timeline.SelectionChanged += OnSelectionChanged;

        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _tick.Tick += (_, _) => Tick();

        SetTrimMode(trimMode);
        UpdateTexts(0);

        // Asked again on activation, as the account can change while the editor is open.
        UpdateShareButtons();
        Activated += (_, _) => UpdateShareButtons();
        // Cloud sharing can be switched while the editor is open.
        if (AppController.Instance is { } cloudApp)
        {
            cloudApp.CloudSharingChanged += OnCloudSharingChanged;
            Closed += (_, _) => cloudApp.CloudSharingChanged -= OnCloudSharingChanged;
        }

        // Registered so Edit finds this editor instead of opening a second one.
        s_open.Add(this);
        _openedAt = Environment.TickCount64;
        ContentRendered += (_, _) => _openedAt = Environment.TickCount64;
        // A click within 350 ms of showing belongs to the double-click that opened the editor, so it is swallowed.
        PreviewMouseDown += (_, e) =>
        {
            // Handled here, the mouse-down never reaches the preview, so the opening double-click
            // does not start playback.
            if (Environment.TickCount64 - _openedAt < 350) e.Handled = true;
        };

        Loaded += async (_, _) => await OpenAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            s_open.Remove(this);
            _tick.Stop();
            var p = _player; _player = null;
            // The reader may already be gone (Close released it, or a Tick threw after it vanished): the dispose is what then fails.
            try { p?.Dispose(); } catch (Exception ex) { Log.Warn("Preview dispose: " + ex.Message); }
        };
    }

    private async Task OpenAsync(bool keepStatus = false)
    {
        var status = StatusText.Text;
        // Bumping the generation makes any keyframe scan still running for the previous open drop
        // its result, and lets StartKeyframeScan run once for this one.
        _openGen++;
        _duration = Math.Max(0.2, _entry.Duration);
        // Whatever the scan found belonged to the file that was open before; showing it now would snap drags to the old file's keyframes.
        Timeline.Keyframes = null;
        var player = await CreatePlayerAsync();
        // The window can close while the reader opens off the UI thread; the late reader is
        // disposed here since the Closed handler has already run.
        if (_closed)
        {
            player?.Dispose();
            return;
        }
        if (player != null)
        {
            AttachPlayer(player);
            BuildTrackRows(player);
            StatusText.Text = "";
        }
        else
        {
            // The preview is only a preview: the trim itself does not need it, so an unopenable file still gets a usable editor
            // with no track list.
            TracksPanel.Children.Clear();
            _rows.Clear();
            _roles = [];
            _unlined = [];
            _untrusted = false;
            MixNote.Visibility = Visibility.Collapsed;
            _monitor = -1;
        }
        if (keepStatus) StatusText.Text = status;
        Timeline.Duration = _duration;
        Timeline.SelectionStart = 0;
        Timeline.SelectionEnd = _duration;
        Timeline.Position = 0;
        UpdateTexts(0);
        _tick.Start();
        if (_trimMode) StartKeyframeScan();
    }

    /// <summary>Reads where the file's keyframes are, off the UI thread, and hands them to the timeline if the same file is still
    /// open.</summary>
    private void StartKeyframeScan()
    {
        // At most one scan per open: toggling trim mode again does not start another.
        if (_keyScanGen == _openGen) return;
        _keyScanGen = _openGen;
        var gen = _openGen;
        var path = _entry.Path;
        _ = Task.Run(() =>
        {
            try
            {
                var keys = Trimmer.GetKeyframeTimes(path);
                // The result is applied only if the window is still open and no reopen has
                // happened since the scan started.
                Dispatcher.BeginInvoke(() => { if (!_closed && gen == _openGen) Timeline.Keyframes = keys; });
            }
            catch (Exception ex) { Log.Warn("keyframe scan: " + ex.Message); }
        });
    }
    private int _keyScanGen = -1;

    /// <summary>Opens the preview reader off the UI thread; null when the file cannot be previewed.</summary>
    private async Task<ClipPlayer?> CreatePlayerAsync()
    {
        var path = _entry.Path;
        StatusText.Text = L.T("Opening preview…");
        try
        {
            return await Task.Run(() => new ClipPlayer(path, PreviewMaxWidth));
        }
        catch (Exception ex)
        {
            Log.Warn("Trim preview failed: " + ex.Message);
            StatusText.Text = L.T("Preview unavailable: {error}", ("error", UserText.Of(ex)));
            TracksHint.Text = L.T("No preview; the trim still works.");
            return null;
        }
    }

    private void AttachPlayer(ClipPlayer player)
    {
        _player = player;
        _playerReleased = false;
        _shownPts = double.NaN;
        // The reader's duration, when it has one above 0.05 s, replaces the library's figure,
        // which can be missing or rough.
        if (player.Duration > 0.05) _duration = player.Duration;

        _bitmap = new WriteableBitmap(player.VideoWidth, player.VideoHeight, 96, 96, PixelFormats.Bgr32, null);
        PreviewImage.Source = _bitmap;

        player.Ended += () => Dispatcher.BeginInvoke(() =>
        {
            // Ignored once a newer reader has been attached, so a released reader's late Ended
            // cannot pause or seek the current one.
            if (_closed || !ReferenceEquals(_player, player)) return;
            Pause();
            Seek(RestartAt);
        });
    }

    /// <summary>Puts the preview's reader back after Close released it. The position and status line are kept; the bitmap is not,
    /// seeking a reader back in decodes the frame there, without which the preview would stay blank until the user scrubbed.</summary>
    private async Task ReopenPreviewAsync()
    {
        var status = StatusText.Text;
        var pos = Timeline.Position;
        var player = await CreatePlayerAsync();
        if (_closed)
        {
            player?.Dispose();
            return;
        }
        if (player == null) return;

        AttachPlayer(player);
        // Same track count keeps the rows and the user's ticks and volumes; a different count
        // rebuilds them.
        if (player.TrackCount == _rows.Count) SyncPlayerMix();
        else BuildTrackRows(player);
        StatusText.Text = status;
        _tick.Start();
        Seek(pos);
    }

    /// <summary>One row per audio track: a checkbox to keep it, a Listen button and a volume slider.</summary>
    private void BuildTrackRows(ClipPlayer player)
    {
        TracksPanel.Children.Clear();
        _rows.Clear();
        _monitor = -1;
        _roles = [];
        _unlined = [];
        _untrusted = false;
        MixNote.Visibility = Visibility.Collapsed;

        if (player.TrackCount == 0)
        {
            TracksHint.Text = "";
            TracksPanel.Children.Add(new TextBlock { Text = L.T("This clip has no audio."), Style = (Style)FindResource("MutedText") });
            return;
        }

        // The reader's track names win; the library's names are used only when they have exactly
        // one entry per track.
        var names = player.TrackNames ?? (_entry.AudioTracks is { Length: var n } && n == player.TrackCount ? _entry.AudioTracks : null);
        // Roles come from the file's track names; tracks the reader could not line up with the mix are left out of it.
        var fileRoles = MixPlan.Roles(player.TrackNames, player.TrackCount);
        var unlined = player.Alignment.Unlined;
        _roles = MixPlan.WithoutTracks(fileRoles, unlined);
        // Index 0 is skipped, and only tracks whose role the filtering changed are listed as ones
        // that lost their role.
        _unlined = unlined.Where(i => i > 0 && i < fileRoles.Length && _roles[i] != fileRoles[i])
            .Select(i => fileRoles[i]).ToArray();
        _untrusted = player.Alignment.Untrusted;
        var remix = MixPlan.CanRemix(_roles);
        for (var i = 0; i < player.TrackCount; i++)
        {
            var index = i;
            var trackName = names != null && !string.IsNullOrWhiteSpace(names[i])
                ? names[i] : $"Audio {i + 1}";
            // The label names the track's role where it has one, else the file's own name for it.
            var label = TrackLabel(fileRoles[i], names != null && !string.IsNullOrWhiteSpace(names[i]) ? names[i] : L.T("Audio {n}", ("n", i + 1)));
            var fed = MixPlan.FeedsMix(_roles, i);

            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var include = new CheckBox
            {
                Content = label, IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = fed
                    ? L.T("Ticked: {name} is also saved as a track of its own, at the volume on the right. Unticked: no track of its own, but its volume still shapes All audio", ("name", label))
                    : L.T("Ticked: saved in the trimmed clip at the volume on the right. Unticked: left out of the file"),
            };
            include.Checked += (_, _) => OnIncludeChanged(index);
            include.Unchecked += (_, _) => OnIncludeChanged(index);
            grid.Children.Add(include);
            var nameText = new TextBlock
            {
                Text = label, Margin = new Thickness(23, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            grid.Children.Add(nameText);

            var listen = new RadioButton
            {
                Content = L.T("Listen"), GroupName = "TrimMonitor", Style = (Style)FindResource("MonitorRadio"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
                ToolTip = _roles[i] == TrackRole.Mix && remix
                    ? L.T("Play All audio in the preview, with the Game, Mic and Voice volumes below applied. Players play one track at a time, usually this one")
                    : L.T("Play this track in the preview. Players play one track at a time (usually the first), so the preview does too"),
            };
            listen.Checked += (_, _) => { _monitor = index; SyncPlayerMix(); };
            Grid.SetColumn(listen, 1);
            grid.Children.Add(listen);

            var volume = new Slider
            {
                Minimum = 0, Maximum = 200, Value = 100, Width = 170, SmallChange = 5, LargeChange = 25,
                IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0),
                ToolTip = fed
                    ? L.T("{name}'s volume, in its own track and inside All audio (right-click resets to 100%)", ("name", label))
                    : (_roles[i] == TrackRole.Mix && remix)
                        ? L.T("All audio's volume (right-click resets to 100%)")
                        : L.T("Volume in the saved clip (right-click resets to 100%)"),
            };
            // The percentage sits right of the slider at a fixed width, so the sliders line up from row to row.
            var percent = new TextBlock
            {
                Text = PercentText(100), FontFamily = new FontFamily("Consolas"), Width = 44, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            volume.ValueChanged += (_, e) => { percent.Text = PercentText(e.NewValue); SyncPlayerMix(); };
            volume.MouseRightButtonUp += (_, _) => volume.Value = 100;
            Grid.SetColumn(volume, 2);
            Grid.SetColumn(percent, 3);
            grid.Children.Add(volume);
            grid.Children.Add(percent);

            TracksPanel.Children.Add(grid);
            _rows.Add(new TrackRow { Name = trackName, Label = label, Include = include, NameText = nameText, Listen = listen, Volume = volume, Percent = percent });
        }

        RefreshRows();
        UpdateTracksHint();
        UpdateMixNote();
        // Listen starts on the first track, and checking it sets _monitor to 0 through its Checked
        // handler before the mix is applied.
        _rows[0].Listen.IsChecked = true;
        SyncPlayerMix();
    }

    /// <summary>The line above the tracks: what ticking, Listen and the sliders do, naming the sources inside All audio that the
    /// sliders can still reshape.</summary>
    private void UpdateTracksHint()
    {
        if (_rows.Count == 0) return;
        var remix = MixPlan.CanRemix(_roles);
        var folded = remix ? new[] { TrackRole.Game, TrackRole.Mic, TrackRole.Voice }.Where(r => Array.IndexOf(_roles, r) >= 0).ToArray() : [];
        var names = JoinNames(folded, false);
        var one = folded.Length == 1;

        TracksHint.Text = _trimMode
            ? folded.Length == 0
                ? L.T("Ticked tracks are saved, each at its volume · Listen picks the one you hear (players play one track, usually the first)")
                : L.T(one
                    ? "Ticked tracks are saved at their volume · Listen picks what you hear · {names} also shapes All audio"
                    : "Ticked tracks are saved at their volume · Listen picks what you hear · {names} also shape All audio", ("names", names))
            : folded.Length == 0
                ? L.T("Listen picks the track you hear (players play one track, usually the first) · the sliders set its volume")
                : L.T(one ? "Listen picks what you hear · the {names} slider changes All audio, live" : "Listen picks what you hear · the {names} sliders change All audio, live", ("names", names));
        TracksHint.ToolTip = TracksHint.Text;
    }

    /// <summary>"Game", "Game and Mic" or "Game, Mic and Voice", localized. The three-item form joins the last connector as a unit because
    /// what separates the middle items and what separates the last differ in many languages.
    /// The same form serves the disjunctive list too.</summary>
    private static string JoinNames(IReadOnlyList<TrackRole> roles, bool or)
    {
        if (roles.Count < 2) return string.Concat(roles.Select(RoleText));
        var head = string.Join(L.T("list-separator|, "), roles.Take(roles.Count - 1).Select(RoleText));
        return L.T(or ? "list-or|{head} or {last}" : "list-and|{head} and {last}", ("head", head), ("last", RoleText(roles[^1])));
    }

    private static string RoleText(TrackRole role) => role switch
    {
        TrackRole.Game => L.T("track|Game"), TrackRole.Mic => L.T("track|Mic"),
        TrackRole.Voice => L.T("track|Voice"), TrackRole.Desktop => L.T("track|Desktop"),
        _ => role.ToString(),
    };

    /// <summary>Why the trim refused to reshape the mix: this Windows reads the file differently, or an older version made it.</summary>
    internal static Note AlignmentRefusalNote(TrimAlignmentRefusal kind) => kind == TrimAlignmentRefusal.Untrusted
        ? Note.Of("This Windows reads clips differently: sources cannot be changed inside All audio")
        : Note.Of("Recorded or trimmed by an older Clink: sources cannot be changed inside All audio");

    /// <summary>The checkbox label for one track: All audio for the mix, the role's name for a known source, and the file's own name
    /// for anything else.</summary>
    private static string TrackLabel(TrackRole fileRole, string fileName) => fileRole switch
    {
        TrackRole.Mix => L.T("All audio (mix)"),
        TrackRole.Game or TrackRole.Mic or TrackRole.Voice or TrackRole.Desktop => RoleText(fileRole),
        _ => fileName,
    };

    /// <summary>The status line for a trim that was saved but refused by the upload service.</summary>
    internal static string NotUploadedText(string fileName, ShareRefusalKind kind, string refusal, bool sydalorPlus)
    {
        var name = L.Ltr(fileName);
        if (kind == ShareRefusalKind.OverLimit)
        {
            var (bytes, seconds, _) = Capabilities.SydalorLimits(sydalorPlus);
            return sydalorPlus
                ? L.T("Saved {name}, not uploaded: over Sydalor Plus's limit ({size} / {minutes} min) - tighten the selection",
                    ("name", name), ("size", L.Bytes(bytes)), ("minutes", seconds / 60))
                : L.T("Saved {name}, not uploaded: over Sydalor's free limit ({size} / {minutes} min) - tighten the selection, or tick '{label}' if you do",
                    ("name", name), ("size", L.Bytes(bytes)), ("minutes", seconds / 60), ("label", L.T("I have Sydalor+")));
        }
        return kind switch
        {
            ShareRefusalKind.Phrase => L.T("Saved {name}, not uploaded. {reason}", ("name", name), ("reason", refusal)),
            _ when sydalorPlus => L.T("Saved {name}, not uploaded. {reason} Tighten the selection to share it.",
                ("name", name), ("reason", refusal)),
            _ => L.T("Saved {name}, not uploaded. {reason} Tighten the selection, or tick '{label}' if you do.",
                ("name", name), ("reason", refusal), ("label", L.T("I have Sydalor+"))),
        };
    }

    internal static string PercentText(double value) => L.T("unit|{n}%", ("n", value.ToString("0", L.FormatCulture)));

    /// <summary>A note under the tracks on what cannot be changed inside All audio: tracks not lined up with the mix, and sources that are
    /// only inside the mix.</summary>
    private void UpdateMixNote()
    {
        var missing = MixPlan.MissingSources(_roles).Where(r => !_unlined.Contains(r)).ToArray();
        string? unlined = null;
        if (_unlined.Length != 0)
        {
            var one = _unlined.Length == 1;
            var note = L.T(_untrusted
                ? "This Windows reads clips differently: sources cannot be changed inside All audio"
                : "Recorded or trimmed by an older Clink: sources cannot be changed inside All audio");
            unlined = L.T(one ? "{note}. The {names} volume only changes its own track." : "{note}. The {names} volumes only change their own tracks.",
                ("note", note), ("names", JoinNames(_unlined, false)));
        }
        string? stem = null;
        if (missing.Length != 0)
        {
            var kept = new[] { TrackRole.Game, TrackRole.Mic, TrackRole.Voice }.Where(r => !missing.Contains(r) && !_unlined.Contains(r)).ToArray();
            stem = L.T(missing.Length > 1
                ? "{missing} are only inside All audio (not saved as tracks of their own), so their volumes cannot be changed. Turning {present} down takes it out of the baked mix again, which can leave a faint trace of it."
                : "{missing} is only inside All audio (not saved as a track of its own), so its volume cannot be changed. Turning {present} down takes it out of the baked mix again, which can leave a faint trace of it.",
                ("missing", JoinNames(missing, false)), ("present", JoinNames(kept, true)));
        }
        if (unlined == null && stem == null) { MixNote.Visibility = Visibility.Collapsed; return; }
        MixNote.Text = L.JoinSentences(unlined, stem);
        MixNote.Visibility = Visibility.Visible;
    }

    /// <summary>Applies the rows' ticks, volumes and the Listen choice to the preview's tracks.</summary>
    private void SyncPlayerMix()
    {
        var player = _player;
        if (player == null) return;
        var include = _rows.Select(InFile).ToArray();
        var gain = _rows.Select(r => r.Gain).ToArray();
        var gains = MixPlan.PreviewGains(_roles, include, gain, _monitor);
        player.SoftKnee = MixPlan.PreviewIsRemix(_roles, include, gain, _monitor);
        for (var i = 0; i < _rows.Count && i < player.TrackCount && i < gains.Length; i++)
        {
            player.Gain[i] = gains[i];
            // A gain of exactly zero also mutes the track.
            player.Muted[i] = gains[i] == 0f;
        }
    }

    /// <summary>Whether this track is still in the file, as the user has it now rather than as the file was opened: trimming hides what is
    /// not being saved.</summary>
    private bool InFile(TrackRow row) => !_trimMode || row.Included;

    /// <summary>Enables each row's controls by whether its track stays in the file (a track the mix still folds in keeps its volume),
    /// and shows the checkboxes only when trimming.</summary>
    private void RefreshRows()
    {
        for (var i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            var included = InFile(r);
            r.Listen.IsEnabled = included;
            r.Volume.IsEnabled = included || MixPlan.FeedsMix(_roles, i);
            r.Percent.Opacity = r.Volume.IsEnabled ? 1 : 0.45;
            r.Include.Visibility = _trimMode ? Visibility.Visible : Visibility.Collapsed;
            // Outside trim mode a plain label stands in for the checkbox.
            r.NameText.Visibility = _trimMode ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Keeps the listened track one that will be saved, moving to the first that is still in the file when it isn't.</summary>
    private void EnsureMonitor()
    {
        // Returns when the current Listen track is still in the file. If no track is, Listen is
        // left as it was.
        if (_rows.Count == 0 || (_monitor >= 0 && _monitor < _rows.Count && InFile(_rows[_monitor]))) return;
        var first = _rows.FindIndex(InFile);
        if (first >= 0) _rows[first].Listen.IsChecked = true;
    }

    private void OnIncludeChanged(int index)
    {
        // Checked/Unchecked can fire while the rows are still being built.
        if (index >= _rows.Count) return;
        // The index check above matters because setting IsChecked while building a row raises
        // Checked before that row is added to _rows.
        RefreshRows();
        EnsureMonitor();
        SyncPlayerMix();
    }

    private void SetTrimMode(bool trim)
    {
        _trimMode = trim;
        _settingMode = true;
        TrimToggle.IsChecked = trim;
        _settingMode = false;

        var fileName = Path.GetFileName(_entry.Path);
        TitleText.Text = trim ? L.T("Trim · {name}", ("name", L.Ltr(fileName))) : fileName;
        Title = TitleText.Text;

        Timeline.ShowSelection = trim;
        SetInButton.Visibility = SetOutButton.Visibility = SaveButtons.Visibility = trim ? Visibility.Visible : Visibility.Collapsed;
        OpenExternalButton.Visibility = trim ? Visibility.Collapsed : Visibility.Visible;
        HintText.Text = trim
            ? L.T("Start snaps to keyframes · {space} play · {io} set in/out · {arrows} frame step",
                ("space", L.Ltr("Space")), ("io", L.Ltr("I/O")), ("arrows", L.Ltr("←/→")))
            : L.T("{space} play / pause · {arrows} frame step · {homeend}",
                ("space", L.Ltr("Space")), ("arrows", L.Ltr("←/→")), ("homeend", L.Ltr("Home / End")));
        // Trim mode gets a taller bar with a top border; the mix editor a slimmer one.
        BottomBar.Padding = trim ? new Thickness(16, 10, 16, 14) : new Thickness(16, 2, 16, 8);
        BottomBar.BorderThickness = trim ? new Thickness(0, 1, 0, 0) : new Thickness(0);

        RefreshRows();
        EnsureMonitor();
        UpdateTracksHint();
        SyncPlayerMix();
        if (trim && _openGen > 0) StartKeyframeScan();
        UpdateTexts(CurrentPosition);
    }

    /// <summary>
    /// _settingMode is set while SetTrimMode writes IsChecked itself, so that write does not call
    /// SetTrimMode again.
    /// </summary>
    private void TrimToggle_Changed(object sender, RoutedEventArgs e) { if (!_settingMode) SetTrimMode(TrimToggle.IsChecked == true); }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        var path = _entry.Path;
        if (!_entry.IsArchived) { Open(); return; }
        // Opening an archived clip restores it first, which can take a while, so it runs on its own thread.
        var thread = new System.Threading.Thread(Open) { IsBackground = true, Name = "Clink.OpenArchived" };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();

        void Open()
        {
            try { TestGuard.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Dispatcher.BeginInvoke(() => StatusText.Text = L.T("Open failed: {error}", ("error", ex.Message))); }
        }
    }

    private void Tick()
    {
        var player = _player;
        if (player == null) return;

        if (player.LastError != null && _playing)
        {
            Pause();
            StatusText.Text = L.T("Preview stopped: {error}", ("error", player.LastErrorShown ?? player.LastError));
        }

        if (player.AudioIssue is { } audio && !_audioWarned && !_busy && string.IsNullOrEmpty(StatusText.Text))
        {
            _audioWarned = true;
            StatusText.Text = L.T("Preview audio: {error}", ("error", ClipPlayer.AudioIssueText(audio)));
        }

        var pos = player.Position;
        // Draw the frame for the current position when the reader has one.
        if (_bitmap != null && player.TryGetFrame(pos, out var pixels, out var pts))
        {
            int w = _bitmap.PixelWidth, h = _bitmap.PixelHeight;
            // The frame is written only when it holds at least width × height × 4 bytes (Bgr32),
            // e.g. 1280 × 720 needs 3,686,400 bytes.
            if (pixels.Length >= w * h * 4)
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride: w * 4, offset: 0);
            _shownPts = pts;
        }

        // Playback stops at the selection end minus a millisecond of slack, so float drift just
        // below the end still stops it; not while the user drags.
        if (_playing && !Timeline.IsScrubbing && !Timeline.IsDraggingHandle && pos >= StopAt - 0.001)
        {
            Pause();
            Seek(RestartAt);
            pos = RestartAt;
        }

        // Apply the dragged position once the drag ends, not on every move.
        if (!double.IsNaN(_dragSeek))
        {
            // The seek held back during a handle drag is applied here, at most once per tick.
            player.Seek(_dragSeek);
            pos = _dragSeek;
            _dragSeek = double.NaN;
        }

        if (!Timeline.IsScrubbing && Timeline.Position != pos) Timeline.Position = pos;
        UpdateTexts(pos);
    }

    private double CurrentPosition => _player?.Position ?? Timeline.Position;
    private double StopAt => _trimMode ? Timeline.SelectionEnd : _duration;
    private double RestartAt => _trimMode ? Timeline.SelectionStart : 0;

    private void UpdateTexts(double pos)
    {
        var length = Math.Max(0, Timeline.SelectionEnd - Timeline.SelectionStart);
        PosText.Text = $"{Fmt(pos)} / {Fmt(_duration)}";
        PosText.ToolTip = _trimMode
            ? L.T("Selection {start} → {end} ({length})", ("start", Fmt(Timeline.SelectionStart)), ("end", Fmt(Timeline.SelectionEnd)), ("length", L.T("unit-short|{n}s", ("n", length.ToString("0.0", L.FormatCulture)))))
            : null;
    }

    /// <summary>m:ss.t, for the position and selection texts.</summary>
    static string Fmt(double s)
    {
        // Rounded to tenths first, so 59.96 s gives 600 tenths and prints 1:00.0, not 0:60.0.
        var t = (long)Math.Round(Math.Max(0, s) * 10, MidpointRounding.AwayFromZero);
        return $"{t / 600}:{t % 600 / 10.0:00.0}";
    }

    private void Play()
    {
        if (_player == null || _busy) return;
        // Play from the start point when within 0.05 s of the stop point, or playback would stop
        // again at once.
        if (_player.Position >= StopAt - 0.05) Seek(RestartAt);
        _player.Play();
        _playing = true;
        PlayButton.Content = "❚❚";
    }

    private void Pause()
    {
        _player?.Pause();
        _playing = false;
        PlayButton.Content = "▶";
    }

    private void TogglePlay() { if (_playing) Pause(); else Play(); }

    private void Seek(double t)
    {
        t = Math.Clamp(t, 0, _duration);
        _player?.Seek(t);
        Timeline.Position = t;
        UpdateTexts(t);
    }

    private void Step(int frames)
    {
        Pause();
        // One frame at the video's own rate.
        var frame = _player?.FrameDuration ?? FallbackFrameStep;
        var pos = CurrentPosition;
        // Step from the frame on screen when the position is within a frame of it, so each press shows a different frame.
        if (!double.IsNaN(_shownPts) && Math.Abs(_shownPts - pos) < frame) pos = _shownPts;
        Seek(pos + frames * frame);
    }

    /// <summary>
    /// The start snaps to a keyframe and stays at least 0.2 s before the end, or at 0 if the end is
    /// under 0.2 s.
    /// </summary>
    private void SetIn() { Timeline.SelectionStart = Math.Clamp(Timeline.SnapToKeyframe(CurrentPosition), 0, Math.Max(0, Timeline.SelectionEnd - 0.2)); UpdateTexts(CurrentPosition); }

    private void SetOut()
    {
        if (_playing) Pause();
        // The end stays at least 0.2 s after the start, capped at the duration.
        Timeline.SelectionEnd = Math.Clamp(CurrentPosition, Math.Min(_duration, Timeline.SelectionStart + 0.2), _duration);
        UpdateTexts(CurrentPosition);
    }

    private void OnScrub(double t)
    {
        if (_playing) Pause();
        _player?.Seek(t);
        UpdateTexts(t);
    }

    private void OnSelectionChanged()
    {
        // Seeking on every motion decodes a full 4K frame and colour-converts it, which stalls the window. Hold the drag to
        // just the moving handle's frame, and let Tick apply it.
        if (Timeline.IsDraggingHandle)
        {
            if (_playing) Pause();
            // Show the frame of the handle being dragged.
            _dragSeek = Timeline.DraggingHandle == 1 ? Timeline.SelectionStart : Timeline.SelectionEnd;
        }
        UpdateTexts(CurrentPosition);
    }

    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlay();
    private void Preview_Click(object sender, MouseButtonEventArgs e) => TogglePlay();
    private void SetIn_Click(object sender, RoutedEventArgs e) => SetIn();
    private void SetOut_Click(object sender, RoutedEventArgs e) => SetOut();

    /// <summary>Player-style shortcuts. A focused volume slider keeps its own arrow, Home and End keys. Space, I and O ignore
    /// auto-repeat, while the arrows step on it; I and O only work while trimming.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_busy) return;
        // Without this, a focused slider's arrow keys would step frames instead of changing the
        // volume.
        if (Keyboard.FocusedElement is Slider && e.Key is Key.Left or Key.Right or Key.Home or Key.End) return;
        switch (e.Key)
        {
            case Key.Space:
                if (!e.IsRepeat) TogglePlay();
                break;
            case Key.I:
                if (!_trimMode) return;
                if (!e.IsRepeat) SetIn();
                break;
            case Key.O:
                if (!_trimMode) return;
                if (!e.IsRepeat) SetOut();
                break;
            case Key.Left:
                Step(-1);
                break;
            case Key.Right:
                Step(1);
                break;
            case Key.Home:
                Pause();
                Seek(RestartAt);
                break;
            case Key.End:
                Pause();
                Seek(StopAt);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => RunLogged(SaveAsync(share: false));
    private void SaveShare_Click(object sender, RoutedEventArgs e) => RunLogged(SaveAsync(share: true));

    /// <summary>Logs a save that fails outside its own handling.</summary>
    private static void RunLogged(Task task) => task.ContinueWith(t => Log.Error("Trim", t.Exception!.GetBaseException()),
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    /// <summary>Enables or disables every save button together.</summary>
    private void SetSaveEnabled(bool enabled)
    {
        SaveShareMain.IsEnabled = SaveShareArrow.IsEnabled = enabled;
        SaveShareButton.IsEnabled = enabled;
        SaveButton.IsEnabled = enabled;
    }

    private void SaveShareArrow_Click(object sender, RoutedEventArgs e) => OpenShareMenu();
    private void SaveShareMain_KeyDown(object sender, KeyEventArgs e)
    {
        if (SaveShareSplit.Visibility != Visibility.Visible || !ShareMenu.IsOpenKey(e)) return;
        e.Handled = true;   // the one press that would otherwise run Keep trimmed & share with the menu up at the same time
        OpenShareMenu();
    }
    private void OpenShareMenu()
    {
        if (_busy || ShareChoices.ForTrim(HasToken, CloudOn) is not { } choices) return;
        ShareMenu.Open(SaveShareArrow, choices, choice => RunLogged(SaveAsync(share: true, choice)), null, SaveShareMain);
    }

    /// <summary>Runs a share choice other than the upload for the saved trim: the share window, or a copy saved elsewhere. False when it
    /// did not happen.</summary>
    private async Task<bool> RunFileChoiceAsync(AppController app, ClipEntry saved, ShareChoice choice)
    {
        var name = L.Ltr(Path.GetFileName(saved.Path));
        if (choice == ShareChoice.ShareFile)
        {
            if (app.ShareFile(saved))
            {
                StatusText.Text = L.T("Saved {name}: drag it from the share window", ("name", name));
                return true;
            }
            StatusText.Text = L.T("Saved {name}, not shared: could not open the share window. Choose again to share it.", ("name", name));
            return false;
        }

        StatusText.Text = L.T("Saving a copy…");
        var copy = await app.SaveCopyAsync(saved, this, new Progress<double>(p => StatusText.Text = L.T("Saving a copy… {percent}", ("percent", p.ToString("P0", L.FormatCulture)))));
        switch (copy.Outcome)
        {
            case SaveOutcome.Saved:
                var dir = Path.GetDirectoryName(copy.SavedTo!) ?? "";
                StatusText.Text = L.T("Saved {name}; copy saved to {folder}", ("name", name), ("folder", L.Ltr(Path.GetFileName(dir) is { Length: > 0 } f ? f : dir)));
                return true;
            case SaveOutcome.Cancelled:
                StatusText.Text = L.T("Saved {name}, no copy saved. Choose again to share it.", ("name", name));
                return false;
            default:
                StatusText.Text = L.T("Saved {name}, copy failed: {error}. Choose again to share it.", ("name", name), ("error", copy.Error!));
                return false;
        }
    }

    internal async Task SaveAsync(bool share, ShareChoice? choice = null)
    {
        if (_busy) return;
        _busy = true;
        SetSaveEnabled(false);
        var src = _entry.Path;
        var dst = src;
        var trimmed = false;
        var replaced = false;
        ClipEntry? result = null;
        try
        {
            Pause();
            var app = AppController.Instance ?? throw new ShownException(Note.Of("Clink is not running"));
            // Sharing a selection already saved reuses that file.
            var reused = share ? SavedToReuse() : null;
            // Any kept file is forgotten before a fresh trim, so a trim that fails part way is
            // never offered for reuse.
            if (reused == null) _saved = null;   // a new trim supersedes any kept file
            string? replaceProblem = null;
            if (reused != null)
            {
                result = reused; trimmed = true; dst = reused.Path;
                StatusText.Text = L.T("Sharing {name}", ("name", L.Ltr(Path.GetFileName(reused.Path))));
            }
            else
            {
                StatusText.Text = L.T("Trimming…");
                // The saved start is snapped to a keyframe here as well as by SetIn, so a start
                // dragged on the timeline also begins on a keyframe.
                var start = Timeline.SnapToKeyframe(Timeline.SelectionStart);
                var end = Timeline.SelectionEnd;
                var replace = ReplaceCheck.IsChecked == true;

                // A trim goes next to the original when that is in the clips folder, and into the clips folder otherwise (always for an
                // archived clip); its name is bumped rather than overwriting.
                var srcDir = Path.GetDirectoryName(src) ?? app.Settings.ClipsFolder;
                var dir = _entry.IsArchived || !ArchiveService.IsSameFolder(srcDir, app.Settings.ClipsFolder)
                    ? app.Settings.ClipsFolder : srcDir;
                var baseName = Path.GetFileNameWithoutExtension(src);
                dst = Path.Combine(dir, baseName + " (trim).mp4");
                // Names are bumped rather than overwritten: "x (trim).mp4", then "x (trim 2).mp4",
                // "x (trim 3).mp4" and so on, until a free one is found.
                for (var n = 2; File.Exists(dst); n++) dst = Path.Combine(dir, $"{baseName} (trim {n}).mp4");

                // Checked after dst is picked but before anything is written, so a refused
                // selection leaves no file behind.
                if (end - start < 0.1) throw new ShownException(Note.Of("Selection is too short"));
                Clink.Services.TestGuard.Check(dst);
                Directory.CreateDirectory(dir);
                // The rows' names, and each track's tick and volume.
                var names = _rows.Count > 0 ? _rows.Select(r => r.Name).ToArray() : null;
                // With no track rows (no preview or no audio), names and mix are null and the trim
                // gets no per-track choices.
                var mix = _rows.Count > 0 ? MixPlan.Export(_roles,
                    _rows.Select(r => r.Included).ToArray(), _rows.Select(r => r.Gain).ToArray()) : null;
                if (mix != null && !mix.Any(m => m.Include)) StatusText.Text = L.T("Trimming (no audio)…");
                var trimDst = dst;
                // Trim returns the names of the tracks it kept, in file order.
                string[] keptNames;
                try { keptNames = await Task.Run(() => Trimmer.Trim(src, trimDst, start, end, names, mix)); }
                catch (TrimAlignmentException ex) { throw new ShownException(AlignmentRefusalNote(ex.Kind)); }
                trimmed = true;
                // The replace runs only after the trim has fully written dst; on any replace
                // problem dst stays a separate file and is added to the library below.
                replaceProblem = replace ? await ReplaceOriginalAsync(src, dst) : null;
                replaced = replace && replaceProblem == null;
                if (replaced)
                {
                    // The entry now describes the trimmed file at src: its length is the
                    // selection, e.g. 12.5 s to 40.0 s gives 27.5 s, and its size is read back
                    // from disk after the move.
                    _entry.Duration = end - start;
                    _entry.Size = new FileInfo(src).Length;
                    _entry.AudioTracks = keptNames;
                    // the uploaded file was the untrimmed one
                    _entry.SydalorLink = null;
                    _entry.SydalorPageUrl = null;
                    _entry.SydalorId = null;
                    app.Library.Update(_entry);
                    result = _entry;
                    StatusText.Text = L.T("Replaced {name}", ("name", L.Ltr(Path.GetFileName(src))));
                }
                else
                {
                    // Not replaced, so the trim is a new library entry at dst that keeps src as
                    // its source and the original's game.
                    result = app.Library.Add(dst, end - start, new FileInfo(dst).Length, _entry.Game, keptNames, true, src, false);
                    if (replaceProblem != null)
                        StatusText.Text = L.T("Could not replace the original ({reason}); saved as {name} instead",
                            ("reason", replaceProblem), ("name", L.Ltr(Path.GetFileName(dst))));
                    else
                        StatusText.Text = L.T("Saved {name}", ("name", L.Ltr(Path.GetFileName(dst))));
                }
            }

            // ShareFile and SaveCopy act on the saved file locally; every other share choice,
            // including none, goes to the upload below.
            if (share && result != null && choice is ShareChoice.ShareFile or ShareChoice.SaveCopy)
            {
                if (!await RunFileChoiceAsync(app, result, choice.Value))
                {
                    await RestoreAfterFailureAsync();
                    return;
                }
            }
            else if (share && result != null)
            {
                StatusText.Text = L.T("Uploading…");
                var upload = new Progress<double>(p => StatusText.Text = app.ShareProgressText(result, p));
                var uploaded = await app.ShareAsync(result, upload, false, ConsentContext.TrimShare);
                // A declined share returns without closing, so the user can choose again; the
                // saved file is remembered for reuse.
                if (!uploaded && app.LastShareOutcome == ShareOutcome.Declined)
                {
                    // Saved but not posted, and said as such rather than as "nothing was saved" (the file exists either way).
                    var off = !app.Settings.CloudSharingEnabled;
                    var savedName = L.Ltr(Path.GetFileName(result.Path));
                    StatusText.Text = off ? L.T("Saved {name}, not shared: cloud sharing is off", ("name", savedName)) : L.T("Saved {name}, not shared. Choose again to share it.", ("name", savedName));
                    await RestoreAfterFailureAsync();
                    return;
                }
                // FileShareOpened is a handled outcome rather than a failure: the share window
                // opened for the file, so it falls through to the success text.
                if (!uploaded && app.LastShareOutcome != ShareOutcome.FileShareOpened)
                {
                    // A refused upload says why, and what would let the clip through.
                    var refusal = app.ShareRefusal;
                    if (refusal != null)
                        StatusText.Text = NotUploadedText(Path.GetFileName(result.Path), app.RefusalKind, refusal, app.Settings.SydalorPlus);
                    else StatusText.Text = L.T("Saved {name}, not uploaded: {error}. Choose again to retry.", ("name", L.Ltr(Path.GetFileName(result.Path))), ("error", app.ShareError ?? L.T("upload failed")));
                    await RestoreAfterFailureAsync();
                    return;
                }
                // Not uploaded, but the share window opened for the file.
                StatusText.Text = uploaded ? L.T("Uploaded, link copied") : L.T("Saved {name}: drag it from the share window", ("name", L.Ltr(Path.GetFileName(result.Path))));
            }
            // Closes the editor after a successful save, with a longer pause when the replace fell
            // back to a new file so the reason can be read.
            await Task.Delay(replaceProblem != null ? 3000 : 1200);
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("Trim", ex);
            // Before Trim finished, dst can only be a partial output, so it is deleted; the
            // comparison with src guards the case where dst was never moved off the source path.
            if (!trimmed)
            {
                StatusText.Text = L.T("Trim failed: {error}", ("error", UserText.Of(ex)));
                // A half-written output is removed; the original is never touched.
                try { if (File.Exists(dst) && !string.Equals(dst, src, StringComparison.OrdinalIgnoreCase)) File.Delete(dst); }
                catch { }
            }
            else
            {
                // After a successful replace dst no longer exists (it was moved onto src), so the
                // name shown falls back to src.
                var name = L.Ltr(Path.GetFileName(File.Exists(dst) ? dst : src));
                StatusText.Text = share && result != null ? L.T("Saved {name}, but: {error}. Choose again to share it.", ("name", name), ("error", UserText.Of(ex))) : L.T("Saved {name}, but: {error}", ("name", name), ("error", UserText.Of(ex)));
            }
            try { await RestoreAfterFailureAsync(); } catch (Exception exReopen) { Log.Error("Trim", exReopen); }
        }
        finally
        {
            // The finally clears busy, which also turns the trim toggle back on; the save buttons
            // are turned back on by RestoreAfterFailureAsync, or stay off when the window closes.
            _busy = false;
        }

        // Gives the buttons back, restores the editor, and remembers a saved trim so sharing it again reuses the file.
        async Task RestoreAfterFailureAsync(bool enableButtons = true)
        {
            if (enableButtons) SetSaveEnabled(true);
            await RestoreEditorAsync(replaced);
            if (share && result != null) RememberSaved(result);
        }
    }

    /// <summary>Puts the editor back after a save that did not close it: a replaced original is opened afresh, and a preview released for
    /// the replace is reopened.</summary>
    private async Task RestoreEditorAsync(bool replaced)
    {
        if (_closed) return;
        if (replaced)
        {
            ReplaceCheck.IsChecked = false;
            await OpenAsync(keepStatus: true);
        }
        else if (_playerReleased)
        {
            await ReopenPreviewAsync();
        }
    }

    /// <summary>Releases the preview's reader, which holds the original open, then moves the trimmed file over the original. Null on
    /// success, else why it failed.</summary>
    private async Task<string?> ReplaceOriginalAsync(string src, string dst)
    {
        _tick.Stop();
        // The field is cleared first so Tick and the Ended handler, which check _player, stop
        // touching the reader being closed.
        var player = _player; _player = null;
        PreviewImage.Source = null;
        // Set before the close is tried, so RestoreEditorAsync reopens the preview even when the
        // replace then fails and the trim is kept as a new file.
        _playerReleased = player != null;
        var closed = true;
        // Close returning false, or throwing, is treated as "still open", so the original is never
        // overwritten while the reader may hold it.
        try { closed = player?.Close() ?? true; } catch (Exception ex) { Log.Warn("Preview close: " + ex.Message); closed = false; }
        if (!closed)
        {
            // A reader that did not close may still hold the file: the trim is kept as a new file and the original left alone.
            return L.T("the preview is still reading it");
        }
        // A short pause after closing the reader before the move, so the handle it held is
        // released by the time the file is overwritten.
        await Task.Delay(200);
        try
        {
            // The preview reader was closed just above because it holds the original open; moving
            // over a file still open for reading fails with a sharing violation. overwrite
            // replaces the original in one step, so a failed move leaves both the original and the
            // trim in place.
            await Task.Run(() => File.Move(dst, src, overwrite: true));
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn("Trim: could not replace the original: " + ex.Message);
            // Sharing or lock violation: another program has the file open.
            return (uint)ex.HResult is 0x80070020 or 0x80070021 ? L.T("file in use") : ex.Message;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void OnCloudSharingChanged() => UpdateShareButtons();
}
