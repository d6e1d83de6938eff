using System.Globalization;
using System.Text.RegularExpressions;

namespace Clink.Services;

/// <summary>
/// A Clink version: a three-part number and an optional pre-release ("dev.57" for a dev build).
/// Build metadata ("+abc") is dropped. A release sorts above every pre-release of its number, and
/// dev builds sort by their build number. default is 0.0.0.
/// </summary>
internal readonly record struct ReleaseVersion(Version Number, string? Prerelease) : IComparable<ReleaseVersion>
{
    private static readonly Regex s_dev = new(@"\Adev\.(0|[1-9][0-9]{0,8})\z", RegexOptions.CultureInvariant);
    private static readonly Regex s_canonical = new(
        @"\A(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})(-dev\.(0|[1-9][0-9]{0,8}))?\z", RegexOptions.CultureInvariant);

    private Version N => Number ?? new Version(0, 0, 0);

    /// <summary>The dev build number, or null when this is not a dev build.</summary>
    public int? DevBuild => Prerelease is { } p && s_dev.Match(p) is { Success: true } m
        && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;

    public bool IsDevBuild => DevBuild is not null;
    public bool IsPrerelease => Prerelease is not null;

    /// <summary>
    /// Reads "1.2.3", "v1.2", "0.3.1-dev.10+abc" and the like; null for anything that is not a version.
    /// </summary>
    public static ReleaseVersion? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string t = text.Trim();
        if (t.StartsWith('v') || t.StartsWith('V')) t = t[1..];
        int plus = t.IndexOf('+');
        if (plus >= 0) t = t[..plus];
        string? pre = null;
        int dash = t.IndexOf('-');
        if (dash >= 0)
        {
            pre = t[(dash + 1)..];
            t = t[..dash];
            if (pre.Length == 0) return null;
        }
        if (t.Length == 0 || !t.All(c => c is '.' or (>= '0' and <= '9'))) return null;
        if (!Version.TryParse(t.Contains('.') ? t : t + ".0", out var v)) return null;
        return new ReleaseVersion(new Version(v.Major, v.Minor, Math.Max(0, v.Build)), pre);
    }

    /// <summary>
    /// The strict form manifests and update file names use: "X.Y.Z" or "X.Y.Z-dev.N", plain ASCII
    /// digits without leading zeros, nothing before or after.
    /// </summary>
    public static ReleaseVersion? ParseCanonical(string? text)
    {
        if (text is null) return null;
        var m = s_canonical.Match(text);
        if (!m.Success) return null;
        if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int a)
            || !int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int b)
            || !int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int c))
            return null;
        if (m.Groups[5].Success && !int.TryParse(m.Groups[5].Value, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return null;
        return new ReleaseVersion(new Version(a, b, c), m.Groups[4].Success ? "dev." + m.Groups[5].Value : null);
    }

    /// <summary>True when this version is in the canonical form (and so may name a file).</summary>
    public bool IsCanonical => ParseCanonical(ToString()) is { } c && c == this;

    public int CompareTo(ReleaseVersion other)
    {
        int byNumber = N.CompareTo(other.N);
        if (byNumber != 0) return byNumber;
        if (Prerelease is null || other.Prerelease is null)
            return (Prerelease is null ? 1 : 0) - (other.Prerelease is null ? 1 : 0);
        if (DevBuild is int a && other.DevBuild is int b) return a.CompareTo(b);
        return string.CompareOrdinal(Prerelease, other.Prerelease);
    }

    public bool Equals(ReleaseVersion other) => N.Equals(other.N) && Prerelease == other.Prerelease;
    public override int GetHashCode() => HashCode.Combine(N, Prerelease);

    public static bool operator <(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{N.Major}.{N.Minor}.{Math.Max(0, N.Build)}" + (Prerelease is null ? "" : "-" + Prerelease);
}
