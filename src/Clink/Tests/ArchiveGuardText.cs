using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The archive guard's answers through its Core seams, with any problem reduced to the
/// text that would be shown.
/// </summary>
internal static class ArchiveGuardText
{
    public static ArchiveService.DeleteGuard Open(string clip, string copy, long length, DateTime lastWriteUtc,
        out ArchiveService.GuardResult result, out string problem)
    {
        ArchiveProblem? p;
        ArchiveService.DeleteGuard guard = ArchiveService.DeleteGuard.OpenCore(clip, copy, length, lastWriteUtc, out result, out p);
        // The null-forgiving operator lets tests read a null problem as "no problem shown".
        problem = p?.Shown!;
        return guard;
    }

    public static bool Delete(ArchiveService.DeleteGuard guard, out ArchiveService.GuardResult result, out string problem)
    {
        ArchiveProblem? p;
        bool ok = guard.DeleteCore(out result, out p);
        problem = p?.Shown!;
        return ok;
    }

    public static string? AliasProblem(string archive, string clips) =>
        ArchiveService.AliasCheck(archive, clips)?.Shown;
}
