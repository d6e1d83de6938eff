using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Clink.Screenshots.Imaging;

namespace Clink.Screenshots.Editing;

/// <summary>The Insert picker's list and its thumbnails. The list is the saved
/// captures that are still on disk; decoding is downsampled and runs off the
/// UI thread.</summary>
internal sealed class InsertPickerModel
{
    /// <summary>
    /// Candidates never returns more than this many entries.
    /// </summary>
    public const int MaxTiles = 24;
    public const int ThumbnailDecodeWidth = 176;

    private readonly Func<(IReadOnlyList<ScreenshotEntry> Saved, IReadOnlyList<string> VisibleOnScreen)>? _source;
    private readonly Func<string, bool> _fileOk;
    private readonly Func<string, BitmapSource?> _decode;

    public InsertPickerModel(Func<(IReadOnlyList<ScreenshotEntry>, IReadOnlyList<string>)>? source,
        Func<string, bool>? fileOk = null, Func<string, BitmapSource?>? decode = null)
    {
        _source = source;
        // The defaults are replaceable, so the list and decoding can run without touching disk.
        _fileOk = fileOk ?? (p => Screenshots.ScreenshotService.IsOpenableFile(p, null));
        _decode = decode ?? DecodeThumbnail;
    }

    public Task<List<ScreenshotEntry>> LoadAsync() => Task.Run(() =>
    {
        if (_source is null) return [];
        // Files still visible on screen are excluded from the list.
        var (saved, stillOnScreen) = _source();
        return Candidates(saved, stillOnScreen, _fileOk);
    });

    public Task<BitmapSource?> ThumbnailAsync(string path) => Task.Run(() => _decode(path));

    /// <summary>The entries, in order, whose file can be opened, up to
    /// <see cref="MaxTiles"/>, skipping anything <paramref name="exclude"/> already names.</summary>
    public static List<ScreenshotEntry> Candidates(IEnumerable<ScreenshotEntry> entries,
        IEnumerable<string> exclude, Func<string, bool>? exists = null)
    {
        exists ??= p => Screenshots.ScreenshotService.IsOpenableFile(p, null);
        var skip = SkipSet(exclude);
        var picked = new List<ScreenshotEntry>();
        foreach (ScreenshotEntry entry in entries)
        {
            // Checked before the file test, so no file beyond the limit is opened.
            if (picked.Count >= MaxTiles) break;
            // Entries with no path, or a path the skip set names, are dropped before the file
            // test.
            if (string.IsNullOrEmpty(entry.Path) || skip.Contains(Normalize(entry.Path))) continue;
            if (exists(entry.Path)) picked.Add(entry);
        }
        return picked;
    }

    /// <summary>Every entry with a path that <paramref name="exclude"/> does not name.</summary>
    public static List<ScreenshotEntry> WithoutExcluded(IEnumerable<ScreenshotEntry> entries,
        IEnumerable<string> exclude)
    {
        var skip = SkipSet(exclude);
        return entries.Where(e => !string.IsNullOrEmpty(e.Path) && !skip.Contains(Normalize(e.Path))).ToList();
    }

    /// <summary>
    /// Paths are compared as full paths, ignoring case, so a relative and an absolute spelling of
    /// one file match.
    /// </summary>
    private static HashSet<string> SkipSet(IEnumerable<string> exclude) =>
        new(exclude.Where(p => !string.IsNullOrEmpty(p)).Select(Normalize),
            StringComparer.OrdinalIgnoreCase);

    private static string Normalize(string path)
    {
        // A path GetFullPath rejects is compared as written.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>One tile's picture: width-bounded, colour profile ignored, cached,
    /// frozen so it can cross back to the UI thread.</summary>
    internal static BitmapSource? DecodeThumbnail(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // When PeekSize gives no size, decoding still goes ahead.
            if (ImageInput.PeekSize(file) is { } dims && !ImageInput.WithinLimits(dims.Item1, dims.Item2))
                return null;
            // PeekSize has moved the stream, and the decoder needs it back at the start.
            file.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = file;
            bitmap.DecodePixelWidth = ThumbnailDecodeWidth;
            // OnLoad reads all the pixels before the using block closes the file.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            // Any failure becomes a null tile, with a warning in the log.
            Log.Warn("screenshot editor: thumbnail: " + ex.Message);
            return null;
        }
    }
}
