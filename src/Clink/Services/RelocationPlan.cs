/*
 * Records one relocation from Source to Target and derives the ".new" and ".bak" sibling paths
 * from Target.
 */
namespace Clink.Services;

internal sealed record RelocationPlan(
    RelocationKind Kind,
    string Source,
    string Target,
    string? Reason = null,
    string? UserReason = null)
{
    public string NewPath => Target + ".new";

    public string BackupPath => Target + ".bak";
}
