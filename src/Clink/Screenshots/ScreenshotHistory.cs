using System.Text.Json;
using System.Text.Json.Nodes;
using Clink.Services;

namespace Clink.Screenshots;

/// <summary>
/// The remembered screenshots, newest first, in a JSON file in the settings folder, with every
/// folder screenshots were saved to. The file is the list: an entry whose PNG is gone is dropped
/// when it loads (unless its Sydalor link is the only record of an upload), a missing or broken
/// file is rebuilt from the PNGs in the screenshots folder, and keys a newer version wrote are kept.
/// </summary>
internal sealed class ScreenshotHistory
{
    public const int DefaultLimit = 500;

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly object _lock = new();
    private readonly string _file;
    private readonly List<ScreenshotEntry> _entries = [];
    private readonly List<string> _roots = [];
    /// <summary>The file's other keys, kept through a rewrite.</summary>
    private JsonObject _extra = [];

    /// <summary>The history file in the settings folder (a test or --dev folder isolates it).</summary>
    public static string DefaultFile => Path.Combine(Settings.Dir, "screenshots.json");

    /// <summary>How many entries are kept; the oldest go (their files stay).</summary>
    public int Limit { get; init; } = DefaultLimit;

    /// <summary>Raised after every change, outside the lock.</summary>
    public event Action? Changed;

    /// <param name="folder">Where the PNGs are, to rebuild a missing or unreadable file from.</param>
    public ScreenshotHistory(string file, string? folder = null)
    {
        _file = file;
        Load(folder);
    }

    public IReadOnlyList<ScreenshotEntry> Entries
    {
        get { lock (_lock) return _entries.ToArray(); }
    }

    public ScreenshotEntry? Newest
    {
        get { lock (_lock) return _entries.Count > 0 ? _entries[0] : null; }
    }

    /// <summary>Every folder a screenshot was saved to.</summary>
    public IReadOnlyList<string> Roots
    {
        get { lock (_lock) return _roots.ToArray(); }
    }

    public ScreenshotEntry? Find(string path)
    {
        lock (_lock) return _entries.FirstOrDefault(e => Same(e.Path, path));
    }

    /// <summary>Puts the entry first; the same file again (any case) replaces its entry.</summary>
    public void Add(ScreenshotEntry entry)
    {
        lock (_lock)
        {
            _entries.RemoveAll(e => Same(e.Path, entry.Path));
            _entries.Insert(0, entry);
            if (Path.GetDirectoryName(entry.Path) is { Length: > 0 } dir) AddRoot(dir);
            if (_entries.Count > Limit) _entries.RemoveRange(Limit, _entries.Count - Limit);
            SaveLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Takes the file's entry out; false when the list could not be written.</summary>
    public bool Remove(string path)
    {
        bool saved;
        lock (_lock)
        {
            // Nothing to take out: the file is not rewritten and nobody is told.
            if (_entries.RemoveAll(e => Same(e.Path, path)) == 0) return false;
            saved = SaveLocked();
        }
        Changed?.Invoke();
        return saved;
    }

    /// <summary>Writes an entry changed in place (an upload's link); false when it could not be written.</summary>
    public bool Save()
    {
        bool saved;
        lock (_lock) saved = SaveLocked();
        Changed?.Invoke();
        return saved;
    }

    /// <summary>Writes an entry changed in place; a recorded Sydalor link is news for the list too.</summary>
    public bool Update(ScreenshotEntry entry, bool sydalorLink = false)
    {
        bool saved;
        lock (_lock)
        {
            var i = _entries.FindIndex(e => Same(e.Path, entry.Path));
            if (i >= 0) _entries[i] = entry;
            saved = SaveLocked();
        }
        if (sydalorLink) Changed?.Invoke();
        return saved;
    }

    /// <summary>Records a folder screenshots are saved to, once in any case.</summary>
    public void NoteRoot(string folder)
    {
        lock (_lock)
        {
            if (!AddRoot(folder)) return;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    private bool AddRoot(string folder)
    {
        var trimmed = folder.TrimEnd('\\', '/');
        if (trimmed.Length == 0 || _roots.Any(r => Same(r, trimmed))) return false;
        _roots.Add(trimmed);
        return true;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void Load(string? folder)
    {
        if (File.Exists(_file))
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(_file)) as JsonObject
                    ?? throw new JsonException("not a JSON object");
                foreach (var (key, value) in root)
                {
                    if (string.Equals(key, "Entries", StringComparison.OrdinalIgnoreCase))
                        _entries.AddRange(value?.Deserialize<List<ScreenshotEntry>>(s_json)?.Where(e => e is not null) ?? []);
                    else if (string.Equals(key, "Roots", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var r in value?.Deserialize<List<string>>(s_json) ?? [])
                            if (!string.IsNullOrWhiteSpace(r)) AddRoot(r);
                    }
                    else _extra[key] = value?.DeepClone();
                }
                // The file is the list: a PNG deleted elsewhere drops its entry. A network path is
                // never probed (that could hang on a server), and a link keeps its entry.
                var before = _entries.Count;
                _entries.RemoveAll(e => e.SydalorLink is null && !ScreenshotService.IsUnc(e.Path) && !File.Exists(e.Path));
                if (_entries.Count != before) SaveLocked();
                return;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Log.Warn($"screenshots: the history could not be read ({ex.Message}); rebuilt from the folder");
                _entries.Clear();
                _roots.Clear();
                _extra = [];
                try { File.Copy(_file, _file + ".unreadable", overwrite: true); }
                catch (Exception copy) { Log.Warn("screenshots: the unreadable history was not kept: " + copy.Message); }
            }
        }
        Rebuild(folder);
    }

    /// <summary>The PNGs in the folder, newest modification first.</summary>
    private void Rebuild(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        try
        {
            foreach (var f in new DirectoryInfo(folder).EnumerateFiles("*.png")
                         .Where(f => f.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(f => f.LastWriteTimeUtc).Take(Limit))
            {
                var size = PngFile.ReadSize(f.FullName);
                _entries.Add(new ScreenshotEntry
                {
                    Path = f.FullName, Created = f.LastWriteTime, Size = f.Length,
                    Width = size?.W ?? 0, Height = size?.H ?? 0,
                });
            }
            AddRoot(folder);
            SaveLocked();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("screenshots: the folder could not be listed: " + ex.Message);
        }
    }

    private bool SaveLocked()
    {
        try
        {
            var root = new JsonObject();
            foreach (var (key, value) in _extra) root[key] = value?.DeepClone();
            root["Entries"] = JsonSerializer.SerializeToNode(_entries, s_json);
            root["Roots"] = JsonSerializer.SerializeToNode(_roots, s_json);
            if (Path.GetDirectoryName(_file) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            // Written beside and moved over, so a crash mid-write never leaves half a list.
            var partial = _file + ".partial";
            File.WriteAllText(partial, root.ToJsonString(s_json));
            File.Move(partial, _file, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("screenshots: the history could not be saved: " + ex.Message);
            return false;
        }
    }
}
