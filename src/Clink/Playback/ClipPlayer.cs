/*
 * Plays a media file as a preview: one Media Foundation source reader decodes video to 32-bit RGB
 * frames, and one more reader per audio stream decodes audio that is turned into 48 kHz stereo
 * float, shifted per track, mixed with per-track gain and limited. A background worker thread owns
 * the readers. It carries out seeks, keeps an audio output fed in 1024-frame blocks and fills a
 * small queue of decoded video frames. The output's played time is the clock, with a stopwatch
 * used when there is no output. Play, Pause and Seek only set shared state under locks and wake
 * the worker, while Position and TryGetFrame read the clock and pick the due frame from the shared
 * queue. A headless instance starts no thread and renders audio through RenderAudio, and Close
 * stops the worker, which releases the native objects as it exits.
 */
using System.Diagnostics;
using Clink.Audio;
using Clink.Engine;
using Clink.Services;
using Clink.Services.Localization;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com.StructuredStorage;
using static Clink.Native.ComUtil;
using static Clink.Native.Mf;
using static Windows.Win32.PInvoke;

namespace Clink.Playback;

internal sealed unsafe partial class ClipPlayer : IDisposable {
	private unsafe IMFSourceReader* _video;
	private readonly uint _videoStream;
	private const uint AllStreams = 0xFFFFFFFE;          // = MAXDWORD - 1 (Windows SDK)
	private const uint MediaSource = 0xFFFFFFFF;         // MF_SOURCE_READER_MEDIASOURCE (Windows SDK)
	/// <summary>
	/// Every frame count in this class is at this rate; Block is the frames per mix block, MaxQueue
	/// the decoded video frames kept ahead, and Tol the seconds of slack when a frame timestamp is
	/// compared with a position.
	/// </summary>
	private const int Rate = 48000;
	private const int Block = 1024;
	private const int MaxQueue = 4;
	private const double Tol = 0.004;
	private int _w, _h, _stride;
	private bool _sizeMismatch, _sizeWarned, _videoEos;
	/// <summary>
	/// _lastVideoPts is -1 when no frame has been decoded since the last repositioning, which makes
	/// DoSeek reposition the reader.
	/// </summary>
	private double _lastVideoPts = -1, _frameDuration = 1.0 / 60.0;  // est. seconds per frame of the video clip

	/// <summary>
	/// One audio stream's own reader plus a sliding window of decoded stereo samples addressed by
	/// absolute output frame number; OffsetFrames shifts the whole track on the timeline.
	/// </summary>
	private sealed class AudioTrackState {
		public unsafe IMFSourceReader* Reader;
		public IDisposable? Owner;
		public uint Stream;
		public long OffsetFrames;
		public bool Eos;
		public float Current;   // ramp level as of frame EndFrame
		public bool SrcFloat = true;
		public int SrcChannels = 2, SrcRate = Rate;

		/// <summary>
		/// The window holds output frames _firstFrame to _firstFrame + _count - 1, stored
		/// interleaved left/right from index _start * 2.
		/// </summary>
		int _start, _count;        // _data[_start*2 ..], _start.. are track frames
		long _firstFrame;
		float[] _data = new float[192000];   // 2 s @ 48 kHz stereo, grows on demand
		public long EndFrame = long.MinValue;   // first track frame after decoded range, in output frames

		public void Clear() { _start = 0; _count = 0; _firstFrame = 0; EndFrame = long.MinValue; Eos = false; }

		/// <summary>
		/// Places a decoded chunk whose first output frame is frame, reconciling it with where the
		/// window currently ends.
		/// </summary>
		public void Append(ReadOnlySpan<float> stereo, long frame) {
			int n = stereo.Length / 2;
			if (n == 0) return;
			// An empty or cleared window restarts at this chunk, so the first chunk after a seek
			// sets the window's origin.
			if (_count == 0 || EndFrame == long.MinValue) { _start = 0; _firstFrame = frame; }
			else {
				// Gaps of up to 48 frames either way are ignored and the chunk is appended
				// directly. For example, if the window ends at 1000, a chunk at 1030 lands at
				// 1000, a chunk at 1200 gets 200 frames of silence first, and a 300-frame chunk at
				// 900 loses its first 100 frames.
				long gap = frame - (_firstFrame + _count);
				if (gap > 96000 || gap < -96000) { _start = 0; _count = 0; _firstFrame = frame; }   // discontinuity: restart
				else if (gap > 48) AppendSilence((int)gap);   // brief loss: pad with silence
				else if (gap < -48) {                          // overlap: skip old part
					int skip = (int)-gap;
					// A chunk lying wholly inside what is already stored adds nothing.
					if (skip >= n) return;
					stereo = stereo[(skip * 2)..];
					n -= skip;
				}
			}
			Ensure(n);
			stereo.CopyTo(_data.AsSpan((_start + _count) * 2, n * 2));
			_count += n; EndFrame = _firstFrame + _count;
		}

		void AppendSilence(int frames) { Ensure(frames); _data.AsSpan((_start + _count) * 2, frames * 2).Clear(); _count += frames; EndFrame = _firstFrame + _count; }

		/// <summary>
		/// Makes room for frames more samples after the window. When capacity is short, the buffer
		/// grows to at least double, copying only the live samples. Otherwise, if the tail would
		/// run past the array, the live samples are moved to the front; for example, capacity 96000
		/// with _start 90000, _count 5000 and 2000 new frames compacts.
		/// </summary>
		void Ensure(int frames) {
			int cap = _data.Length / 2;
			if (_count + frames > cap) {
				int newCap = Math.Max((_count + frames) * 2, cap * 2);
				var nd = new float[newCap * 2];
				Array.Copy(_data, _start * 2, nd, 0, _count * 2);
				_data = nd; _start = 0;
			} else if (_start + _count + frames > cap) {
				Array.Copy(_data, _start * 2, _data, 0, _count * 2); _start = 0;
			}
		}

		/// <summary>
		/// Adds the part of the window that overlaps output frames t0 to t0 + frames into dst, with
		/// a gain that ramps linearly from from at t0 toward to. g starts at the ramp value of the
		/// first overlapped frame: with from 0, to 1 and frames 1024, an overlap starting at t0 +
		/// 512 begins at 0.5.
		/// </summary>
		public void MixInto(float[] dst, long t0, int frames, float from, float to) {
			if (_count == 0) return;
			long a = Math.Max(t0, _firstFrame), b = Math.Min(t0 + frames, _firstFrame + _count);
			if (b <= a) return;
			int src = (int)(_start + (a - _firstFrame)) * 2, di = (int)(a - t0) * 2, n = (int)(b - a);
			float step = (to - from) / frames, g = from + step * (int)(a - t0);
			for (int i = 0; i < n; i++) { dst[di + i * 2] += g * _data[src + i * 2]; dst[di + i * 2 + 1] += g * _data[src + i * 2 + 1]; g += step; }
		}

		/// <summary>
		/// Drops samples before beforeFrame by advancing _start instead of copying, keeping the
		/// window from growing during playback.
		/// </summary>
		public void Discard(long beforeFrame) {
			if (_count == 0) return;
			long skip = beforeFrame - _firstFrame;
			if (skip <= 0) return;
			if (skip >= _count) { _start = 0; _count = 0; return; }
			_start += (int)skip; _count -= (int)skip; _firstFrame += skip;
		}

		// source float/int16 interleaved -> stereo float32 @ 48 kHz (linear resampling)
		public float[] Convert(byte[] raw) {
			int sampleBytes = SrcFloat ? 4 : 2;
			// A trailing partial frame in raw is ignored.
			int frames = raw.Length / (sampleBytes * SrcChannels);
			float[] st;
			// Stereo float input already has the output layout, so the bytes are reinterpreted and
			// copied in one step.
			if (SrcFloat && SrcChannels == 2) {
				st = new float[frames * 2];
				System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(raw.AsSpan(0, frames * 8)).CopyTo(st);
			} else {
				st = new float[frames * 2];
				for (int i = 0; i < frames; i++) {
					// Only the first two channels are used and mono is duplicated to both sides;
					// int16 is scaled by 1/32768 into [-1, 1).
					float l = SrcFloat ? BitConverter.ToSingle(raw, i * SrcChannels * 4) : BitConverter.ToInt16(raw, i * SrcChannels * 2) / 32768f;
					float r = SrcChannels > 1 ? (SrcFloat ? BitConverter.ToSingle(raw, (i * SrcChannels + 1) * 4) : BitConverter.ToInt16(raw, (i * SrcChannels + 1) * 2) / 32768f) : l;
					st[i * 2] = l; st[i * 2 + 1] = r;
				}
			}
			if (SrcRate == ClipPlayer.Rate || frames == 0) return st;
			// For example, 441 frames at 44100 Hz become 480 output frames.
			int n = (int)(frames * (long)ClipPlayer.Rate / SrcRate);
			var outp = new float[n * 2];
			double ratio = SrcRate / (double)ClipPlayer.Rate;
			for (int i = 0; i < n; i++) {
				// sp is the source position for output frame i. i1 is clamped to the last frame so
				// the chunk's end repeats its last sample, and each chunk is resampled on its own
				// with no state carried across chunks.
				double sp = i * ratio;
				int i0 = (int)sp, i1 = Math.Min(i0 + 1, frames - 1);
				float f = (float)(sp - i0);
				outp[i * 2] = st[i0 * 2] + (st[i1 * 2] - st[i0 * 2]) * f; outp[i * 2 + 1] = st[i0 * 2 + 1] + (st[i1 * 2 + 1] - st[i0 * 2 + 1]) * f;
			}
			return outp;
		}
	}

	private readonly AudioTrackState[] _tracks;

	public double Duration { get; }
	int _audioIssue;    // 0 none, PlayerAudioIssue + 1
	public double FrameDuration => _frameDuration;
	public int TrackCount => _tracks.Length;
	public string[] TrackNames { get; }
	/// <summary>
	/// Builds a new array on every call.
	/// </summary>
	public long[] TrackOffsets => _tracks.Select(t => t.OffsetFrames).ToArray();
	/// <summary>
	/// Exactly one mix block: 1024 frames times two channels.
	/// </summary>
	private readonly float[] _mix = new float[2048];
	public Engine.ClipAlignment Alignment { get; } = new();
	public bool SoftKnee { get => _softKnee; set => _softKnee = value; }
	public int VideoWidth => _w;
	public int VideoHeight => _h;
	public float[] Gain { get; }
	public bool[] Muted { get; }

	readonly bool _headless;
	AudioOutput? _out;
	bool _useAudioClock;
	readonly object _clock = new();
	readonly Stopwatch _sw = new();
	long _outFrame;     // output frame base (advanced by 1024 per mix block)
	/// <summary>
	/// Timeline seconds at which the current clock started from zero; Position is this plus the
	/// played or elapsed time.
	/// </summary>
	double _seekBase;
	volatile bool _seeking;
	/// <summary>
	/// NaN means no seek is waiting. Any other value is the target the worker has yet to apply, and
	/// Position reports it meanwhile.
	/// </summary>
	double _pendingSeek = double.NaN;

	readonly object _gate = new();
	readonly AutoResetEvent _wake = new(false);
	bool _wantPlaying, _disposed;

	readonly object _queueLock = new();
	readonly List<Frame> _queue = new();
	readonly Stack<byte[]> _pool = new();
	/// <summary>
	/// _frameSeq numbers decoded frames; _shownSeq is the last one TryGetFrame returned, so the
	/// same frame is not handed out twice.
	/// </summary>
	long _frameSeq, _shownSeq = -1;
	volatile bool _softKnee;
	public bool IsPlaying { get { lock (_gate) return _wantPlaying; } }
	public string? LastError { get; private set; }
	public string? LastErrorShown { get; private set; }
	Thread? _thread;
	bool _playing;
	byte[]? _shown;
	public string? AudioError { get; private set; }
	/// <summary>
	/// The int holds the enum value plus one and is accessed with Volatile, so a reader on another
	/// thread sees the latest write.
	/// </summary>
	internal PlayerAudioIssue? AudioIssue {
		get {
			int v = Volatile.Read(ref _audioIssue);
			return v == 0 ? null : (PlayerAudioIssue)(v - 1);
		}
		private set => Volatile.Write(ref _audioIssue, value is { } v ? (int)v + 1 : 0);
	}

	// why the preview is silent, as the caption shows it
	internal static string AudioIssueText(PlayerAudioIssue issue)
		=> issue == PlayerAudioIssue.NoDevice ? L.T("no output device, the preview is silent")
		: issue == PlayerAudioIssue.Stopped ? L.T("the output device stopped responding, the preview is silent")
		: L.T("the output device could not start, the preview is silent");

	// the same reasons in English, for the log and AudioError
	static string AudioIssueEnglish(PlayerAudioIssue issue) =>
		issue == PlayerAudioIssue.NoDevice ? "no output device, the preview is silent"
		: issue == PlayerAudioIssue.Stopped ? "the output device stopped responding, the preview is silent"
		: "the output device could not start, the preview is silent";

	// first note kept, later reasons do not replace it
	void NoteAudioIssue(PlayerAudioIssue issue) {
		// Once any reason is set, later ones change neither AudioIssue nor AudioError.
		if (AudioIssue != null) return;
		AudioIssue = issue;
		AudioError = AudioIssueEnglish(issue);
	}

	public event Action? Ended;

	public ClipPlayer(string path, int previewMaxWidth) : this(path, previewMaxWidth, false) { }

	/// <summary>
	/// Opens the video reader first. Everything after it sits in a try whose catch releases
	/// whatever was already opened before rethrowing.
	/// </summary>
	internal ClipPlayer(string path, int previewMaxWidth, bool headless) {
		_headless = headless;
		EnsureStarted();

		// Advanced video processing lets the reader convert decoded video to RGB32 and scale it,
		// which SetVideoType relies on.
		var attrs = CreateAttributes(2);
		SetU32(attrs, MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
		IMFSourceReader* r;
		var hr = MFCreateSourceReaderFromURL(path, attrs, &r);
		attrs->Release();
		Check(hr, "MFCreateSourceReaderFromURL");
		// Empty arrays are set before the try so ReleaseAll in the catch can iterate them.
		_video = r; _tracks = [];
		Gain = []; Muted = [];
		try {
			uint vs = MediaSource;
			int nativeW = 0, nativeH = 0;
			IMFMediaType* mt;
			// Native type index 0 of each stream is enumerated until the call fails, which marks
			// the end of the streams; the first video stream found is used.
			for (uint i = 0; r->GetNativeMediaType(i, 0, &mt).Succeeded; i++) {
				var a = (IMFAttributes*)mt;
				if (GetGuid(a, MF_MT_MAJOR_TYPE) == MFMediaType_Video && vs == MediaSource) {
					vs = i;
					ulong size = GetU64(a, MF_MT_FRAME_SIZE, 0);
					// The frame size packs width in the high 32 bits and height in the low 32.
					nativeW = (int)(size >> 32); nativeH = (int)(size & 0xFFFFFFFF);
					ulong rate = GetU64(a, MF_MT_FRAME_RATE, 0);
					uint n = (uint)(rate >> 32), dn = (uint)(rate & 0xFFFFFFFF);
					// The frame rate packs numerator high and denominator low, so 30000/1001 gives
					// 0.03337 s per frame. Only rates above 1 fps replace the 1/60 default.
					if (n > 0 && dn > 0 && dn < n) _frameDuration = (double)dn / n;
				}
				mt->Release();
			}
			if (vs == MediaSource) throw new ClipPlayerException(Note.Of("No video stream in file"));

			// track names only when they match the number of audio streams
			var audio = Trimmer.AudioStreamsOf(path);
			var alignment = Alignment = ClipAlignment.Read(path);
			// When the counts differ, TrackNames is null and every track offset below stays 0.
			TrackNames = alignment.Names.Length == audio.Count ? alignment.Names : null;
			_videoStream = vs;
			// This reader delivers only the video stream; audio comes from the separate per-track
			// readers.
			r->SetStreamSelection(AllStreams, false);
			Check(r->SetStreamSelection(vs, true), "SetStreamSelection(video)");

			int outW = nativeW, outH = nativeH;
			// Shrinks to the preview width, keeping aspect ratio and even dimensions. For example,
			// 1920x1080 with a maximum of 1280 or 1281 gives 1280x720.
			if (previewMaxWidth > 0 && nativeW > previewMaxWidth && nativeH > 0) {
				outW = previewMaxWidth & ~1;
				outH = Math.Max(2, (int)Math.Round(nativeH * (double)outW / nativeW) & ~1);
			}
			hr = SetVideoType(outW, outH, withSize: outW != nativeW);
			// If the scaled type is refused, the native size is requested without a size
			// attribute.
			if (hr.Failed && outW != nativeW) hr = SetVideoType(nativeW, nativeH, withSize: false);
			Check(hr, "SetCurrentMediaType(RGB32)");
			// _w, _h and _stride come from what the reader actually reports, which need not be the
			// requested size.
			RefreshVideoType(initial: true);

			var dv = new PROPVARIANT();
			var durKey = MF_PD_DURATION;
			if (r->GetPresentationAttribute(MediaSource, &durKey, &dv).Succeeded && dv.vt == Windows.Win32.System.Variant.VARENUM.VT_UI8)
				Duration = (long)dv.uhVal / 1e7;
			PropVariantClear(ref dv);

			// one reader per audio stream
			_tracks = new AudioTrackState[audio.Count];
			for (int i = 0; i < _tracks.Length; i++)
				_tracks[i] = new AudioTrackState { Stream = audio[i], OffsetFrames = TrackNames != null ? alignment.OffsetFrames[i] : 0 };
			Gain = new float[_tracks.Length]; Array.Fill(Gain, 1f);
			Muted = new bool[_tracks.Length];
			foreach (var t in _tracks) {
				// Each track gets its own reader, so its position and reads are independent of the
				// video and of the other tracks; owner is disposed in ReleaseAll.
				var tr = ClipSource.Open(path, null, out var owner);
				t.Reader = tr; t.Owner = owner;
				tr->SetStreamSelection(AllStreams, false);
				Check(tr->SetStreamSelection(t.Stream, true), "SetStreamSelection(audio)");
				ConfigureAudio(t);
			}
			Log.Info($"Preview: {Path.GetFileName(path)} {nativeW}x{nativeH} -> {_w}x{_h} @ {1.0 / _frameDuration:0.##} fps, {_tracks.Length} audio track(s), {Duration:0.00}s");

			if (headless) return;   // offline rendering: RenderAudio drives the readers directly

			// A pending seek to 0 makes the worker's first pass decode the opening frame, and
			// _seeking keeps TryGetFrame returning false until then.
			_pendingSeek = 0; _seeking = true;
			_thread = new Thread(Worker) { IsBackground = true, Name = "Clink.Preview", Priority = ThreadPriority.AboveNormal };
			_thread.SetApartmentState(ApartmentState.MTA);
			_thread.Start();
		} catch {
			ReleaseAll();
			throw;
		}
	}

	/// <summary>
	/// Requests RGB32 output, plus a frame size only when withSize is set, and returns the reader's
	/// result without throwing.
	/// </summary>
	unsafe HRESULT SetVideoType(int w, int h, bool withSize) {
		var mt = CreateMediaType();
		try {
			var a = (IMFAttributes*)mt;
			SetGuid(a, MF_MT_MAJOR_TYPE, MFMediaType_Video);
			SetGuid(a, MF_MT_SUBTYPE, MFVideoFormat_RGB32);
			if (withSize) SetSize(a, MF_MT_FRAME_SIZE, (uint)w, (uint)h);
			return _video->SetCurrentMediaType(_videoStream, null, mt);
		} finally {
			mt->Release();
		}
	}

	/// <summary>
	/// The initial call fixes _w, _h and _stride. Later calls compare the new size with that fixed
	/// size, because pooled buffers and CopyFrame assume it. A differing size sets _sizeMismatch,
	/// so DecodeVideo skips frames until the size returns, and the warning is logged only once.
	/// </summary>
	unsafe void RefreshVideoType(bool initial) {
		IMFMediaType* cur;
		if (_video->GetCurrentMediaType(_videoStream, &cur).Failed) return;
		var a = (IMFAttributes*)cur;
		ulong sz = GetU64(a, MF_MT_FRAME_SIZE, 0);
		int w = (int)(sz >> 32), h = (int)(sz & 0xFFFFFFFF);
		// A missing stride attribute defaults to tightly packed rows of w * 4 bytes.
		int stride = (int)GetU32(a, MF_MT_DEFAULT_STRIDE, (uint)(w * 4));
		cur->Release();
		if (initial) {
			if (w <= 0 || h <= 0) throw new ClipPlayerException(Note.Of("Decoder reported an empty frame size"));
			_w = w; _h = h; _stride = stride == 0 ? w * 4 : stride;
			return;
		}
		_sizeMismatch = w != _w || h != _h;
		if (!_sizeMismatch) { _stride = stride == 0 ? w * 4 : stride; return; }
		if (!_sizeWarned) { _sizeWarned = true; Log.Warn($"Preview: frame size changed to {w}x{h} mid-stream, frames skipped"); }
	}

	// float first, then 16-bit PCM; fully described types before bare ones
	static unsafe void ConfigureAudio(AudioTrackState t) {
		// The first type the reader accepts wins; the bare types let the decoder pick rate and
		// channels, which are read back below.
		if (!TrySetAudioType(t, MFAudioFormat_Float, true) &&
			!TrySetAudioType(t, MFAudioFormat_PCM, true) &&
			!TrySetAudioType(t, MFAudioFormat_Float) &&
			!TrySetAudioType(t, MFAudioFormat_PCM))
			throw new ClipPlayerException(Note.Of("Audio stream cannot be decoded to PCM"));
		IMFMediaType* cur;
		Check(t.Reader->GetCurrentMediaType(t.Stream, &cur), "GetCurrentMediaType(audio)");
		try {
			var a = (IMFAttributes*)cur;
			t.SrcFloat = GetGuid(a, MF_MT_SUBTYPE) == MFAudioFormat_Float;
			// The floor of 1 keeps Convert from dividing by zero.
			t.SrcChannels = Math.Max(1, (int)GetU32(a, MF_MT_AUDIO_NUM_CHANNELS, 2));
			t.SrcRate = Math.Max(1, (int)GetU32(a, MF_MT_AUDIO_SAMPLES_PER_SECOND, Rate));
			// Convert only handles 16-bit integer samples.
			if (!t.SrcFloat && GetU32(a, MF_MT_AUDIO_BITS_PER_SAMPLE, 16) != 16)
				throw new ClipPlayerException(Note.Of("Unsupported PCM sample size"));
			if (t.SrcRate != Rate || t.SrcChannels != 2 || !t.SrcFloat) Log.Info($"Preview audio stream {t.Stream}: decoding as {(t.SrcFloat ? "float" : "pcm16")} {t.SrcChannels}ch {t.SrcRate} Hz (converted)");
		} finally {
			cur->Release();
		}
	}

	/// <summary>
	/// With full set, the type asks for 48 kHz stereo outright, so Convert needs no resampling when
	/// it is accepted.
	/// </summary>
	static unsafe bool TrySetAudioType(AudioTrackState t, Guid subtype, bool full = false) {
		var mt = CreateMediaType();
		try {
			var a = (IMFAttributes*)mt;
			SetGuid(a, MF_MT_MAJOR_TYPE, MFMediaType_Audio);
			SetGuid(a, MF_MT_SUBTYPE, subtype);
			if (full) {
				// full description: 48 kHz stereo with sample size and block alignment
				uint sampleSize = subtype == MFAudioFormat_Float ? 4u : 2u;
				SetU32(a, MF_MT_AUDIO_BITS_PER_SAMPLE, sampleSize * 8);
				SetU32(a, MF_MT_AUDIO_SAMPLES_PER_SECOND, Rate);
				SetU32(a, MF_MT_AUDIO_NUM_CHANNELS, 2);
				SetU32(a, MF_MT_AUDIO_BLOCK_ALIGNMENT, sampleSize * 2);
				// For float this is 4 * 2 * 48000 = 384000 bytes per second.
				SetU32(a, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, sampleSize * 2 * Rate);
				SetU32(a, MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
			}
			return t.Reader->SetCurrentMediaType(t.Stream, null, mt).Succeeded;
		} finally {
			mt->Release();
		}
	}

	// computed from the clock: works while paused and while seeking
	public double Position {
		get {
			lock (_clock) {
				if (!double.IsNaN(_pendingSeek)) return _pendingSeek;
				// The audio output's played seconds are the clock while it is in use; otherwise
				// the stopwatch, which runs only while playing, is used.
				var o = _out; double play = _useAudioClock && o != null ? o.PlayedSeconds : _sw.Elapsed.TotalSeconds;
				double p = _seekBase + play;
				return Duration > 0 ? Math.Min(p, Duration) : p;
			}
		}
	}

	/// <summary>
	/// Only the wish is recorded; the worker starts or stops the clock when it next compares it
	/// with _playing.
	/// </summary>
	public void Play() { lock (_gate) { if (_disposed) return; _wantPlaying = true; } _wake.Set(); }
	public void Pause() { lock (_gate) { if (_disposed) return; _wantPlaying = false; } _wake.Set(); }

	public void Seek(double seconds) {
		if (double.IsNaN(seconds)) return;
		// A newer seek overwrites an older one not yet applied, so only the latest target is
		// carried out.
		lock (_clock) { _pendingSeek = Math.Max(0, Duration > 0 ? Math.Min(seconds, Duration) : seconds); _seeking = true; }
		_wake.Set();
	}

	// UI thread only; the returned buffer stays valid until the next frame is shown
	public bool TryGetFrame(double position, out byte[] bgra, out double pts) {
		bgra = []; pts = 0;
		// While the worker has a seek pending or in progress, the queue may hold stale frames, so
		// nothing is returned.
		if (_seeking) return false;
		lock (_queueLock) {
			// Drops front frames whose successor is also due, leaving the latest due frame in
			// front. For example, with queued times 1.000, 1.033 and 1.066 at position 1.05, 1.000
			// is dropped and 1.033 is shown.
			while (_queue.Count >= 2 && _queue[1].Pts <= position + Tol) { var f = _queue[0]; _queue.RemoveAt(0); ReturnLocked(f.Data); }
			if (_queue.Count > 0) {
				var f = _queue[0];
				// A seek result is shown even when its time is ahead of the position, so the
				// picture updates right after a seek.
				if (f.Seq != _shownSeq && (f.SeekResult || f.Pts <= position + Tol)) {
					// The previously shown buffer goes back to the pool only now that the UI holds
					// the new one.
					var old = _shown; _shown = f.Data; _shownSeq = f.Seq;
					if (old != null && old != f.Data) ReturnLocked(old);
					bgra = f.Data; pts = f.Pts; return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Runs until Close sets _disposed or an exception occurs. An exception is kept in LastError
	/// and LastErrorShown, and in every case the finally releases the native resources on this
	/// thread.
	/// </summary>
	void Worker() {
		try {
			// A missing device degrades to a silent preview; the worker keeps its
			// video clock so playback does not stall
			if (_tracks.Length > 0) {
				try {
					_out = new AudioOutput();
					lock (_clock) _useAudioClock = true;
				} catch (Exception e) {
					Log.Warn("Preview audio output unavailable, playing silently: " + e.Message);
					_out = null;
					NoteAudioIssue(PlayerAudioIssue.NoDevice);
				}
			}

			// One read per track primes each window before the loop starts.
			foreach (var t in _tracks) ReadAudio(t);
			while (true) {
				bool want, dispose;
				lock (_gate) { dispose = _disposed; want = _wantPlaying; }
				if (dispose) break;

				double seek;
				lock (_clock) seek = _pendingSeek;
				// A pending seek is handled before anything else, and the loop restarts so a newer
				// request or a state change is seen at once.
				if (!double.IsNaN(seek)) {
					DoSeek(seek);
					_seeking = false;
					continue;
				}

				if (want != _playing) {
					_playing = want;
					if (want) StartClock(); else StopClock();
				}

				if (_playing) {
					var o = _out;
					if (_useAudioClock && o != null) {
						// Keep the output buffer filled; the device pulls at its own rate, which is the playback clock
						int target = o.TargetFrames;
						int guard = 0;
						while (!o.Failed && o.PendingFrames + Block <= target && guard++ < 16) {
							MixBlock();
							o.Write(_mix.AsSpan(), target);
						}
						// One more block per loop; on an output error nothing is mixed and the output is dropped
						if (!o.Failed) {
							MixBlock();
							o.Write(_mix.AsSpan(), target);
						}
						if (o.Failed) DropAudioOutput(PlayerAudioIssue.Stopped);
					} else Thread.Sleep(4);
					FillVideo();
					CheckEnded();
				} else {
					FillVideo();
					// While paused, the worker waits up to 30 ms or until Play, Pause, Seek or
					// Close wakes it.
					_wake.WaitOne(30);
				}
			}
		} catch (Exception e) {
			LastErrorShown = UserText.Of(e);
			LastError = e.Message;
			Log.Error("Preview player", e);
		} finally {
			ReleaseAll();
		}
	}

	/// <summary>
	/// Called after _playing is set. If the device fails to start, DropAudioOutput switches to the
	/// stopwatch and starts it because _playing is true.
	/// </summary>
	void StartClock() {
		// prime one block before the device starts
		var o = _out;
		if (_useAudioClock && o != null) {
			if (!o.Failed && o.PendingFrames + Block <= o.TargetFrames) { MixBlock(); o.Write(_mix.AsSpan(), o.TargetFrames); }
			o.Start();
			if (!o.IsStarted) { DropAudioOutput(o.Failed ? PlayerAudioIssue.Stopped : PlayerAudioIssue.StartFailed); }
		}
		if (!_useAudioClock) lock (_clock) _sw.Start();
	}
	void StopClock() { _out?.Stop(); lock (_clock) _sw.Stop(); }

	// the stopwatch carries on from the current position, so the video does not step back
	void DropAudioOutput(PlayerAudioIssue issue) {
		string why = AudioIssueEnglish(issue);
		var o = _out; double actual = Position;
		lock (_clock) {
			if (double.IsNaN(_pendingSeek)) _seekBase = actual;
			_useAudioClock = false; _sw.Reset(); if (_playing) _sw.Start();
		}
		_out = null;
		try { o?.Dispose(); } catch (Exception e) { Log.Warn("Preview audio output dispose: " + e.Message); }
		NoteAudioIssue(issue);
		Log.Warn("Preview: " + why);
	}

	void DoSeek(double requested) {
		double seconds = Duration > 0 ? Math.Clamp(requested, 0, Duration) : Math.Max(0, requested);
		// Queued output audio from before the seek is discarded so it is not heard after the jump.
		_out?.Reset();
		lock (_clock) {
			_seekBase = seconds; _sw.Reset();
			// The pending target is cleared only if no newer Seek replaced it, so the worker's
			// next pass applies the newer one.
			if (_pendingSeek == requested) _pendingSeek = double.NaN;   // a newer request stays queued
		}
		if (_out != null) SeekAudio(seconds);
		// Mixing resumes at the output frame of the target, e.g. 2.5 s becomes frame 120000.
		_outFrame = FrameOf(seconds);

		Frame? display = null;
		bool realSeek = false;
		bool readAhead;
		lock (_queueLock) {
			int keep = -1;
			// keep is the index of the last queued frame at or before the target, or -1 when none
			// is.
			for (int i = 0; i < _queue.Count; i++) if (_queue[i].Pts <= seconds + Tol) keep = i;
			for (int i = 0; i < keep; i++) ReturnLocked(_queue[i].Data);
			if (keep > 0) _queue.RemoveRange(0, keep);
			// If a queued frame covers the target and a later frame is queued too, or the stream
			// has ended, nothing needs decoding.
			readAhead = keep >= 0 && (_queue.Count >= 2 || _videoEos);
			if (readAhead) {
				_queue[0].SeekResult = true;   // the frame at or behind the target stays on screen ("caught up")
			} else {
				if (keep >= 0) { display = _queue[0]; _queue.RemoveAt(0); }
				// a short step forward decodes on from the reader; anything else repositions it
				realSeek = _queue.Count > 0 || _videoEos || _lastVideoPts < 0 || seconds < _lastVideoPts - Tol || seconds - _lastVideoPts >= 1.5;
				ClearQueueLocked();
				if (realSeek && display != null) { ReturnLocked(display.Data); display = null; }
			}
		}
		if (!readAhead) {
			if (realSeek) {
				// The reader is sought slightly past the target, using the same slack as the frame
				// comparisons.
				SeekReader(_video, seconds + Tol);
				// a new read-ahead window starts here
				_videoEos = false;
				_lastVideoPts = -1;
			}
			while (!_videoEos) {
				var f = DecodeVideo();
				if (f == null) break;
				// Keeps only the latest frame at or before the target and returns earlier ones to
				// the pool.
				if (f.Pts <= seconds + Tol) { if (display != null) Return(display.Data); display = f; continue; }
				// The first frame past the target ends the loop. If nothing at or before the
				// target was found, that frame is shown stamped with the target time.
				if (display == null) { f.Pts = seconds; f.SeekResult = true; } else { display.SeekResult = true; Enqueue(display); }
				Enqueue(f); display = null;
				break;
			}
			// Reached when decoding hit the end of stream: the last frame at or before the target
			// is shown.
			if (display != null) { display.SeekResult = true; Enqueue(display); }
		}
		if (_playing) StartClock();
	}

	unsafe void SeekAudio(double target) {
		foreach (var t in _tracks) {
			// The reader seeks to the target minus the track's offset, so after Append adds the
			// offset the samples land at the target. For example, an offset of 4800 frames (0.1 s)
			// and a target of 5 s seek the reader to 4.9 s.
			SeekReader(t.Reader, Math.Max(0, target - t.OffsetFrames / (double)Rate));   // shifted tracks seek slightly before
			t.Clear();
		}
	}

	/// <summary>
	/// Each track's ramp level is set to its gain first, so the rendered audio starts without a
	/// fade-in.
	/// </summary>
	internal float[] RenderAudio(double fromSeconds, int frames) {
		if (!_headless) throw new InvalidOperationException("RenderAudio is for a headless player");
		SeekAudio(fromSeconds);
		for (int i = 0; i < _tracks.Length; i++) _tracks[i].Current = Muted[i] ? 0 : Gain[i];
		_outFrame = FrameOf(fromSeconds);
		var result = new float[frames * 2];
		// The last block may be partial; only the frames still needed are copied, and the result
		// holds exactly frames stereo frames.
		for (int i = 0; i < frames; i += Block) { MixBlock(); Array.Copy(_mix, 0, result, i * 2, Math.Min(Block, frames - i) * 2); }
		return result;
	}

	/// <summary>
	/// Each track is read until its window reaches the block end or its stream ends, capped at 512
	/// reads per block. Its samples are then added with a gain ramp from the previous block's gain
	/// to the current one, so mute and gain changes fade over one block of about 21 ms.
	/// </summary>
	void MixBlock() {
		long t0 = _outFrame, end = t0 + Block;
		Array.Clear(_mix);
		for (int s = 0; s < _tracks.Length; s++) {
			var t = _tracks[s];
			for (int g = 0; !t.Eos && t.EndFrame < end && g++ < 512; ) ReadAudio(t);
			var gain = Muted[s] ? 0f : Gain[s];
			var from = t.Current;
			if (from != 0 || gain != 0) t.MixInto(_mix, t0, Block, from, gain);
			t.Current = gain;
			t.Discard(end);
		}
		// one limiter over the whole sum: soft knee, or a hard limit to +-1
		bool soft = _softKnee;
		// The hard limit v / max(1, |v|) leaves values within ±1 unchanged and maps 1.5 to 1 and
		// -2 to -1.
		for (int i = 0; i < _mix.Length; i++) { float v = _mix[i]; _mix[i] = soft ? AudioTrack.SoftKnee(v) : v / MathF.Max(1f, MathF.Abs(v)); }
		_outFrame = end;
	}

	unsafe void ReadAudio(AudioTrackState t) {
		uint flags; long ts; IMFSample* sample;
		// The timestamp is in 100 ns units and is converted to output frames below, then shifted
		// by the track offset.
		var hr = t.Reader->ReadSample(t.Stream, 0, null, &flags, &ts, &sample);
		// A failing ReadSample ends that track's audio (the video keeps going)
		if (hr.Failed) { Log.Warn($"Preview audio ReadSample failed 0x{(uint)hr.Value:X8}"); t.Eos = true; return; }
		// An error is treated as the end of the stream.
		if ((flags & (uint)(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM)) != 0) t.Eos = true;
		// A read can report only flags with no sample; the Eos flag set above is then the result.
		if (sample == null) return;
		try {
			var raw = ReadSampleBytes(sample);
			if (raw.Length == 0) return;
			t.Append(t.Convert(raw), FrameOf(ts) + t.OffsetFrames);
		} finally {
			sample->Release();
		}
	}

	// Video keeps a bounded read-ahead window, decoding at most about 12 ms per call
	void FillVideo() {
		long tick = Stopwatch.GetTimestamp();
		while (!_videoEos && QueueCount() < MaxQueue) {
			var f = DecodeVideo();
			if (f == null) break;
			// While playing, a frame more than 50 ms behind the clock is dropped, but only when
			// another frame is already queued, so something remains to show.
			if (_playing && QueueCount() > 0 && f.Pts < Position - 0.05) {
				Return(f.Data);   // far behind: dropped
			} else {
				Enqueue(f);
			}
			if (Stopwatch.GetElapsedTime(tick).TotalMilliseconds > 12) break;
		}
	}

	void CheckEnded() {
		// Audio ends with the longest track; video can also end audio-less clips
		if (_useAudioClock) foreach (var t in _tracks) if (!t.Eos) return;
		double pos = Position;
		// After video end of stream, playback ends once the position reaches the last decoded
		// frame; otherwise it uses Duration, and an unknown Duration never ends it.
		if (!(_videoEos
			? pos >= _lastVideoPts - Tol
			: Duration > 0 && pos >= Duration - Tol)) return;
		_playing = false;
		lock (_gate) _wantPlaying = false;
		StopClock();
		try { Ended?.Invoke(); } catch (Exception e) { Log.Warn("Preview Ended handler: " + e.Message); }
	}

	/// <summary>
	/// Reads until it has a usable frame, returning null at end of stream or on a failed read;
	/// either case sets _videoEos.
	/// </summary>
	unsafe Frame? DecodeVideo() {
		while (true) {
			uint flags; long ts; IMFSample* sample;
			var hr = _video->ReadSample(_videoStream, 0, null, &flags, &ts, &sample);
			if (hr.Failed) { Log.Warn($"Preview video ReadSample failed 0x{(uint)hr.Value:X8}"); _videoEos = true; return null; }
			if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0) RefreshVideoType(initial: false);
			if ((flags & (uint)(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM)) != 0) { if (sample != null) sample->Release(); _videoEos = true; return null; }
			if (sample == null) continue;
			try {
				// The continue still passes through the finally, so the skipped sample is
				// released.
				if (_sizeMismatch) continue;
				var buf = Rent();
				if (!CopyFrame(sample, buf)) { Return(buf); continue; }
				_lastVideoPts = ts / 1e7;
				return new Frame { Pts = _lastVideoPts, Data = buf, Seq = _frameSeq++ };
			} finally {
				sample->Release();
			}
		}
	}

	unsafe bool CopyFrame(IMFSample* sample, byte[] dst) {
		IMFMediaBuffer* buffer;
		if (sample->ConvertToContiguousBuffer(&buffer).Failed) return false;
		try {
			byte* data; uint max, cur;
			if (buffer->Lock(&data, &max, &cur).Failed) return false;
			try {
				int stride = Math.Abs(_stride), rowBytes = _w * 4;
				// Rejects buffers whose rows are narrower than a packed row or that hold fewer
				// bytes than _h rows of the stride.
				if (stride < rowBytes || (long)stride * _h > cur) return false;
				fixed (byte* d0 = dst) {
					// When rows are tightly packed and top-down, the whole frame is copied in one
					// call.
					if (_stride == rowBytes) System.Buffer.MemoryCopy(data, d0, dst.Length, (long)rowBytes * _h);
					else {
						bool flip = _stride < 0;
						// A negative stride means rows are stored bottom-up in the buffer; they
						// are copied in reverse order so dst is always top-down.
						for (int y = 0; y < _h; y++) { int src = flip ? (_h - 1 - y) : y; System.Buffer.MemoryCopy(data + (long)src * stride, d0 + (long)y * rowBytes, rowBytes, rowBytes); }
					}
				}
				return true;
			} finally {
				buffer->Unlock();
			}
		} finally {
			buffer->Release();
		}
	}

	int QueueCount() { lock (_queueLock) return _queue.Count; }
	void Enqueue(Frame f) { lock (_queueLock) _queue.Add(f); }

	byte[] Rent() {
		lock (_queueLock) if (_pool.Count > 0) return _pool.Pop();
		// A new buffer is sized from the fixed frame size, the same size ReturnLocked accepts
		// back.
		return new byte[_w * _h * 4];
	}
	void Return(byte[] buf) { lock (_queueLock) ReturnLocked(buf); }
	void ReturnLocked(byte[] buf) {
		// The buffer on screen is never pooled because the UI still reads it. Only buffers of the
		// current size are kept, up to 8.
		if (ReferenceEquals(buf, _shown)) return;
		if (buf.Length == _w * _h * 4 && _pool.Count < 8) _pool.Push(buf);
	}

	void ClearQueueLocked() {
		foreach (var f in _queue) ReturnLocked(f.Data);
		_queue.Clear();
	}

	/// <summary>
	/// For example, 1.5 s gives frame 72000, and 10,000,000 units of 100 ns give frame 48000.
	/// </summary>
	static long FrameOf(double seconds) => (long)Math.Round(seconds * ClipPlayer.Rate);
	static long FrameOf(long ts100ns) => (long)Math.Round(ts100ns * (ClipPlayer.Rate / 1e7));

	/// <summary>
	/// Each release has its own try, so one failure does not keep the others from running. It runs
	/// when the worker exits, when the constructor fails, or from Close when no worker was started.
	/// </summary>
	unsafe void ReleaseAll() {
		lock (_clock) _useAudioClock = false;
		var o = _out; _out = null;
		try { o?.Dispose(); } catch (Exception e) { Log.Warn("Preview audio output dispose: " + e.Message); }
		foreach (var t in _tracks) {
			try { Release(ref t.Reader); } catch (Exception e) { Log.Warn("Preview audio reader release: " + e.Message); }
			try { t.Owner?.Dispose(); t.Owner = null; } catch (Exception e) { Log.Warn("Preview audio stream close: " + e.Message); }
		}
		try { Release(ref _video); } catch (Exception e) { Log.Warn("Preview video reader release: " + e.Message); }
		lock (_queueLock) { _queue.Clear(); _pool.Clear(); }
	}

	/// <summary>
	/// Returns true once the player has stopped; false when called on the worker thread itself or
	/// when the worker does not finish within 5 seconds.
	/// </summary>
	public bool Close() {
		bool first;
		lock (_gate) { first = !_disposed; _disposed = true; }
		// Only the first call wakes the worker and stops the output.
		if (first) { _wake.Set(); _out?.Stop(); }   // unblock the waiting worker
		var t = _thread;
		if (t == null) { if (first) ReleaseAll(); return true; }
		// Joining the current thread would never finish, so the call returns at once.
		if (ReferenceEquals(Thread.CurrentThread, t)) return false;
		if (t.Join(5000)) return true;
		Log.Warn("Preview player thread did not stop in time"); return false;
	}

	public void Dispose() => Close();

	/// <summary>
	/// Pts is in seconds; SeekResult marks a frame that TryGetFrame shows even before its time
	/// comes.
	/// </summary>
	sealed class Frame { public double Pts; public byte[] Data = []; public long Seq; public bool SeekResult; }
}
