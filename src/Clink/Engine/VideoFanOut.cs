namespace Clink.Engine;

/// <summary>A video frame copied out of the ring.</summary>
internal sealed class VideoSample
{
	public long Pts;
	public bool Keyframe;
	public byte[] Data = Array.Empty<byte>();
}

/// <summary>
/// Sends each captured frame to the standby ring and, while a clip is being recorded, to the clip as well.
/// Both happen inside the same critical section, so neither side can see a part and miss the rest.
/// </summary>
internal sealed class VideoFanOut
{
	private readonly object _gate = new();
	private RecordingSink _sink;

	public bool HasSink
	{
		get
		{
			lock (_gate) return _sink is not null;
		}
	}

	public void Push(RingStore ring, long pts, bool keyframe, ReadOnlySpan<byte> data)
	{
		lock (_gate)
		{
			// The ring is written before the clip, inside the same lock, so Attach sees either
			// both or neither.
			ring.Push(pts, keyframe, data);
			var sink = _sink;
			if (sink is null) return;
			try
			{
				sink.OnVideo(pts, keyframe, data);
			}
			catch (Exception ex)
			{
				// A clip that cannot take a frame is detached and failed; the standby ring keeps going.
				_sink = null;
				Log.Error("Recording video tap", ex);
				try { sink.Fail("The recorder failed: " + ex.Message); } catch { }
			}
		}
	}

	/// <summary>Hands the frames from the latest keyframe on to the clip and starts feeding it, atomically: nothing pushed before this can reach the clip twice, and nothing after it is missed.</summary>
	/// <returns>The earliest video timestamp the clip will contain.</returns>
	public long? Attach(RingStore ring, RecordingSink sink)
	{
		lock (_gate)
		{
			if (_sink is not null) throw new AlreadyRecordingException();
			// Passing MaxValue for both bounds hands over from the last stored keyframe to the
			// newest frame.
			var handed = ring.Snapshot(long.MaxValue, long.MaxValue);
			foreach (var f in handed) sink.OnVideoOwned(f.Pts, f.Keyframe, f.Data);
			_sink = sink;
			// Null when the ring holds no usable keyframe; the clip then waits for a live
			// keyframe.
			return handed.Count > 0 ? handed[0].Pts : null;
		}
	}

	public bool Detach(RecordingSink sink)
	{
		lock (_gate)
		{
			if (!ReferenceEquals(_sink, sink)) return false;
			_sink = null;
			return true;
		}
	}
}
