using System.IO;
using Clink.Native;
using Windows.Win32;
using CLSCTX = Windows.Win32.System.Com.CLSCTX;
using IPersistFile = Windows.Win32.System.Com.IPersistFile;
using IShellLinkW = Windows.Win32.UI.Shell.IShellLinkW;
using SHCNE_ID = Windows.Win32.UI.Shell.SHCNE_ID;
using SHCNF_FLAGS = Windows.Win32.UI.Shell.SHCNF_FLAGS;
using STGM = Windows.Win32.System.Com.STGM;

namespace Clink.Services;

/// <summary>
/// The Clink.lnk in the dev folder, pointing at the dev build, so the dev build can be started by
/// double-clicking a shortcut.
///
/// Every operation goes through <see cref="Shortcuts.InsideDev"/>: when a dev folder is given, nothing is
/// written outside it; without one (the enable/disable builds) the operation works on any folder.
/// </summary>
internal static partial class Shortcuts
{
    public const string LinkName = "Clink.lnk";
    public const string ExeName = "Clink.exe";

    public static string LinkPath(string folder) => Path.Combine(folder, LinkName);

    /// <summary>
    /// True when the operation may touch <paramref name="folder"/> and the shortcut at
    /// <paramref name="exePath"/>: both under the dev folder. A null or blank <paramref name="devFolder"/>
    /// places no restriction on either.
    /// </summary>
    private static bool InsideDev(string? devFolder, string folder, string exePath) =>
        string.IsNullOrWhiteSpace(devFolder)
        || InstallLocation.Under(InstallLocation.Normalize(folder), devFolder)
        && InstallLocation.Under(InstallLocation.Normalize(exePath), devFolder);

    /// <summary>
    /// Creates <c>Clink.lnk</c> pointing at <paramref name="exePath"/>.
    /// Idempotent: an existing link that already points at a Clink.exe is rewritten. Any other file,
    /// or one that cannot be read as a link, is left alone.
    /// </summary>
    public static ShortcutResult Create(string folder, string exePath,
        string description = "Clink", bool notifyShell = true, string? devFolder = null)
    {
        var lnk = LinkPath(folder);
        if (!InsideDev(devFolder, folder, exePath))
            return new(ShortcutOutcome.Refused, lnk, "outside the dev folder");

        try
        {
            // Read before the write, so an existing file that is not a link to a Clink.exe is
            // reported as LeftAlone rather than overwritten.
            var existed = File.Exists(lnk);
            if (existed)
            {
                var target = ReadTarget(lnk);
                // Only the file name is compared, not the full path: a link to any Clink.exe
                // counts as ours here, so a moved dev build is still repointed.
                if (target is null || !Path.GetFileName(target).Equals(ExeName, StringComparison.OrdinalIgnoreCase))
                    return new(ShortcutOutcome.LeftAlone, lnk, target is null ? "unreadable link" : "points at " + target);
            }

            // CreateDirectory is a no-op when the folder exists, so a missing dev folder is
            // created rather than failing the write.
            Directory.CreateDirectory(folder);
            Write(lnk, exePath, description);
            // existed decides both the shell event and the outcome: UPDATEITEM with Updated,
            // CREATE with Created.
            if (notifyShell)
                Notify(existed ? SHCNE_ID.SHCNE_UPDATEITEM : SHCNE_ID.SHCNE_CREATE, lnk);
            return new(existed ? ShortcutOutcome.Updated : ShortcutOutcome.Created, lnk, null);
        }
        catch (Exception ex)
        {
            // Every failure, COM or I/O, becomes a Failed result carrying the message; Create
            // never throws to its caller.
            return new(ShortcutOutcome.Failed, lnk, ex.Message);
        }
    }

    /// <summary>
    /// Removes the dev-folder Clink.lnk, but only one that still points at
    /// <paramref name="exePath"/> (the dev build). A shortcut someone repointed elsewhere is not ours
    /// to delete.
    /// </summary>
    public static ShortcutResult Remove(string folder, string exePath,
        bool notifyShell = true, string? devFolder = null)
    {
        var lnk = LinkPath(folder);
        if (!InsideDev(devFolder, folder, exePath))
            return new(ShortcutOutcome.Refused, lnk, "outside the dev folder");

        try
        {
            if (!File.Exists(lnk))
                return new(ShortcutOutcome.Missing, lnk, null);
            var target = ReadTarget(lnk);
            // Both sides are normalized and compared ignoring case, so the same exe spelled
            // differently still matches; an unreadable link counts as NotOurs and is kept.
            if (target is null || !InstallLocation.Normalize(target).Equals(
                    InstallLocation.Normalize(exePath), StringComparison.OrdinalIgnoreCase))
                return new(ShortcutOutcome.NotOurs, lnk, target);
            // Delete runs only after the target check passes, so a repointed link is never
            // removed.
            File.Delete(lnk);
            if (notifyShell)
                Notify(SHCNE_ID.SHCNE_DELETE, lnk);
            return new(ShortcutOutcome.Removed, lnk, null);
        }
        catch (Exception ex)
        {
            return new(ShortcutOutcome.Failed, lnk, ex.Message);
        }
    }

    // ---- shell link plumbing (IShellLink + IPersistFile via the generated vtables) --------------

    private static readonly Guid CLSID_ShellLink = new("00021401-0000-0000-C000-000000000046");

    /// <summary>The path a <c>.lnk</c> file points at, or null when it cannot be read as a shell link.</summary>
    public static unsafe string? ReadTarget(string linkPath)
    {
        IShellLinkW* link = null;
        IPersistFile* file = null;
        try
        {
            link = Create();
            // The IPersistFile is a second reference on the same object; finally releases both,
            // file first.
            file = ComUtil.Query<IPersistFile>(link, "QueryInterface");
            fixed (char* wide = linkPath)
            {
                // STGM_DIRECT opens read-only in direct mode; a failed Load means no link was
                // parsed, so null.
                if (file->Load(new(wide), STGM.STGM_DIRECT).Failed)
                    return null;   // not a link, or one Windows cannot parse
            }
            const int cch = 1024;  // MAX_PATH, with headroom for \\?\ paths
            const uint SLGP_RAWPATH = 4;
            var buffer = stackalloc char[cch];
            // SLGP_RAWPATH returns the stored path without expanding environment strings, so the
            // comparison sees what the link holds.
            if (link->GetPath(new(buffer), cch, null, SLGP_RAWPATH).Failed)
                return null;
            // GetPath writes a null-terminated string; new string(char*) stops at that terminator.
            var path = new string(buffer);
            return path.Length == 0 ? null : path;
        }
        catch { return null; }
        finally
        {
            // Release takes the pointer by ref, so a pointer still null after an early failure is
            // passed through unchanged here.
            ComUtil.Release(ref file);
            ComUtil.Release(ref link);
        }
    }

    /// <summary>A fresh <c>IShellLinkW</c>; the caller releases it.</summary>
    private static unsafe IShellLinkW* Create()
    {
        var clsid = CLSID_ShellLink;
        var iid = ComUtil.Iid<IShellLinkW>();
        void* ppv = default;
        // Check throws on a failed HRESULT, so a null ppv is never cast and returned.
        ComUtil.Check(PInvoke.CoCreateInstance(&clsid, default,
                CLSCTX.CLSCTX_INPROC_SERVER, &iid, &ppv),
            "CoCreateInstance(ShellLink)");
        return (IShellLinkW*)ppv;
    }

    /// <summary>
    /// Tells Explorer the link appeared / changed / went, so an open folder view updates at once rather
    /// than on the next refresh. Best effort: a failure here leaves the file correct, only the view lags.
    /// </summary>
    private static unsafe void Notify(SHCNE_ID kind, string path)
    {
        try
        {
            fixed (char* wide = path)
                PInvoke.SHChangeNotify(kind, SHCNF_FLAGS.SHCNF_PATHW | SHCNF_FLAGS.SHCNF_FLUSHNOWAIT, wide, default);
        }
        catch { /* cosmetic only */ }
    }
}
