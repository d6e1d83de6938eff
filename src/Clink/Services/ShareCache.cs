using System.Security.Cryptography;
using System.Text;

namespace Clink.Services;

/// <summary>Why the share cache refuses to hold a copy; Message is the English reason.</summary>
internal sealed class ShareCacheUnavailableException : Exception
{
    public ShareUnavailableKind Why { get; }

    public ShareCacheUnavailableException(string message, ShareUnavailableKind why) : base(message) => Why = why;
}

/// <summary>
/// The folder the smaller share copies live in: one folder per key (the clip, its limit, codec
/// and variant), the copy written under a part name and published whole. A key in use is never
/// deleted; old folders go in a cleanup that stops at any key someone marks.
/// </summary>
internal sealed class ShareCache : IDisposable
{
    /// <summary>What a cleanup pass did: folders removed, and folders left because they were in use.</summary>
    public readonly record struct CleanupResult(int Deleted, int Kept);

    /// <summary>How long a copy is kept after it was last made.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    private static readonly object s_currentLock = new();
    private static ShareCache? s_current;

    private readonly object _lock = new();
    private readonly Dictionary<string, int> _inUse = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deleting = new(StringComparer.Ordinal);
    private readonly Func<bool> _isElevated;
    private readonly TimeSpan _firstCleanup, _cleanupEvery;
    private readonly Func<DateTime> _clock;
    private Timer? _timer;
    private bool _disposed;

    public string Root { get; }

    /// <summary>How long a mark waits for a running delete of its key to stop.</summary>
    public TimeSpan MarkWait { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Test seam: called with each path just before the cleanup deletes it.</summary>
    public Action<string>? BeforeEachDeleteHook { get; set; }

    public ShareCache(string root, TimeSpan? firstCleanup = null, TimeSpan? cleanupEvery = null,
        Func<DateTime>? clock = null, Func<bool>? isElevated = null)
    {
        Root = Path.GetFullPath(root);
        _firstCleanup = firstCleanup ?? TimeSpan.FromMinutes(2);
        _cleanupEvery = cleanupEvery ?? TimeSpan.FromHours(6);
        _clock = clock ?? (() => DateTime.UtcNow);
        _isElevated = isElevated ?? ProcessIsElevated;
    }

    /// <summary>The app's own cache, made on first use.</summary>
    public static ShareCache Current
    {
        get
        {
            lock (s_currentLock)
                return s_current ??= new ShareCache(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Clink" + AppController.InstanceSuffix, "ShareCache"));
        }
    }

    public static void DisposeCurrent()
    {
        ShareCache? current;
        lock (s_currentLock) { current = s_current; s_current = null; }
        current?.Dispose();
    }

    /// <summary>An elevated Clink writes no copies: files it made would belong to the administrator.</summary>
    public static bool ProcessIsElevated() => Updater.IsElevated;

    /// <summary>The key of a clip's copy: 32 hex digits from the file (path, size, time) and what the copy is for.</summary>
    public static string KeyFor(string path, long limitBytes, string codec, string variant)
    {
        string full = Path.GetFullPath(path);
        long length = 0, ticks = 0;
        try
        {
            var info = new FileInfo(full);
            if (info.Exists) { length = info.Length; ticks = info.LastWriteTimeUtc.Ticks; }
        }
        catch (Exception) { }
        string id = string.Join("|", full.ToUpperInvariant(), length, ticks, limitBytes, codec, variant);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32].ToLowerInvariant();
    }

    /// <summary>Why no copy can be kept right now, or null when the cache can be used.</summary>
    internal ShareCacheUnavailableException? Unavailable()
    {
        if (_isElevated())
            return new(ShareFitModel.UnavailableReason(ShareUnavailableKind.Elevated), ShareUnavailableKind.Elevated);
        // A link anywhere on the way to the root would put the copies somewhere else.
        for (var dir = new DirectoryInfo(Root); dir is not null; dir = dir.Parent)
        {
            if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return new(ShareFitModel.UnavailableReason(ShareUnavailableKind.Redirected), ShareUnavailableKind.Redirected);
        }
        return null;
    }

    public bool IsAvailable => Unavailable() is null;

    public string PathFor(string key, string name) => Path.Combine(Folder(key), Path.GetFileName(name));

    public string PartPathFor(string key, string name) =>
        Path.Combine(Folder(key), Path.GetFileNameWithoutExtension(name) + ".part" + Path.GetExtension(name));

    private string Folder(string key)
    {
        if (key is null || key.Length != 32 || !key.All(Uri.IsHexDigit))
            throw new ArgumentException("a share cache key is 32 hex digits", nameof(key));
        return Path.Combine(Root, key);
    }

    /// <summary>
    /// Marks a key in use until the returned hold is disposed. reuse is false when a cleanup was
    /// deleting the key's folder: what is left in it is not trusted.
    /// </summary>
    public IDisposable MarkInUse(string key, out bool reuse)
    {
        lock (_lock)
        {
            _inUse[key] = _inUse.GetValueOrDefault(key) + 1;
            reuse = !_deleting.Contains(key);
            if (!reuse)
            {
                // The cleanup sees the mark before its next delete; give it a moment to stop.
                var until = DateTime.UtcNow + MarkWait;
                for (var left = MarkWait; _deleting.Contains(key) && left > TimeSpan.Zero; left = until - DateTime.UtcNow)
                    Monitor.Wait(_lock, left);
            }
        }
        return new Hold(this, key);
    }

    public bool IsInUse(string key)
    {
        lock (_lock) return _inUse.ContainsKey(key);
    }

    public bool IsBeingDeleted(string key)
    {
        lock (_lock) return _deleting.Contains(key);
    }

    private void Release(string key)
    {
        lock (_lock)
        {
            if (_inUse.TryGetValue(key, out int n))
            {
                if (n <= 1) _inUse.Remove(key);
                else _inUse[key] = n - 1;
            }
        }
    }

    private sealed class Hold(ShareCache cache, string key) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) cache.Release(key);
        }
    }

    /// <summary>Makes the key's folder and answers where the copy is written while it is made.</summary>
    public string BeginCopy(string key, string name)
    {
        string folder = Folder(key);
        if (Unavailable() is { } refused) throw refused;
        Directory.CreateDirectory(folder);
        if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new ShareCacheUnavailableException(
                ShareFitModel.UnavailableReason(ShareUnavailableKind.Linked), ShareUnavailableKind.Linked);
        string part = PartPathFor(key, name);
        File.Delete(part);
        return part;
    }

    /// <summary>Publishes the finished part under the copy's name; false when it could not be.</summary>
    public bool MarkFinished(string key, string name)
    {
        try
        {
            string part = PartPathFor(key, name);
            if (!File.Exists(part)) return false;
            File.Move(part, PathFor(key, name), overwrite: true);
            Directory.SetLastWriteTimeUtc(Folder(key), DateTime.UtcNow);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("share cache: the copy could not be published: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Deletes the folders last written more than <see cref="MaxAge"/> before now. A key marked
    /// in use is skipped, and a delete stops as soon as its key is marked.
    /// </summary>
    public CleanupResult Cleanup(DateTime nowUtc)
    {
        int deleted = 0, kept = 0;
        if (!Directory.Exists(Root)) return new(0, 0);
        foreach (string folder in Directory.GetDirectories(Root))
        {
            string key = Path.GetFileName(folder);
            try
            {
                if (nowUtc - Directory.GetLastWriteTimeUtc(folder) < MaxAge) continue;
                lock (_lock)
                {
                    if (_inUse.ContainsKey(key)) { kept++; continue; }
                    _deleting.Add(key);
                }
                try
                {
                    if (DeleteFolder(folder, key)) deleted++;
                    else kept++;
                }
                finally
                {
                    lock (_lock) { _deleting.Remove(key); Monitor.PulseAll(_lock); }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn("share cache: cleanup of a folder failed: " + e.Message);
            }
        }
        return new(deleted, kept);
    }

    // Deletes the folder's files one by one; false once the key is marked in use.
    private bool DeleteFolder(string folder, string key)
    {
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            BeforeEachDeleteHook?.Invoke(file);
            if (IsInUse(key)) return false;
            File.Delete(file);
        }
        if (IsInUse(key)) return false;
        Directory.Delete(folder, recursive: true);
        return true;
    }

    /// <summary>Runs the cleanup a while after start and then now and again.</summary>
    public void StartSchedule(TimeSpan? first, TimeSpan? every)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _timer?.Dispose();
            _timer = new Timer(_ =>
            {
                try
                {
                    var result = Cleanup(_clock());
                    if (result.Deleted > 0) Log.Info($"share cache: {result.Deleted} old copies removed");
                }
                catch (Exception e) { Log.Warn("share cache: cleanup failed: " + e.Message); }
            }, null, first ?? _firstCleanup, every ?? _cleanupEvery);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
