using System.Linq;
using Clink.Audio;
using Clink.Encode;

namespace Clink.Engine;

static class ClipWriter
{
	// Convenience overload for the existing h264/hevc callers.
	public static string[] Write(string path, IEnumerable<VideoSample> video, bool hevc,
		int width, int height, byte[] sequenceHeader,
		List<(AudioTrackDesc Desc, List<AacFrame> Frames)> audio, long origin100ns, uint fps, bool aligned = true) =>
		Write(path, video, hevc ? "hevc" : "h264", width, height, sequenceHeader, audio, origin100ns, fps, aligned);

	// Returns what the writer reports for each audio track when finishing.
	public static string[] Write(string path, IEnumerable<VideoSample> video, string codec,
		int width, int height, byte[] sequenceHeader,
		List<(AudioTrackDesc Desc, List<AacFrame> Frames)> audio, long origin100ns, uint fps, bool aligned = true)
	{
		using (var writer = new ClipMuxWriter(ClipOutput.FastStart(path),
			new ClipVideoConfig(codec, width, height, fps, sequenceHeader), audio.Select(a => a.Desc).ToList(), origin100ns, aligned))
		{
			// Per-track cursor into its frame list; it only advances, so each audio frame is added
			// exactly once across the interleave loop and the final flush.
			var audioIndex = new int[audio.Count];
			foreach (var v in video)
			{
				var videoPts = writer.NextVideoPts(v.Pts);
				// Interleave audio up to the video frame so packets are pushed in order.
				for (var i = 0; i < audio.Count; i++)
				{
					var frames = audio[i].Frames;
					// Audio whose Pts is at or before this frame's muxed Pts goes first; compared
					// against NextVideoPts rather than the raw sample Pts.
					while (audioIndex[i] < frames.Count && frames[audioIndex[i]].Pts <= videoPts)
						writer.AddAudio(i, frames[audioIndex[i]++]);
				}
				writer.AddVideo(v.Pts, v.Keyframe, v.Data);
				// Drops the frame's buffer so its bytes can be collected while the rest of the
				// video is still being written.
				v.Data = []; // nothing reads the sample afterwards
			}
			// Checked after the loop, so audio alone never produces a clip; an empty video
			// sequence throws before any trailing audio is flushed.
			if (!writer.HasVideo) throw Engine.NothingRecordedError();
			// Flush audio that ends after the last video frame.
			for (var i = 0; i < audio.Count; i++)
			{
				var frames = audio[i].Frames;
				while (audioIndex[i] < frames.Count) writer.AddAudio(i, frames[audioIndex[i]++]);
			}
			return writer.Finish().AudioTracks;
		}
	}
}
