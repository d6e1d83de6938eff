using Clink.Native;
using Clink.Screenshots;
using Clink.Screenshots.Geometry;
using Clink.Screenshots.Imaging;
using Clink.Screenshots.Sources;
using Clink.Services;

namespace Clink.Tests;

/// <summary>The upload rig: a screenshot service over a scratch folder with a fake screen, a
/// picker that picks one area at once, toasts that only record, and an uploader that records each
/// call and answers with a link.</summary>
internal static partial class ScreenshotUploadTests
{
    internal sealed class Rig
    {
        public required ScreenshotService Service;
        public required Settings Settings;
        public required RecordingToasts Toasts;
        /// <summary>The paths the uploader was called with.</summary>
        public readonly List<string> Calls = [];
    }

    /// <summary>Records what would have been shown.</summary>
    internal sealed class RecordingToasts : IScreenshotToasts
    {
        public readonly List<string> Shown = [];
        public ScreenshotEntry? LastEntry;
        public string? LastProblemText;

        public void ShowNotice(string title, string text, bool paused = false) => Shown.Add("notice: " + title);

        public void ShowProblem(string title, string text)
        {
            LastProblemText = text;
            Shown.Add("problem: " + title);
        }

        public void ShowScreenshot(ScreenshotEntry entry, ScreenshotToastState state)
        {
            LastEntry = entry;
            Shown.Add("screenshot: " + Path.GetFileName(entry.Path));
        }

        public IScreenshotUploadToast ShowScreenshotUploading(ScreenshotEntry entry)
        {
            Shown.Add("uploading: " + Path.GetFileName(entry.Path));
            return new Handle(this);
        }

        private sealed class Handle(RecordingToasts t) : IScreenshotUploadToast
        {
            public Action? OnCancel { get; set; }

            public void Report(double fraction) { }

            public void Succeeded(string link, bool linkCopied) => t.Shown.Add("shared: " + link);

            public void Failed() => t.Shown.Add("upload failed");

            public void Declined() => t.Shown.Add("upload declined");
        }
    }

    /// <summary>Picks a 10 by 8 area of the first monitor as soon as it is asked.</summary>
    internal sealed class OnePicker : IRegionPicker
    {
        public Task<RegionPickResult?> PickAsync(FrozenDesktop desktop, bool loupe, CancellationToken ct, OverlayEditSetup? edit = null) =>
            Task.FromResult<RegionPickResult?>(new RegionPickResult(new RectI(5, 6, 10, 8), 0, PickOutcome.Drag, null));

        public void Cancel() { }

        public void Close() { }
    }

    /// <summary>A grey screen.</summary>
    private sealed class GreySource : IScreenshotSource
    {
        public string Name => "grey";

        public bool Handles(MonitorInfo monitor) => true;

        public FrozenMonitor Capture(MonitorInfo monitor)
        {
            var img = new BgraImage(monitor.Width, monitor.Height);
            for (var y = 0; y < img.Height; y++)
                for (var x = 0; x < img.Width; x++)
                    img.SetPixel(x, y, 128, 128, 128, 255);
            return new FrozenMonitor(monitor, img, Name);
        }
    }

    private static readonly MonitorInfo Screen = new(IntPtr.Zero, @"\\.\DISPLAY1", "", 0, 0, 64, 48, true, false, 80, 0, "");

    /// <summary>The screenshots folder of a rig made in <paramref name="dir"/>.</summary>
    private static string Folder(TempDir dir) => Path.Combine(dir.File("clips"), "Screenshots");

    /// <summary>
    /// A rig whose uploads may go: cloud sharing on, consent given, a token set, the clipboard and
    /// the sound off. <paramref name="premium"/> is a Sydalor+ account.
    /// </summary>
    internal static Rig Make(TempDir dir, bool premium = false, bool cloud = true)
    {
        Settings.DirOverride = dir.Path;
        var settings = Settings.FromJson("{}");
        settings.ClipsFolder = dir.File("clips");
        settings.ScreenshotCopyImage = false;
        settings.ScreenshotUpload = false;
        settings.ClickSound = false;
        settings.CloudSharingEnabled = cloud;
        settings.SydalorConsent = true;
        settings.SetSydalorToken("eup_test", "Robin", linkedViaConnect: true);
        settings.SydalorPlus = premium;
        var toasts = new RecordingToasts();
        var service = new ScreenshotService(settings, toasts, new OnePicker(), () => null, () => null,
            [new GreySource()], () => [Screen]);
        var rig = new Rig { Service = service, Settings = settings, Toasts = toasts };
        service.Uploader = (path, _, _) =>
        {
            lock (rig.Calls) rig.Calls.Add(path);
            var name = Path.GetFileName(path);
            return Task.FromResult(new SydalorUpload(name, "https://v.sydalor.pics/" + name, "https://v.sydalor.pics/" + name,
                "https://sydalor.pics/p/" + name, "", new FileInfo(path).Length));
        };
        return rig;
    }

    /// <summary>Takes one screenshot with the rig and waits until it is saved.</summary>
    internal static void Capture(Rig rig)
    {
        var task = rig.Service.CaptureRegionAsync(ScreenshotTrigger.Hotkey);
        Pump(() => task.IsCompleted, "the capture");
        task.GetAwaiter().GetResult();
    }

    /// <summary>A file of <paramref name="size"/> bytes in the rig's screenshots folder, and its entry.</summary>
    internal static ScreenshotEntry EntryFor(TempDir dir, string name, int size = 100)
    {
        var path = Path.Combine(Folder(dir), name);
        Directory.CreateDirectory(Folder(dir));
        File.WriteAllBytes(path, new byte[size]);
        return new ScreenshotEntry { Path = path, Size = size, Created = DateTime.Now, WrittenUtc = File.GetLastWriteTimeUtc(path) };
    }
}
