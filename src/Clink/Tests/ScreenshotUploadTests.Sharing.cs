using Clink.Screenshots;
using Clink.Services;

namespace Clink.Tests;

/// <summary>The rigs the sharing tests build over the upload rig: one whose uploads answer as the
/// test says and whose copied links are recorded, and one set up switch by switch.</summary>
internal static partial class ScreenshotUploadTests
{
    /// <summary>What <see cref="SydalorClient.UploadAsync"/> takes: token, path, title, progress,
    /// cancel and the image address.</summary>
    internal delegate Task<SydalorUpload> UploadImpl(string token, string path, string title,
        IProgress<double> progress, CancellationToken ct, string url);

    internal sealed class UploadRig
    {
        public required ScreenshotService Service;
        public required Settings Settings;
        public required RecordingToasts Toasts;
        /// <summary>The links the service put on the clipboard.</summary>
        public readonly List<string> Copied = [];
    }

    /// <summary>
    /// A rig whose uploads go to <paramref name="uploadImpl"/>, with the link copied after each
    /// upload. <paramref name="fileExists"/>: the entries are on disk (EntryFor writes them).
    /// </summary>
    internal static UploadRig Make(TempDir dir, bool fileExists, bool consent, UploadImpl uploadImpl)
    {
        var rig = Make(dir);
        if (fileExists) Directory.CreateDirectory(Folder(dir));
        rig.Settings.SydalorConsent = consent;
        rig.Settings.ScreenshotCopyLink = true;
        var shared = new UploadRig { Service = rig.Service, Settings = rig.Settings, Toasts = rig.Toasts };
        rig.Service.CopyLink = link => { shared.Copied.Add(link); return true; };
        rig.Service.Uploader = (path, progress, ct) => uploadImpl(rig.Settings.SydalorToken!, path, null!, progress!, ct, null!);
        return shared;
    }

    /// <summary>
    /// A rig set up switch by switch: cloud sharing, a token, consent to Sydalor, copying the
    /// picture, automatic upload after a capture and a kept list; uploads go to <paramref name="upload"/>.
    /// </summary>
    internal static Rig Make(TempDir dir, bool cloud, bool hasToken, bool sydalor, bool copyToClipboard,
        bool autoUpload, bool history, UploadImpl upload)
    {
        var rig = Make(dir, cloud: cloud);
        if (!hasToken) rig.Settings.SetSydalorToken(null, null, false);
        rig.Settings.SydalorConsent = sydalor;
        rig.Settings.ScreenshotCopyImage = copyToClipboard;
        rig.Settings.ScreenshotUpload = autoUpload;
        if (history) Directory.CreateDirectory(Folder(dir));
        rig.Service.Uploader = (path, progress, ct) => upload(rig.Settings.SydalorToken!, path, null!, progress!, ct, null!);
        return rig;
    }
}
