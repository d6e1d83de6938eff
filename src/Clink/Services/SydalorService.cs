/*
 * Defines an account record with video size and length limits, and an exception that carries a
 * ConnectFailure reason.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Clink.Services;

internal sealed record SydalorAccount(
    string Username, bool Plus, long MaxVideoBytes, int MaxVideoSeconds, bool RulesAccepted);

internal sealed class ConnectException : Exception
{
    public ConnectFailure Failure { get; }

    /// <summary>
    /// With no message given, the exception's message falls back to failure.ToString(), so the
    /// message is never null.
    /// </summary>
    public ConnectException(ConnectFailure failure, string? message = null, Exception? inner = null)
        : base(message ?? failure.ToString(), inner) => Failure = failure;
}
