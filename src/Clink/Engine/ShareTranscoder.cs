using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Clink.Audio;
using Clink.Encode;
using Clink.Native;
using Clink.Services;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct3D11;
using Windows.Win32.Graphics.Dxgi;
using Windows.Win32.Graphics.Dxgi.Common;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Com;
using Windows.Win32.System.Com.StructuredStorage;

namespace Clink.Engine;

/// <summary>
/// Makes a smaller copy of a clip for sharing. <see cref="TranscodeAsync"/> decodes the clip on the
/// GPU, scales it to the requested size and re-encodes it with the hardware H.264 encoder at the
/// requested frame rate and bitrate; <see cref="RemuxMixOnlyAsync"/> keeps the clip's video samples
/// untouched. Either copy carries the clip's Mix audio track, passed through as it is, and no other
/// audio.
/// <para>
/// A copy at a lower rate than the clip's own keeps whole source frames (the first of each slot on
/// the requested grid); a copy at the clip's rate, or faster, keeps every frame with its own
/// timestamp.
/// </para>
/// <para>
/// Nothing here touches the live recorder: the source file is read independently of the session that
/// wrote it, and a copy that fails leaves no partial file behind.
/// </para>
/// </summary>
internal static partial class ShareTranscoder
{
    private const uint MediaSource = 0xFFFFFFFF;
    private const uint AllStreams = 0xFFFFFFFE;
    // One AAC frame (1024 samples at 48 kHz), in 100 ns units.
    private const long AacFrame100ns = 1024L * 10_000_000 / 48_000;
    private const int ErrorDiskFull = unchecked((int)0x80070070);
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);

    internal static long UploadedFrames;
    internal static long UploadedFrames2D;

    private const int Lock2DSlot = 3;
    private const int Unlock2DSlot = 4;
    private const int GetContiguousLengthSlot = 7;

    /// <summary>Decode through software instead of DXVA.</summary>
    internal static bool ForceSoftwareDecode { get; set; }

    // Media Foundation HRESULTs for the failures people actually get: a clip whose codec has no
    // decoder installed, a file that is not a video, and a size the scaler refuses.
    private static readonly HRESULT MF_E_TOPO_CODEC_NOT_FOUND = (HRESULT)unchecked((int)0xC00D5212);
    private static readonly HRESULT MF_E_UNSUPPORTED_BYTESTREAM_TYPE = (HRESULT)unchecked((int)0xC00D36C4);
    private static readonly HRESULT MF_E_INVALID_FILE_FORMAT = (HRESULT)unchecked((int)0xC00D3E8C);
    // The video processor refuses a type it cannot scale to.
    private static readonly HRESULT MF_E_INVALIDMEDIATYPE = (HRESULT)unchecked((int)0xC00D36B4);

    // COM interface IID, from the Windows SDK.
    private static readonly Guid IID_IMF2DBuffer = new("7DC9D5F9-9ED9-44ec-9BBF-0600BB589FBB");

    /// <summary>A request that could not even be validated.</summary>
    private sealed class ShareRequestException(string message, string? paramName, Exception? inner = null)
        : ArgumentException(message, paramName, inner);

    /// <summary>The clip's video stream and its format.</summary>
    internal sealed class SourceVideo
    {
        public uint Stream;
        public Guid Subtype;
        public int  Width, Height;
        public double Fps;
        public long Duration100ns;
        public byte[]? SequenceHeader;

        /// <summary>
        /// The codec name the muxer takes for a copy of the source's own samples: "h264" or "hevc",
        /// null for anything else.
        /// </summary>
        public string? CopyCodec => Subtype == PInvoke.MFVideoFormat_H264 ? "h264"
            : Subtype == PInvoke.MFVideoFormat_HEVC ? "hevc" : null;

        /// <summary>
        /// The codec's name for the failures that name it themselves (a missing decoder the Store sells, a
        /// size the hardware encoder refuses).
        /// </summary>
        public string CodecName => Subtype == PInvoke.MFVideoFormat_H264 ? "H.264"
            : Subtype == PInvoke.MFVideoFormat_HEVC ? "HEVC"
            : Subtype == PInvoke.MFVideoFormat_AV1 ? "AV1" : "this";

        /// <summary>The frames a decode of the clip gives out, when both the rate and the length are known.</summary>
        public long ExpectedFrames => Fps > 0 && Duration100ns > 0
            ? Math.Max(1, (long)Math.Round(Duration100ns * Fps / 10_000_000.0))
            : 0;
    }

    /// <summary>
    /// Re-encode <paramref name="sourcePath"/> to MP4 at <paramref name="outputPath"/> per
    /// <paramref name="req"/>, on a background thread. Progress is the fraction of the clip's
    /// frames decoded.
    /// </summary>
    public static Task<ShareTranscodeResult> TranscodeAsync(string sourcePath, string outputPath, ShareTranscodeRequest req, IProgress<double>? progress, CancellationToken ct)
    {
        var (src, dst) = ValidatePaths(sourcePath, outputPath);
        ValidateRequest(req);
        return OnWorker("Clink.ShareTranscode", src, dst, () => Transcode(src, dst, req, progress, ct), ct);
    }

    /// <summary>
    /// Copy the clip with its video samples untouched - no decode, no encode - and the Mix as its only
    /// audio track, from the clip's first keyframe on.
    /// </summary>
    public static Task<ShareTranscodeResult> RemuxMixOnlyAsync(string sourcePath, string outputPath, IProgress<double>? progress, CancellationToken ct)
    {
        var (src, dst) = ValidatePaths(sourcePath, outputPath);
        return OnWorker("Clink.ShareRemux", src, dst, () => RemuxMixOnly(src, dst, progress, ct), ct);
    }

    /// <summary>
    /// Run <paramref name="body"/> on a background MTA thread, so synchronous Media Foundation + D3D does
    /// not block a thread-pool thread. Failures come out sorted into kinds (see <see cref="ShareTranscodeFailure"/>)
    /// and leave no partial file at <paramref name="outputPath"/>.
    /// </summary>
    private static Task<ShareTranscodeResult> OnWorker(string name, string sourcePath, string outputPath, Func<ShareTranscodeResult> body, CancellationToken ct)
    {
        // Continuations run off this worker thread, so an awaiter's code never runs on the Media
        // Foundation thread or delays its cleanup.
        var tcs = new TaskCompletionSource<ShareTranscodeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                try
                {
                    Mf.EnsureStarted();
                    tcs.TrySetResult(body());
                }
                catch (OperationCanceledException)
                {
                    // Only the .tmp and .part names are removed here. Each body discards its own
                    // muxer output before the exception gets this far.
                    DeleteTemporaries(outputPath);
                    tcs.TrySetCanceled(ct);
                }
                catch (ShareRequestException ex)
                {
                    DeleteTemporaries(outputPath);
                    tcs.TrySetException(ex);
                }
                catch (Exception ex)
                {
                    DeleteTemporaries(outputPath);
                    ShareTranscodeException classified;
                    // Classify itself must not keep the task from completing. If it throws, a
                    // generic failure is used.
                    try { classified = Classify(ex); }
                    catch (Exception) { classified = new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|something went wrong while encoding"), ex); }
                    try
                    {
                        Log.Warn($"share copy of {Path.GetFileName(sourcePath)} failed ({classified.Kind}): {classified.Message}; {ex.GetType().Name}: {ex.Message}");
                    }
                    catch (Exception) { /* the failure must still reach the API, not die in the log */ }
                    tcs.TrySetException(classified);
                }
            }
            catch (Exception ex)
            {
                // A failure while reporting the failure must still complete the task, or the awaiter hangs.
                try
                {
                    tcs.TrySetException(new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|something went wrong while encoding"), ex));
                }
                catch (Exception) { /* even the hung awaiter is better than a dead process */ }
            }
        })
        {
            // A background thread does not keep the process alive at exit.
            IsBackground = true, Name = name,
            // Below normal: an export running beside a live recording must not take time from the recorder.
            Priority = System.Threading.ThreadPriority.BelowNormal,
        };
        // Media Foundation and D3D here are driven from a multithreaded apartment.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Sort a failure into the kinds the surface words differently, and translate the raw
    /// <c>0xC00D####</c> codes to words.
    /// <para>
    /// An already-classified failure passes through unchanged.
    /// </para>
    /// </summary>
    internal static ShareTranscodeException Classify(Exception ex)
    {
        // An already-classified failure keeps its kind and wording rather than being wrapped
        // again.
        if (ex is ShareTranscodeException done) return done;
        // The whole inner chain is searched, and the first match wins. A disk-full IOException
        // deep inside a wrapper is still reported as disk full.
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is IOException && (cur.HResult is ErrorDiskFull or ErrorHandleDiskFull))
                return new ShareTranscodeException(ShareTranscodeFailure.DiskFull, Note.Of("reason|the disk is full"), ex);
            if (cur.HResult == MF_E_TOPO_CODEC_NOT_FOUND.Value)
                return new ShareTranscodeException(ShareTranscodeFailure.DecoderMissing, Note.Of("reason|Windows has no decoder for this clip's video"), ex);
            if (cur.HResult == MF_E_UNSUPPORTED_BYTESTREAM_TYPE.Value || cur.HResult == MF_E_INVALID_FILE_FORMAT.Value)
                return new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the file is not a video Clink can read"), ex);
            // These device codes are reported as a graphics driver reset.
            if (cur.HResult is unchecked((int)0x887A0005) or unchecked((int)0x887A0006) or unchecked((int)0x887A0007) or unchecked((int)0x887A0020))
                return new ShareTranscodeException(ShareTranscodeFailure.GpuLost, Note.Of("reason|the graphics driver was reset"), ex);
        }
        // Only the outer exception's type picks the fallback wording.
        return ex switch
        {
            TimeoutException => new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the hardware encoder stopped responding"), ex),
            FileNotFoundException or DirectoryNotFoundException => new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the clip file is not there"), ex),
            UnauthorizedAccessException => new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the copy could not be written (access denied)"), ex),
            IOException => new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the copy could not be written"), ex),
            _ => new ShareTranscodeException(ShareTranscodeFailure.Failed, ex is COMException c ? Note.Of("reason|Media Foundation failed ({code})", ("code", Note.Ltr($"0x{(uint)c.HResult:X8}"))) : Note.Of("reason|something went wrong while encoding"), ex),
        };
    }

    /// <summary>
    /// The GPU-lost failure a copy ends in when the device was removed, or null when it was not.
    /// A cancel and a bad request are not faults, whatever the device looks like.
    /// </summary>
    internal static ShareTranscodeException? AsGpuLost(Exception ex, HRESULT removedReason)
    {
        // A cancel or a bad request stays what it is even on a removed device. A device that
        // reports no failure changes nothing.
        if (!removedReason.Failed || ex is OperationCanceledException or ShareRequestException) return null;
        // An existing GPU-lost failure is returned as itself, so the caller can tell nothing new
        // was made.
        if (ex is ShareTranscodeException already && already.Kind == ShareTranscodeFailure.GpuLost) return already;
        return new ShareTranscodeException(ShareTranscodeFailure.GpuLost, Note.Of("reason|the graphics driver was reset"),
            new InvalidOperationException($"GPU device removed (0x{(uint)removedReason.Value:X8})", ex));
    }

    private static (string Src, string Dst) ValidatePaths(string sourcePath, string outputPath)
    {
        var src = FullPath(sourcePath, nameof(sourcePath));
        var dst = FullPath(outputPath, nameof(outputPath));
        // A trailing separator is rejected before GetFileName, which would give an empty name for
        // a folder path.
        if (dst.EndsWith('\\') || dst.EndsWith('/') || string.IsNullOrEmpty(Path.GetFileName(dst)))
            throw new ShareRequestException("The output must be a file, not a folder", nameof(outputPath));
        // This is only a string comparison. Two spellings of one file are caught later by SameFile
        // in PrepareOutput.
        if (SamePathString(src, dst))
            throw new ShareRequestException("The copy cannot be written over the original", nameof(outputPath));
        return (src, dst);
    }

    private static string FullPath(string path, string paramName)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ShareRequestException("A file path is needed", paramName);
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            throw new ShareRequestException("Not a usable file path: " + ex.Message, paramName, ex);
        }
    }

    /// <summary>
    /// Case is ignored and trailing separators are trimmed, so "C:\a\x.mp4" and "c:\A\x.mp4\" count
    /// as the same.
    /// </summary>
    private static bool SamePathString(string a, string b)
        => string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static void ValidateRequest(ShareTranscodeRequest req)
    {
        if (req is null) throw new ShareRequestException("A request is needed", nameof(req));
        // Both sides must be even, because NV12 chroma is half size in each direction.
        if (req.Width <= 0 || req.Height <= 0 || ((req.Width | req.Height) & 1) != 0)
            throw new ShareRequestException($"The output size must be even and positive, not {req.Width}x{req.Height}", nameof(req));
        // Writing !(GopSeconds > 0) also rejects NaN, which a plain <= 0 test would let through.
        if (req.Fps <= 0 || req.Fps > 1000
            || req.VideoBitrateBps <= 0 || req.VideoBitrateBps > uint.MaxValue
            || !(req.GopSeconds > 0) || req.GopSeconds > 60)
            throw new ShareRequestException("The frame rate, bitrate and GOP must be positive (a GOP of at most 60 s)", nameof(req));
        // Sizes the H.264 encoder cannot take are refused here, before any file is opened.
        if (!VideoEncoder.H264Fits((uint)req.Width, (uint)req.Height))
            throw new ShareRequestException("H.264 stops at 4096 px per side", nameof(req));
    }

    private static void DeleteTemporaries(string outputPath)
    {
        foreach (var suffix in new[] { ".tmp", ".part" })
        {
            try { File.Delete(outputPath + suffix); }
            catch (Exception) { /* best effort */ }
        }
    }

    private static void PrepareOutput(string sourcePath, string outputPath)
    {
        // This is checked again because Transcode and RemuxMixOnly can be called directly, without
        // ValidatePaths.
        if (SamePathString(Path.GetFullPath(sourcePath), Path.GetFullPath(outputPath)))
            throw new ShareRequestException("The copy cannot be written over the original", nameof(outputPath));
        if (!File.Exists(sourcePath))
            throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the clip file is not there"), null);
        if (Directory.Exists(outputPath))
            throw new ShareRequestException("The output must be a file, not a folder", nameof(outputPath));
        // SameFile returning null means the two files could not be told apart, so the earlier copy
        // is treated as in use rather than overwritten.
        if (File.Exists(outputPath))
            switch (SameFile(sourcePath, outputPath))
            {
                case true:
                    throw new ShareRequestException("The copy cannot be written over the original (the output path is another name for it)", nameof(outputPath));
                case null:
                    throw new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the earlier copy is in use"), null);
            }
        // Leftover temporaries from a run that was killed before its own cleanup must go, or a new
        // copy could pick up an old part.
        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        // A missing output folder is created, so the muxer's temporary file has somewhere to go.
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        DeleteTemporaries(outputPath);
        // A read-only or locked earlier copy is the user's; say so rather than fail later with a
        // generic "file is in use".
        Exception? held = null;
        // An earlier copy is removed before work starts. A failed delete is kept only as the inner
        // cause of the refusal below.
        try { File.Delete(outputPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { held = ex; }
        // The existence check, not the delete's outcome, decides. A file that is still there ends
        // the copy.
        if (File.Exists(outputPath))
            throw new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the earlier copy is in use"), held);
    }

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> are the same file on disk. Two
    /// spellings of the same path fool a string compare; the final path and the file ID fool
    /// neither. <c>null</c> when the files cannot be inspected, which is its own kind of refusal -
    /// a copy over a file that cannot be proven different is not made.
    /// </summary>
    internal static unsafe bool? SameFile(string a, string b)
    {
        try
        {
            // Both files are opened with full sharing, so a file held open by a writer can still
            // be inspected.
            using var ha = File.OpenHandle(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var hb = File.OpenHandle(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // FAT/exFAT report a zero file index, so two zeros prove nothing - the final path is
            // what catches the spelling tricks there.
            var finalA = FinalPath(ha);
            var finalB = FinalPath(hb);
            // Equal final paths settle the question on any file system, including ones with no
            // file index.
            if (finalA is not null && finalB is not null
                && string.Equals(finalA, finalB, StringComparison.OrdinalIgnoreCase))
                return true;
            BY_HANDLE_FILE_INFORMATION ia, ib;
            // If the file information cannot be read, the answer falls back on the final paths.
            // Only when both paths are known does it count as different.
            if (!PInvoke.GetFileInformationByHandle(new HANDLE(ha.DangerousGetHandle()), &ia)
                || !PInvoke.GetFileInformationByHandle(new HANDLE(hb.DangerousGetHandle()), &ib))
                return finalA is null || finalB is null ? null : false;
            // Zero indices on both sides, like a failed read, leave only the final paths to
            // decide.
            if (ia.nFileIndexHigh == 0 && ia.nFileIndexLow == 0
                && ib.nFileIndexHigh == 0 && ib.nFileIndexLow == 0)
                return finalA is null || finalB is null ? null : false;
            // Both the volume and the 64-bit index must match. The same index on two volumes is
            // two files.
            return ia.dwVolumeSerialNumber == ib.dwVolumeSerialNumber
                && ia.nFileIndexHigh == ib.nFileIndexHigh
                && ia.nFileIndexLow == ib.nFileIndexLow;
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true)]
    private static extern unsafe uint GetFinalPathNameByHandle(IntPtr file, char* path, uint length, uint flags);

    /// <summary>The path a handle ended up at, whatever spelling it was opened by.</summary>
    private static unsafe string? FinalPath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        // When the buffer is too small, the call returns the length it needs. The buffer grows to
        // that and the call is retried, up to three times.
        var buffer = new char[512];
        for (var attempt = 0; attempt < 3; attempt++)
        {
            uint written;
            fixed (char* p = buffer)
                written = GetFinalPathNameByHandle(handle.DangerousGetHandle(), p, (uint)buffer.Length, 0);
            if (written == 0) return null;
            // A written length below the buffer length means the path fit. It is returned without
            // the terminating null.
            if (written < buffer.Length) return new string(buffer, 0, (int)written);
            buffer = new char[written + 1];
        }
        return null;
    }

    internal static unsafe SourceVideo FindVideo(IMFSourceReader* reader)
    {
        // All streams are deselected first, so the reader decodes and queues only the video stream
        // chosen below.
        reader->SetStreamSelection(AllStreams, false);
        SourceVideo? found = null;
        // The loop stops at the first video stream, or at the first index the reader refuses,
        // which ends the stream list.
        for (uint idx = 0; found is null; idx++)
        {
            IMFMediaType* type;
            if (reader->GetNativeMediaType(idx, 0, &type).Failed) break;
            try
            {
                var attributes = (IMFAttributes*)type;
                if (Mf.GetGuid(attributes, PInvoke.MF_MT_MAJOR_TYPE) != PInvoke.MFMediaType_Video) continue;
                var size = Mf.GetU64(attributes, PInvoke.MF_MT_FRAME_SIZE, 0);
                var rate = Mf.GetU64(attributes, PInvoke.MF_MT_FRAME_RATE, 0);
                // The frame rate is packed as numerator in the high 32 bits and denominator in the
                // low 32 bits. A zero in either leaves Fps at 0, meaning unknown.
                var num = (uint)(rate >> 32);
                var den = (uint)rate;
                found = new SourceVideo
                {
                    Stream = idx,
                    Subtype = Mf.GetGuid(attributes, PInvoke.MF_MT_SUBTYPE),
                    Width = (int)(size >> 32), Height = (int)(size & 0xFFFFFFFF),
                    Fps = num > 0 && den > 0 ? (double)num / den : 0,
                    SequenceHeader = Mf.GetBlob(attributes, PInvoke.MF_MT_MPEG_SEQUENCE_HEADER),
                };
            }
            finally { type->Release(); }
        }
        if (found is null)
            throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the clip has no video"), null);
        // Only the video stream stays selected on this reader.
        ComUtil.Check(reader->SetStreamSelection(found.Stream, true), "SetStreamSelection(video)");
        // The duration, from the media source's presentation attribute.
        var dur = new PROPVARIANT();
        var durKey = PInvoke.MF_PD_DURATION;
        // The duration is only taken when it comes back as an unsigned 64-bit value. Otherwise it
        // stays 0 and progress and ExpectedFrames are off.
        if (reader->GetPresentationAttribute(MediaSource, &durKey, &dur).Succeeded
            && dur.vt == Windows.Win32.System.Variant.VARENUM.VT_UI8)
            found.Duration100ns = (long)dur.uhVal;
        // The PROPVARIANT is cleared whether or not the read succeeded.
        PInvoke.PropVariantClear(ref dur);
        return found;
    }

    /// <summary>The Mix track of the clip: its stream, its format, its alignment shift and whether the clip is aligned.</summary>
    private sealed record MixTrack(uint Stream, AudioTrackDesc Desc, long Shift100ns, bool Aligned);

    /// <summary>
    /// Find the Mix track and its exact AAC decoder configuration in the source file, or null when the
    /// clip has no audio. Which source stream is the Mix is named by the file's own track titles
    /// (<see cref="Trimmer.ReadAudioTrackNames"/>), with the first audio stream as the stand-in where
    /// they cannot answer.
    /// </summary>
    private static unsafe MixTrack? FindMix(string src, IMFSourceReader* reader)
    {
        // Audio is looked up before video. The Mix track is optional: a clip with no audio gives
        // null and a copy with no audio track.
        var streams = Trimmer.AudioStreamsOf(reader);
        if (streams.Count == 0) return null;
        var names = Trimmer.ReadAudioTrackNames(src);
        // Titles only name streams when there is exactly one per audio stream. Any other count
        // drops them all and falls back to the first stream.
        if (names is not null && names.Length != streams.Count) names = null;
        // FindIndex gives -1 when no title is "Mix". Math.Max turns that into the first audio
        // stream.
        var which = names is null ? 0 : Math.Max(0, Array.FindIndex(names, s => string.Equals(s, "Mix", StringComparison.OrdinalIgnoreCase)));
        var stream = streams[which];
        IMFMediaType* native;
        ComUtil.Check(reader->GetNativeMediaType(stream, 0, &native), "GetNativeMediaType(audio)");
        AudioTrackDesc desc;
        try
        {
            var attributes = (IMFAttributes*)native;
            // Only AAC is passed through. Any other audio fails the copy, because nothing here
            // encodes audio.
            if (Mf.GetGuid(attributes, PInvoke.MF_MT_SUBTYPE) != PInvoke.MFAudioFormat_AAC)
                throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the clip's audio is not AAC"), null);
            var user = Mf.GetBlob(attributes, PInvoke.MF_MT_USER_DATA); // HEAACWAVEINFO's tail; the config follows its 12 bytes
            desc = new AudioTrackDesc
            {
                Name = names is not null && !string.IsNullOrWhiteSpace(names[which]) ? names[which] : "Mix",
                AudioSpecificConfig = user is not null && user.Length > 12 ? user.AsSpan(12).ToArray() : [0x11, 0x90],
                SampleRate = (int)Mf.GetU32(attributes, PInvoke.MF_MT_AUDIO_SAMPLES_PER_SECOND, 48_000),
                Channels = (int)Mf.GetU32(attributes, PInvoke.MF_MT_AUDIO_NUM_CHANNELS, 2),
                Bitrate = (int)Mf.GetU32(attributes, PInvoke.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 24_000) * 8,
            };
        }
        finally { native->Release(); }
        var align = ClipAlignment.Read(src);
        // The offsets apply only when there is one per audio stream. Otherwise the Mix is
        // unshifted and the copy is not marked aligned.
        var aligned = align.OffsetFrames.Length == streams.Count;
        var shift100 = aligned ? ClipAlignment.To100ns(align.OffsetFrames[which]) : 0L;
        return new MixTrack(stream, desc, shift100, aligned && align.Aligned);
    }

    /// <summary>Drop an unfinished copy's part, logging rather than throwing when that fails.</summary>
    private static void DiscardQuietly(ClipMuxWriter? mux)
    {
        try { mux?.Discard(); }
        catch (Exception ex) { Log.Warn("share copy: discarding the unfinished copy: " + ex.Message); }
    }

    // ---- remux copy (video untouched, Mix only): no decode, no encode -------------------------------

    /// <summary>
    /// Copy the clip's video samples as they are, from the first keyframe on, with the Mix track
    /// interleaved on the same clock.
    /// </summary>
    internal static unsafe ShareTranscodeResult RemuxMixOnly(string src, string dst, IProgress<double>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        PrepareOutput(src, dst);
        ct.ThrowIfCancellationRequested();

        IMFSourceReader* reader = null;
        IDisposable? readerOwner = null;
        MixFeeder? feeder = null;
        ClipMuxWriter? mux = null;
        try
        {
            reader = ClipSource.Open(src, null, out readerOwner);
            var mixTrack = FindMix(src, reader);
            var video = FindVideo(reader);
            // Only H.264 and HEVC samples can be copied as they are. AV1 gets its own wording.
            var codec = video.CopyCodec
                ?? throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported,
                    video.Subtype == PInvoke.MFVideoFormat_AV1
                        ? Note.Of("reason|an AV1 clip cannot be copied without re-encoding it")
                        : Note.Of("reason|only H.264 and HEVC clips can be copied without re-encoding them"), null);
            var hevc = codec == "hevc";
            var reporter = new ProgressReporter(progress, video.ExpectedFrames);
            // The Mix is read on its own reader, so its timeline is independent of the video read
            // loop.
            if (mixTrack is not null) feeder = new MixFeeder(src, mixTrack);

            long origin = 0, read = 0;
            bool done;
            do
            {
                ct.ThrowIfCancellationRequested();
                uint streamIndex, flags;
                long pts;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(video.Stream, 0, &streamIndex, &flags, &pts, &sample), "ReadSample(video)");
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0)
                {
                    if (sample != null) sample->Release();
                    throw new InvalidOperationException("The video could not be read");
                }
                done = (flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0;
                if (sample != null)
                {
                    try
                    {
                        var bytes = Mf.ReadSampleBytes(sample);
                        // A sample counts as a keyframe if the clean-point flag says so, or if its
                        // NAL units show one. Either signal is enough.
                        var key = Mf.GetU32((IMFAttributes*)sample, PInvoke.MFSampleExtension_CleanPoint, 0) != 0
                            || Nal.ContainsKeyframe(bytes, hevc);
                        read++;
                        // The copy starts at the first keyframe; the samples before it cannot be decoded.
                        if (mux is null && key)
                        {
                            origin = pts;
                            // The copy's timeline starts at the keyframe's pts, and the audio is
                            // trimmed to the same origin.
                            mux = new ClipMuxWriter(ClipOutput.FastStart(dst), new ClipVideoConfig(codec, video.Width, video.Height, 0, video.SequenceHeader),
                                mixTrack is not null ? [mixTrack.Desc] : [], origin, mixTrack?.Aligned ?? false);
                        }
                        if (mux is not null)
                        {
                            // Audio is written up to the time of the video frame about to go in,
                            // so the two tracks interleave in time order.
                            feeder?.WriteUpTo(mux, mux.NextVideoPts(pts), origin);
                            mux.AddVideo(pts, key, bytes);
                        }
                        reporter.Frame(read);
                    }
                    finally { sample->Release(); }
                }
            } while (!done);

            if (mux is null)
                throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the clip has no keyframe to start from"), null);
            // After the last video frame, the rest of the Mix track is written out, whatever its
            // length.
            feeder?.WriteUpTo(mux, long.MaxValue, origin); // the tail of the track
            ct.ThrowIfCancellationRequested();
            var result = mux.Finish();
            reporter.Done();
            var fps = (int)Math.Round(video.Fps);
            // The frame rate is rounded for the result only. The copied samples keep their own
            // timestamps.
            return new ShareTranscodeResult(result.Path, result.SizeBytes, FrameSpan(result, fps), result.VideoSamples, video.Width, video.Height, fps, result.AudioTracks, "");
        }
        catch
        {
            DiscardQuietly(mux);
            throw;
        }
        finally
        {
            // The muxer is closed before the feeder and the readers it reads from.
            mux?.Dispose();
            feeder?.Dispose();
            if (reader != null) reader->Release();
            readerOwner?.Dispose();
        }
    }

    /// <summary>The length of a finished copy: its sample span plus the last frame's own duration.</summary>
    private static TimeSpan FrameSpan(ClipMuxResult done, int fps)
        => TimeSpan.FromTicks(done.Duration100ns + (fps > 0 && done.VideoSamples > 0 ? 10_000_000L / fps : 0));

    /// <summary>
    /// Whether a copy at <paramref name="fps"/> keeps every frame of a clip recorded at
    /// <paramref name="sourceFps"/>: the clip is no faster than the copy (within 2 %).
    /// </summary>
    /// <param name="fps">The framerate in question.</param>
    /// <param name="sourceFps">The framerate of the source file.</param>
    /// <returns>A boolean value.</returns>
    internal static bool KeepsEveryFrame(double sourceFps, int fps) => sourceFps > 0 && sourceFps <= fps * 1.02;

    /// <summary>
    /// Whether the source frame timestamped <paramref name="ts"/> falls in a new output slot: the clip's
    /// own timeline, slot boundaries every 1/<paramref name="fps"/> s from the first frame of the run.
    /// At the source's own rate or better there are no dropped frames - the run is kept whole, its own
    /// timestamps and all. Slower, and the first frame of a slot is kept, the rest dropped.
    /// </summary>
    /// <param name="ts">The timestamp (PTS).</param>
    /// <param name="first">The first timestamp of the run.</param>
    /// <param name="fps">The framerate in question.</param>
    /// <param name="sourceFps">The framerate of the source file.</param>
    /// <param name="lastSlot">The slot of the last kept frame; widened to this one's when it is kept.</param>
    /// <returns>A boolean value.</returns>
    internal static bool Keep(long ts, long first, int fps, double sourceFps, ref long lastSlot)
    {
        // Frames before the run's first timestamp are never kept.
        if (ts < first) return false;
        if (KeepsEveryFrame(sourceFps, fps)) return true;
        // Centre of the frame's span: sitting exactly on the slot boundary must not depend on
        // timestamp quantisation.
        var half = sourceFps > 0 ? (long)(5_000_000 / sourceFps) : 10_000_000 / (long)fps / 2;
        // The slot number comes from the frame's centre. At a 60 fps source with a 30 fps copy,
        // half is 83333. Frame 0 gives (0 + 83333) * 30 / 1e7 = slot 0 and is kept. Frame 1
        // (166666) still gives slot 0 and is dropped. Frame 2 (333333) gives slot 1 and is kept.
        var slot = (ts - first + half) * fps / 10_000_000;
        // Frames that share a slot with the last kept frame are dropped. The first frame of each
        // new slot is kept.
        if (slot <= lastSlot) return false;
        lastSlot = slot;
        return true;
    }

    /// <summary>
    /// The frame rate the muxer places the kept samples on, or 0 where the copy keeps its samples'
    /// own timestamps: a clip no faster than the target, kept whole (see <see cref="KeepsEveryFrame"/>).
    /// </summary>
    /// <param name="sourceFps">The framerate of the source file.</param>
    /// <param name="fps">The framerate in question.</param>
    /// <returns>An unsigned integer.</returns>
    internal static uint MuxGridFps(double sourceFps, int fps) =>
        !(sourceFps > 0) || KeepsEveryFrame(sourceFps, fps) ? 0 : (uint)fps;

    // ---- the hardware transcode ------------------------------------------------------------------

    /// <summary>
    /// Judge the encoder's books after a transcode. Frames that went into the encoder and did not
    /// come out fail the copy; frames that never went in fail it beyond a margin of 1 % (at least
    /// two frames), and below that are kept with a warning line.
    /// </summary>
    /// <returns>
    /// A <see cref="ShareTranscodeException"/> the whole transcode ends in, or null; the warning
    /// line names the frames lost when the copy is kept anyway.
    /// </returns>
    internal static ShareTranscodeException? JudgeEncoderLoss(string encoder, long sourceFrames,
        long submitted, long framesIn, long framesOut, long inputFailures, long outputFailures,
        out long droppedInput, out string? warning)
    {
        // The dropped count is whichever is larger: the encoder's own input-failure count, or the
        // submitted frames it never counted in. A negative difference counts as none.
        droppedInput = Math.Max(inputFailures, Math.Max(0, submitted - framesIn));
        // Absolute and relative on purpose: two frames is the floor so a tiny clip is not all margin.
        var ceiling = Math.Max(2, submitted * 0.01);
        var detail = $"{encoder}: {framesOut} of {framesIn} frames out, {submitted} submitted, {droppedInput} never went in " +
            $"({inputFailures} ProcessInput and {outputFailures} ProcessOutput failures, {sourceFrames} source frames)";
        warning = null;
        // This is checked before the input margin. Any frame accepted and not emitted fails the
        // copy, however few.
        if (framesOut < framesIn)
            return new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the hardware encoder lost frames"),
                new InvalidOperationException(detail + ": frames went into the encoder and did not come out"));
        if (droppedInput > ceiling)
            return new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the hardware encoder lost frames"),
                new InvalidOperationException(detail + $": more than {ceiling:0.##} frames never went in"));
        // A whole file that lost a handful of inputs on the way in is kept, with the detail logged.
        if (droppedInput > 0 || outputFailures > 0 || framesOut > framesIn)
            warning = detail;
        return null;
    }

    /// <summary>
    /// The average interval over the kept run - first to last submitted frame - as a rate, or
    /// 0 where no usable interval exists (fewer than two frames, or no span between them).
    /// </summary>
    /// <param name="submitted">The number of frames submitted to the encoder.</param>
    /// <param name="first">The first timestamp of the run.</param>
    /// <param name="last">The last timestamp of the run.</param>
    /// <returns>A double-precision floating-point number.</returns>
    internal static double MeasuredRate(long submitted, long first, long last)
        => submitted < 2 || last <= first ? 0 : (submitted - 1) * 1e7 / (last - first);

    /// <summary>
    /// Re-encode <paramref name="src"/> to MP4 at <paramref name="dst"/> per
    /// <paramref name="req"/>, on the hardware H.264 encoder of the requested adapter, with the
    /// Mix track passed through.
    /// </summary>
    internal static unsafe ShareTranscodeResult Transcode(string src, string dst, ShareTranscodeRequest req, IProgress<double>? progress, CancellationToken ct)
    {
        ValidateRequest(req);
        ct.ThrowIfCancellationRequested();
        PrepareOutput(src, dst);
        ct.ThrowIfCancellationRequested();

        // One device shared by the reader and the encoder, so a frame never crosses adapters.
        D3DDevice? d3d = null;
        IMFSourceReader* reader = null;
        IDisposable? readerOwner = null;
        VideoEncoder? encoder = null;
        MixFeeder? feeder = null;
        ClipMuxWriter? mux = null;
        ID3D11Texture2D* staging = null;
        MixTrack? mixTrack;
        uint gridFps;
        // Filled by the encoder's output callback, drained into the muxer on this thread.
        var outputs = new System.Collections.Concurrent.ConcurrentQueue<(long Pts, bool Key, byte[] AnnexB)>();
        // The upload counter is shared; its value now lets the log line tell this copy's own uploads.
        var uploadedAt0 = Interlocked.Read(in UploadedFrames);
        try
        {
            // The Mix track is looked up on a reader of its own, released before the decode opens.
            var mixReader = ClipSource.Open(src, null, out var mixReaderOwner);
            try { mixTrack = FindMix(src, mixReader); }
            finally
            {
                mixReader->Release();
                mixReaderOwner?.Dispose();
            }
            var hwReader = !ForceSoftwareDecode;
            // The same device feeds the reader's DXVA decode and the encoder, so decoded textures
            // can be copied straight into the encoder's input.
            d3d = D3DDevice.CreateForAdapter(req.Adapter, true);
            var attributes = Mf.CreateAttributes(4);
            try
            {
                if (hwReader)
                    Mf.SetUnknown(attributes, PInvoke.MF_SOURCE_READER_D3D_MANAGER, (void*)d3d.DeviceManager);
                else
                    Mf.SetU32(attributes, PInvoke.MF_SOURCE_READER_DISABLE_DXVA, 1);
                // With software decode, hardware transforms are off as well, so no part of the
                // decode uses the GPU.
                Mf.SetU32(attributes, PInvoke.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, hwReader ? 1u : 0u);
                // Advanced processing lets the reader scale and convert to the NV12 size asked in
                // SetDecodedType.
                Mf.SetU32(attributes, PInvoke.MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
                reader = ClipSource.Open(src, attributes, out readerOwner);
            }
            finally { attributes->Release(); }

            var video = FindVideo(reader);
            // A copy is never larger than the clip. A request beyond the clip's size is refused as
            // a request fault.
            if (req.Width > video.Width || req.Height > video.Height)
                throw new ShareRequestException($"A smaller copy is never larger than the clip ({req.Width}x{req.Height} asked, the clip is {video.Width}x{video.Height})", nameof(req));
            // Never a denser timeline than the source: cap at the source's own rate, a fractional source
            // (29.97, 59.94) at its integer ceiling.
            var fps = video.Fps > 0 ? Math.Min(req.Fps, (int)Math.Ceiling(video.Fps - 0.01)) : req.Fps;
            var stride = SetDecodedType(reader, video, req.Width, req.Height);
            try
            {
                encoder = new VideoEncoder(d3d, new VideoEncoderConfig(
                    (uint)req.Width, (uint)req.Height, (uint)fps, (uint)req.VideoBitrateBps,
                    "h264", req.GopSeconds), VideoEncoderOptions.Offline(System.Threading.ThreadPriority.BelowNormal, null));
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
                // Failing to open the encoder is its own failure kind, naming the adapter that was
                // tried.
                throw new ShareTranscodeException(ShareTranscodeFailure.NoHardwareEncoder, Note.Of("reason|no hardware H.264 encoder could be opened on {adapter}",
                    ("adapter", Note.Ltr(d3d.AdapterName))), ex);
            }
            encoder.OnOutput = (pts, key, annexB) => outputs.Enqueue((pts, key, annexB.ToArray()));
            var reporter = new ProgressReporter(progress, video.ExpectedFrames);

            const long none = long.MinValue;
            var origin = none;
            var lastSlot = -1L;         // decimation only
            long decoded = 0, submitted = 0;
            var first = 0L; var last = 0L; // content-time span of the submitted frames, for their real average rate
            gridFps = MuxGridFps(video.Fps, fps);
            var box = new Windows.Win32.Graphics.Direct3D11.D3D11_BOX { left = 0, top = 0, front = 0, right = (uint)req.Width, bottom = (uint)req.Height, back = 1 };
            bool done;
            do
            {
                ct.ThrowIfCancellationRequested();
                uint streamIndex, flags;
                long pts;
                IMFSample* sample;
                ComUtil.Check(reader->ReadSample(video.Stream, 0, &streamIndex, &flags, &pts, &sample), "ReadSample(decoded video)");
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0)
                {
                    if (sample != null) sample->Release();
                    throw new InvalidOperationException("The video could not be decoded");
                }
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0)
                    stride = CheckDecodedType(reader, video.Stream, req.Width, req.Height);
                done = (flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0;
                if (sample != null)
                {
                    try
                    {
                        decoded++;
                        // The first decoded frame sets both the decimation grid and the muxer
                        // origin, even if it is not kept.
                        if (origin == none) origin = pts;
                        if (Keep(pts, origin, fps, video.Fps, ref lastSlot))
                        {
                            // AcquireInputBlocking waits for a free encoder slot and honours
                            // cancellation while waiting.
                            var inputTexture = encoder.AcquireInputBlocking(out var texture, out var subresource, ct);
                            try { CopyFrame(d3d, sample, texture, subresource, req.Width, req.Height, stride, &box, ref staging); }
                            catch { inputTexture->Release(); throw; }
                            finally { texture->Release(); }
                            encoder.SubmitBlocking(inputTexture, pts, ct);
                            if (submitted == 0) first = pts;
                            last = pts;
                            submitted++;
                        }
                        reporter.Frame(decoded);
                    }
                    finally { sample->Release(); }
                }
                // Draining after every read keeps the queue short and opens the muxer as soon as
                // the first frame is encoded.
                DrainOutputs(ref origin);
            } while (!done);
            if (submitted == 0)
                throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the clip has no video frames"), null);

            // The encoder is flushed first, then its last outputs are moved into the muxer, then
            // the counters are read.
            encoder.Drain(ct);
            DrainOutputs(ref origin);
            var encoded = Interlocked.Read(in encoder.FramesIn);
            var framesOut = Interlocked.Read(in encoder.FramesOut);
            var inputFailures = Interlocked.Read(in encoder.InputFailures);
            var outputFailures = Interlocked.Read(in encoder.OutputFailures);
            var measuredFps = MeasuredRate(submitted, first, last);
            // The source-frame figure given here is the decoded count, not the expected count.
            var failure = JudgeEncoderLoss(encoder.EncoderName, decoded, submitted, encoded, framesOut, inputFailures, outputFailures,
                out var droppedInput, out var warning);
            if (failure is not null) throw failure;
            if (warning is not null)
                Log.Warn("share copy of " + Path.GetFileName(src) + ": the encoder lost a few frames, the copy is kept: " + warning);
            // Without a single encoded frame the muxer never opened, so there is no file to
            // finish.
            if (mux is null)
                throw new ShareTranscodeException(ShareTranscodeFailure.Failed, Note.Of("reason|the hardware encoder gave no output"), null);
            // After the last video frame, the rest of the Mix track is written out.
            feeder?.WriteUpTo(mux, long.MaxValue, origin); // the tail of the track
            ct.ThrowIfCancellationRequested();
            var result = mux.Finish();
            reporter.Done();
            Log.Info($"share copy: {Path.GetFileName(src)} -> {req.Width}x{req.Height}@{fps} {req.VideoBitrateBps / 1e6:0.##} Mbps ({encoder.EncoderName}{(hwReader ? "" : ", CPU decode")}{(Interlocked.Read(in UploadedFrames) > uploadedAt0 ? ", frames uploaded from system memory" : "")}{(gridFps == 0 ? ", source timestamps kept" : "")}): {decoded} decoded, kept {measuredFps:0.##} fps, {result.VideoSamples} encoded{(droppedInput > 0 ? $", {droppedInput} dropped at the encoder's input" : "")}, {result.SizeBytes / 1_048_576.0:0.0} MB");
            return new ShareTranscodeResult(result.Path, result.SizeBytes, FrameSpan(result, fps), result.VideoSamples, req.Width, req.Height, fps, result.AudioTracks, encoder.EncoderName)
            {
                DroppedInputFrames = (int)Math.Min(int.MaxValue, droppedInput),
                MeasuredFps = measuredFps,
            };
        }
        catch (Exception ex)
        {
            DiscardQuietly(mux);
            // The device's own words, when Windows left any: a driver reset or a removed device
            // ends the copy as a GPU-lost failure rather than a plain one.
            var removedReason = default(HRESULT);
            // Reading the removed reason can itself fail on a lost device. In that case it stays
            // at its default, which is not a failure.
            try { if (d3d is not null) removedReason = d3d.RemovedReason; } catch (Exception) { /* a lost device can fail its own read */ }
            // When AsGpuLost hands back the same exception, it is rethrown as is to keep its stack
            // trace.
            if (AsGpuLost(ex, removedReason) is { } lost && !ReferenceEquals(lost, ex))
            {
                Log.Warn($"share copy: GPU device removed (0x{(uint)removedReason.Value:X8}) during the copy; {ex.GetType().Name}: {ex.Message}");
                throw lost;
            }
            throw;
        }
        finally
        {
            // The encoder is stopped first, so its output callback no longer touches the queue
            // while the muxer and readers close.
            encoder?.Dispose();
            mux?.Dispose();
            feeder?.Dispose();
            if (reader != null) reader->Release();
            readerOwner?.Dispose();
            // The staging texture exists only if some frame took the upload path.
            ComUtil.Release(ref staging);
            // The device goes last, after everything that used its textures or context.
            d3d?.Dispose();
        }

        // On this thread only: moves the encoder's output into the muxer, opening it on the first frame.
        void DrainOutputs(ref long originRef)
        {
            while (outputs.TryDequeue(out var frame))
            {
                // The muxer opens on the first encoded frame, because the encoder's sequence
                // header is read only at that point.
                if (mux is null)
                {
                    mux = new ClipMuxWriter(ClipOutput.FastStart(dst), new ClipVideoConfig("h264", req.Width, req.Height, gridFps, encoder!.SequenceHeader),
                        mixTrack is not null ? [mixTrack.Desc] : [], originRef, mixTrack?.Aligned ?? false);
                    // The feeder starts together with the muxer, so audio is only read once there
                    // is a file to take it.
                    if (mixTrack is not null) feeder = new MixFeeder(src, mixTrack);
                }
                feeder?.WriteUpTo(mux, mux.NextVideoPts(frame.Pts), originRef);
                mux.AddVideo(frame.Pts, frame.Key, frame.AnnexB);
            }
        }
    }

    /// <summary>Negotiate the decoder's output type, returning the stride the reader's buffers are packed at (0 if unknown).</summary>
    internal static unsafe int SetDecodedType(IMFSourceReader* reader, SourceVideo video, int width, int height)
    {
        var type = Mf.CreateMediaType();
        HRESULT hr;
        try
        {
            var typePtr = (IMFAttributes*)type;
            Mf.SetGuid(typePtr, PInvoke.MF_MT_MAJOR_TYPE, PInvoke.MFMediaType_Video);
            Mf.SetGuid(typePtr, PInvoke.MF_MT_SUBTYPE, PInvoke.MFVideoFormat_NV12);
            // The reader is asked to deliver frames already scaled to the output size.
            Mf.SetSize(typePtr, PInvoke.MF_MT_FRAME_SIZE, (uint)width, (uint)height);
            // Progressive, square pixels, and BT.709 limited range: the colour description the
            // encoder's output is given.
            Mf.SetU32(typePtr, PInvoke.MF_MT_INTERLACE_MODE, (uint)MFVideoInterlaceMode.MFVideoInterlace_Progressive);
            Mf.SetRatio(typePtr, PInvoke.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            Mf.SetU32(typePtr, PInvoke.MF_MT_VIDEO_NOMINAL_RANGE, (uint)MFNominalRange.MFNominalRange_16_235);
            Mf.SetU32(typePtr, PInvoke.MF_MT_YUV_MATRIX, (uint)MFVideoTransferMatrix.MFVideoTransferMatrix_BT709);
            Mf.SetU32(typePtr, PInvoke.MF_MT_VIDEO_PRIMARIES, (uint)MFVideoPrimaries.MFVideoPrimaries_BT709);
            Mf.SetU32(typePtr, PInvoke.MF_MT_TRANSFER_FUNCTION, (uint)MFVideoTransferFunction.MFVideoTransFunc_709);
            hr = reader->SetCurrentMediaType(video.Stream, null, type);
        }
        finally { type->Release(); }
        // A missing decoder and a size the scaler refuses each get wording of their own. Any other
        // failure is checked generically.
        if (hr == MF_E_TOPO_CODEC_NOT_FOUND)
            throw new ShareTranscodeException(ShareTranscodeFailure.DecoderMissing, Note.Of("reason|Windows has no {codec} video decoder (the Microsoft Store has it as a video extension)",
                ("codec", video.CodecName)), new COMException("SetCurrentMediaType(NV12)", hr.Value));
        if (hr == MF_E_INVALIDMEDIATYPE) // the scaler refuses to resize to the asked size
            throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the video cannot be scaled to {size}",
                ("size", $"{width}x{height}")), new COMException("SetCurrentMediaType(NV12)", hr.Value));
        ComUtil.Check(hr, "SetCurrentMediaType(NV12)");
        // The type is read back, because the reader may accept the call yet settle on something
        // else.
        return CheckDecodedType(reader, video.Stream, width, height);
    }

    /// <summary>Check the decoder's output type, returning the stride the reader's buffers are packed at (0 if unknown).</summary>
    internal static unsafe int CheckDecodedType(IMFSourceReader* reader, uint stream, int width, int height)
    {
        IMFMediaType* type;
        ComUtil.Check(reader->GetCurrentMediaType(stream, &type), "GetCurrentMediaType");
        try
        {
            var attributes = (IMFAttributes*)type;
            var size = Mf.GetU64(attributes, PInvoke.MF_MT_FRAME_SIZE, 0);
            // Anything other than NV12 at exactly the asked size ends the copy, even after a
            // mid-stream type change.
            if (Mf.GetGuid(attributes, PInvoke.MF_MT_SUBTYPE) != PInvoke.MFVideoFormat_NV12
                || (int)(size >> 32) != width || (int)(size & 0xFFFFFFFF) != height)
                throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the video decoder does not give {size} NV12 frames", ("size", $"{width}x{height}")), null);
            var stride = (int)Mf.GetU32(attributes, PInvoke.MF_MT_DEFAULT_STRIDE, 0);
            // A missing or negative default stride comes back as 0.
            return stride > 0 ? stride : 0;
        }
        finally { type->Release(); }
    }

    /// <summary>
    /// Copy the decoded frame into the encoder's texture slice: straight from the decoder's own texture
    /// when the reader hands one back (the reader's output type is exactly the encoder's size);
    /// otherwise the sample's bytes are uploaded through the staging texture.
    /// </summary>
    internal static unsafe void CopyFrame(D3DDevice d3d, IMFSample* sample, ID3D11Texture2D* dst, uint dstSub, int width, int height, int defaultStride, D3D11_BOX* box, ref ID3D11Texture2D* staging)
    {
        IMFMediaBuffer* buffer;
        ComUtil.Check(sample->GetBufferByIndex(0, &buffer), "GetBufferByIndex");
        try
        {
            var dxgiBuffer = ComUtil.TryQuery<IMFDXGIBuffer>((void*)buffer);
            if (dxgiBuffer != null)
            {
                // The decoder's textures may be larger than the frame (padded to the macroblock grid),
                // so the copy takes the requested width/height from the slice the subresource index picks.
                ID3D11Texture2D* tex = null;
                try
                {
                    var iidTex = ID3D11Texture2D.IID_Guid;
                    void* resource;
                    ComUtil.Check(dxgiBuffer->GetResource(&iidTex, &resource), "IMFDXGIBuffer.GetResource");
                    tex = (ID3D11Texture2D*)resource;
                    uint decodeSub;
                    ComUtil.Check(dxgiBuffer->GetSubresourceIndex(&decodeSub), "GetSubresourceIndex");
                    D3D11_TEXTURE2D_DESC desc;
                    tex->GetDesc(&desc);
                    // Textures larger than the frame are accepted, and the box crops them to the
                    // output size. Smaller textures or other formats fail.
                    if (desc.Format != DXGI_FORMAT.DXGI_FORMAT_NV12 || desc.Width < (uint)width || desc.Height < (uint)height)
                        throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the video decoder gave {frame} frames in format {format}, not {size} NV12",
                            ("frame", $"{desc.Width}x{desc.Height}"),
                            ("format", ((int)desc.Format).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                            ("size", $"{width}x{height}")), null);
                    // The immediate context is shared with the encoder, so every use of it goes
                    // through ContextLock.
                    lock (d3d.ContextLock)
                    {
                        d3d.Context->CopySubresourceRegion((ID3D11Resource*)dst, dstSub, 0, 0, 0, (ID3D11Resource*)tex, decodeSub, box);
                        // The texture path returns here and skips the upload. The finally blocks
                        // still release both interfaces.
                        return;
                    }
                }
                finally
                {
                    if (tex != null) tex->Release();
                    dxgiBuffer->Release();
                }
            }
        }
        finally { buffer->Release(); }
        // This is reached only for samples that have no DXGI buffer.
        Upload(d3d, sample, dst, dstSub, width, height, defaultStride, box, ref staging);
    }

    /// <summary>
    /// The luma row count of an NV12 frame whose contiguous buffer is <paramref name="contiguousLength"/>
    /// bytes, at <paramref name="pitch"/> or, failing that, tightly packed at <paramref name="width"/>;
    /// 0 when neither explains the length.
    /// </summary>
    /// <param name="contiguousLength">The length of the contiguous buffer in bytes.</param>
    /// <param name="pitch">The row pitch in bytes.</param>
    /// <param name="width">The width in pixels.</param>
    /// <param name="height">The height in pixels.</param>
    /// <returns>The number of luma rows, or 0.</returns>
    internal static int Nv12LumaRows(long contiguousLength, int pitch, int width, int height)
    {
        // A pitch narrower than the width cannot hold a row, so the result is 0.
        if (contiguousLength <= 0 || pitch < width || width <= 0 || height <= 0) return 0;
        // The given pitch is tried first, then a tight packing at the width. When the two are
        // equal, only one try is made.
        foreach (var row in pitch == width ? new[] { pitch } : new[] { pitch, width })
        {
            // NV12 takes rows * row * 3 / 2 bytes, so rows = 2 * length / (3 * row). For example,
            // 3110400 bytes at a row of 1920 gives 6220800 / 5760 = 1080 rows.
            var twice = contiguousLength * 2;
            var denom = 3L * row;
            if (twice % denom != 0) continue;
            var fit = twice / denom;
            // A fit with fewer rows than the frame, or more than 64 rows of padding, is taken to
            // be a different layout, and the next candidate is tried.
            if (fit < height || fit > height + 64) continue; // NV12 pads at most a few rows; anything else is another format
            return (int)fit;
        }
        return 0;
    }

    /// <summary>
    /// The system-memory path of <see cref="CopyFrame"/>: the sample's NV12 bytes, at the decoder's stride or
    /// tightly packed, go through a staging texture made on first use.
    /// </summary>
    private static unsafe void Upload(D3DDevice d3d, IMFSample* sample, ID3D11Texture2D* dst, uint dstSub, int width, int height, int defaultStride, D3D11_BOX* box, ref ID3D11Texture2D* staging)
    {
        if (staging == null)
            staging = d3d.CreateTexture((uint)width, (uint)height, DXGI_FORMAT.DXGI_FORMAT_NV12, 0,
                D3D11_USAGE.D3D11_USAGE_STAGING, D3D11_CPU_ACCESS_FLAG.D3D11_CPU_ACCESS_WRITE);
        IMFMediaBuffer* buffer;
        ComUtil.Check(sample->ConvertToContiguousBuffer(&buffer), "ConvertToContiguousBuffer");
        try
        {
            byte* data;
            uint max, length;
            ComUtil.Check(buffer->Lock(&data, &max, &length), "IMFMediaBuffer.Lock");
            try
            {
                int pitch = defaultStride > 0 ? defaultStride : width;
                int rows = Nv12LumaRows(length, pitch, width, height);
                if (rows == 0)
                    throw new ShareTranscodeException(ShareTranscodeFailure.Unsupported, Note.Of("reason|the video decoder gave {bytes} bytes for a {size} NV12 frame",
                        ("bytes", length.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("size", $"{width}x{height}")), null);
                // The row size that explains the length: the stride, or else the width.
                long row = rows * 3L * pitch / 2 == length ? pitch : width;
                CopyPlanes(d3d, data, row, data + rows * row, width, height, dst, dstSub, box, staging);
            }
            finally { buffer->Unlock(); }
        }
        finally { buffer->Release(); }
    }

    /// <summary>
    /// Copy the luma and chroma planes of one NV12 frame into the staging texture, row by row at the
    /// source's pitch, then on the GPU into the encoder's texture slice.
    /// </summary>
    private static unsafe void CopyPlanes(D3DDevice d3d, byte* y, long pitch, byte* uv, int width, int height, ID3D11Texture2D* dst, uint dstSub, D3D11_BOX* box, ID3D11Texture2D* staging)
    {
        lock (d3d.ContextLock)
        {
            D3D11_MAPPED_SUBRESOURCE map;
            ComUtil.Check(d3d.Context->Map((ID3D11Resource*)staging, 0, D3D11_MAP.D3D11_MAP_WRITE, 0, &map), "Map(staging)");
            try
            {
                var destination = (byte*)map.pData;
                for (var row = 0; row < height; row++)
                    System.Buffer.MemoryCopy(y + row * pitch, destination + row * (long)map.RowPitch, map.RowPitch, width);
                // The interleaved UV plane starts right after height luma rows of the mapped
                // texture. It is placed at the destination's RowPitch, not at the source pitch.
                var destinationUv = destination + height * (long)map.RowPitch;
                // NV12 chroma has half the rows. Each row is width bytes of interleaved U and V.
                for (var row = 0; row < height / 2; row++)
                    System.Buffer.MemoryCopy(uv + row * pitch, destinationUv + row * (long)map.RowPitch, map.RowPitch, width);
            }
            finally { d3d.Context->Unmap((ID3D11Resource*)staging, 0); }
            d3d.Context->CopySubresourceRegion((ID3D11Resource*)dst, dstSub, 0, 0, 0, (ID3D11Resource*)staging, 0, box);
        }
        // The counter is incremented outside the lock, interlocked, because other copies share it.
        System.Threading.Interlocked.Increment(ref UploadedFrames);
    }

    /// <summary>
    /// Reads the Mix track's AAC frames from a reader of its own and hands them to the muxer up to a
    /// given time, shifted by the clip's alignment; frames wholly before the copy's origin are left out.
    /// </summary>
    private sealed class MixFeeder : IDisposable
    {
        private unsafe IMFSourceReader* _reader;
        private IDisposable? _owner;
        private readonly uint _stream;
        private readonly long _shift;
        private readonly long _lead;
        private bool _eos;
        private AacFrame? _next;
        private long _nextRaw;
        public int Written;

        public unsafe MixFeeder(string src, MixTrack mix)
        {
            _stream = mix.Stream;
            _shift = mix.Shift100ns;
            // The lead is only the positive part of the shift. A negative shift never lets an
            // earlier raw frame through the origin test.
            _lead = Math.Max(0, mix.Shift100ns);
            var reader = ClipSource.Open(src, null, out _owner);
            _reader = reader;
            try
            {
                // Only the Mix stream stays selected, so this reader queues nothing else.
                reader->SetStreamSelection(AllStreams, false);
                ComUtil.Check(reader->SetStreamSelection(_stream, true), "SetStreamSelection(Mix)");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private unsafe bool Peek()
        {
            while (!_next.HasValue && !_eos)
            {
                uint streamIndex, flags;
                long pts;
                IMFSample* sample;
                ComUtil.Check(_reader->ReadSample(_stream, 0, &streamIndex, &flags, &pts, &sample), "ReadSample(Mix)");
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0)
                {
                    if (sample != null) sample->Release();
                    throw new InvalidOperationException("The Mix track could not be read");
                }
                if ((flags & (uint)MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0) _eos = true;
                if (sample != null)
                {
                    try
                    {
                        // The muxer gets the shifted time; the raw time is kept for the origin
                        // test.
                        _next = new AacFrame(pts + _shift, Mf.ReadSampleBytes(sample));
                        _nextRaw = pts;
                    }
                    finally { sample->Release(); }
                }
            }
            return _next.HasValue;
        }

        public void WriteUpTo(ClipMuxWriter mux, long upTo, long origin)
        {
            // The limit is compared against the shifted time. A frame past the limit stays peeked
            // for the next call.
            while (Peek() && _next!.Value.Pts <= upTo)
            {
                var frame = _next.Value;
                _next = null;
                // A frame is kept when it ends after the origin, not just when it starts after it.
                // With no lead, AacFrame100ns is 213333, so a frame at raw 800000 overlaps an
                // origin of 1000000 and is kept; a frame at raw 786667 ends exactly on it and is
                // left out. The raw time plus the lead is used here, not the shifted time.
                if (_nextRaw + _lead + AacFrame100ns > origin)
                {
                    mux.AddAudio(0, in frame);
                    Written++;
                }
            }
        }

        public unsafe void Dispose()
        {
            // Releasing through a ref nulls the pointer, so calling Dispose again, including from
            // the constructor's failure path, does nothing more.
            ComUtil.Release(ref _reader);
            _owner?.Dispose();
            _owner = null;
        }
    }

    /// <summary>Reports the fraction of the expected frames done, in steps of at least half a percent.</summary>
    private sealed class ProgressReporter
    {
        private readonly IProgress<double>? _progress;
        private readonly long _expected;
        private double _last = -1;

        public ProgressReporter(IProgress<double>? progress, long expected)
        {
            _progress = progress;
            _expected = expected;
        }

        public void Frame(long done)
        {
            if (_progress is null || _expected <= 0) return;
            // Frame progress is capped at 0.99, so 1 only ever comes from Done, after the file is
            // finished.
            var fraction = Math.Min(0.99, (double)done / _expected);
            // Reports come at least half a percent apart. A frame count past the expected total
            // stays at 0.99 and reports nothing more.
            if (fraction - _last < 0.005) return;
            _last = fraction;
            _progress.Report(fraction);
        }

        public void Done()
        {
            // A progress handler that throws at the end does not fail a copy that is already
            // finished.
            try { _progress?.Report(1); }
            catch (Exception ex) { Log.Warn("share copy: the progress handler failed at the end: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }
}
