namespace Clink.Services;

/// <summary>
/// One asset the update feed publishes: where it is, how big it should be, and the SHA-256 the
/// downloaded bytes are checked against before anything is installed;
/// also the post-install integrity manifest's per-file record.
/// </summary>
internal sealed record FeedAsset(string Url, long Size, string Sha256);
