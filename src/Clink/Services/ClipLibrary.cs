using System.Text.Json;

namespace Clink.Services;

/// <summary>
/// An entry in the clip index; only the non-JsonIgnore members are written to clips.json, the
/// computed ones are worked out again from them.
/// </summary>
internal sealed class ClipEntry
{
    public string Path { get; set; } = "";
    public DateTime Created { get; set; }
    public double Duration { get; set; }
    public long Size { get; set; }
    public string? Game { get; set; }
    public string[]? AudioTracks { get; set; }

    // Sydalor upload.
    public string? SydalorLink { get; set; }
    public string? SydalorPageUrl { get; set; }
    public string? SydalorId { get; set; }

    // Trimmed copy: the trim is its own file with its own upload; SourcePath is the original clip.
    public bool IsTrim { get; set; }
    public string? SourcePath { get; set; }

    // When the clip was moved into the archive; null = it sits in Clips.
    public DateTime? ArchivedAt { get; set; }

    // Mid-recording: pinned to the top of the library, with the live length.
    public bool IsRecording { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsShared => !string.IsNullOrEmpty(SydalorLink);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsArchived => ArchivedAt != null;
    [System.Text.Json.Serialization.JsonIgnore]
    public string FileName => Path[(Path.LastIndexOfAny(['\\', '/']) + 1)..];
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Exists => System.IO.File.Exists(Path);
}

/// <summary>
/// The in-memory clip index behind clips.json. Every read and write of the list goes through _gate,
/// and Changed is raised only after the lock is released.
/// </summary>
internal sealed class ClipLibrary
{
    private readonly object _gate = new();
    private readonly List<ClipEntry> _entries = new();
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
    /// <summary>
    /// IndexPathOverride, when set, replaces the real path everywhere, for loading and saving
    /// alike.
    /// </summary>
    private static string IndexPath => IndexPathOverride ?? System.IO.Path.Combine(Settings.Dir, "clips.json");

    // Tests only: the dev runner points this at a scratch file so Load() can never touch the real index.
    internal static string? IndexPathOverride { get; set; }

    public event Action? Changed;

    // While frozen, nothing is written to clips.json (the test screenshot fixture uses this
    // while it builds a demo library).
    private bool _savesFrozen;

    public void FreezeSaves() { lock (_gate) _savesFrozen = true; }
    public void ThawSaves() { lock (_gate) _savesFrozen = false; }
    internal bool SavesFrozen { get { lock (_gate) return _savesFrozen; } }

    /// <summary>
    /// Rebuilds the list from clips.json plus any loose .mp4 files in clipsFolder. Load itself
    /// never saves, so a pruned or extended list reaches disk only at the next save.
    /// </summary>
    public void Load(string clipsFolder)
    {
        lock (_gate)
        {
            // Clearing comes first, so a missing or unreadable index leaves only the scanned files
            // and never keeps stale entries.
            _entries.Clear();
            // Null elements in the JSON array are skipped, so every later pass can read e.Path
            // without a null check.
            try { if (AtomicFile.ReadWithFallback(IndexPath, s => JsonSerializer.Deserialize<List<ClipEntry>>(s, s_json)) is { } loaded) _entries.AddRange(loaded.Where(e => e != null)); }
            catch (Exception e) { Log.Warn("clips.json: " + e.Message); }
            // Drop lost files — EXCEPT shared clips (the file is deleted after upload on purpose) and archived
            // clips (they live in the archive folder, possibly on the other drive).
            _entries.RemoveAll(e => string.IsNullOrEmpty(e.Path) || (!e.IsShared && !e.IsArchived && !File.Exists(e.Path)));

            // Pick up clips dropped into the folder by hand.
            try
            {
                // The path comparison ignores case, because Windows paths do, so a clip already
                // indexed under another casing is not added twice.
                if (Directory.Exists(clipsFolder))
                    foreach (var f in Directory.EnumerateFiles(clipsFolder, "*.mp4"))
                        if (!_entries.Any(e => string.Equals(e.Path, f, StringComparison.OrdinalIgnoreCase)))
                        {
                            var fi = new FileInfo(f);
                            // Arbitrary drops have no idea how they were made — shown as a fallback only.
                            _entries.Add(new ClipEntry { Path = f, Created = fi.CreationTime, Size = fi.Length });
                        }
            }
            catch (Exception e) { Log.Warn("scan clips: " + e.Message); }

            // Newest first; a file picked up by the scan sorts by its file-system creation time.
            _entries.Sort((a, b) => b.Created.CompareTo(a.Created));
        }
        // Raised outside the lock, so a listener can read Entries without blocking.
        Changed?.Invoke();
    }

    /// <summary>
    /// This returns a copy, so a caller can iterate it while other threads change the list; the
    /// entries themselves are shared objects, not copies.
    /// </summary>
    public IReadOnlyList<ClipEntry> Entries { get { lock (_gate) return _entries.ToList(); } }
    public ClipEntry? Find(string path) { lock (_gate) return _entries.FirstOrDefault(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)); }

    public ClipEntry Add(string path, double duration, long size, string? game = null, string[]? audioTracks = null, bool isTrim = false, string? sourcePath = null, bool isRecording = false)
    {
        var entry = new ClipEntry
        {
            Path = path, Created = DateTime.Now, Duration = duration, Size = size,
            Game = game, AudioTracks = audioTracks, IsRecording = isRecording,
            IsTrim = isTrim, SourcePath = isTrim ? sourcePath : null,
        };
        lock (_gate)
        {
            // A path that is already indexed gets replaced rather than duplicated; the new entry
            // goes to the top with the current time.
            _entries.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            _entries.Insert(0, entry);
            SaveLocked();
        }
        Changed?.Invoke();
        return entry;
    }

    /// <summary>
    /// The entry is edited in place by the caller; this only saves the whole list and notifies, and
    /// the argument is not used.
    /// </summary>
    public void Update(ClipEntry e) { lock (_gate) SaveLocked(); Changed?.Invoke(); }
    public void Remove(ClipEntry e) { lock (_gate) { _entries.Remove(e); SaveLocked(); } Changed?.Invoke(); }

    // Move one clip into the archive. Everything happens under the lock so the tray can't
    // read a path that's about to vanish: the library entry follows the file, and every
    // trim that linked the old path follows too — otherwise "Share trim" after archiving
    // would complain the source clip is missing.
    //
    // deleteLocal returns false when the local copy couldn't be removed; the entry then
    // stays as it is.
    public ArchiveMove MoveToArchive(ClipEntry snapshot, string localPath,
                                     string archivePath, Func<bool> deleteLocal)
    {
        // deleteLocal runs while the lock is held, so it must not call back into this library, or
        // the app will block.
        lock (_gate)
        {
            // Found by content even if the file was renamed after we snapshotted it.
            var entry = _entries.FirstOrDefault(e => SamePath(e.Path, snapshot.Path))
                     ?? _entries.FirstOrDefault(e => SamePath(e.Path, localPath));
            // Nothing is deleted when the clip is no longer indexed.
            if (entry == null) return ArchiveMove.NotInLibrary;

            // The path is changed only after the local copy is gone, so a failed delete leaves the
            // entry pointing at the file that still exists.
            if (!deleteLocal()) return ArchiveMove.NotDeleted;

            entry.Path = archivePath;
            entry.ArchivedAt = DateTime.Now;
            // Trims are matched on localPath, the path before the move, because entry.Path has
            // already been overwritten.
            foreach (var other in _entries)
                if (!ReferenceEquals(other, entry) && SamePath(other.SourcePath, localPath))
                    other.SourcePath = archivePath;
            SaveLocked();
        }
        Changed?.Invoke();
        return ArchiveMove.Moved;
    }

    /// <summary>
    /// Null never equals anything, including null, so a trim with no SourcePath is never rewritten.
    /// </summary>
    private static bool SamePath(string? a, string? b)
        => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void SaveLocked()
    {
        // While saves are frozen, changes stay in memory only; thawing does not write them, so the
        // next save writes them.
        if (_savesFrozen) return;
        try
        {
            TestGuard.Check(IndexPath);
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath) ?? Settings.Dir);
            // Save errors are logged and swallowed, so the in-memory list can be ahead of the
            // disk.
            AtomicFile.WriteAllText(IndexPath, JsonSerializer.Serialize(_entries, s_json));
        }
        catch (Exception e) { Log.Warn("clips.json save: " + e.Message); }
    }
}
