using Clink.Screenshots.Imaging;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Clink.Screenshots.Editing;

/// <summary>
/// Multi-round live cache for the spotlight's blurred/faded levels.
/// Each spotlight gets its own entry; its levels are built once per composite input version (stamp).
/// Edits to a spotlight do not evict other spotlights' entries - only the changed object's entry is
/// rebuilt. An LRU cap (MaxEntries) keeps memory bounded.
/// During an interactive drag a spotlight may reuse its previous levels for at most
/// RebuildDebounceMs, after which they are rebuilt.
/// </summary>
internal sealed class SpotlightCache
{
    /// <summary>
    /// At most two spotlights keep built levels; the others are rebuilt whenever they draw.
    /// </summary>
    public const int MaxEntries = 2;
    public const int RebuildDebounceMs = 120;

    private sealed class Entry
    {
        public int Id;
        public long Stamp;
        public int Radius;
        public bool Gradient;
        public SpotlightLevels Levels = null!;
        public long Used;
        public long BuiltAt;
    }

    private readonly Dictionary<int, Entry> _entries = new();
    private long _tick;
    private bool _interactive;
    private readonly HashSet<int> _stale = new();
    private readonly HashSet<int> _fresh = new();
    public int Builds { get; private set; }
    public int StaleReuses { get; private set; }
    public int Count => _entries.Count;
    /// <summary>
    /// Recomputed over all entries on every read.
    /// </summary>
    public long Bytes => _entries.Values.Sum(e => e.Levels.Bytes);
    public long PeakBytes { get; private set; }

    public void BeginCompose(bool interactive)
    {
        _interactive = interactive;
        _stale.Clear();
        _fresh.Clear();
    }

    /// <summary>Prune entries for spotlights gone from the live list, then LRU-cap.</summary>
    public void EndCompose(IReadOnlySet<int>? liveIds = null)
    {
        // A null live set skips pruning and applies only the cap.
        if (liveIds is not null)
            foreach (var k in _entries.Keys.Where(k => !liveIds.Contains(k)).ToList())
                _entries.Remove(k);
        if (_entries.Count <= MaxEntries) return;
        // The most recently used entries are kept, and the rest are removed.
        foreach (var e in _entries.Values.OrderByDescending(e => e.Used).Skip(MaxEntries).ToList())
            _entries.Remove(e.Id);
    }

    public IReadOnlyCollection<int> StaleIds => _stale;
    public IReadOnlyCollection<int> FreshIds => _fresh;

    /// <summary>Is a fresh (not stale-reused) level set already cached for this spotlight?</summary>
    public bool Has(int id, long stamp, int radius, bool gradient) =>
        _entries.TryGetValue(id, out var e) && e.Stamp == stamp && e.Radius == radius && e.Gradient == gradient
            ? (e.Used = ++_tick, true).Item2 : false;

    public SpotlightLevels Get(int id, long stamp, int radius, bool gradient, BgraImage src)
    {
        // A fresh hit requires the same stamp, radius and gradient.
        if (Has(id, stamp, radius, gradient)) { _fresh.Add(id); return _entries[id].Levels; }
        if (_entries.TryGetValue(id, out var prev))
        {
            // Interactive only: reuse previous levels briefly (spotlight slides over blurred content)
            if (_interactive && prev.Radius == radius && prev.Gradient == gradient
                && prev.Levels.Width == src.Width && prev.Levels.Height == src.Height
                && Stopwatch.GetElapsedTime(prev.BuiltAt).TotalMilliseconds < RebuildDebounceMs)
            {
                prev.Used = ++_tick;
                _stale.Add(id);
                StaleReuses++;
                return prev.Levels;
            }
            // The old entry is dropped before rebuilding, so its bytes are not counted twice in
            // the peak.
            _entries.Remove(id);
        }
        var levels = Spotlight.Build(src, radius, gradient);
        levels.Version = stamp;
        Builds++;
        _entries[id] = new Entry { Id = id, Stamp = stamp, Radius = radius, Gradient = gradient,
                                   Levels = levels, Used = ++_tick, BuiltAt = Stopwatch.GetTimestamp() };
        if (Bytes > PeakBytes) PeakBytes = Bytes;
        _fresh.Add(id);
        return levels;
    }

    public void Clear() { _entries.Clear(); _stale.Clear(); _fresh.Clear(); }
}
