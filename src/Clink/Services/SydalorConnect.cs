using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Clink.Services;

/// <summary>
/// The start of a connect: a code to approve and a key to redeem it with.
/// The key is left out of <see cref="ToString"/>.
/// </summary>
internal sealed record ConnectStart(string Code, string PollKey, Uri ApproveUrl, TimeSpan ExpiresIn, TimeSpan Interval)
{
    private bool PrintMembers(StringBuilder sb)
    {
        sb.Append("Code = ").Append(Code)
            .Append(", ApproveUrl = ").Append(ApproveUrl)
            .Append(", ExpiresIn = ").Append(ExpiresIn)
            .Append(", Interval = ").Append(Interval);
        return true;
    }
}

/// <summary>
/// The product of an approved connect — the bearer token and the username of
/// the account the user approved.
/// </summary>
internal sealed class ConnectResult
{
    public string Token { get; }
    public string Username { get; }
    public ConnectResult(string token, string username) { Token = token; Username = username; }

    /// <summary>redacted: this token is the user's Sydalor credential.</summary>
    public override string ToString() => "ConnectResult { Token = <redacted>, Username = " + Username + " }";
}
