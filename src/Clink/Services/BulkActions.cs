using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>
/// How the library's bulk-actions bar is labelled and behaves when several clips are selected.
/// <para>
/// With a Sydalor token and cloud sharing on, Share is a split button whose menu offers uploading and
/// copying links, copying links when every clip already has one, sharing the files and saving copies.
/// Otherwise the bar has a plain Share files button (cloud sharing on) and Copy links (every clip linked).
/// </para>
/// </summary>
internal static class BulkActions
{
    /// <summary>most clips Share files will take</summary>
    public const int MaxShareFiles = 100;

    /// <summary>the action the split button's main part runs</summary>
    public const BulkAction SplitMainAction = BulkAction.ShareFiles;

    /// <summary>the tooltip Share files shows when more clips are selected than it takes</summary>
    public static string TooManyToShareText =>
        L.Plural("Select up to {count} files to share at once", MaxShareFiles);

    /// <summary>the word on the split button's main part</summary>
    public static string SplitMainLabel => ShareChoices.SplitMainLabel;

    /// <summary>the name of the share action</summary>
    public static string SplitMainName => L.T("Share files");

    public static string SplitMainTip => L.T("Open the share window: drag the files into Discord, a browser or a folder");

    /// <summary>is Share the split button right now - only with a Sydalor token and cloud sharing on</summary>
    public static bool ShareIsSplit(bool hasToken, bool cloudOn) => hasToken && cloudOn;

    /// <summary>Share files is enabled for 100 clips or fewer, and always shown</summary>
    public static (bool Enabled, bool Visible) SplitEnabled(int count) => (count <= MaxShareFiles, true);

    /// <summary>
    /// The items the Share button's menu holds - null when Share isn't the split button.
    /// <para>
    /// Upload and copy links when an upload can start and some clip has no link yet; Copy links when every
    /// clip has one; then Share files (disabled past <see cref="MaxShareFiles"/>) and Save copies.
    /// </para>
    /// </summary>
    /// <param name="cloudOn">is cloud sharing on at all - when it isn't, there's no menu (null)</param>
    /// <param name="count">the number of clips selected</param>
    /// <param name="linked">how many of them have a Sydalor link now</param>
    /// <param name="uploadOn">can an upload be started</param>
    public static IReadOnlyList<BulkActionItem>? ShareMenu(bool hasToken, bool cloudOn, int count, int linked, bool uploadOn = false,
        bool screenshots = false)
    {
        // The menu exists only with the split button, matching ShareIsSplit.
        if (!hasToken || !cloudOn) return null;
        var items = new List<BulkActionItem>();
        // With nothing selected, linked equals count, so no Upload item is offered.
        if (uploadOn && linked < count)
        {
            items.Add(new BulkActionItem(BulkAction.Upload, L.T("_Upload and copy links"), UploadTip(screenshots)));
        }
        // The count check keeps an empty selection, where 0 == 0, from offering Copy links.
        if (count > 0 && linked == count)
        {
            items.Add(new BulkActionItem(BulkAction.CopyLinks, L.T("_Copy links"),
                L.T("Copy the Sydalor links of the selected clips, one per line")));
        }
        // Past the limit the item stays listed but disabled, with a tooltip giving the limit
        // instead of hiding it.
        bool too = count > MaxShareFiles;
        items.Add(new BulkActionItem(BulkAction.ShareFiles, L.T("_Share files…"),
            too ? TooManyToShareText
                : L.T("Drag or copy the files into Discord, a browser or a folder"), !too));
        items.Add(new BulkActionItem(BulkAction.SaveCopies, L.T("S_ave copies…"),
            L.T("Save copies of the selected clip files to another folder")));
        return items;
    }

    // the button's own label for each action - no _ underlines
    public static string ShareFilesLabel => L.T("Share files…");

    public static string CopyLinksLabel => L.T("Copy links");

    public static string UploadLabel => L.T("Upload and copy links");

    /// <summary>the tooltip of Upload and copy links</summary>
    public static string UploadTip(bool screenshots) => screenshots
        ? L.T("Upload the screenshots that have no link yet, then copy all links")
        : L.T("Upload the clips that have no link yet, then copy all links");

    /// <summary>should the Upload item be offered at all - with a token and cloud sharing on, when some clip still has no link</summary>
    public static bool UploadOffered(bool hasToken, bool cloudOn, int count, int linked) =>
        hasToken && cloudOn && count > 0 && linked < count;

    /// <summary>what the bar says once Stop has been pressed, while the upload still winds up</summary>
    public static string UploadStoppingText => L.T("Stopping after this one…");

    /// <summary>the line the bar shows while the upload runs - how far through it is</summary>
    public static string UploadingStatus(int index, int total, double fraction = -1) => fraction > 0
        ? L.T("Uploading {index} of {total}… {percent}", ("index", index), ("total", total),
            ("percent", fraction.ToString("P0", L.FormatCulture)))
        : L.T("Uploading {index} of {total}…", ("index", index), ("total", total));

    /// <summary>what the bar says about the upload once it's through</summary>
    public static string UploadStatus(BulkShareResult r, bool screenshots) => UploadStatusNote(r, screenshots).Shown;

    /// <summary>the same as a Note, so a caller re-showing the result in another language can ask for it</summary>
    public static Note UploadStatusNote(BulkShareResult r, bool screenshots)
    {
        if (r.Declined)
        {
            return Note.Of("Not uploaded: sharing with Sydalor is not enabled");
        }
        // a run that never got anywhere - say why and move on
        if (r.Uploaded + r.AlreadyLinked + r.Refused + r.Busy + r.Failed == 0 && !r.Cancelled
            && !string.IsNullOrWhiteSpace(r.FirstError))
        {
            // The error text is shown as it stands, not put through translation.
            return Note.Verbatim(r.FirstError!);
        }
        return UploadSummaryNote(r, screenshots);
    }

    /// <summary>the summary of an upload run</summary>
    public static string UploadSummary(BulkShareResult r, bool screenshots) => UploadSummaryNote(r, screenshots).Shown;

    /// <summary>the same as a Note, for another language</summary>
    public static Note UploadSummaryNote(BulkShareResult r, bool screenshots)
    {
        // the first error only shows when something failed or there's no stop reason to give instead
        string? reason = r.Failed > 0 || r.StopError == null ? r.FirstError : null;
        // This value is passed as canRetryCopy, so the retry hint only appears when every file
        // ended up with a link.
        bool canRetryCopy = r.Uploaded + r.AlreadyLinked == r.Total;
        return UploadSummaryNote(r.Uploaded, r.AlreadyLinked, r.Total, r.Refused, r.Busy, r.Failed,
            Reason(reason), r.Cancelled, screenshots, Reason(r.StopError), r.NotTried, r.NotCopied,
            canRetryCopy);
    }

    private static Note? Reason(string? text) => string.IsNullOrWhiteSpace(text) ? null : Note.Verbatim(text);

    /// <summary>the summary of an upload run - what actually happened, a reason only when there is one</summary>
    public static string UploadSummary(int uploaded, int alreadyLinked, int total, int refused, int busy, int failed,
        string? firstError, bool cancelled, bool screenshots = false, string? stopError = null, int notTried = 0,
        bool notCopied = false, bool canRetryCopy = false) =>
        UploadSummaryNote(uploaded, alreadyLinked, total, refused, busy, failed, Reason(firstError), cancelled, screenshots, Reason(stopError), notTried, notCopied,
            canRetryCopy)
            .Shown;

    /// <summary>the same summary, from Notes - for when the caller holds those and not just their text</summary>
    public static Note UploadSummaryNote(int uploaded, int alreadyLinked, int total, int refused, int busy, int failed,
        Note? firstError, bool cancelled, bool screenshots, Note? stopError = null, int notTried = 0,
        bool notCopied = false, bool canRetryCopy = false)
    {
        return Note.Build(() =>
        {
        // Links that already existed count alongside new uploads, since both end up on the
        // clipboard.
        int got = uploaded + alreadyLinked;
        var detail = new List<string>();
        if (refused > 0) detail.Add(L.Plural("{count} are too large to share.", refused));
        if (busy > 0) detail.Add(L.Plural("{count} were busy.", busy));
        if (failed > 0 || firstError != null)
        {
            // With one failure or none, the count adds nothing, so only the error is given.
            if (firstError != null && failed > 1)
            {
                detail.Add(L.Plural("{count} failed: {error}.", failed, ("error", firstError.WithoutFinalPeriod().Shown)));
            }
            else if (firstError != null) detail.Add(L.T("{error}.", ("error", firstError.WithoutFinalPeriod().Shown)));
            else detail.Add(L.Plural("{count} failed.", failed));
        }
        if (stopError != null)
        {
            // after a failure it's marked as the reason the run stopped; on its own it's just the reason
            bool justStopped = failed > 0 || firstError != null;
            detail.Add(justStopped ? L.T("Stopped: {error}.", ("error", stopError.WithoutFinalPeriod().Shown)) : L.T("{error}.", ("error", stopError.WithoutFinalPeriod().Shown)));
        }

        if (notTried > 0) detail.Add(L.Plural("{count} were not tried.", notTried));
        if (cancelled) detail.Add(L.T("Cancelled."));
        // Nothing to copy, so no clipboard line; the details still follow.
        if (got == 0)
        {
            return L.JoinSentences(detail.Prepend(L.T("Nothing was uploaded.")));
        }
        // Only clips without a link needed uploading; e.g. total 10, 4 linked, 5 uploaded gives
        // "Uploaded 5 of 6 clips."
        int needed = total - alreadyLinked;
        // When every clip was already linked, the upload line is left out and only the clipboard
        // line is shown.
        string? mainLine = needed <= 0
            ? null
            : uploaded >= needed
                ? (screenshots ? L.Plural("Uploaded {count} screenshots.", uploaded) : L.Plural("Uploaded {count} clips.", uploaded))
                : (screenshots ? L.Plural("Uploaded {uploaded} of {count} screenshots.", needed, ("uploaded", uploaded)) : L.Plural("Uploaded {uploaded} of {count} clips.", needed, ("uploaded", uploaded)));
        string copyLine = notCopied
            ? L.Plural("{count} links are ready but couldn't be copied to the clipboard.", got)
            : L.Plural("{count} links are on the clipboard.", got);
        var lines = new List<string>();
        if (mainLine != null) lines.Add(mainLine);
        lines.Add(copyLine);
        lines.AddRange(detail);
        if (notCopied && canRetryCopy) lines.Add(L.T("Use Copy links to try again."));
        return L.JoinSentences(lines);
        });
    }

    /// <summary>the labels of the bar's share buttons in this state</summary>
    public static IReadOnlyList<string> ShareButtonLabels(bool hasToken, bool cloudOn, int count, int linked) => ShareButtons(hasToken, cloudOn, count, linked).Select(b => b.Label).ToList();

    /// <summary>The bar's share buttons, in the order it lays them out - the split button when there's a Sydalor token and cloud sharing is on; otherwise "Share files…" when cloud sharing is on and "Copy links" when every clip already has a link.</summary>
    public static IReadOnlyList<BulkBarButton> ShareButtons(bool hasToken, bool cloudOn, int count, int linked)
    {
        // Requiring a count keeps an empty selection from showing Copy links.
        bool allLinked = count > 0 && linked == count;
        if (ShareIsSplit(hasToken, cloudOn))
        {
            // The split button stands for both Share files and Copy links, so no other share
            // button is added beside it.
            return new[] { new BulkBarButton(BulkBarButtonKind.Split, SplitMainLabel) };
        }
        var items = new List<BulkBarButton>();
        if (cloudOn)
        {
            items.Add(new BulkBarButton(BulkBarButtonKind.ShareFiles, ShareFilesLabel));
        }
        if (allLinked)
        {
            items.Add(new BulkBarButton(BulkBarButtonKind.CopyLinks, CopyLinksLabel));
        }
        return items;
    }

    /// <summary>
    /// Whether the bar is shown at all - when something is selected, or while a long-running action is still
    /// going, so somebody who clears the selection before it's done can still see it and stop it.
    /// </summary>
    public static bool BarVisible(int selectedCount, bool longRunning) =>
        selectedCount > 0 || longRunning;

    /// <summary>"3 clips selected" / "3 screenshots selected" for the bar's count - pluralised and localized</summary>
    public static string CountLabel(int n, bool screenshots)
    {
        return screenshots
            ? L.Plural("{count} screenshots selected", n)
            : L.Plural("{count} clips selected", n);
    }

    /// <summary>
    /// The text that goes on the clipboard for Copy links: one link per line in the given order,
    /// no duplicates or blanks - so two selected clips that share a link give one line for it,
    /// and a clip with none is left out rather than left blank.
    /// </summary>
    public static string JoinLinks(IEnumerable<string> links)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<string>();
        foreach (var l in links)
        {
            // Blank and whitespace-only entries are dropped, so a clip with no link leaves no
            // empty line.
            if (string.IsNullOrWhiteSpace(l)) continue;
            string trimmed = l.Trim();
            // Duplicates are found after trimming, with case kept, so "x " and "x" give one line
            // and "X" another.
            if (seen.Add(trimmed)) kept.Add(trimmed);
        }
        // Lines end in CRLF so they paste as separate lines in Windows programs.
        return string.Join("\r\n", kept);
    }

    /// <summary>
    /// A name for a file wanted at <paramref name="folder"/>\<paramref name="fileName"/> that doesn't clash - with
    /// a name already <paramref name="taken"/> (the one picked is then taken too) or with anything
    /// <paramref name="exists"/> reports - adding a number after the name ("clip.mp4", then "clip (2).mp4"),
    /// the way Explorer does.
    /// </summary>
    public static string UniqueName(string folder, string fileName, Func<string, bool> exists, ISet<string> taken)
    {
        bool Clashes(string candidate)
        {
            // names compare without regard to case, as Windows does, so "a" and "A" are one name
            foreach (var other in taken)
            {
                if (string.Equals(other, candidate, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Exists is given the full path; taken holds bare names only.
            return exists(Path.Combine(folder, candidate));
        }

        string name = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);
        string candidate = fileName;
        // Numbering starts at 2; the unnumbered name counts as the first, so "clip.mp4" then "clip
        // (2).mp4".
        int n = 2;
        while (Clashes(candidate))
        {
            // The number goes before the last extension only, so "a.tar.gz" becomes "a.tar
            // (2).gz".
            candidate = $"{name} ({n}){ext}";
            n += 1;
        }
        // Recorded so the next call in the same batch won't pick this name before the file exists
        // on disk.
        taken.Add(candidate);
        return candidate;
    }

    // -- save copies --------

    /// <summary>what the bar says once Save copies is through</summary>
    public static string SaveSummary(int saved, int total, string? firstError, int unreachable = 0, int busy = 0) =>
        SaveSummaryNote(saved, total, firstError, unreachable, busy).Shown;

    /// <summary>the same as a Note, for another language</summary>
    public static Note SaveSummaryNote(int saved, int total, string? firstError, int unreachable = 0, int busy = 0) =>
        SaveSummaryNote(saved, total, Reason(firstError), unreachable, busy);

    /// <summary>the same summary, from a Note - for when the caller holds that and not just its text</summary>
    // A bare null reason picks this overload rather than being ambiguous with the text one.
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static Note SaveSummaryNote(int saved, int total, Note? firstError, int unreachable = 0, int busy = 0)
    {
        return Note.Build(() =>
        {
            var notes = new List<string>();
            // The first error is listed first, ahead of the counts.
            if (firstError != null) notes.Add(L.T("{error}.", ("error", firstError.WithoutFinalPeriod().Shown)));
            if (unreachable > 0) notes.Add(L.Plural("{count} could not be reached.", unreachable));
            if (busy > 0) notes.Add(L.Plural("{count} were busy.", busy));
            // A full save reports only the count; errors and busy files aren't mentioned then.
            if (saved >= total && total > 0) return L.Plural("Saved {count} copies.", saved);
            // With total 0 and nothing saved, this reads "Nothing was saved."
            string summary = saved == 0
                ? L.T("Nothing was saved.")
                : L.Plural("Saved {saved} of {count} copies.", total, ("saved", saved));
            return L.JoinSentences(notes.Prepend(summary));
        });
    }

    /// <summary>what the share window says about the files that couldn't be reached - null when all of them could</summary>
    public static string? ShareFilesSummary(int present, int total)
    {
        int missing = total - present;
        // Also null when present is more than total.
        if (missing <= 0) return null;
        if (present == 0)
        {
            // One file gets a sentence of its own rather than "None of the files".
            return total == 1
                ? L.T("The file could not be reached.")
                : L.T("None of the files could be reached.");
        }
        return L.Plural("{count} files could not be reached and were left out.", missing);
    }

    /// <summary>the title for the Share files window</summary>
    public static string ShareWindowTitle(int count, bool screenshots) =>
        screenshots ? L.Plural("Share {count} screenshots", count)
                    : L.Plural("Share {count} clips", count);
}
