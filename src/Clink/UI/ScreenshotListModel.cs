using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Editing;
using Clink.Screenshots;
using Clink.Services.Localization;

#nullable enable
namespace Clink.UI;

/// <summary>One screenshot as the list model read it: whether its file is there and
/// its pixel size, zero when unknown.</summary>
internal sealed record ScreenshotItem(ScreenshotEntry Entry, bool Exists, int Width, int Height);

/// <summary>Reads the screenshot list off the UI thread and decodes thumbnails on demand.
/// The file check, the size read and the decoder can be swapped for tests.</summary>
internal sealed class ScreenshotListModel
{
    private readonly Func<IReadOnlyList<ScreenshotEntry>> _source;
    private readonly Func<string, bool> _exists;
    private readonly Func<string, (int, int)?> _size;
    private readonly Func<string, BitmapSource?> _decode;
    private readonly Func<IReadOnlyList<string>>? _folders;

    public ScreenshotListModel(Func<IReadOnlyList<ScreenshotEntry>> source,
        Func<string, bool>? exists = null,
        Func<string, (int, int)?>? sizes = null,
        Func<string, BitmapSource?>? thumbnails = null,
        Func<IReadOnlyList<string>>? folders = null)
    {
        _folders = folders;
        _source = source;
        // Any exception from the check, such as a malformed path, counts as a missing file rather
        // than failing the whole load.
        _exists = exists ?? (p =>
        {
            try { return File.Exists(p); }
            catch { return false; }
        });
        _size = sizes ?? PngFile.ReadSize;
        _decode = thumbnails ?? InsertPickerModel.DecodeThumbnail;
    }

    /// <summary>Entries without a path, and outside the open folders when those are
    /// given, are left out. The size is read from the file only when the entry has none.</summary>
    public Task<List<ScreenshotItem>> LoadAsync() => Task.Run(() =>
    {
        var items = new List<ScreenshotItem>();
        IReadOnlyList<string>? folders = _folders?.Invoke();
        foreach (ScreenshotEntry e in _source())
        {
            if (e == null || string.IsNullOrEmpty(e.Path)) continue;
            // Folder filtering applies only when a folder source was given; null means every path
            // is kept.
            if (folders != null && !ScreenshotService.IsOpenable(e.Path, folders)) continue;
            bool exists = _exists(e.Path);
            int w = e.Width, h = e.Height;
            // The header is read only for files that exist and lack a stored size; the entry's own
            // size wins otherwise.
            if (exists && (w <= 0 || h <= 0))
            {
                try
                {
                    if (_size(e.Path) is { } s) { w = s.Item1; h = s.Item2; }
                }
                catch
                {
                    // An unreadable header leaves the size unknown.
                }
            }
            // Negative stored sizes are clamped to zero, the value MetaFor treats as unknown.
            items.Add(new ScreenshotItem(e, exists, Math.Max(0, w), Math.Max(0, h)));
        }
        return items;
    });

    /// <summary>
    /// The decoder runs off the UI thread; the returned bitmap is handed over through
    /// TrySetThumbnail with the version captured at request time.
    /// </summary>
    public Task<BitmapSource?> ThumbnailAsync(string path) => Task.Run(() => _decode(path));

    /// <summary>
    /// Local means the file exists now, and shared means a link is present, so one item can be in
    /// both lists.
    /// </summary>
    public static bool IsLocal(ScreenshotItem i) => i.Exists;
    public static bool IsShared(ScreenshotItem i) => !string.IsNullOrEmpty(i.Entry.SydalorLink);

    /// <summary>
    /// No trimmed filter for screenshots: trimmedOnly is false and isTrim is never consulted.
    /// </summary>
    public static List<ScreenshotItem> Pick(IEnumerable<ScreenshotItem> items, LibraryLevel level)
        => LibraryView.Pick(items, level, false, IsLocal, IsShared, _ => false);
}

/// <summary>One screenshot as the library shows it, with the state of its upload,
/// delete and selection for the bindings.</summary>
internal sealed class ScreenshotRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _exists;
    private int _w, _h;
    private System.Windows.Media.Imaging.BitmapSource? _thumb;
    private bool _uploading, _deleting, _problem;
    private bool _thumbRequested;
    private int _thumbVersion;
    private string? _status;
    // Multi-select mode, owned by the view and read back through the getters.
    private bool _selected, _selectMode;

    public ScreenshotEntry Entry { get; private set; } = null!;

    public ScreenshotRow(ScreenshotItem item)
    {
        Entry = item.Entry;
        _exists = item.Exists; _w = item.Width; _h = item.Height;
    }

    /// <summary>Takes a fresh read of the same screenshot. When its size or whether
    /// the file is there changed, the thumbnail is dropped so it is asked for again.</summary>
    public void Update(ScreenshotItem item)
    {
        // Only a change in byte size or presence counts as a new image; the same size keeps the
        // cached thumbnail.
        if (item.Entry.Size != Entry.Size || item.Exists != _exists)
        {
            // Bumping the version makes any decode still in flight fail TrySetThumbnail, so an old
            // bitmap cannot land on the new file.
            _thumbVersion++;
            _thumbRequested = false;
            Thumbnail = null;
        }
        Entry = item.Entry;
        _exists = item.Exists; _w = item.Width; _h = item.Height;
        Refresh();
    }

    // Selection state, raised by SetSelection.
    public bool IsSelected => _selected;
    public bool SelectMode => _selectMode;

    /// <summary>The row's accessibility name: the title, then the date. "Select
    /// Half-Life 2" is a control name, a bare "Select" is not.</summary>
    public string SelectName
    {
        get
        {
            string date = L.Isolate(Entry.Created.ToString("MMM d, HH:mm", L.FormatCulture));
            return string.IsNullOrWhiteSpace(Entry.Game)
                ? L.T("Select Screenshot, {date}", ("date", date))
                : L.T("Select {title}, {date}", ("title", Title), ("date", date));
        }
    }

    /// <summary>Called by the view whenever the selection changes or mode toggles.
    /// Raises only the names that actually changed, so a wave over many rows does not
    /// flood the binding engine with no-op change events.</summary>
    public void SetSelection(bool selected, bool selectMode)
    {
        // Each property is raised on its own, so toggling mode alone does not re-raise IsSelected.
        if (_selected != selected) { _selected = selected; Raise(nameof(IsSelected)); }
        if (_selectMode != selectMode) { _selectMode = selectMode; Raise(nameof(SelectMode)); }
    }

    /// <summary>Marks this row as one that a bulk action failed on and shows why.</summary>
    public void SetProblem(string text)
    {
        // IsProblem is set before Status, and nothing here clears it; callers reset it through the
        // setter.
        IsProblem = true;
        Status = text;
    }

    public static string NotLocalText => L.T("Delete is only available for screenshots on a local fixed drive");
    public static string NoFileText => L.T("Its file is already gone. Use Remove from list.");
    public static string RemoveHint => L.T("Remove from this list. The link stays on Sydalor");
    public static string ConfirmText(ScreenshotEntry e, bool hasFile)
    {
        string name = L.Ltr(Path.GetFileName(e.Path));
        bool shared = !string.IsNullOrEmpty(e.SydalorLink);
        // A shared screenshot keeps its link, so the text says so.
        if (hasFile)
            return shared
                ? L.T("Move '{name}' to the Recycle Bin? The link stays on Sydalor. If it cannot go to the Recycle Bin, Windows asks again before anything is deleted for good.", ("name", name))
                : L.T("Move '{name}' to the Recycle Bin? If it cannot go to the Recycle Bin, Windows asks again before anything is deleted for good.", ("name", name));
        // Nothing is deleted in that case, so there is nothing to reassure about.
        return shared
            ? L.T("Remove '{name}' from the list? Its file is already gone. The link stays on Sydalor.", ("name", name))
            : L.T("Remove '{name}' from the list? Its file is already gone.", ("name", name));
    }

    /// <summary>Maps a <see cref="ScreenshotDeleteResult"/> to the user-facing string.
    /// <paramref name="onLocalFixedDrive"/> refines the
    /// <see cref="ScreenshotDeleteResult.Refused"/> case: a path that is not on a
    /// local fixed drive gets <see cref="NotLocalText"/>, a local one that was still
    /// refused is not a file in the screenshots folder.</summary>
    public static string DeleteProblemText(ScreenshotDeleteResult result, bool onLocalFixedDrive)
        => result switch
        {
            ScreenshotDeleteResult.Refused => onLocalFixedDrive
                ? L.T("Not deleted: not a file in the screenshots folder")
                : NotLocalText,
            ScreenshotDeleteResult.EditorOpen
                => L.T("Not deleted: close the editor first"),
            ScreenshotDeleteResult.ListNotUpdated
                => L.T("The file was removed from disk but the list could not be updated"),
            ScreenshotDeleteResult.FileGone => NoFileText,
            _ => L.T("Not deleted: the file could not be moved to the Recycle Bin (or the Windows confirmation was declined)"),
        };

    public static string TitleFor(ScreenshotEntry e)
        => string.IsNullOrWhiteSpace(e.Game) ? L.T("Screenshot") : L.Isolate(e.Game);
    public static string MetaFor(ScreenshotEntry e, int width, int height)
        => (width > 0 && height > 0 ? L.Ltr($"{width}×{height}") + " · " : "")
            + L.Bytes(e.Size) + " · "
            + L.Isolate(e.Created.ToString("MMM d, HH:mm", L.FormatCulture));
    public string Title => TitleFor(Entry);
    public string Meta => MetaFor(Entry, _w, _h)
        + (_exists ? "" : " · " + L.T("file deleted"));

    public bool HasLocalFile => _exists;
    public bool HasLink => !string.IsNullOrEmpty(Entry.SydalorLink);
    public string? Link => Entry.SydalorLink;
    /// <summary>The page a share link opens in a browser, https only.</summary>
    public bool HasPage => HasLink && Clink.Services.SydalorClient.IsHttpsUrl(Entry.SydalorPageUrl ?? Entry.SydalorLink, out _);
    public bool UploadVisible => LibraryView.UploadVisible(
        Clink.Services.AppController.Instance?.Settings.CloudSharingEnabled ?? true, HasLink, _exists) && !_uploading && !_deleting;
    public bool DeleteVisible => _exists && !_uploading && !_deleting;
    /// <summary>Once the file is gone the row can only be removed from the list.</summary>
    public bool RemoveVisible => !_exists && !_deleting;
    /// <summary>The file came from the editor.</summary>
    public bool IsEdited => !string.IsNullOrEmpty(Entry.EditedFrom);
    public BitmapSource? Thumbnail { get => _thumb; set { _thumb = value; Raise(); } }
    public bool ThumbnailRequested { get => _thumbRequested; set => _thumbRequested = value; }
    public int ThumbnailVersion => _thumbVersion;
    public bool TrySetThumbnail(BitmapSource? bmp, int version)
    {
        // A null bitmap or an outdated version is refused; false tells the caller the result was
        // dropped.
        if (bmp is null || version != _thumbVersion) return false;
        Thumbnail = bmp;
        return true;
    }
    /// <summary>
    /// The visibility flags read IsUploading, so they are raised with it; RemoveVisible ignores
    /// uploads and is not raised.
    /// </summary>
    public bool IsUploading { get => _uploading; set { _uploading = value; Raise(); Raise(nameof(UploadVisible)); Raise(nameof(DeleteVisible)); } }
    public bool IsDeleting { get => _deleting; set { _deleting = value; Raise(); Raise(nameof(UploadVisible)); Raise(nameof(DeleteVisible)); Raise(nameof(RemoveVisible)); } }
    public string? Status { get => _status; set { _status = value; Raise(); } }
    public bool IsProblem { get => _problem; set { _problem = value; Raise(); } }

    public void Refresh()
    {
        // SelectName is included because it reads Title and the date, which can change with the
        // entry.
        foreach (var p in new[] { nameof(Title), nameof(Meta), nameof(HasLocalFile),
            nameof(HasLink), nameof(Link), nameof(HasPage), nameof(UploadVisible), nameof(DeleteVisible),
            nameof(RemoveVisible), nameof(IsEdited), nameof(SelectName) })
            Raise(p);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
