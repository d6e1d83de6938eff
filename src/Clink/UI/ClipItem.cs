/*
 * Wraps a ClipEntry for list binding: the title, meta line and share label are computed from the
 * entry on each read, while thumbnail, upload flag, progress and status are stored UI state. Each
 * setter of the stored state raises PropertyChanged. The computed properties never notify on their
 * own, so after the entry changes, Refresh must be called for bindings to pick up the new values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Clink.Services.Localization;

namespace Clink.UI;

internal sealed class ClipItem : INotifyPropertyChanged
{
  private BitmapSource? _thumb;
  private bool _uploading;
  private double _progress;
  private string? _status;

  public Clink.Services.ClipEntry Entry { get; }

  public ClipItem(Clink.Services.ClipEntry e) => Entry = e;

  public string Title =>
    string.IsNullOrEmpty(Entry.Game)
      ? L.T("Clip")
      : L.Isolate(Entry.Game);

  public string Meta
  {
    get
    {
      // Duration is in seconds, so 75 gives "1:15 · "; a zero or negative duration drops both the
      // time and its separator.
      var dur =
        Entry.Duration > 0
          ? TimeSpan
              .FromSeconds(Entry.Duration)
              .ToString(
                @"m\:ss",
                L.FormatCulture
              ) + " · "
          : "";
      // Isolate the date so surrounding bidi text doesn't reorder it.
      return $"{L.Isolate(Entry.Created.ToString("MMM d, HH:mm", L.FormatCulture))} · {dur}{L.Bytes(Entry.Size)}";
    }
  }

  // Sydalor link when we have one, otherwise just share
  public string ShareLabel =>
    string.IsNullOrEmpty(Entry.SydalorLink)
      ? L.T("Share")
      : L.T("Copy link");

  public bool HasLink => !string.IsNullOrEmpty(Entry.SydalorLink);

  public BitmapSource? Thumbnail
  {
    get => _thumb;
    // Raises a notification even when the new value equals the old one.
    set
    {
      _thumb = value;
      Raise();
    }
  }

  public bool IsUploading
  {
    get => _uploading;
    set
    {
      _uploading = value;
      Raise();
    }
  }

  public double Progress
  {
    get => _progress;
    set
    {
      _progress = value;
      Raise();
    }
  }

  public string? Status
  {
    get => _status;
    set
    {
      _status = value;
      Raise();
    }
  }

  public void Refresh()
  {
    Raise(nameof(ShareLabel));
    Raise(nameof(HasLink));
    Raise(nameof(Meta));
    Raise(nameof(Title));
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// When called from a setter with no argument, CallerMemberName supplies that property's name.
  /// </summary>
  private void Raise([CallerMemberName] string? name = null) =>
    PropertyChanged?.Invoke(this, new(name));
}
