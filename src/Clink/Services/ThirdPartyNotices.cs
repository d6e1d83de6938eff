using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Clink.Services;

/// <summary>
/// The bundled licence notices, loaded from the embedded THIRD-PARTY-NOTICES.txt resource so they
/// are available from a single Clink.exe.
/// </summary>
internal static class ThirdPartyNotices
{
    internal const string ResourceName = "THIRD-PARTY-NOTICES.txt";

    /// <summary>
    /// Lazy reads the resource once; the fallback text on a missing or unreadable resource is
    /// cached as well and never retried.
    /// </summary>
    private static readonly Lazy<string> s_text = new(ReadResource);

    internal static string Load() => s_text.Value;

    private static string ReadResource()
    {
        try
        {
            using var stream = typeof(ThirdPartyNotices).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null) return "The THIRD-PARTY-NOTICES.txt resource is missing from this build.";
            // The UTF-8 encoding throws on invalid bytes, so a corrupt resource reaches the catch
            // rather than loading with replacement characters.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            return "THIRD-PARTY-NOTICES.txt could not be read (" + ex.GetType().Name + ").";
        }
    }

    internal static readonly string RuleLine = new('=', 80);

    /// <summary>
    /// The runtime version THIRD-PARTY-NOTICES.txt pins rides in the line starting with this prefix:
    /// "Pinned .NET runtime version (self-contained Clink.exe): a.b.c.d ...".
    /// </summary>
    internal const string RuntimeLinePrefix =
        "Pinned .NET runtime version (self-contained Clink.exe): ";

    /// <summary>
    /// All sections in order, each carrying its header id and title, the Included in and Source lines, and the
    /// embedded copy it delimits (header lines are the 80-'=' rule, then [N] Title, Included in: N,
    /// Source:, and another rule, on consecutive lines).
    /// </summary>
    internal static List<NoticeSection> ParseSections(string text)
    {
        var result = new List<NoticeSection>();
        if (string.IsNullOrEmpty(text)) return result;
        // Line endings are unified first so the exact-match rule test and the prefix tests work on
        // CRLF, CR or LF text.
        var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        var header = new Regex(@"^\[([^\]]+)\] (.+)$");
        var starts = new List<int>();
        // i + 4 < Length guarantees the five header lines exist before any of them is indexed.
        for (var i = 0; i + 4 < lines.Length; i++)
        {
            if (IsRule(lines[i]) && header.IsMatch(lines[i + 1])
                && lines[i + 2].StartsWith("Included in: ", StringComparison.Ordinal)
                && lines[i + 3].StartsWith("Source: ", StringComparison.Ordinal)
                && IsRule(lines[i + 4]))
                starts.Add(i);
        }
        for (var k = 0; k < starts.Count; k++)
        {
            var next = k + 1 < starts.Count ? starts[k + 1] : lines.Length;
            var match = header.Match(lines[starts[k] + 1]);
            // Body runs from just after the closing rule to the next header's opening rule; e.g. a
            // header at 10 and the next at 30 give lines 15 to 29.
            var body = string.Join('\n', lines.Skip(starts[k] + 5).Take(next - starts[k] - 5)).Trim('\n');
            result.Add(new NoticeSection(match.Groups[1].Value, match.Groups[2].Value,
                lines[starts[k] + 2][13..], lines[starts[k] + 3][8..], body));
        }
        return result;
    }

    private static bool IsRule(string line) => string.Equals(line, RuleLine, StringComparison.Ordinal);

    /// <summary>
    /// The required sections, in order, by header id; section 6b is the CsWin32 NOTICE
    /// (the source generator's build-time dependencies) that does not ship in Clink.
    /// </summary>
    internal static readonly IReadOnlyList<(string Id, string Fragment)> RequiredSections =
    [
        ("1", ".NET Runtime licence"),
        ("2", ".NET Runtime third-party notices"),
        ("3", "Windows Desktop runtime licence (WPF and Windows Forms)"),
        ("4", "WPF third-party notices"),
        ("5", "Windows Forms third-party notices"),
        ("6", "CsWin32 licence (MIT)"),
        ("6b", "CsWin32 NOTICE (build-time dependencies of the CsWin32 source generator; not shipped in Clink)"),
        ("7", "C#/WinRT runtime (WinRT.Runtime.dll 2.2.0.48161) licence (MIT)"),
        ("8", "Windows SDK for .NET (Microsoft.Windows.SDK.NET.dll 10.0.26100.55)"),
    ];

    /// <summary>The pinned runtime version the notices declare, or null when no such line exists.</summary>
    internal static Version? RuntimeVersionInNotices(string? text = null)
    {
        // Only CRLF is unified here; a lone CR stays inside the line, and the Trim drops a
        // trailing one.
        foreach (var line in (text ?? Load()).Replace("\r\n", "\n").Split('\n'))
        {
            if (!line.StartsWith(RuntimeLinePrefix, StringComparison.Ordinal)) continue;
            // The first matching line decides; an unparsable version returns null without looking
            // at later lines.
            return Version.TryParse(line[RuntimeLinePrefix.Length..].Trim(), out var v) ? v : null;
        }
        return null;
    }
}

/// <summary>One notice section: header id, title, included-in/source lines, and its embedded copy.</summary>
internal sealed record NoticeSection(string Id, string Title, string IncludedIn, string Source, string Body);
