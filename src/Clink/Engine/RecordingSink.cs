using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using Clink.Audio;
using Clink.Encode;
using Clink.Services;

namespace Clink.Engine;

/// <summary>Owns the recording video pipe: a bounded queue, a writer thread, finalisation and recovery.</summary>
internal sealed class RecordingSink
{
	private readonly RecordingSinkConfig _cfg;
	private readonly ConcurrentQueue<Item> _queue = new();
	private readonly ManualResetEventSlim _signal = new(false);
	private readonly Thread _thread;
	private readonly TaskCompletionSource<RecordingResult> _done =
		new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly DateTime _startedUtc = DateTime.UtcNow;
	private readonly long _budget;
	private readonly long[] _lastAudio;
	private bool _gotKey;
	private bool _dropToKey;
	private long _overflowSince;
	private const int ReasonNone = -1;
	/// <summary>Audio that arrives before the first video frame, waiting for the writer: one frame is 21 ms, so this covers about 30 seconds.</summary>
	private const int MaxPendingAudio = 1500;
	/// <summary>How long a stopped recording without audio tracks waits before it ends.</summary>
	private const long NoAudioStopWaitMs = 100;
	/// <summary>
	/// One AAC frame in 100 ns ticks, about 21.3 ms.
	/// </summary>
	private static readonly long AudioFrameDuration = 213333L;
	private volatile bool _closed;
	private long _lastVideoSeen = long.MinValue;
	private long _endPts = long.MaxValue;
	private long _queueBytes;
	private long _written;
	private long _dropped;
	private long _elapsed100ns;
	private volatile bool _stopRequested;
	private volatile bool _endNow;
	private volatile bool _catchUp;
	private volatile bool _aborted;
	private long _stopTimestamp;
	private int _endReason = ReasonNone;
	private int _started;
	private string _externalError;
	private ClipMuxWriter _w;
	private long _origin;
	/// <summary>Audio that arrived before this sink had an origin of its own.</summary>
	private List<Item> _pendingAudio = new();

	private readonly struct Item
	{
		public readonly int Track;
		public readonly long Pts;
		public readonly bool Key;
		public readonly byte[] Buf;
		public readonly int Len;
		public readonly bool Pooled;

		public Item(int track, long pts, bool key, byte[] buf, int len, bool pooled)
		{
			Track = track;
			Pts = pts;
			Key = key;
			Buf = buf;
			Len = len;
			Pooled = pooled;
		}
	}

	public RecordingSink(RecordingSinkConfig cfg)
	{
		_cfg = cfg;
		// With no explicit budget, the queue may hold about 15 seconds at the nominal bitrate,
		// never less than 64 MB: at 20 Mbps that is 37.5 MB, so 64 MB applies.
		_budget = cfg.BudgetBytes > 0 ? cfg.BudgetBytes : Math.Max(64L << 20, (long)(15 * cfg.BitrateMbps * 1_000_000 / 8.0));
		_lastAudio = new long[cfg.Audio.Count];
		Array.Fill(_lastAudio, long.MinValue);
		_thread = new Thread(Run) { IsBackground = true, Name = "Clink.Recorder", Priority = ThreadPriority.BelowNormal };
	}

	/// <summary>
	/// Starts the writer thread.
	/// </summary>
	public void Start()
	{
		// Starting is safe once; a second call must not wake a consumer that already finished.
		if (Interlocked.Exchange(ref _started, 1) != 0) return;
		try
		{
			_thread.Start();
		}
		catch
		{
			// The flag goes back to zero so a failed thread start can be tried again.
			Volatile.Write(ref _started, 0);
			throw;
		}
	}

	/// <summary>The capture ended before the clip finished starting; the clip writes nothing.</summary>
	public void Abort()
	{
		_aborted = true;
		Stop(RecordingEndReason.EngineStopped, catchUp: false);
		// The writer thread has to run even for an aborted clip, because only it completes the
		// task and calls Completed.
		Start();
	}

	/// <summary>The video feed or the capture stopped before this clip ended.</summary>
	/// <remarks>
	/// Whatever was written is kept.
	/// </remarks>
	public void Fail(string error)
	{
		if (_externalError is null) _externalError = error;
		RequestEnd(RecordingEndReason.WriteFailed);
	}
	public Task<RecordingResult> Completion => _done.Task;
	public string PartialPath => _cfg.InProgressPath;
	public long DroppedVideoFrames => Interlocked.Read(ref _dropped);
	public long QueueBytes => Interlocked.Read(ref _queueBytes);
	public long BytesWritten => Interlocked.Read(ref _written);
	public bool IsFinished => _done.Task.IsCompleted;

	public RecordingStatus Status => new(
		_cfg.InProgressPath,
		_startedUtc,
		Interlocked.Read(ref _elapsed100ns) / 1e7,
		Interlocked.Read(ref _written),
		Interlocked.Read(ref _queueBytes),
		Interlocked.Read(ref _dropped));

	public void OnVideo(long pts, bool keyframe, ReadOnlySpan<byte> data)
	{
		if (!AdmitVideo(pts, keyframe, data.Length)) return;
		var buf = ArrayPool<byte>.Shared.Rent(data.Length);
		data.CopyTo(buf);
		var item = new Item(-1, pts, keyframe, buf, data.Length, true);
		Enqueue(in item);
	}

	public void OnVideoOwned(long pts, bool keyframe, byte[] data)
	{
		if (!AdmitVideo(pts, keyframe, data.Length)) return;
		var item = new Item(-1, pts, keyframe, data, data.Length, false);
		Enqueue(in item);
	}

	public void OnAudio(int track, AacFrame frame)
	{
		// Audio is kept per track only if its timestamp is past the last one seen for that track,
		// which also drops duplicates.
		if (_closed || (uint)track >= (uint)_lastAudio.Length || frame.Pts <= Volatile.Read(ref _lastAudio[track])) return;
		// A stopped clip owes no audio past its own end.
		if (_stopRequested && frame.Pts >= Volatile.Read(ref _endPts))
		{
			// The track is still advanced, so AudioCaughtUp sees it has reached the stop point.
			Volatile.Write(ref _lastAudio[track], frame.Pts);
			return;
		}
		var item = new Item(track, frame.Pts, false, frame.Data, frame.Data.Length, false);
		Enqueue(in item);
		Volatile.Write(ref _lastAudio[track], frame.Pts);
	}

	private void Enqueue(in Item it)
	{
		// The byte count goes up before the item becomes visible, so the writer's release can
		// never take it below zero.
		Interlocked.Add(ref _queueBytes, it.Len);
		_queue.Enqueue(it);
		if (!_signal.IsSet) _signal.Set();
	}

	/// <summary>Queue pressure, discontinuities and limits are decided here, on the producer thread, before anything is copied or queued.</summary>
	private bool AdmitVideo(long pts, bool key, int len)
	{
		// After a catch-up stop, frames past the stop point are refused while earlier ones still
		// get through.
		if (_closed || pts > Volatile.Read(ref _endPts)) return false;
		if (_lastVideoSeen != long.MinValue)
		{
			// Timestamps must strictly increase; a repeat or a step back is dropped without ending
			// the clip.
			if (pts <= _lastVideoSeen) return false;
			// A jump forward larger than GapLimit ends the clip rather than writing a hole into
			// it.
			if (pts - _lastVideoSeen > _cfg.GapLimit.Ticks)
			{
				RequestEnd(RecordingEndReason.Discontinuity);
				return false;
			}
		}
		_lastVideoSeen = pts;
		// The clip must open on a keyframe; delta frames before the first one are refused.
		if (!_gotKey)
		{
			if (!key) return false;
			_gotKey = true;
		}
		// Over budget, frames are dropped until the next keyframe, so the clip resumes on a frame
		// that decodes on its own.
		if (Interlocked.Read(ref _queueBytes) + len > _budget)
		{
			_dropToKey = true;
			return Drop();
		}
		if (_dropToKey)
		{
			if (!key) return Drop();
			_dropToKey = false;
			_overflowSince = 0;
		}
		return true;
	}

	private bool Drop()
	{
		Interlocked.Increment(ref _dropped);
		var now = Stopwatch.GetTimestamp();
		if (_overflowSince == 0)
		{
			_overflowSince = now;
			return false;
		}
		// The overflow clock starts at the first dropped frame and resets only when a keyframe is
		// admitted again; overflow lasting longer than OverflowLimit ends the clip.
		if ((now - _overflowSince) * 10_000_000 / Stopwatch.Frequency > _cfg.OverflowLimit.Ticks)
			RequestEnd(RecordingEndReason.Overflow);
		return false;
	}

	private void RequestEnd(RecordingEndReason reason)
	{
		// Only the first reason is kept; later ends do not overwrite it.
		Interlocked.CompareExchange(ref _endReason, (int)reason, ReasonNone);
		_closed = true;
		_endNow = true;
		_signal.Set();
	}

	/// <summary>
	/// Catch-up is the right ending for a warm clip and the wrong one for a continuing one; the source says which, because it is the one place that knows whether a cut is coming.
	/// </summary>
	/// <remarks>
	/// Without catch-up the clip closes at once and writes only what is already queued.
	/// </remarks>
	public void Stop(RecordingEndReason reason, bool catchUp = true)
	{
		if (_stopRequested) return;
		Interlocked.CompareExchange(ref _endReason, (int)reason, ReasonNone);
		_catchUp = catchUp;
		// A catch-up clip keeps taking data up to the clock value read here; without catch-up,
		// input closes at once.
		if (catchUp) Volatile.Write(ref _endPts, _cfg.Clock());
		else _closed = true;
		_stopTimestamp = Stopwatch.GetTimestamp();
		_stopRequested = true;
		_signal.Set();
	}

	private void Run()
	{
		RecordingResult result;
		try
		{
			result = RunCore();
		}
		catch (Exception ex)
		{
			Log.Error("Recorder", ex);
			result = new(null, 0, 0, _cfg.Game, Array.Empty<string>(), RecordingEndReason.WriteFailed, ex.Message, DroppedVideoFrames);
		}
		_closed = true;
		try { _cfg.Completed?.Invoke(this, result); } catch (Exception ex) { Log.Warn("Recording completed handler: " + ex.Message); }
		_done.TrySetResult(result);
	}

	private sealed class LimitReached : Exception
	{
		public readonly RecordingEndReason Reason;

		public LimitReached(RecordingEndReason reason)
		{
			Reason = reason;
		}
	}

	private RecordingResult RunCore()
	{
		RecordingEndReason? ended = null;
		string error = null;
		var broken = false;

		// Anything that throws leaves this loop with the clip's ending decided.
		void Step(Func<RecordingEndReason?> step)
		{
			try
			{
				ended ??= step();
			}
			catch (Exception ex)
			{
				ended = Classify(ex, out broken);
				if (broken) error = ex.Message;
				Log.Warn($"Recording: {ended} ({ex.GetType().Name}: {ex.Message})");
			}
		}

		RecordingEndReason? DrainStep()
		{
			DrainWriting();
			return null;
		}

		var watch = Stopwatch.StartNew();
		var lastFlush = -1000L;
		var lastDurable = 0L;
		// Starting one interval back makes the first loop pass check free space straight away.
		var lastSpace = -(long)_cfg.SpaceCheckInterval.TotalMilliseconds;

		while (true)
		{
			// The signal is reset before the queue is drained, so an item queued during the drain
			// sets it again and the wait returns at once.
			_signal.Reset();
			if (_aborted) break;
			Step(DrainStep);
			if (ended is null)
			{
				Step(() =>
				{
					var elapsed = watch.ElapsedMilliseconds;
					var w = _w;
					if (w is not null)
					{
						// Flush at most once a second, and make it durable at most every five
						// seconds.
						if (elapsed - lastFlush >= 1000)
						{
							var durable = elapsed - lastDurable >= 5000;
							w.Flush(durable);
							lastFlush = elapsed;
							if (durable) lastDurable = elapsed;
						}
					}
					var space = _cfg.FreeSpace;
					if (space is not null && elapsed - lastSpace >= (long)_cfg.SpaceCheckInterval.TotalMilliseconds)
					{
						lastSpace = elapsed;
						if (space() < _cfg.MinFreeBytes)
						{
							error = "The disk is nearly full";
							return RecordingEndReason.DiskFull;
						}
					}
					return null;
				});
			}
			// An immediate end still writes what is already queued before it leaves the loop.
			if (ended is not null || (_endNow && _queue.IsEmpty)) break;
			if (_stopRequested && _queue.IsEmpty)
			{
				// Milliseconds since the stop request.
				var wait = (Stopwatch.GetTimestamp() - _stopTimestamp) * 1000 / Stopwatch.Frequency;
				// Only a catch-up waits here, for audio up to the stop point or until the timeout.
				// A recording without audio tracks stops after a short wait.
				if (!_catchUp
					|| (AudioCaughtUp() && (_lastAudio.Length != 0 || wait >= NoAudioStopWaitMs))
					|| wait >= (long)_cfg.AudioCatchUp.TotalMilliseconds)
					break;
			}
			_signal.Wait(50);
		}

		// Detached first so nothing can feed a clipper that is about to be finished.
		try { _cfg.Detach?.Invoke(this); } catch (Exception ex) { Log.Warn("Recording detach: " + ex.Message); }
		_closed = true;

		// An exhausted save budget writes what it has instead of losing the tail.
		if (!broken && ended is null && !_aborted)
			Step(() =>
			{
				var w = _w;
				if (w is not null && w.BudgetExhausted)
				{
					error = ClipMuxWriter.BudgetError;
					return RecordingEndReason.DiskFull;
				}
				return null;
			});

		// A broken write takes priority over any requested reason; otherwise the first recorded
		// end reason wins over a limit that was hit.
		var reason = !broken ? (_endReason != ReasonNone ? (RecordingEndReason)_endReason : ended.GetValueOrDefault()) : ended.Value;
		// Queued items that were never written still have their pooled buffers returned.
		ReleaseQueue();
		error ??= _externalError;
		var dropped = DroppedVideoFrames;

		var writer = _w;
		_w = null;
		if (_aborted)
		{
			try { writer?.Discard(); } catch (Exception ex) { Log.Warn("Recording discard: " + ex.Message); }
			return Empty(RecordingEndReason.Empty, "The recording did not start", dropped);
		}
		if (writer is null || !writer.HasVideo)
		{
			try { writer?.Discard(); } catch (Exception ex) { Log.Warn("Recording discard: " + ex.Message); }
			return Empty(reason, error, dropped);
		}

		if (!broken)
		{
			try
			{
				var r = writer.Finish();
				writer.Dispose();
				return new RecordingResult(r.Path, r.Duration100ns / 1e7, r.SizeBytes, _cfg.Game, r.AudioTracks, reason, error, dropped);
			}
			catch (Exception ex)
			{
				// A finish that fails keeps DiskFull if that was the cause and becomes WriteFailed
				// otherwise, then falls through to recovery.
				reason = Classify(ex, out _) == RecordingEndReason.DiskFull ? RecordingEndReason.DiskFull : RecordingEndReason.WriteFailed;
				error = ex.Message;
				Log.Warn("Recording finish failed: " + ex.Message);
			}
		}
		try { writer.Dispose(); } catch { }
		return Salvage(reason, error, dropped);
	}

	private RecordingResult Empty(RecordingEndReason reason, string error, long dropped)
	{
		// A clip that stopped before it recorded anything is reported as empty.
		if (reason is RecordingEndReason.UserStopped or RecordingEndReason.EngineStopped) reason = RecordingEndReason.Empty;
		return new RecordingResult(null, 0, 0, _cfg.Game, Array.Empty<string>(), reason, error ?? "Nothing recorded", dropped);
	}

	private RecordingResult Salvage(RecordingEndReason reason, string error, long dropped)
	{
		var partial = _cfg.InProgressPath;
		try
		{
			var r = Mp4Muxer.Recover(partial, Mp4Muxer.JournalPath(partial), _cfg.FinalPath);
			if (r is not null)
				return new RecordingResult(r.Path, r.Duration100ns / 1e7, r.SizeBytes, _cfg.Game, r.AudioTracks, reason, (error ?? reason.ToString()) + " (the recording was recovered)", dropped);
		}
		catch (Exception ex) { Log.Warn("Recording recover: " + ex.Message); }
		var kept = File.Exists(partial);
		return new RecordingResult(null, Interlocked.Read(ref _elapsed100ns) / 1e7, 0, _cfg.Game, Array.Empty<string>(), reason,
			(error ?? reason.ToString()) + (kept ? "; the partial recording is kept and is recovered at the next start" : ""), dropped);
	}

	private static RecordingEndReason Classify(Exception ex, out bool broken)
	{
		if (ex is LimitReached lim) { broken = false; return lim.Reason; }
		// Limits end the clip normally, so the file is finished rather than recovered.
		if (ex is Clink.Encode.Mp4Muxer.DurationLimitException) { broken = false; return RecordingEndReason.MaxDuration; }
		broken = true;
		return IsDiskFull(ex) ? RecordingEndReason.DiskFull : RecordingEndReason.WriteFailed;
	}

	private static bool IsDiskFull(Exception ex)
	{
		if (ex is IOException io)
		{
			// Only the low 16 bits of the HRESULT are compared, against the two Win32 codes listed
			// here.
			var hr = io.HResult & 0xFFFF;
			return hr == 0x70 || hr == 0x27;
		}
		return false;
	}

	/// <summary>Whether every audio track has reached the stop point.</summary>
	private bool AudioCaughtUp()
	{
		var end = Volatile.Read(ref _endPts);
		for (var i = 0; i < _lastAudio.Length; i++)
			if (Volatile.Read(ref _lastAudio[i]) < end) return false;
		return true;
	}

	private void DrainWriting()
	{
		while (_queue.TryDequeue(out var it))
		{
			try
			{
				Write(in it);
			}
			finally
			{
				Release(in it);
			}
		}
	}

	private void Release(in Item it)
	{
		Interlocked.Add(ref _queueBytes, -it.Len);
		if (it.Pooled) ArrayPool<byte>.Shared.Return(it.Buf);
	}

	private void ReleaseQueue()
	{
		while (_queue.TryDequeue(out var it)) Release(in it);
	}

	private void Write(in Item it)
	{
		if (it.Track < 0)
		{
			if (_w is null)
			{
				// The first video frame sets the origin; every later relative time and audio
				// cutoff is measured from it.
				_origin = it.Pts;
				TestGuard.Check(_cfg.FinalPath);
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cfg.FinalPath))!);
				var video = _cfg.Video;
				if (video.SequenceHeader is null && _cfg.SequenceHeaderProvider is { } provider)
				{
					var header = provider();
					if (header is not null) video = video with { SequenceHeader = header };
				}
				_w = new ClipMuxWriter(ClipOutput.Progressive(_cfg.InProgressPath, _cfg.FinalPath), video, _cfg.Audio, _origin, extendable: true);
				// Flush audio that was waiting, but only what belongs to this clip: it may have been the tail of the one before it.
				var pending = _pendingAudio;
				_pendingAudio = null;
				if (pending is not null)
					foreach (var p in pending)
						if (p.Pts + AudioFrameDuration > _origin)
						{
							_cfg.BeforeWrite?.Invoke();
							_w.AddAudio(p.Track, new AacFrame(p.Pts, p.Buf));
							Interlocked.Add(ref _written, p.Len);
							_cfg.Written?.Invoke(p.Track, p.Pts, false);
						}
			}
			var rel = it.Pts - _origin;
			// Duration is judged in 100 ns ticks.
			if (rel >= _cfg.MaxDuration.Ticks || rel >= _w.DurationLimit100ns - _cfg.LimitMargin.Ticks)
				throw new LimitReached(RecordingEndReason.MaxDuration);
			if (_cfg.MaxBytes is { } max && Interlocked.Read(ref _written) >= max)
				throw new LimitReached(RecordingEndReason.MaxSize);
			_cfg.BeforeWrite?.Invoke();
			_w.AddVideo(it.Pts, it.Key, new ReadOnlySpan<byte>(it.Buf, 0, it.Len));
			Interlocked.Add(ref _written, it.Len);
			Interlocked.Exchange(ref _elapsed100ns, rel);
			_cfg.Written?.Invoke(-1, it.Pts, it.Key);
			return;
		}
		if (_w is null)
		{
			// Audio before the first video frame waits until the writer exists.
			var pending = _pendingAudio;
			// When the pending list is full, the oldest frame is dropped, so the newest 1500 are
			// kept.
			if (pending.Count >= MaxPendingAudio) pending.RemoveAt(0);
			pending.Add(it);
			return;
		}
		if (it.Pts + AudioFrameDuration > _origin)
		{
			_cfg.BeforeWrite?.Invoke();
			_w.AddAudio(it.Track, new AacFrame(it.Pts, it.Buf));
			Interlocked.Add(ref _written, it.Len);
			_cfg.Written?.Invoke(it.Track, it.Pts, false);
		}
	}
}
