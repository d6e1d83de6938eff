namespace Clink.Screenshots;

/// <summary>The notifications the screenshot service shows.</summary>
internal interface IScreenshotToasts
{
    void ShowNotice(string title, string text, bool paused = false);

    void ShowProblem(string title, string text);

    /// <summary>"Screenshot saved", with what happened to the clipboard.</summary>
    void ShowScreenshot(ScreenshotEntry entry, ScreenshotToastState state);

    /// <summary>The toast that follows an upload of the screenshot.</summary>
    IScreenshotUploadToast ShowScreenshotUploading(ScreenshotEntry entry);
}

/// <summary>The feedback of one screenshot upload.</summary>
internal interface IScreenshotUploadToast
{
    /// <summary>Called when the user cancels the upload from the toast.</summary>
    Action? OnCancel { get; set; }

    void Report(double fraction);

    void Succeeded(string link, bool linkCopied);

    void Failed();

    void Declined();
}

/// <summary>What the "Screenshot saved" toast says and offers.</summary>
internal readonly record struct ScreenshotToastState(
    bool Copied = false,
    bool ClipboardBusy = false,
    bool BusyRetried = false,
    bool AccountSignedIn = false,
    bool CanUpload = false);
