/*
 * Runs the capture engine with no window for a set number of seconds and reports on it, writing
 * each line both to the console and to the log. The flow is: parse the arguments, load settings
 * and apply the overrides, pick a monitor, work out the codec and bitrate, build an EngineConfig,
 * and start the engine. It can then record, taking one clip partway through, stop the recording
 * and probe the files, and finally save a clip. It returns 0 on success, 2 when no monitor is
 * found or the engine is not running, 3 when saving a clip fails, and 4 for any recording failure.
 */
using System.IO;
using Clink.Native;
using Clink.Services;
using Clink.Audio;
using Clink.Engine;
using Clink.Encode;

namespace Clink.Diagnostics;

/// <summary>Headless engine check, optional recording included.</summary>
internal static class SelfTest
{
    /// <summary>
    /// Every line goes to both outputs, so the console transcript and the log stay the same, with
    /// log lines tagged "[selftest]".
    /// </summary>
    private static void Say(string s)
    {
        Console.WriteLine(s);
        Log.Info("[selftest] " + s);
    }

    public static int Run(string[] args)
    {
        // args[0] is never read. If args[1] is a number it sets the duration, clamped to 2..600,
        // and options are scanned from index 2. For example, "x 1000 --codec hevc" runs for 600 s.
        // Otherwise args[1] is scanned as an option or a folder.
        int seconds = 8;
        int argStart = 1;
        if (args.Length > 1 && int.TryParse(args[1], out int parsed))
        {
            seconds = Math.Clamp(parsed, 2, 600);
            argStart = 2;
        }

        // Matched at any position, including args[0], because this uses Any rather than the loop
        // below.
        bool quiet = args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));
        string? codecArg = null;
        string? folder = null;
        string? experimentArg = null;
        // --codec and --encoder-experiment take the next argument as their value, and are skipped
        // if nothing follows. The first argument not starting with "--" becomes the folder, and
        // later ones are ignored. Flags such as --record and --quiet fall through here unmatched.
        for (int i = argStart; i < args.Length; i++)
        {
            if (args[i].Equals("--codec", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                codecArg = args[++i];
            }
            else if (args[i].Equals("--encoder-experiment", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                experimentArg = args[++i];
            }
            else if (!args[i].StartsWith("--", StringComparison.Ordinal) && folder is null)
            {
                folder = args[i];
            }
        }
        Settings settings = Settings.Load();
        if (codecArg != null)
        {
            // Only this loaded Settings object changes; nothing here saves it.
            settings.Codec = codecArg;
        }
        if (folder != null)
        {
            // A relative folder is resolved against the current directory. CreateDirectory does
            // nothing if the folder already exists.
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
        }
        Say($"Clink self-test ({seconds}s). Log: {Log.Path}");
        Say("Settings: " + Settings.Dir + (AppDataRedirect.Detect()
            ? $" (this process runs inside {AppDataRedirect.FriendlyName} [{AppDataRedirect.Package}] and sees its private copy: {AppDataRedirect.FinalFolder})" : ""));

        List<MonitorInfo> monitors = Monitors.Enumerate();
        foreach (MonitorInfo m in monitors)
        {
            Say($"  monitor {m.ShortName,-9} {m.FriendlyName,-12} {m.Width}x{m.Height} @({m.Left},{m.Top}) primary={m.IsPrimary} hdr={m.IsHdr} " +
                $"sdrWhite={m.SdrWhiteNits:0}nits maxLum={m.MaxLuminance:0} gpu={m.AdapterName}");
        }
        // Uses the monitor whose device name matches the saved setting, ignoring case. Failing
        // that it uses the primary monitor, then the first one listed. It is null only when the
        // list is empty.
        MonitorInfo? monitor = monitors.FirstOrDefault(m => string.Equals(m.DeviceName, settings.MonitorDevice, StringComparison.OrdinalIgnoreCase))
            ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        if (monitor == null)
        {
            Say("No monitor found");
            return 2;
        }
        Say("Capturing " + monitor.Label);

        Capabilities.PreferMonitor(monitor);
        (uint outW, uint outH) = AppController.OutputSize(monitor, settings.Resolution);
        foreach (CodecInfo c in Capabilities.Codecs)
        {
            Say($"  codec {c.Name,-5} {(c.Supported ? c.EncoderName : c.Reason)}{(c.Experimental && c.Supported ? " (experimental)" : "")}");
        }
        Say($"  RAM {Capabilities.FormatBytes(Capabilities.PhysicalRamBytes())}, ring limit {Capabilities.FormatBytes(Capabilities.MaxRingBytes())}");

        string codec = Capabilities.EffectiveCodec(settings.Codec, outW, outH);
        // The codec in use differs from the normalized request. If the requested codec is
        // supported, the message blames H.264 being unable to encode this size; otherwise it says
        // the codec has no hardware encoder.
        if (codec != EngineConfig.NormalizeCodec(settings.Codec))
        {
            Say(Capabilities.IsSupported(settings.Codec)
                ? $"  H.264 cannot encode {outW}x{outH}, using {codec}"
                : "  " + settings.Codec + " has no hardware encoder here, using " + codec);
        }
        // A fixed 1 plus one per enabled audio track. For example, game and mic enabled gives 3.
        int trackCount = 1 + (settings.TrackGame ? 1 : 0) + (settings.TrackMic ? 1 : 0) +
            (settings.TrackVoice ? 1 : 0) + (settings.TrackDesktop ? 1 : 0);
        // The 5..3600 range applies only to the bitrate and size estimates. The engine's buffer
        // below is held to 10..60, so a setting of 300 is estimated at 300 s but runs with 60 s.
        int bufSec = Math.Clamp(settings.BufferSeconds, 5, 3600);
        (double autoBitrate, string? bitrateNote) = Capabilities.ResolveBitrate(settings, trackCount, bufSec);
        // Whatever ResolveBitrate returns, the engine gets 0.5..200 Mbps.
        double bitrate = Math.Clamp(autoBitrate, 0.5, 200);
        Say($"  bitrate {bitrate:0.#} Mbps ({codec}){(bitrateNote != null ? ": " + bitrateNote : "")}; " +
            $"{Capabilities.DescribeEstimate(bitrate, trackCount, bufSec)}; {Capabilities.DescribeRing(bitrate, bufSec).Text}");
        // The folder argument overrides the clips folder, and --encoder-experiment overrides the
        // saved experiment. Resolve is told whether a size target is set, meaning SizeTargetBytes
        // is above zero.
        EngineConfig config = new()
        {
            Monitor = monitor,
            OutWidth = outW,
            OutHeight = outH,
            Fps = (uint)Math.Clamp(settings.Fps, 15, 120),
            BitrateMbps = bitrate,
            Codec = codec,
            BufferSeconds = Math.Max(10, Math.Min(bufSec, 60)),
            CaptureCursor = settings.CaptureCursor,
            TrackDesktop = settings.TrackDesktop,
            TrackGame = settings.TrackGame,
            TrackMic = settings.TrackMic,
            TrackVoice = settings.TrackVoice,
            AllDeviceId = settings.AllDeviceId,
            MicDeviceId = settings.MicDeviceId,
            GameProcess = GameProcessTracker.NormalizeName(settings.GameProcess),
            VoiceApp = GameProcessTracker.NormalizeName(settings.VoiceApp),
            HdrKnee = settings.HdrKnee,
            HdrPeak = settings.HdrPeak,
            ClipsFolder = folder ?? settings.ClipsFolder,
            GopSeconds = Math.Clamp(settings.KeyframeSeconds, 0.25f, 5f),
            EncoderTuning = EncoderExperiments.Resolve(experimentArg ?? settings.EncoderExperiment, Capabilities.SizeTargetBytes(settings.SizeTarget) > 0),
        };
        if (config.EncoderTuning != null)
        {
            Say($"  encoder experiment: {config.EncoderTuning}{(experimentArg != null ? " (from --encoder-experiment)" : " (from settings)")}");
        }
        using Engine.Engine engine = new();
        // Start failure is checked through IsRunning and Error, ending with exit code 2.
        engine.Start(config);
        if (!engine.IsRunning)
        {
            Say("ENGINE FAILED: " + engine.Error);
            return 2;
        }
        EngineStats e = engine.GetStats();
        Say($"  encoder {e.Encoder} ({e.Codec}), ring {Capabilities.FormatBytes(e.RingBytes)} = {e.RingSeconds}s");
        // Like --quiet, --record is found at any position.
        bool withRecording = args.Any(a => a.Equals("--record", StringComparison.OrdinalIgnoreCase));
        string? recordingPath = null;
        string? midClip = null;
        if (withRecording)
        {
            try
            {
                // Recordings go under a "Recordings" subfolder of the clips folder in use. A
                // failure to start returns 4 before the timed loop runs.
                recordingPath = engine.StartRecording(new RecordingOptions(Path.Combine(config.ClipsFolder, "Recordings")));
                Say("Recording to " + recordingPath);
            }
            catch (Exception ex)
            {
                Say("RECORD START FAILED: " + ex);
                return 4;
            }
        }
        // Sleeps once per second, so the run lasts about `seconds` plus the time spent printing
        // stats.
        for (int i = 0; i < seconds; i++)
        {
            Thread.Sleep(1000);
            // A clip in the middle of the recording exercises SaveClip while recording.
            if (withRecording && i == seconds / 2)
            {
                try
                {
                    ClipResult mid = engine.SaveClip(Math.Max(1, seconds / 2));
                    midClip = mid.Path;
                    Say($"Clip during the recording: {mid.Path} ({mid.DurationSeconds:0.00}s, {mid.SizeBytes / 1048576.0:0.0} MB)");
                }
                catch (Exception ex)
                {
                    Say("CLIP DURING RECORDING FAILED: " + ex);
                    return 3;
                }
            }
            if (withRecording)
            {
                RecordingStatus? r = engine.Recording;
                if (r != null)
                {
                    Say($"  recording {r.Seconds:0.0}s written={r.BytesWritten / 1048576.0:0.0} MB queue={r.QueueBytes / 1024} KB dropped={r.Dropped}");
                }
            }
            EngineStats st = engine.GetStats();
            string tracks = string.Join(", ", st.Audio.Select(a => a.Name + ":" + (a.Running ? "ok" : "off")));
            // inflight is frames handed to the encoder minus frames it has emitted.
            Say($"  t={i + 1}s capture={st.CaptureFrames} in={st.FramesIn} out={st.FramesOut} inflight={st.FramesIn - st.FramesOut} dropped={st.Dropped} " +
                $"buffered={st.BufferedSeconds:0.0}s game={st.Game ?? "-"} audio=[{tracks}]");
        }
        if (withRecording)
        {
            try
            {
                // Waits at most 30 s. After Wait returns true, reading Result does not block. A
                // faulted task throws on Wait and is caught below, returning 4.
                Task<RecordingResult> stopping = engine.StopRecordingAsync();
                if (!stopping.Wait(30000))
                {
                    Say("RECORDING DID NOT FINISH within 30 s");
                    return 4;
                }
                RecordingResult r = stopping.Result;
                Say($"Recording finished: {r.Reason}{(r.Error != null ? " (" + r.Error + ")" : "")}, {r.Path ?? "no file"}, " +
                    $"{r.DurationSeconds:0.00}s, {r.SizeBytes / 1048576.0:0.0} MB, audio [{string.Join(", ", r.AudioTracks)}], " +
                    $"dropped video frames {r.DroppedVideoFrames}");
                // Probes the finished recording and the mid-recording clip, skipping whichever
                // path is null.
                foreach (string clip in new[] { r.Path, midClip })
                {
                    if (clip != null)
                    {
                        Say("--- " + clip);
                        Say(MediaProbe.Report(clip));
                    }
                }
                // Checked after probing so the report is still printed. A missing file or a set
                // error then returns 4, and the final clip is not saved.
                if (r.Path == null || r.Error != null)
                {
                    return 4;
                }
            }
            catch (Exception ex)
            {
                Say("RECORDING FAILED: " + ex);
                return 4;
            }
        }
        try
        {
            // Saves the last `seconds` of buffered capture. Exceptions map to exit code 3.
            ClipResult result = engine.SaveClip(seconds);
            Say($"Saved {result.Path} ({result.DurationSeconds:0.00}s, {result.SizeBytes / 1048576.0:0.0} MB, audio [{string.Join(", ", result.AudioTracks)}])");
            if (!quiet)
            {
                ClickSound.Play(settings.ClickVolume);
                // Gives the click sound time to play before the method returns.
                Thread.Sleep(300);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Say("SAVE FAILED: " + ex);
            return 3;
        }
    }
}
