using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Clink.Screenshots;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.UI.Shell;
using Clink.Services.Localization;
using static Clink.Services.Localization.L;

namespace Clink.Services;

/// Raised for failures while relocation to AppData.
internal sealed class SelfInstallException : IOException
{
    public SelfInstallException(Note note) : base(note.English)
    {
        UserText.Attach(this, note);
    }
}

/// Raised when the user ended the Recycle Bin operation.
internal sealed class RecycleAbortedException(string message) : IOException(message)
{
}

/// Results of launching a process (seam for tests).
internal interface IChildProcess : IDisposable
{
    /// false if the process did not end within <paramref name="milliseconds"/>.
    bool WaitForExit(int milliseconds);
}

/// File system, process, and Shell operations for the relocation — in a seam so tests can fake it.
internal interface ISelfInstallSystem
{
    bool FileExists(string path);
    bool IsReadOnly(string path);
    void ClearReadOnly(string path);
    void CreateDirectory(string path);
    string Sha256(string path);
    void Copy(string from, string to);
    void Move(string from, string to, bool overwrite);
    void Delete(string path);

    /// Same file on disk (volume serial + object id), also relative to hard links. true if in doubt.
    bool SameFile(string a, string b);

    /// The ProductVersion of the EXE; null if not determinable.
    ReleaseVersion? VersionOf(string exePath);

    /// Is the file in fact Clink (ProductName/OriginalFilename)?
    bool LooksLikeClink(string exePath);

    void StripZoneIdentifier(string path);

    /// Starts the EXE with the list as individual arguments.
    IChildProcess Start(string exePath, IReadOnlyList<string> args);

    void Sleep(int milliseconds);

    /// GetDriveTypeW value of a path root.
    uint DriveTypeOf(string root);

    /// The Program Files folders of this machine (32- and 64-bit).
    IReadOnlyList<string> ProgramFilesFolders();

    /// Sends a file to the user's Recycle Bin (synchronously; throws on error).
    void Recycle(string path, nint? ownerHwnd);
}

/// Result of the relocation decision — decided without touching anything.
internal sealed record RelocationPlan(RelocationKind Kind, string Source, string Target, string? Reason = null, string? UserReason = null)
{
    /// <summary>
    /// Staging name for step 1; it sits next to the target so the later move stays on one volume
    /// and does not become a copy.
    /// </summary>
    public string NewPath => Target + ".new";
    /// <summary>
    /// Fixed backup name; an older .bak here blocks the backup move (overwrite is false) and is
    /// first sent to the Recycle Bin.
    /// </summary>
    public string BackupPath => Target + ".bak";
}

/// Result of the execution.
internal sealed record RelocationResult(RelocationOutcome Outcome, string? Error = null, string? Sha256 = null, string? RollbackError = null, string? UserError = null)
{
    /// <summary>
    /// Only these two outcomes mean another Clink now runs and this process must end; a NoOp,
    /// Refused or Failed keeps it running.
    /// </summary>
    public bool ShouldExit => Outcome is RelocationOutcome.Moved or RelocationOutcome.LaunchedExisting;
}

/// The actual file system and process operations.
internal sealed class SelfInstallSystem : ISelfInstallSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool IsReadOnly(string path)
        => (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;

    public void ClearReadOnly(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public string Sha256(string path)
    {
        // ReadWrite | Delete sharing lets the hash run while another process (the just-ended
        // instance or a scanner) still holds the file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public void Copy(string from, string to) => File.Copy(from, to, overwrite: true);

    public void Move(string from, string to, bool overwrite) => File.Move(from, to, overwrite);

    public void Delete(string path) => File.Delete(path);

    public unsafe bool SameFile(string a, string b)
    {
        try
        {
            if (!File.Exists(a) || !File.Exists(b)) return false;
            // Buffer size 1 keeps the FileStream from buffering; the stream is only opened to get
            // a handle for GetFileInformationByHandle.
            using var sa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            using var sb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            BY_HANDLE_FILE_INFORMATION ia, ib;
            // If the identity cannot be read, report "same file", so no caller deletes what may be
            // the running copy.
            if (!PInvoke.GetFileInformationByHandle(new HANDLE(sa.SafeFileHandle.DangerousGetHandle()), &ia)) return true;
            if (!PInvoke.GetFileInformationByHandle(new HANDLE(sb.SafeFileHandle.DangerousGetHandle()), &ib)) return true;
            return ia.dwVolumeSerialNumber == ib.dwVolumeSerialNumber
                && ia.nFileIndexHigh == ib.nFileIndexHigh
                && ia.nFileIndexLow == ib.nFileIndexLow;
        }
        catch
        {
            return true; // when in doubt, above all do not delete a copy
        }
    }

    public ReleaseVersion? VersionOf(string exePath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            // ProductVersion is tried first and FileVersion is the fallback; null leaves the
            // version unknown, and Plan then installs over it.
            return ReleaseVersion.Parse(info.ProductVersion) ?? ReleaseVersion.Parse(info.FileVersion);
        }
        catch
        {
            return null;
        }
    }

    public bool LooksLikeClink(string exePath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            // Either marker is enough, so a renamed Clink build is still recognised; any read
            // error counts as "not Clink", and the file is left alone.
            return string.Equals(info.ProductName?.Trim(), "Clink", StringComparison.OrdinalIgnoreCase)
                || (info.OriginalFilename?.Trim().StartsWith("Clink.", StringComparison.OrdinalIgnoreCase) ?? false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the alternate stream named "&lt;path&gt;:Zone.Identifier"; the caller swallows
    /// failures on file systems without streams.
    /// </summary>
    public void StripZoneIdentifier(string path) => File.Delete(path + ":Zone.Identifier");

    public IChildProcess Start(string exePath, IReadOnlyList<string> args)
    {
        // UseShellExecute is false so ArgumentList passes each argument quoted as given, including
        // a source path with spaces.
        var info = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);

        // A null from TestGuard.Start becomes a SelfInstallException, so Execute's catch rolls
        // back like any other launch failure.
        return new Child(TestGuard.Start(info) ?? throw new SelfInstallException(Note.Of("The new copy could not be started.")));
    }

    public void Sleep(int milliseconds) => Thread.Sleep(milliseconds);

    public uint DriveTypeOf(string root) => ScreenshotService.DriveTypeOf(root);

    /// <summary>
    /// ProgramW6432 adds the 64-bit folder when the process runs as 32-bit; empty entries are
    /// dropped so no empty prefix is tested.
    /// </summary>
    public IReadOnlyList<string> ProgramFilesFolders() =>
        (new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
        })
        .Where(s => s.Length > 0).ToArray();

    public void Recycle(string path, nint? ownerHwnd)
    {
        var full = Path.GetFullPath(path);
        var owner = ownerHwnd ?? IntPtr.Zero;
        // The lock is shared with ScreenshotService, so this recycle and a screenshot recycle
        // never show Shell dialogs at the same time.
        lock (ScreenshotService.s_recycleLock) // only one Shell dialog at a time
        {
            Exception? error = null;
            // SHFileOperation runs on its own STA thread; Join makes the call synchronous, and the
            // error is carried back out of the thread.
            var t = new Thread(() =>
            {
                try { RecycleCore(full, owner); } catch (Exception ex) { error = ex; }
            }) { IsBackground = true, Name = "Clink.RecycleOldCopy" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // The abort is rethrown as its own type so CleanupOldCopy stops retrying; every other
            // failure is wrapped as an IOException.
            if (error is RecycleAbortedException) throw error;
            if (error is not null) throw new IOException(error.Message, error);
        }
    }

    private static unsafe void RecycleCore(string path, nint owner)
    {
        // pFrom is a double-NUL-terminated list; with one path, "C:\a.exe" becomes "C:\a.exe\0\0".
        fixed (char* pFrom = path + "\0\0")
        {
            var op = new SHFILEOPSTRUCTW
            {
                hwnd = new HWND(owner),
                wFunc = (uint)FILE_OPERATION_FUNC.FO_DELETE,
                pFrom = new PCZZWSTR(pFrom), // NUL-terminated path followed by an empty ZZ terminator
                fFlags = (ushort)(FILEOPSTRUCT_FLAGS.FOF_ALLOWUNDO
                               | FILEOPSTRUCT_FLAGS.FOF_SILENT
                               | FILEOPSTRUCT_FLAGS.FOF_NOCONFIRMATION
                               | FILEOPSTRUCT_FLAGS.FOF_NOERRORUI
                               | FILEOPSTRUCT_FLAGS.FOF_WANTNUKEWARNING),
            };
            var result = PInvoke.SHFileOperation(ref op);
            // fAnyOperationsAborted is checked before the result code, so a user abort is reported
            // as an abort even when the code is nonzero.
            if (op.fAnyOperationsAborted)
                throw new RecycleAbortedException($"The Recycle Bin operation was ended (code 0x{result:X})");
            if (result != 0)
                throw new IOException($"The file could not be moved to the Recycle Bin (code 0x{result:X})");
        }
    }

    private sealed class Child(Process p) : IChildProcess
    {
        public bool WaitForExit(int milliseconds) => p.WaitForExit(milliseconds);
        public void Dispose() => p.Dispose();
    }
}

/// <summary>
/// Relocates this process EXE — which is running in the staging folder — to its fixed home folder.
///
/// In the target folder stands <c>Clink.exe</c>. It is replaced by:
/// <code>
///  1. copy the source EXE to &lt;target&gt;.new (same volume)
///  2. existing &lt;target&gt;\Clink.exe → &lt;target&gt;.bak
///  3. move the .new file to &lt;target&gt;\Clink.exe
/// </code>
/// If the launch or the quick death-test fails, rollback to the previous state runs in reverse.
/// The .bak files are deliberately left behind.
/// </summary>
internal static class SelfInstall
{
    public const string TargetFileName = "Clink.exe";

    /// <summary>If the new copy ends sooner, the launch counts as failed.</summary>
    public const int SurvivalMilliseconds = 2000;

    /// <summary>AV scanning after the copy keeps the file locked for seconds.</summary>
    public const int MoveAttempts = 20;
    public const int MoveDelayMilliseconds = 250;

    /// <summary>Removes the Zone.Identifier stream from the installed copy.</summary>
    public static bool StripMarkOfTheWeb { get; set; }

    /// <summary>The Windows default target folder.</summary>
    public static string DefaultTargetFolder(string localAppData) =>
        Path.Combine(localAppData, "Programs", "Clink");

    /// <summary>
    /// Decides whether relocation is needed at all — and otherwise only <c>NoOp</c>/<c>Refused</c>,
    /// so the confirmation dialog never gets to see a case that cannot be executed.
    /// </summary>
    public static RelocationPlan Plan(string sourceExe, string targetFolder, bool elevated,
        ReleaseVersion currentVersion, ISelfInstallSystem sys, string? devFolder = null)
    {
        // Every check runs before anything is touched; only Install reaches the copy, swap and
        // launch steps.
        var source = InstallLocation.Normalize(sourceExe);
        if (source.Length == 0 || string.IsNullOrWhiteSpace(targetFolder)
            || !Path.IsPathFullyQualified(source) || !Path.IsPathFullyQualified(targetFolder))
            return new(RelocationKind.Refused, source, "", "The paths are not full paths.", T("The paths are not full paths."));

        var target = Path.Combine(InstallLocation.Normalize(targetFolder), TargetFileName);

        // Refused while elevated, so the per-user folder never gets an installed copy written by
        // an administrator process.
        if (elevated)
            return new(RelocationKind.Refused, source, target,
                "Clink is running as administrator; it will not install itself from an elevated process.",
                T("Clink is running as administrator; it will not install itself from an elevated process."));

        // A Clink started with --dev is always its own isolated test instance: it must never relocate
        // into the folder of any other Clink (e.g. an installed or production copy) — which would end it.
        if (!string.IsNullOrWhiteSpace(devFolder) && !InstallLocation.Under(InstallLocation.Normalize(target), devFolder!))
            return new(RelocationKind.Refused, source, target,
                "A --dev instance only installs inside its own dev folder.",
                T("A --dev instance only installs inside its own dev folder."));

        // The SameFile check also catches the same file reached by a different path or hard link;
        // when in doubt it reports equal, so nothing is done.
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase) || (sys.FileExists(target) && sys.SameFile(source, target)))
            return new(RelocationKind.NoOp, source, target, "Already there.");

        if (sys.FileExists(target))
        {
            if (!sys.LooksLikeClink(target))
                return new(RelocationKind.Refused, source, target,
                    "The file at the target is not Clink; it is left alone.",
                    T("The file at the target is not Clink; it is left alone."));

            // An equal or newer version at the target is launched, not replaced; an unreadable
            // version is treated as older and overwritten.
            var existing = sys.VersionOf(target);
            if (existing is { } v && v >= currentVersion)
                return new(RelocationKind.LaunchExisting, source, target, $"The target holds {v}, this is {currentVersion}.");
        }

        return new(RelocationKind.Install, source, target);
    }

    /// Launch arguments for the new copy: mandatory arguments + <c>--dev</c> if applicable.
    public static IReadOnlyList<string> LaunchArguments(int currentPid, string source, string sha256, IReadOnlyList<string>? devArgs = null)
    {
        // The hash comes last, right after the source path; IsValidMoveRecord checks this pair
        // again in the new copy before CleanupOldCopy uses it.
        var args = new List<string>
        {
            "--after-pid", currentPid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--setup-continue",
            "--setup-moved-from", source,
            sha256,
        };
        if (devArgs is not null) args.AddRange(devArgs);
        return args;
    }

    private static readonly Regex s_sha256 = new("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>Is the MoveRecord valid (absolute, no device prefix, hash well-formed)?</summary>
    public static bool IsValidMoveRecord(string movedFrom, string sha256)
    {
        var n = InstallLocation.Normalize(movedFrom);
        // A colon after the drive letter (from index 2 on) rejects alternate data stream paths
        // such as "C:\a.exe:s".
        return n.Length > 0 && Path.IsPathFullyQualified(n) && n.IndexOf(':', 2) < 0
               && !string.IsNullOrWhiteSpace(sha256) && s_sha256.IsMatch(sha256.Trim());
    }

    /// <summary>Runs the relocation. <c>ExitNow()</c> only after <see cref="RelocationOutcome.Moved"/>/<see cref="RelocationOutcome.LaunchedExisting"/>.</summary>
    public static RelocationResult Execute(RelocationPlan plan, int currentPid,
        IReadOnlyList<string>? devArgs, ISelfInstallSystem sys, nint? ownerHwnd = null)
    {
        switch (plan.Kind)
        {
            case RelocationKind.NoOp:
                return new(RelocationOutcome.NothingToDo);
            case RelocationKind.Refused:
                return new(RelocationOutcome.Refused, plan.Reason, UserError: plan.UserReason);
            case RelocationKind.LaunchExisting:
            {
                try
                {
                    // The source is hashed here too, so the existing copy can verify the old file
                    // before it recycles it.
                    var sha = sys.Sha256(plan.Source);
                    // The using statement disposes the child handle only; the launched Clink keeps
                    // running after this method returns.
                    using var child = sys.Start(plan.Target, LaunchArguments(currentPid, plan.Source, sha, devArgs))!;
                    if (child.WaitForExit(SurvivalMilliseconds))
                        return new(RelocationOutcome.Failed, "The installed Clink ended right after it started.", UserError: T("The installed Clink ended right after it started."));
                    return new(RelocationOutcome.LaunchedExisting, Sha256: sha);
                }
                catch (Exception ex)
                {
                    return new(RelocationOutcome.Failed, ex.Message, UserError: UserText.Of(ex));
                }
            }
        }

        var newPath = plan.NewPath;
        var backup = plan.BackupPath;
        var target = plan.Target;
        var backedUp = false;
        var swapped = false;

        try
        {
            // Plan ran earlier, so the files are checked again here; they may have changed while
            // the confirmation dialog was open.
            if (!sys.FileExists(plan.Source))
                return new(RelocationOutcome.Failed, "The source file is gone.", UserError: T("The source file is gone."));

            var targetExists = sys.FileExists(target);
            if (targetExists && !sys.LooksLikeClink(target))
                return new(RelocationOutcome.Failed, "The file in the target folder is not Clink; it is left alone.", UserError: T("The file in the target folder is not Clink; it is left alone."));
            // A read-only target is refused up front, because the rollback could not delete it
            // after the swap.
            if (targetExists && sys.IsReadOnly(target))
                return new(RelocationOutcome.Failed, "The existing Clink.exe in the target folder is read-only.", UserError: T("The existing Clink.exe in the target folder is read-only."));

            var sha = sys.Sha256(plan.Source);
            sys.CreateDirectory(Path.GetDirectoryName(target)!);

            // 1. Copy to the new name on the same volume, verify.
            if (sys.FileExists(newPath))
                sys.Delete(newPath);
            sys.Copy(plan.Source, newPath);
            // The copy may inherit the read-only attribute from the source; cleared so the move
            // and any later delete of it succeed.
            sys.ClearReadOnly(newPath);
            // A mismatch deletes only .new; the target has not been touched yet, so no rollback is
            // needed.
            if (!string.Equals(sys.Sha256(newPath), sha, StringComparison.OrdinalIgnoreCase))
            {
                sys.Delete(newPath);
                return new(RelocationOutcome.Failed, "The copy does not match the original (hash mismatch).", UserError: T("The copy does not match the original (hash mismatch)."));
            }

            // 2. Make room — recoverable via the Recycle Bin instead of deleting the old one directly.
            if (targetExists)
            {
                if (sys.FileExists(backup) && !TryRecycle(sys, backup, ownerHwnd))
                {
                    // Nothing has been moved yet; this rollback only removes the verified .new
                    // file.
                    Rollback(plan, sys, swapped: false, backedUp: false);
                    return new(RelocationOutcome.Failed, "An older Clink.exe.bak is in the way and cannot be moved to the Recycle Bin.",
                        UserError: T("An older Clink.exe.bak is in the way and cannot be moved to the Recycle Bin."));
                }
                MoveWithRetry(sys, target, backup, overwrite: false);
                // Set only after the move succeeds, so the rollback restores the .bak only when it
                // holds the old target.
                backedUp = true;
            }

            // 3. Put the new copy in place.
            MoveWithRetry(sys, newPath, target, overwrite: false);
            // From here on the rollback deletes the target, which is the new copy, and then moves
            // the .bak back.
            swapped = true;

            if (StripMarkOfTheWeb)
            {
                try { sys.StripZoneIdentifier(target); } catch { /* not every file system supports ADS */ }
            }

            // 4. Launch + death test.
            using var child = sys.Start(target, LaunchArguments(currentPid, plan.Source, sha, devArgs))!;
            if (child.WaitForExit(SurvivalMilliseconds))
                return Failed("The new copy ended right after it started.", T("The new copy ended right after it started."), Rollback(plan, sys, swapped, backedUp));

            return new(RelocationOutcome.Moved, Sha256: sha);
        }
        catch (Exception ex)
        {
            // The flags say how far the steps got, and the rollback undoes only those steps, in
            // reverse order.
            return Failed(ex.Message, UserText.Of(ex), Rollback(plan, sys, swapped, backedUp));
        }
    }

    // The message shows the technical text (developer tooling); the UI gets the translation.
    private static RelocationResult Failed(string error, string userError, (string English, string Local)? rollback)
        => new(RelocationOutcome.Failed,
            rollback is null ? error : $"{error} (Rollback incomplete: {rollback.Value.English})",
            RollbackError: rollback?.English,
            UserError: rollback is null ? userError : T("{error} (Rollback incomplete: {rollback})",
                ("error", userError), ("rollback", rollback.Value.Local)));

    private static void MoveWithRetry(ISelfInstallSystem sys, string from, string to, bool overwrite)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                sys.Move(from, to, overwrite);
                return;
            }
            catch (Exception ex) when (attempt < MoveAttempts - 1
                && (ex is UnauthorizedAccessException || (ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException)))
            {
                sys.Sleep(MoveDelayMilliseconds); // AV scanning right after copying
            }
        }
    }

    private static void DeleteWithRetry(ISelfInstallSystem sys, string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                sys.Delete(path);
                return;
            }
            catch (Exception ex) when (attempt < MoveAttempts - 1
                && (ex is UnauthorizedAccessException || (ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException)))
            {
                sys.Sleep(MoveDelayMilliseconds);
            }
        }
    }

    private static (string English, string Local)? Rollback(RelocationPlan plan, ISelfInstallSystem sys, bool swapped, bool backedUp)
    {
        var english = new List<string>();
        var user = new List<string>();
        void CouldNotRemove(string path, Exception ex)
        {
            english.Add($"could not remove {path}: {ex.Message}");
            user.Add(T("could not remove {path}: {error}", ("path", Ltr(path)), ("error", ex.Message)));
        }

        // Every step catches its own error and is recorded, so a failed step does not stop the
        // rest from running.
        try { if (sys.FileExists(plan.NewPath)) sys.Delete(plan.NewPath); }
        catch (Exception ex) { CouldNotRemove(plan.NewPath, ex); }

        if (swapped)
        {
            try { if (sys.FileExists(plan.Target)) DeleteWithRetry(sys, plan.Target); }
            catch (Exception ex) { CouldNotRemove(plan.Target, ex); }
        }
        if (backedUp)
        {
            // overwrite is true because the target may still exist if deleting it failed above.
            try { if (sys.FileExists(plan.BackupPath)) MoveWithRetry(sys, plan.BackupPath, plan.Target, overwrite: true); }
            catch (Exception ex)
            {
                english.Add($"could not restore {plan.BackupPath} to {plan.Target}: {ex.Message}");
                user.Add(T("could not restore {backup} to {target}: {error}", ("backup", Ltr(plan.BackupPath)), ("target", Ltr(plan.Target)), ("error", ex.Message)));
            }
        }
        // null means the rollback was complete; otherwise the English and localised step messages
        // are each joined with "; ".
        return english.Count == 0 ? null : (string.Join("; ", english), string.Join("; ", user));
    }

    /// <summary>
    /// Is the path cleanly restorable via the Recycle Bin?
    /// True only for a local fixed drive outside Program Files — otherwise a deletion is
    /// either not recoverable or not allowed (admin-protected) or impossible (server/alternate data streams).
    /// </summary>
    public static bool IsRecyclableLocation(string normalizedPath, ISelfInstallSystem sys)
    {
        try
        {
            if (InstallLocation.IsUnc(normalizedPath)) return false;
            var root = Path.GetPathRoot(normalizedPath) ?? "";
            // Accepts only a root shaped like "C:\"; UNC paths, device paths and relative roots
            // fall out here.
            if (root.Length != 3 || !char.IsAsciiLetter(root[0]) || root[1] != ':' || root[2] != '\\') return false;
            if (sys.DriveTypeOf(root) != (uint)System.IO.DriveType.Fixed) return false;
            foreach (var pf in sys.ProgramFilesFolders())
                if (InstallLocation.Under(normalizedPath, pf)) return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Moves a file to the Recycle Bin.
    /// false if the location is not recyclable or the Shell op is not clean.
    /// </summary>
    private static bool TryRecycle(ISelfInstallSystem sys, string path, nint? ownerHwnd)
    {
        try
        {
            if (!IsRecyclableLocation(InstallLocation.Normalize(path), sys)) return false;
            sys.Recycle(path, ownerHwnd);
            // Success is judged by the file being gone, not by the Shell result alone.
            return !sys.FileExists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Result of <see cref="CleanupOldCopy"/>.</summary>
    public enum CleanupOutcome { Recycled, AlreadyGone, NotAnExe, IsSelf, HashMismatch, Failed, NotRecyclable }

    /// <summary>
    /// Second step: sends the old exe to the Recycle Bin after Clink has started as the new instance —
    /// i.e. only now is the old instance ended and the memory image no longer running from the old file.
    /// Age-independent (guard: only .exe, never the current exe, volume serial/object id must match)
    /// and content-verified (SHA-256 equal to the <c>MoveRecord</c> signature). Polls: the handle of
    /// the just-ended instance can still be open briefly.
    /// </summary>
    public static CleanupOutcome CleanupOldCopy(string movedFrom, string expectedSha256, string currentExe,
        ISelfInstallSystem sys, bool elevated, nint? ownerHwnd = null,
        int retries = 8, int retryDelayMs = 500)
    {
        try
        {
            var old = InstallLocation.Normalize(movedFrom);
            // A damaged record is reported as NotAnExe, and nothing is touched.
            if (old.Length == 0 || !Path.IsPathFullyQualified(old) || old.IndexOf(':', 2) >= 0 || string.IsNullOrWhiteSpace(expectedSha256))
                return CleanupOutcome.NotAnExe; // degraded, record damaged — no touch
            if (!old.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return CleanupOutcome.NotAnExe;
            if (elevated) // never delete from an elevated process
                return CleanupOutcome.NotRecyclable;

            var self = InstallLocation.Normalize(currentExe);
            // Checked by both path and file identity; SameFile reports true on error, so a
            // doubtful case is kept.
            if (old.Equals(self, StringComparison.OrdinalIgnoreCase) || sys.SameFile(old, currentExe))
                return CleanupOutcome.IsSelf; // never delete the running image

            // First the final judgements (hash, recyclable): they do not get better by waiting. Only the
            // actual deletion waits for the handle of the just-ended instance to be released.
            for (var attempt = 0; attempt < Math.Max(1, retries); attempt++)
            {
                if (attempt > 0) sys.Sleep(retryDelayMs);
                try
                {
                    if (!sys.FileExists(old)) return CleanupOutcome.AlreadyGone;
                    if (!IsRecyclableLocation(old, sys)) return CleanupOutcome.NotRecyclable;
                    if (!string.Equals(sys.Sha256(old), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        return CleanupOutcome.HashMismatch; // the file has changed in the meantime
                    sys.Recycle(old, ownerHwnd);
                    // A file still present after a clean Recycle gets another attempt.
                    if (!sys.FileExists(old)) return CleanupOutcome.Recycled;
                }
                catch (RecycleAbortedException)
                {
                    return CleanupOutcome.Failed; // the user ended the Recycle Bin operation: no more retries, no new Shell dialogs
                }
                catch (IOException) { /* handle still open — wait for the next attempt */ }
                catch (UnauthorizedAccessException) { /* file locks — wait for the next attempt */ }
            }
            return CleanupOutcome.Failed; // nothing is lost: the file stands in the old place
        }
        catch
        {
            return CleanupOutcome.Failed;
        }
    }
}
