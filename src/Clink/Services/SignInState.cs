/*
 * Holds one immutable sign-in snapshot; only Status is required, and every other field defaults to
 * zero, false or null.
 */
namespace Clink.Services;

/// <summary>
/// As a record, two states are equal only when every field matches, and a variant can be copied
/// with a with expression.
/// </summary>
internal sealed record SignInState(
    SignInStatus Status,
    long Version = 0,
    string? Code = null,
    Uri? ApproveUrl = null,
    bool Retrying = false,
    bool HasToken = false,
    bool LinkedViaConnect = false,
    string? Username = null,
    bool Plus = false,
    bool Verified = false,
    SignInFailure? Failure = null,
    string? Message = null,
    string? RemoteCleanupName = null,
    bool RemoteCleanupGuess = false,
    long RunId = 0,
    bool AccountCheckFailed = false);
