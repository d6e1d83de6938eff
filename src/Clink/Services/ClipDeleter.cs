namespace Clink.Services;

/// <summary>
/// Deletes clips by moving them to the Recycle Bin, then lets the library drop
/// the entry. Anything that refuses just skips the clip. Nothing is removed
/// from disk except through the Recycle Bin.
/// </summary>
internal sealed class ClipDeleter
{
    /// <summary>Moves one fully-resolved path to the Recycle Bin; throws on failure. Seam.</summary>
    internal Action<string, nint> Recycler { get; set; } = RecycleBin.Recycle;

    /// <summary>Whether a fully resolved path is on an available local fixed drive. Seam.</summary>
    internal Func<string, bool> IsFixedDrive { get; set; } = Screenshots.ScreenshotService.IsOnLocalFixedDrive;

    /// <summary>
    /// Looks at a path: whether the file is there, is gone, or could not be
    /// looked at. Seam.
    /// </summary>
    internal Func<string, (FileProbe Probe, System.IO.FileAttributes Attributes)> Probe { get; set; } = DefaultProbe;

    /// <summary>Reads a reparse point's tag, or 0 if it cannot be read. Seam.</summary>
    internal Func<string, uint> ReparseTagOf { get; set; } = RecycleBin.ReparseTag;

    /// <summary>Whether a clip is currently uploading. Seam.</summary>
    internal Func<ClipEntry, bool> IsUploading { get; set; } = _ => false;

    /// <summary>Whether a clip is open in the trim window. Seam.</summary>
    internal Func<ClipEntry, bool> IsTrimOpen { get; set; } = _ => false;

    internal ClipDeleter(ClipLibrary library, Func<string> clipsFolder, Func<string> archiveFolder)
    {
        _library = library;
        _clipsFolder = clipsFolder;
        _archiveFolder = archiveFolder;
    }

    /// <summary>
    /// What the probe found when it looked for the path: there, gone, or not
    /// reachable.
    /// </summary>
    internal enum FileProbe
    {
        /// <summary>The path was found.</summary>
        Present,
        /// <summary>Readable, and the file is not there.</summary>
        Gone,
        /// <summary>The drive or folder could not be looked at.</summary>
        Unavailable,
    }

    internal static (FileProbe Probe, System.IO.FileAttributes Attributes) DefaultProbe(string path)
    {
        try
        {
            return (FileProbe.Present, System.IO.File.GetAttributes(path));
        }
        catch (System.IO.FileNotFoundException)
        {
            // Gone only if the folder is reachable; otherwise the drive or
            // folder is what is missing.
            var dir = System.IO.Path.GetDirectoryName(path);
            // Directory.Exists separates a missing file from a missing drive or folder; if that
            // check itself throws, the path is treated as unreachable rather than gone.
            bool readable;
            try { readable = dir != null && System.IO.Directory.Exists(dir); }
            catch { readable = false; }
            return (readable ? FileProbe.Gone : FileProbe.Unavailable, System.IO.FileAttributes.None);
        }
        catch
        {
            // Any other failure, such as access denied or an invalid path, counts as unreachable
            // so the entry stays.
            return (FileProbe.Unavailable, System.IO.FileAttributes.None);
        }
    }

    /// <summary>Null if the clip can be deleted, otherwise the reason it can't.</summary>
    internal ClipDeleteResult? Precheck(ClipEntry entry)
    {
        // A UNC path is turned away before the folder check so that it reports NotLocal rather
        // than Refused.
        if (Screenshots.ScreenshotService.IsUnc(entry.Path))
        {
            Log.Warn("clip: not deleted: " + System.IO.Path.GetFileName(entry.Path) + " is on a network path (it would not go to the Recycle Bin)");
            return ClipDeleteResult.NotLocal;
        }
        if (!IsAllowedPath(entry.Path, _clipsFolder(), _archiveFolder()))
        {
            Log.Warn("clip: not deleted: " + System.IO.Path.GetFileName(entry.Path) + " is not a .mp4 in the clips or archive folder");
            return ClipDeleteResult.Refused;
        }
        if (!IsFixedDrive(entry.Path))
        {
            Log.Warn("clip: not deleted: " + System.IO.Path.GetFileName(entry.Path) + " is not on an available local fixed drive (it would not go to the Recycle Bin)");
            return ClipDeleteResult.NotLocal;
        }
        // A clip that is uploading or open in the trim window is left alone.
        if (IsUploading(entry))
        {
            Log.Info("clip: not deleted: " + System.IO.Path.GetFileName(entry.Path) + " is uploading");
            return ClipDeleteResult.Uploading;
        }
        if (IsTrimOpen(entry))
        {
            Log.Info("clip: not deleted: " + System.IO.Path.GetFileName(entry.Path) + " is open in the trim window");
            return ClipDeleteResult.TrimOpen;
        }
        return null;
    }

    /// <param name="owner">The window the Recycle Bin dialogs are modal to.</param>
    internal System.Threading.Tasks.Task<ClipDeleteResult> DeleteAsync(ClipEntry entry, nint owner = default)
    {
        // Refusals are returned synchronously with no thread hop; only a clip that passes Precheck
        // reaches the pool thread.
        if (Precheck(entry) is { } refused) return System.Threading.Tasks.Task.FromResult(refused);
        return System.Threading.Tasks.Task.Run(() =>
        {
            string fullPath = entry.Path;
            string name = System.IO.Path.GetFileName(fullPath);
            // The whole body is caught so the task always completes with a result and never
            // faults.
            try
            {
                // The drive check runs again at the moment of the delete: the
                // drive could have gone between Precheck and here.
                if (!IsFixedDrive(fullPath))
                {
                    Log.Warn("clip: not deleted: " + name + " is not on an available local fixed drive (it would not go to the Recycle Bin)");
                    return ClipDeleteResult.NotLocal;
                }
                // Gone is not a refusal: a file already missing still lets the library drop or
                // update its entry, and only Unavailable stops the delete so an entry on an
                // unplugged drive is not lost.
                var (probe, attrs) = Probe(fullPath);
                if (probe == FileProbe.Unavailable)
                {
                    Log.Warn("clip: not deleted: " + name + " could not be looked at (drive or folder not reachable); the entry stays");
                    return ClipDeleteResult.Unreachable;
                }
                bool present = probe == FileProbe.Present;
                if (present)
                {
                    if ((attrs & System.IO.FileAttributes.Directory) != 0)
                    {
                        Log.Warn("clip: not deleted: " + name + " is a folder");
                        return ClipDeleteResult.Refused;
                    }
                    // A reparse point is deleted only when it is a cloud-files
                    // placeholder; any other link or mount point, or a tag that
                    // cannot be read, keeps the clip.
                    if ((attrs & System.IO.FileAttributes.ReparsePoint) != 0)
                    {
                        uint tag = ReparseTagOf(fullPath);
                        // A tag of 0, returned when it cannot be read, is not a cloud tag, so an
                        // unreadable tag refuses the delete.
                        if (!IsCloudTag(tag))
                        {
                            Log.Warn("clip: not deleted: " + name + " is a link or mount point (reparse tag 0x" + tag.ToString("X") + ")");
                            return ClipDeleteResult.Link;
                        }
                    }
                    try
                    {
                        // The recycler is given the resolved full path; this is the only point
                        // where a file leaves its folder.
                        Recycler(System.IO.Path.GetFullPath(fullPath), owner);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Warn("clip: not deleted: " + ex.Message);
                        return ClipDeleteResult.Failed;
                    }
                }
                // The entry is looked up again by path because the library may have replaced it
                // while the delete ran on the pool thread; the lookup result, not the caller's
                // copy, is what gets updated or removed.
                var library = _library.Find(fullPath);
                // fullPath is set from entry.Path and never changed, so this comparison is always
                // equal and the branch cannot return Unreachable as the code stands.
                if (library == null && !string.Equals(entry.Path, fullPath, System.StringComparison.OrdinalIgnoreCase))
                {
                    return ClipDeleteResult.Unreachable;
                }
                // The library should still have it; if it no longer does, the
                // entry passed in is used.
                var removed = library ?? entry;
                // A shared clip keeps its entry for its Sydalor link; any other
                // entry is removed from the library.
                if (KeepEntry(removed)) _library.Update(removed);
                else _library.Remove(removed);
                Log.Info("clip: deleted " + name + (present ? " (Recycle Bin)" : " (file was gone)")
                    + (KeepEntry(removed) ? "; the entry stays for its Sydalor link" : ""));
                return ClipDeleteResult.Deleted;
            }
            catch (System.Exception ex)
            {
                Log.Warn("clip: not deleted: " + ex.Message);
                return ClipDeleteResult.Failed;
            }
        });
    }

    // ---- full clip, then its trims -------------------------------------------------
    //
    // Trims are clips with a source path (IsTrim). Deleting a clip with its
    // trims deletes every trim first, then the clip, and stops at the first
    // one that is not deleted.

    /// <summary>
    /// How a delete that covers a clip and its trims came out: the result that
    /// stopped it (or Deleted), how many files were deleted before that, the
    /// total, and whether a trim stopped it.
    /// </summary>
    internal sealed record TreeOutcome(
        ClipDeleteResult Result,
        int Deleted,
        int Total,
        bool OnTrim = false);

    /// <summary>
    /// True when deleting this clip should ask about its trims: some trim's
    /// source path has the same grouping key as the clip's path.
    /// </summary>
    internal static bool HasTrims(System.Collections.Generic.IEnumerable<ClipEntry> entries, ClipEntry clip)
    {
        string key = Clink.UI.ClipGrouping.Key(clip.Path);
        // The clip itself is excluded by reference, so a trim whose source key matches its own
        // path does not count as its own trim.
        return entries.Any(e => e.IsTrim && !ReferenceEquals(e, clip)
                                && !string.IsNullOrWhiteSpace(e.SourcePath)
                                && string.Equals(Clink.UI.ClipGrouping.Key(e.SourcePath), key, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Null when every trim can be deleted, otherwise the first refusal.</summary>
    internal ClipDeleteResult? PrecheckTrims(System.Collections.Generic.IEnumerable<ClipEntry> trims)
    {
        foreach (var trim in trims)
        {
            if (Precheck(trim) is { } refused) return refused;
        }
        return null;
    }

    /// <summary>
    /// Deletes the trims and then the clip. Nothing is deleted when a trim or
    /// the clip is refused up front; otherwise it stops at the first failure.
    /// </summary>
    internal async System.Threading.Tasks.Task<TreeOutcome> DeleteWithTrimsAsync(ClipEntry clip, System.Collections.Generic.IReadOnlyList<ClipEntry> trims, nint owner = default)
    {
        int total = trims.Count + 1;
        // Every trim and the clip are prechecked before anything moves, so a refusal found up
        // front reports zero deleted and no file has gone to the Recycle Bin.
        if (PrecheckTrims(trims) is { } trimRefused) return new TreeOutcome(trimRefused, 0, total, true);
        if (Precheck(clip) is { } clipRefused) return new TreeOutcome(clipRefused, 0, total, false);
        int done = 0;
        // Trims go first and the clip last, so a failure part way never leaves trims behind a
        // deleted clip. With 2 trims the total is 3, and a failure on the second trim reports 1 of
        // 3 with OnTrim true.
        foreach (var file in trims.Append(clip))
        {
            // Failed is the default, so an exception thrown by DeleteAsync ends the loop as a
            // failure instead of escaping.
            var result = ClipDeleteResult.Failed;
            try
            {
                result = await DeleteAsync(file, owner);
            }
            catch (System.Exception ex)
            {
                Log.Warn("clip: not deleted: " + ex.Message);
            }
            if (result != ClipDeleteResult.Deleted)
                return new TreeOutcome(result, done, total, !ReferenceEquals(file, clip));
            done++;
        }
        return new TreeOutcome(ClipDeleteResult.Deleted, done, total, false);
    }

    /// <summary>
    /// True when the confirmation has something to say: there are trims (whose
    /// answer it carries), or the dialog is back on because the last one was not
    /// dismissed. With trims the dismissal is ignored, so the question is there.
    /// </summary>
    internal static bool ConfirmNeeded(Settings settings, int trimCount = 0)
        => trimCount > 0 || !settings.ClipDeleteConfirmDismissed;

    /// <summary>True when the confirmation has a trims choice, and the dialog runs in trims mode.</summary>
    internal static bool TrimsMode(int trimCount) => trimCount > 0;

    /// <summary>The confirmation body for trims mode.</summary>
    internal static string ConfirmBodyWithTrims(string title, int trimCount, bool shared, bool isTrim = false)
    {
        string head = title is { } named
            ? Services.Localization.L.Plural(
                "{title} has {count} trims. Delete just the full clip, or the clip and its trims? Everything goes to the Recycle Bin, where you can restore it.",
                trimCount, ("title", named))
            : isTrim
                ? Services.Localization.L.Plural(
                    "Trimmed clip has {count} trims. Delete just the full clip, or the clip and its trims? Everything goes to the Recycle Bin, where you can restore it.",
                    trimCount)
                : Services.Localization.L.Plural(
                    "Clip has {count} trims. Delete just the full clip, or the clip and its trims? Everything goes to the Recycle Bin, where you can restore it.",
                    trimCount);
        return shared ? Services.Localization.L.JoinSentences(
            head, Services.Localization.L.T("The shared link keeps working.")) : head;
    }

    /// <summary>
    /// Why the trims can't be deleted, for the dialog; null when nothing blocks them.
    /// </summary>
    internal static string TrimsBlockedText(ClipDeleteResult? failure, bool openWindow = false)
    {
        if (openWindow) return Services.Localization.L.T("Its trims can't be deleted right now: one is already being deleted.");
        if (failure is not { } result) return null;
        return result switch
        {
            ClipDeleteResult.TrimOpen => Services.Localization.L.T("Its trims can't be deleted right now: one is open in the trim window."),
            ClipDeleteResult.Uploading => Services.Localization.L.T("Its trims can't be deleted right now: one is uploading."),
            ClipDeleteResult.NotLocal => Services.Localization.L.T("Its trims can't be deleted right now: one is on a network or removable drive."),
            ClipDeleteResult.Refused => Services.Localization.L.T("Its trims can't be deleted right now: one is outside the clips and archive folders."),
            ClipDeleteResult.Link => Services.Localization.L.T("Its trims can't be deleted right now: one is a shortcut to another location."),
            ClipDeleteResult.Unreachable => Services.Localization.L.T("Its trims can't be deleted right now: one can't be reached."),
            _ => Services.Localization.L.T("Its trims can't be deleted right now: one can't be moved to the Recycle Bin."),
        };
    }

    /// <summary>The status line for a clip-and-trims delete that did not finish.</summary>
    internal static string TreeProblemText(TreeOutcome outcome)
    {
        var result = outcome.Result;
        int deleted = outcome.Deleted;
        int total = outcome.Total;
        if (outcome.OnTrim)
        {
            if (deleted == 0)
            {
                return result switch
                {
                    ClipDeleteResult.TrimOpen => Services.Localization.L.T("Nothing was deleted: one of its trims is open in the trim window."),
                    ClipDeleteResult.Uploading => Services.Localization.L.T("Nothing was deleted: one of its trims is uploading."),
                    ClipDeleteResult.NotLocal => Services.Localization.L.T("Nothing was deleted: one of its trims is on a network or removable drive."),
                    ClipDeleteResult.Refused => Services.Localization.L.T("Nothing was deleted: one of its trims is outside the clips and archive folders."),
                    ClipDeleteResult.Link => Services.Localization.L.T("Nothing was deleted: one of its trims is a shortcut to another location."),
                    ClipDeleteResult.Unreachable => Services.Localization.L.T("Nothing was deleted: one of its trims couldn't be reached."),
                    _ => Services.Localization.L.T("Nothing was deleted: one of its trims couldn't be moved to the Recycle Bin."),
                };
            }
            return result switch
            {
                ClipDeleteResult.TrimOpen => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims is open in the trim window. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
                ClipDeleteResult.Uploading => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims is uploading. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
                ClipDeleteResult.NotLocal => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims is on a network or removable drive. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
                ClipDeleteResult.Refused => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims is outside the clips and archive folders. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
                ClipDeleteResult.Link => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims is a shortcut to another location. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
                ClipDeleteResult.Unreachable => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims couldn't be reached. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
                _ => Services.Localization.L.Plural("Deleted {deleted} of {count} files. One of its trims couldn't be moved to the Recycle Bin. The clip and the remaining trims were kept.", total, ("deleted", deleted)),
            };
        }
        if (deleted == 0)
        {
            return result switch
            {
                ClipDeleteResult.TrimOpen => Services.Localization.L.T("Nothing was deleted: the clip is open in the trim window."),
                ClipDeleteResult.Uploading => Services.Localization.L.T("Nothing was deleted: the clip is uploading."),
                ClipDeleteResult.NotLocal => Services.Localization.L.T("Nothing was deleted: the clip is on a network or removable drive."),
                ClipDeleteResult.Refused => Services.Localization.L.T("Nothing was deleted: the clip is outside the clips and archive folders."),
                ClipDeleteResult.Link => Services.Localization.L.T("Nothing was deleted: the clip is a shortcut to another location."),
                ClipDeleteResult.Unreachable => Services.Localization.L.T("Nothing was deleted: the clip couldn't be reached."),
                _ => Services.Localization.L.T("Nothing was deleted: the clip couldn't be moved to the Recycle Bin."),
            };
        }
        return result switch
        {
            ClipDeleteResult.TrimOpen => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip is open in the trim window, so it was kept.", total, ("deleted", deleted)),
            ClipDeleteResult.Uploading => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip is uploading, so it was kept.", total, ("deleted", deleted)),
            ClipDeleteResult.NotLocal => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip is on a network or removable drive, so it was kept.", total, ("deleted", deleted)),
            ClipDeleteResult.Refused => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip is outside the clips and archive folders, so it was kept.", total, ("deleted", deleted)),
            ClipDeleteResult.Link => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip is a shortcut to another location, so it was kept.", total, ("deleted", deleted)),
            ClipDeleteResult.Unreachable => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip couldn't be reached, so it was kept.", total, ("deleted", deleted)),
            _ => Services.Localization.L.Plural("Deleted {deleted} of {count} files. The clip couldn't be moved to the Recycle Bin, so it was kept.", total, ("deleted", deleted)),
        };
    }

    /// <summary>
    /// The confirmation body: what happens, what stays, whether the dialog comes
    /// back. Plain prose the dialog speaks directly; bold is unsupported there.
    /// </summary>
    internal static string ConfirmBody(string title, bool hasTrims, bool shared, bool isTrim = false)
    {
        string head = title is { } named
            ? Services.Localization.L.T("{title} will be moved to the Recycle Bin, where you can restore it.", ("title", named))
            : isTrim
                ? Services.Localization.L.T("Trimmed clip will be moved to the Recycle Bin, where you can restore it.")
                : Services.Localization.L.T("Clip will be moved to the Recycle Bin, where you can restore it.");
        var lines = new System.Collections.Generic.List<string> { head };
        if (hasTrims) lines.Add(Services.Localization.L.T("Its trims stay in the list."));
        if (shared) lines.Add(Services.Localization.L.T("The shared link keeps working."));
        return Services.Localization.L.JoinSentences(lines);
    }

    /// <summary>
    /// The answer is remembered only when the dialog was confirmed and the box
    /// said not again. A cancel never forgets a working dialog, whatever the box
    /// said.
    /// </summary>
    internal static bool Remember(bool confirmed, bool doNotAskAgain) => confirmed && doNotAskAgain;

    /// <summary>
    /// The message when nothing was deleted, for the status line. Empty when
    /// the delete went ahead.
    /// </summary>
    internal static string ProblemText(ClipDeleteResult result) => result switch
    {
        ClipDeleteResult.TrimOpen => Services.Localization.L.T("Close the trim window for this clip first."),
        ClipDeleteResult.Refused => Services.Localization.L.T("Clink only deletes clips that are in the clips or archive folder."),
        ClipDeleteResult.NotLocal => Services.Localization.L.T("This clip is on a network or removable drive, where the Recycle Bin can't take it."),
        ClipDeleteResult.Link => Services.Localization.L.T("This clip is a shortcut to another location, so Clink won't delete it."),
        ClipDeleteResult.Uploading => Services.Localization.L.T("This clip is uploading. Delete it after the upload finishes."),
        ClipDeleteResult.Unreachable => Services.Localization.L.T("Clink couldn't reach this clip's file. Check that its drive and folder are available, then try again."),
        ClipDeleteResult.Failed => Services.Localization.L.T("Windows couldn't move this clip to the Recycle Bin, so it was not deleted."),
        _ => "",
    };

    // ---- bulk delete ----------------------------------------------------------------

    /// <summary>
    /// The order a bulk delete goes in: the deepest trims first, so a clip
    /// comes after its trims; otherwise the order given.
    /// </summary>
    internal static System.Collections.Generic.List<ClipEntry> BulkOrder(System.Collections.Generic.IReadOnlyList<ClipEntry> entries)
    {
        var byKey = new System.Collections.Generic.Dictionary<string, ClipEntry>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // Later entries with the same grouping key overwrite earlier ones, so only the last
            // entry for a key can act as a parent.
            byKey[Clink.UI.ClipGrouping.Key(entry.Path)] = entry;
        }

        int Depth(ClipEntry e)
        {
            int depth = 0;
            var current = e;
            // The count bound stops a cycle of source paths.
            while (depth <= entries.Count
                   && current.IsTrim
                   && !string.IsNullOrWhiteSpace(current.SourcePath)
                   && byKey.TryGetValue(Clink.UI.ClipGrouping.Key(current.SourcePath), out var parent)
                   && !ReferenceEquals(parent, current))
            {
                depth++;
                current = parent;
            }
            return depth;
        }

        // The sort is by depth descending with the original index as tie-break, so entries of
        // equal depth keep the order given. For a clip at depth 0, its trim at 1 and a trim of
        // that trim at 2, the order is 2, 1, 0.
        return entries
            .Select((e, i) => (Entry: e, Index: i, Depth: Depth(e)))
            .OrderByDescending(t => t.Depth)
            .ThenBy(t => t.Index)
            .Select(t => t.Entry)
            .ToList();
    }

    internal static string BulkConfirmTitle(int n, bool screenshots)
        => screenshots
            ? Services.Localization.L.Plural("Delete {count} screenshots?", n)
            : Services.Localization.L.Plural("Delete {count} clips?", n);

    internal static string BulkConfirmBody(int n, int shared, int trimsLeft, int skipped, bool screenshots, int noFile = 0)
    {
        var lines = new System.Collections.Generic.List<string>
        {
            screenshots
                ? Services.Localization.L.Plural("{count} screenshots will be moved to the Recycle Bin, where you can restore them.", n)
                : Services.Localization.L.Plural("{count} clips will be moved to the Recycle Bin, where you can restore them.", n),
        };
        if (shared > 0)
            lines.Add(screenshots
                ? Services.Localization.L.T("The links stay on Sydalor.")
                : Services.Localization.L.T("The shared links keep working."));
        if (trimsLeft > 0)
            lines.Add(Services.Localization.L.Plural("{count} trims of the selected clips are not selected: they stay in the list and move to the top level.", trimsLeft));
        if (skipped > 0)
            lines.Add(Services.Localization.L.Plural("{count} can't be deleted right now and will be skipped.", skipped));
        if (noFile > 0)
            lines.Add(WithoutFileText(noFile));
        return Services.Localization.L.JoinSentences(lines);
    }

    internal static string WithoutFileText(int n)
        => Services.Localization.L.Plural("{count} without a file were left. Use Remove from list for them.", n);

    internal static Note ShotBulkSummaryNote(int deleted, int total, int withoutFile)
        => Note.Build(() => ShotBulkSummary(deleted, total, withoutFile));

    internal static Note BulkProblemNote(int deleted, int total, ClipDeleteResult? first)
        => Note.Build(() => BulkProblemText(deleted, total, first));

    internal static string ShotBulkSummary(int deleted, int total, int withoutFile)
    {
        int kept = total - deleted;
        string tail = withoutFile > 0 ? " " + WithoutFileText(withoutFile) : "";
        // Rows left only because they have no file do not count as problems; when nothing else was
        // kept, the plain summary is used.
        if (kept - withoutFile <= 0)
        {
            return (deleted == 0
                ? Services.Localization.L.T("Nothing was deleted.")
                : Services.Localization.L.Plural("Deleted {count} screenshots.", deleted)) + tail;
        }
        return BulkProblemText(deleted, total, null) + tail;
    }

    /// <summary>
    /// The status line for a bulk delete that kept some files. Empty when all
    /// of them were deleted.
    /// </summary>
    internal static string BulkProblemText(int deleted, int total, ClipDeleteResult? first = null)
    {
        int kept = total - deleted;
        // Nothing is shown when nothing was kept, and a negative count is treated the same way.
        if (kept <= 0) return "";
        if (first is not { } result)
            return Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept.", kept, ("deleted", deleted), ("total", total));
        return result switch
        {
            ClipDeleteResult.TrimOpen => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one is open in the trim window.", kept, ("deleted", deleted), ("total", total)),
            ClipDeleteResult.Uploading => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one is uploading.", kept, ("deleted", deleted), ("total", total)),
            ClipDeleteResult.NotLocal => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one is on a network or removable drive.", kept, ("deleted", deleted), ("total", total)),
            ClipDeleteResult.Refused => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one is outside the clips and archive folders.", kept, ("deleted", deleted), ("total", total)),
            ClipDeleteResult.Link => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one is a shortcut to another location.", kept, ("deleted", deleted), ("total", total)),
            ClipDeleteResult.Unreachable => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one can't be reached.", kept, ("deleted", deleted), ("total", total)),
            _ => Services.Localization.L.Plural("Deleted {deleted} of {total}. {count} were kept: one can't be moved to the Recycle Bin.", kept, ("deleted", deleted), ("total", total)),
        };
    }

    /// <summary>A shared clip keeps its library entry after its file is deleted.</summary>
    internal static bool KeepEntry(ClipEntry entry) => entry.IsShared;

    /// <summary>
    /// True when the path is a .mp4 file inside a folder Clink was given
    /// (clips or archive). Anything else is refused, whatever the UI offered.
    /// Both folders are tried. A relative, device (\\?\), UNC, or wildcard
    /// path is refused.
    /// </summary>
    internal static bool IsAllowedPath(string path, string clipsFolder, string archiveFolder)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // '*' and '?' would make the path a pattern rather than one file.
            if (path.IndexOfAny(new[] { '*', '?' }) >= 0)
                return false;
            if (Screenshots.ScreenshotService.IsUnc(path)) return false;
            if (!System.IO.Path.IsPathFullyQualified(path)) return false;
            string full = System.IO.Path.GetFullPath(path);
            // The check runs again on the full path because GetFullPath can produce a form that
            // differs from the input.
            if (Screenshots.ScreenshotService.IsUnc(full)) return false;
            // A drive path only: a letter, ':' and '\', and no other ':'
            // (that would name an alternate data stream).
            if (full.Length < 3 || !char.IsAsciiLetter(full[0]) || full[1] != ':' || full[2] != '\\' || full.IndexOf(':', 2) >= 0) return false;
            if (!string.Equals(System.IO.Path.GetExtension(full), ".mp4", System.StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var folder in new[] { clipsFolder, archiveFolder })
            {
                // A blank or relative folder setting is skipped rather than resolved against the
                // working directory.
                if (string.IsNullOrWhiteSpace(folder) || !System.IO.Path.IsPathFullyQualified(folder)) continue;
                string dir = System.IO.Path.GetFullPath(folder);
                // The trailing separator keeps a sibling that shares the prefix, such as a folder
                // named Clips2 next to Clips, from matching.
                if (!System.IO.Path.EndsInDirectorySeparator(dir)) dir += "\\";
                if (full.StartsWith(dir, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch
        {
            // Any exception from path parsing refuses the path.
            return false;
        }
    }

    // ---- screenshots -----------------------------------------------------------------

    /// <summary>What is known about one screenshot row before a bulk delete.</summary>
    internal readonly record struct ShotFacts(bool HasLocalFile, bool IsUploading, bool IsDeleting, bool Openable, bool OnFixedDrive);

    /// <summary>Why a screenshot row is skipped by a bulk delete.</summary>
    internal enum ShotSkip
    {
        None,
        Deleting,
        Uploading,
        NoFile,
        Refused,
        NotLocal,
    }

    /// <summary>The rows a bulk delete takes, by index, and the ones it skips with the reason.</summary>
    internal sealed record ShotDeletePlan(
        System.Collections.Generic.IReadOnlyList<int> Delete,
        System.Collections.Generic.IReadOnlyList<(int, ShotSkip)> Skipped)
    {
        public int Count(ShotSkip why) => Skipped.Count(s => s.Item2 == why);
    }

    internal static ShotDeletePlan PlanShotDelete(System.Collections.Generic.IReadOnlyList<ShotFacts> rows)
    {
        var delete = new System.Collections.Generic.List<int>();
        var skipped = new System.Collections.Generic.List<(int, ShotSkip)>();
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The first reason that matches wins, in this order, so a row that is both deleting
            // and uploading is counted only as Deleting.
            var why = row.IsDeleting ? ShotSkip.Deleting
                : row.IsUploading ? ShotSkip.Uploading
                : !row.HasLocalFile ? ShotSkip.NoFile
                : !row.Openable ? ShotSkip.Refused
                : !row.OnFixedDrive ? ShotSkip.NotLocal
                : ShotSkip.None;
            if (why == ShotSkip.None) delete.Add(i);
            else skipped.Add((i, why));
        }
        return new ShotDeletePlan(delete, skipped);
    }

    internal static string ShotSkipText(ShotSkip why) => why switch
    {
        ShotSkip.Uploading => Services.Localization.L.T("This screenshot is uploading. Delete it after the upload finishes."),
        ShotSkip.NoFile => Clink.UI.ScreenshotRow.NoFileText,
        ShotSkip.Refused => Services.Localization.L.T("Not deleted: not a file in the screenshots folder"),
        ShotSkip.NotLocal => Clink.UI.ScreenshotRow.NotLocalText,
        _ => "",
    };

    private readonly ClipLibrary _library;
    private readonly Func<string> _clipsFolder;
    private readonly Func<string> _archiveFolder;

    /// <summary>
    /// True for a cloud-files placeholder tag (IO_REPARSE_TAG_CLOUD and its
    /// variants, which differ only in bits 12 to 15).
    /// </summary>
    internal static bool IsCloudTag(uint tag) => (tag & 0xFFFF0FFF) == 0x9000001A;
}
