using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>
/// What a Share button offers. The menu (upload or copy link, share file, save a copy) applies
/// only with cloud sharing on and a token; otherwise the plain button keeps its old rule.
/// </summary>
internal static class ShareChoices
{
    public static string SplitMainLabel => L.T("Share");
    public static string SplitMainName => L.T("Share file");
    public static string SplitMainTip => L.T("Open the share window: drag the file into Discord, a browser or a folder");
    // A glyph, not a word: nothing to translate.
    public const string SplitArrowLabel = "▾";
    public static string SplitArrowName => L.T("Share options");
    public static string SplitArrowTip => L.T("More share options");

    /// <summary>The row's menu, or null where no menu applies.</summary>
    public static IReadOnlyList<ShareChoiceItem>? For(bool cloud, bool hasToken, bool hasLink)
    {
        if (!IsSplit(cloud, hasToken, hasLink)) return null;
        return
        [
            hasLink
                ? new(ShareChoice.CopyLink, L.T("_Copy link"), L.T("Copy the clip's Sydalor link"))
                : new(ShareChoice.Upload, L.T("_Upload to Sydalor"), L.T("Upload to your Sydalor account and copy the link")),
            new(ShareChoice.ShareFile, L.T("_Share file…"), L.T("Drag or copy the file into Discord, a browser or a folder")),
            new(ShareChoice.SaveCopy, L.T("S_ave a copy…"), L.T("Save a copy of the clip file to another folder")),
        ];
    }

    /// <summary>The trim editor's menu: each choice saves the trim first.</summary>
    public static IReadOnlyList<ShareChoiceItem>? ForTrim(bool hasToken, bool cloudSharing)
    {
        if (!TrimSplit(hasToken, cloudSharing)) return null;
        return
        [
            new(ShareChoice.Upload, L.T("Save & _upload to Sydalor"), L.T("Upload to your Sydalor account and copy the link")),
            new(ShareChoice.ShareFile, L.T("Save & s_hare file…"), L.T("Drag or copy the file into Discord, a browser or a folder")),
            new(ShareChoice.SaveCopy, L.T("Save & save a _copy…"), L.T("Save a copy of the clip file to another folder")),
        ];
    }

    /// <summary>The split button shows exactly where the menu applies; a link alone never brings it.</summary>
    public static bool IsSplit(bool cloud, bool hasToken, bool watchOnDisk) => cloud && hasToken;

    public static bool TrimSplit(bool hasToken, bool cloudSharing) => hasToken && cloudSharing;

    /// <summary>The plain button's rule from before the menu: a token or a link.</summary>
    public static bool Visible(bool hasToken, bool hasLink) => hasToken || hasLink;

    /// <summary>The plain button shows where the split one doesn't, on the old rule.</summary>
    public static bool PlainVisible(bool cloud, bool hasToken, bool hasLink) =>
        !IsSplit(cloud, hasToken, hasLink) && Visible(hasToken, hasLink);

    public static string ButtonLabel(bool cloud, bool hasToken, bool hasLink) =>
        IsSplit(cloud, hasToken, hasLink) ? SplitMainLabel : hasLink ? L.T("Copy link") : L.T("Share");

    public static string ToastLabel(bool cloud, bool hasToken, bool hasLink) =>
        IsSplit(cloud, hasToken, hasLink) ? SplitMainLabel
        : hasLink ? L.T("Copy link")
        : cloud ? L.T("Share to Sydalor")
        : L.T("Share");

    /// <summary>The split button's accessible name, null where there is none.</summary>
    public static string? ButtonName(bool cloud, bool hasToken, bool hasLink) =>
        IsSplit(cloud, hasToken, hasLink) ? SplitMainName : null;
}
