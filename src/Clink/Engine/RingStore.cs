using System.Runtime.InteropServices;

namespace Clink.Engine;

/// <summary>
/// The clipper's standby store: a fixed native allocation that holds the most recent encoded video and is reused as a ring.
/// </summary>
internal sealed unsafe class RingStore : IDisposable
{
	/// <summary>The smallest store that is allocated.</summary>
	public const long MinBytes = 32L << 20;
	/// <summary>Headroom over the nominal bitrate.</summary>
	const double Margin = 1.10;
	/// <summary>Extra seconds on top of the configured lead.</summary>
	const int ExtraSeconds = 3;

	private byte* _buf;
	private readonly long _cap;
	private readonly object _gate = new();
	private Entry[] _entries = new Entry[4096];
	private long _head;
	private int _first;
	private int _count;

	/// <summary>The capacity actually allocated, which can be less than configured under memory pressure (see <see cref="Requested"/>).</summary>
	public long Capacity => _cap;
	public long Requested { get; }
	public long SamplesStored { get { lock (_gate) return _count; } }

	/// <summary>The byte count that holds the requested lead at this bitrate, with headroom so it is not trimmed short.</summary>
	public static long BytesFor(double bitrateMbps, int seconds)
	{
		// At 10 Mbps with a 30 s lead: 1.25 MB/s × 33 s × 1.1 ≈ 45.4 MB.
		var bytes = bitrateMbps * 1_000_000 / 8.0 * (Math.Max(0, seconds) + ExtraSeconds) * Margin;
		return Math.Max(MinBytes, (long)Math.Ceiling(bytes));
	}

	/// <summary>The largest lead a store can hold at this bitrate; the snapshot can hold fewer if the scene is heavier than the estimate.</summary>
	public static int SecondsFor(double bitrateMbps, long bytes)
	{
		if (bitrateMbps <= 0) return 0;
		// This is the inverse of BytesFor; with 45.4 MB at 10 Mbps it gives 30.
		var seconds = bytes / (bitrateMbps * 1_000_000 / 8.0 * Margin) - ExtraSeconds;
		return (int)Math.Max(0, Math.Floor(seconds));
	}

	static long s_ram;
	public static unsafe long PhysicalRamBytes()
	{
		// The value is cached after the first call; a race between callers only computes it twice.
		if (s_ram > 0) return s_ram;
		long ram = 0;
		try
		{
			var s = new Windows.Win32.System.SystemInformation.MEMORYSTATUSEX
			{
				dwLength = (uint)sizeof(Windows.Win32.System.SystemInformation.MEMORYSTATUSEX),
			};
			if (Windows.Win32.PInvoke.GlobalMemoryStatusEx(&s)) ram = (long)s.ullTotalPhys;
		}
		catch { }
		if (ram <= 0)
		{
			try { ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; } catch { }
		}
		// Unknown memory is treated as a modest machine.
		if (ram <= 0) ram = 8L << 30;
		return s_ram = ram;
	}

	public static long MaxBytes() => Math.Max(MinBytes, PhysicalRamBytes() / 2);

	/// <exception cref="OutOfMemoryException"/>
	public RingStore(long capacityBytes)
	{
		var want = Math.Max(capacityBytes, MinBytes);
		Requested = want;
		// Under pressure the size halves rather than failing, down to the minimum.
		var size = want;
		while (true)
		{
			try
			{
				_buf = (byte*)NativeMemory.Alloc((nuint)size);
				break;
			}
			catch (OutOfMemoryException) when (size > MinBytes)
			{
				// Each retry halves the size, never below MinBytes; at the minimum the exception
				// is thrown.
				var next = Math.Max(MinBytes, size / 2);
				Log.Warn($"Ring buffer: could not allocate {size >> 20} MB, retrying with {next >> 20} MB");
				size = next;
			}
		}
		_cap = size;
	}

	private ref Entry At(int i) => ref _entries[(_first + i) % _entries.Length];

	public void Push(long pts, bool keyframe, ReadOnlySpan<byte> data)
	{
		// A packet larger than half the ring is not stored.
		if (data.Length > _cap / 2) return;
		lock (_gate)
		{
			// Disposed.
			if (_buf is null) return;
			// An empty ring starts again from offset zero.
			if (_count == 0) _head = 0;
			var off = _head;
			// A write never splits across the end; it restarts at zero, and any data after the old
			// head is left unused.
			if (_head + data.Length > _cap)
			{
				// Entries past the wrap point are dropped before the write position returns to the start.
				while (_count > 0 && At(0).Offset >= off) Pop();
				_head = 0;
			}
			// Drop the oldest entries that overlap the bytes about to be written.
			while (_count > 0)
			{
				ref var a = ref At(0);
				// Entries are evicted oldest first until the oldest one no longer overlaps the
				// target range, since byte order follows age.
				if (a.Offset >= _head + data.Length || a.Offset + a.Length <= _head) break;
				Pop();
			}
			data.CopyTo(new Span<byte>(_buf + _head, data.Length));
			// The entry table doubles when full, and live entries are unrolled to index zero.
			if (_count == _entries.Length) Grow();
			ref var e = ref _entries[(_first + _count) % _entries.Length];
			e.Offset = _head;
			e.Length = data.Length;
			e.Pts = pts;
			e.Key = keyframe;
			_count++;
			_head += data.Length;
		}
	}

	private void Pop()
	{
		_first = (_first + 1) % _entries.Length;
		_count--;
	}

	private void Grow()
	{
		var bigger = new Entry[_entries.Length * 2];
		for (var i = 0; i < _count; i++) bigger[i] = At(i);
		_entries = bigger;
		_first = 0;
	}

	public (long first, long last)? Range()
	{
		lock (_gate) return _count == 0 ? null : (At(0).Pts, At(_count - 1).Pts);
	}

	/// <summary>Copies out the frames from the last keyframe at or before <paramref name="fromPts"/> up to <paramref name="toPts"/>.</summary>
	/// <remarks>Returns nothing once the store is disposed.</remarks>
	public List<VideoSample> Snapshot(long fromPts, long toPts)
	{
		lock (_gate)
		{
			var result = new List<VideoSample>();
			// The store was disposed while a clip still wanted to read it.
			if (_buf is null) return result;
			var start = -1;
			for (var i = 0; i < _count; i++)
			{
				var e = At(i);
				// This takes the last keyframe at or before fromPts; if there is none, the first
				// keyframe after it is used instead.
				if (e.Pts > fromPts) break;
				if (e.Key) start = i;
			}
			if (start < 0)
			{
				for (var i = 0; i < _count; i++)
				{
					if (At(i).Key && At(i).Pts >= fromPts) { start = i; break; }
				}
			}
			if (start < 0) return result;
			for (var i = start; i < _count; i++)
			{
				var e = At(i);
				if (e.Pts > toPts) break;
				var data = new byte[e.Length];
				new ReadOnlySpan<byte>(_buf + e.Offset, e.Length).CopyTo(data);
				result.Add(new VideoSample { Pts = e.Pts, Keyframe = e.Key, Data = data });
			}
			return result;
		}
	}

	public void Clear()
	{
		lock (_gate)
		{
			_count = 0;
			_first = 0;
			_head = 0;
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_buf is not null)
			{
				NativeMemory.Free(_buf);
				_buf = null;
			}
			_count = 0;
		}
	}

	private struct Entry
	{
		public long Offset;
		public int Length;
		public long Pts;
		public bool Key;
	}
}
