using System;
using System.Text.RegularExpressions;

namespace Clink.Services;

/// <summary>
/// A release number the updater can reason about: a SemVer-shaped
/// version with an optional dev-build prerelease tag.
/// </summary>
/// <remarks>
/// Prerelease tags order <em>below</em> their release, and dev builds
/// of one number order by their counter:
/// <c>2.1.0-dev.2 &lt; 2.1.0-dev.3 &lt; 2.1.0</c>, so dev builds track
/// development and a stable release supersedes every dev build
/// carrying the same number or an older one.
/// </remarks>
internal readonly record struct ReleaseVersion(
    Version Number, string Prerelease) : IComparable<ReleaseVersion>
{
    private static readonly Regex s_dev =
        new(@"^dev\.(0|[1-9]\d*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The numeric version, missing segments as zero.</summary>
    private Version Num => Number ?? s_zero;

    /// <summary>Parse whatever a version number is spelled as: an
    /// optional leading <c>v</c>, two to four segments, anything after
    /// a dash as the prerelease tag.
    /// Returns null for text that is not a version at all.</summary>
    /// <remarks>
    /// <see cref="Version"/>'s own parser cannot carry a prerelease
    /// tag, and the tags are the whole point here: they are what let
    /// a dev build be told apart from the stable release it becomes.
    /// </remarks>
    public static ReleaseVersion? Parse(string text)
    {
        // Null or blank text gives null rather than throwing.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var rest = text.Trim();
        // The Length check leaves a lone "v" in place, and that then fails to parse.
        if (rest.Length > 1 && (rest[0] == 'v' || rest[0] == 'V'))
            rest = rest[1..];

        // Build metadata never participates in version comparison.
        var metadata = rest.IndexOfAny(['+', ' ']);
        // A space also ends the number, so "1.2.3+abc" and "1.2.3 beta" both leave "1.2.3".
        if (metadata >= 0) rest = rest[..metadata];

        string prerelease = null;
        // Only the first dash splits, so "1.2.3-dev.2-x" carries the tag "dev.2-x".
        var dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = rest[(dash + 1)..];
            rest = rest[..dash];
            // A trailing dash counts as no tag, so "1.2.3-" equals 1.2.3.
            if (prerelease.Length == 0) prerelease = null;
        }

        if (!Version.TryParse(rest, out var num)) return null;
        return new ReleaseVersion(
            new Version(
                Math.Max(0, num.Major),
                Math.Max(0, num.Minor),
                Math.Max(0, num.Build)),
            prerelease);
    }

    /// <summary>Structured semantic-version parsing for release identity.
    /// Abbreviated two-part versions, zero-padded numerals, and
    /// unsupported prerelease grammar are rejected rather than normalized.</summary>
    public static ReleaseVersion? ParseCanonical(string text)
    {
        // The text must print back unchanged, which rejects anything Parse would have normalized,
        // such as "v1.2.3" or "1.2.3-".
        if (text is null
            || !s_canonical.IsMatch(text)
            || Parse(text) is not ReleaseVersion parsed
            || parsed.IsPrerelease && !parsed.IsDevBuild
            || parsed.ToString() != text)
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Each segment is 0 or has no leading zero, so "01.2.3" is rejected.
    /// </summary>
    private const string Num3 = @"(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)";

    private static readonly Version s_zero = new(0, 0, 0);
    private static readonly Regex s_canonical = new(
        "^" + Num3 + @"(-dev\.(0|[1-9][0-9]*))?\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The number of a <c>-dev.N</c> tag, or null for every
    /// other prerelease and for a release without one.</summary>
    public int? DevBuild => Prerelease is not { } tag
        ? null
        : s_dev.Match(tag) is { Success: true } m
            && int.TryParse(m.Groups[1].Value, out var n)
            ? n
            : null;

    public bool IsDevBuild => DevBuild is not null;
    public bool IsPrerelease => Prerelease is not null;

    /// <summary>
    /// Orders by number first; for the same number an untagged release
    /// outranks any tag of it.
    /// </summary>
    public int CompareTo(ReleaseVersion other)
    {
        // Num stands in 0.0.0 for a null Number, so a default value still compares.
        var c = Num.CompareTo(other.Num);
        if (c != 0) return c;

        // Same number.  An untagged release outranks any tag of it.
        if (Prerelease is null)
            return other.Prerelease is null ? 0 : 1;
        if (other.Prerelease is null)
            return -1;

        // Dev builds of one number order by their counter.  Other tags
        // fall back to ordinal order.
        return (DevBuild, other.DevBuild) is (var a, var b) && a is not null && b is not null
            ? a.Value.CompareTo(b.Value)
            : Math.Sign(string.CompareOrdinal(Prerelease, other.Prerelease));
    }

    /// <summary>
    /// Format 3 needs Build to be defined; Parse always supplies three segments.
    /// </summary>
    public override string ToString() => Prerelease is null
        ? Num.ToString(3)
        : Num.ToString(3) + "-" + Prerelease;

    public static bool operator <(ReleaseVersion l, ReleaseVersion r) => l.CompareTo(r) < 0;
    public static bool operator >(ReleaseVersion l, ReleaseVersion r) => l.CompareTo(r) > 0;
    public static bool operator <=(ReleaseVersion l, ReleaseVersion r) => l.CompareTo(r) <= 0;
    public static bool operator >=(ReleaseVersion l, ReleaseVersion r) => l.CompareTo(r) >= 0;
}
