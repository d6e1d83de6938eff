    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;

    namespace Clink.Tests;

    /// <summary>
    /// One finding: a language key written in the sources. Record equality is what makes the drift tests
    /// report precisely which line no longer agrees with locales/en.
    /// </summary>
    internal readonly record struct ScanHit(string File, string Key);

    /// <summary>
    /// The source reading the key drift tests share: the call patterns, the source folder, the English
    /// catalogs and the literal keys of the C# and XAML files.
    /// </summary>
    internal static class L10nSourceScan
    {
        /// <summary>
        /// These strings are the call prefixes passed to CSharp; it escapes them and matches a
        /// quoted literal after each, with an optional "(".
        /// </summary>
        public const string T = "L.T(";                 // L.T("KEY"), L.T("KEY{2}")
        public const string Plural = "L.Plural(";       // L.Plural("KEY"), L.Plural("KEY{2}")
        public const string TInEn = "L.TIn(\"en\",";    // L.TIn("en", "KEY{1}", …)
        public const string TInLocale = "L.TIn(locale,"; // L.TIn(locale, "KEY{1}", …)
        public const string TrLocale = "Tr(locale,";    // Tr(locale, "KEY", …)
        public const string Skipped = "Skipped(";       // Skipped("KEY")
        public const string SkippedBy = "SkippedBy(";   // SkippedBy("KEY")
        public const string Tip = "Tip(";               // Tip("KEY"), Tip("KEY", always)
        public const string NoteOf = "Note.Of(";        // Note.Of("KEY|name|…")
        public const string NotePluralOf = "Note.PluralOf(";
        public const string SayT = "SayT(";             // SayT("KEY")

        /// <summary>
        /// The Clink source folder (…\dist\sc\Clink.exe -> …\Clink), or null when no Clink.csproj sits above
        /// the exe. On CI the null is fatal instead: a silent pass there would mean nothing checked a single
        /// line against the en catalog.
        /// </summary>
        public static string? Root()
        {
            // The search starts at the test binary's folder, which for a published build is under
            // dist\sc.
            var root = Root(AppContext.BaseDirectory);
            // Locally a missing source tree just skips the scan; on GitHub Actions it fails so the
            // key tests cannot pass having read nothing.
            if (root == null
                && Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true")
                throw new TestFailure(
                    $"Clink.csproj was not found above {AppContext.BaseDirectory}: the key scan read nothing");
            return root;
        }

        internal static string? Root(string startDir)
        {
            for (var d = new DirectoryInfo(startDir); d != null; d = d.Parent)
            {
                if (File.Exists(Path.Combine(d.FullName, "Clink.csproj"))) return d.FullName;
                // A sibling Clink folder is checked at each level, so starting at the repo root or
                // under dist still finds the project.
                var inner = Path.Combine(d.FullName, "Clink");
                if (File.Exists(Path.Combine(inner, "Clink.csproj"))) return inner;
            }
            return null;
        }

        /// <summary>An area catalog's keys (Locales\en\&lt;area&gt;.json).</summary>
        public static HashSet<string> AreaKeys(string root, string area)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "Locales", "en", area + ".json")));
            // Ordinal comparison, so keys that differ only in case count as different keys.
            return doc.RootElement.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>Every double-quoted string literal passed as the key of one of the calls.</summary>
        public static List<ScanHit> CSharp(string root, IEnumerable<string> files, params IEnumerable<string> callers)
        {
            // The lookbehind stops "SkippedBy(" from matching inside a longer name, and "Tr(" from
            // matching inside "L.Tr(" or "XTr(".
            var call = new Regex(@"(?<![\w])(?:" +
                                 string.Join("|", callers.Select(Regex.Escape)) +
                                 @")\s*\(?\s*""((?:[^""\\]|\\.)*)""",
                RegexOptions.Compiled);
            var hits = new List<ScanHit>();
            foreach (var rel in files)
                foreach (Match m in call.Matches(File.ReadAllText(Path.Combine(root, rel))))
                    hits.Add(new ScanHit(rel, UnescapeCSharp(m.Groups[1].Value)));
            return hits;
        }

        /// <summary>Every {l:T 'KEY'} markup in the XAML files.</summary>
        public static List<ScanHit> Xaml(string root, params IEnumerable<string> files)
        {
            var trigger = new Regex(@"\{l:T '((?:[^'\\]|\\.)*)'\}", RegexOptions.Compiled);
            var hits = new List<ScanHit>();
            foreach (var rel in files)
                foreach (Match m in trigger.Matches(File.ReadAllText(Path.Combine(root, rel))))
                    hits.Add(new ScanHit(rel, UnescapeXaml(WebUtility.HtmlDecode(m.Groups[1].Value))));
            return hits;
        }

        /// <summary>'\"' '\n' '\\' and the like: the four escapes the call sites actually use.</summary>
        internal static string UnescapeCSharp(string s)
        {
            // Strings with no backslash are returned as is, without a copy.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash, or an escape not in the list, is kept literally.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var c = s[i + 1];
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); i++; continue;
                        case '"' or '\'' or '\\':
                            sb.Append(c); i++; continue;
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>\' and \\ of a XAML markup string.</summary>
        internal static string UnescapeXaml(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                // is binds tighter here: the pattern is "'\'' or '\\'", so both escapes are taken
                // only after a backslash.
                if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] is '\'' or '\\')
                {
                    sb.Append(s[i + 1]); i++;
                    continue;
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
