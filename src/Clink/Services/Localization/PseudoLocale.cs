/*
 * Builds the pseudo-locale for finding untranslated or cut-off text. Transform accents every ASCII
 * letter, brackets the text with visible markers and pads it with tildes, leaving placeholders,
 * URLs and a fixed set of literal tokens untouched. From applies Transform to every English entry,
 * including each plural form, and IsPseudo spots the markers in rendered text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Clink.Services.Localization
{
    internal static class PseudoLocale
    {
        /// <summary>The pseudo-locale's tag (L.PseudoCode).</summary>
        public const string Code = L.PseudoCode;

        public const string Open = "[!! ";

        public const string Close = " !!]";

        private const string Plain = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        private const string Accented = "áƀçďéƒğĥíĵķĺḿñóṕɋŕšţúṽŵẋýžÅƁÇĎÉƑĞĤÍĴĶĹḾÑÓṔɊŔŠŢÚṼŴẊÝŽ";

        /// <summary>
        /// Spans matched here are copied unchanged so placeholders still fill and URLs, option-like
        /// "--x" flags and the listed names stay usable.
        /// </summary>
        private static readonly Regex s_keep = new(
            @"\{[A-Za-z_][A-Za-z0-9_]*\}|https?://\S+|Sydalor\+?|Clink|\.(?:mp4|png)\b|--[a-z][a-z0-9-]*|eup_\w+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Letters between kept spans are accented, and about 35% of the accented letter count is
        /// added as tildes to mimic longer translations. "Save {n}" has 4 letters, so it gets
        /// ceil(1.4) = 2 tildes: "[!! Šáṽé {n}~~ !!]".
        /// </summary>
        public static string Transform(string text)
        {
            var sb = new StringBuilder(text.Length * 2 + 8);
            sb.Append(Open);
            var letters = 0;
            var pos = 0;
            foreach (Match m in s_keep.Matches(text))
            {
                Accent(text.AsSpan(pos, m.Index - pos), sb, ref letters);
                sb.Append(m.Value);
                pos = m.Index + m.Length;
            }

            Accent(text.AsSpan(pos), sb, ref letters);
            sb.Append('~', (int)Math.Ceiling(letters * 0.35));
            sb.Append(Close);
            return sb.ToString();
        }

        /// <summary>
        /// Plain and Accented line up index by index, one UTF-16 char each; only those 52 letters
        /// are changed and counted.
        /// </summary>
        private static void Accent(ReadOnlySpan<char> s, StringBuilder sb, ref int letters)
        {
            foreach (var c in s)
            {
                var i = Plain.IndexOf(c);
                if (i >= 0)
                {
                    sb.Append(Accented[i]);
                    letters++;
                }
                else
                {
                    sb.Append(c);
                }
            }
        }

        /// <summary>
        /// Looks for the trimmed markers anywhere, so text with pseudo content embedded inside it
        /// also counts.
        /// </summary>
        public static bool IsPseudo(string text) =>
            text != null && text.Contains(Open.Trim(), StringComparison.Ordinal)
                         && text.Contains(Close.Trim(), StringComparison.Ordinal);

        /// <summary>
        /// Entries with Text are transformed whole; otherwise each plural form is transformed under
        /// its own category, so plural selection works in the pseudo-locale.
        /// </summary>
        public static Catalog From(Catalog english)
        {
            var entries = new Dictionary<string, Entry>(english.Entries.Count, StringComparer.Ordinal);
            foreach (var (key, e) in english.Entries)
            {
                entries[key] = e.Text != null
                    ? new Entry(Transform(e.Text), null)
                    : new Entry(null, e.Forms.ToDictionary(f => f.Key, f => Transform(f.Value)));
            }

            return new Catalog(L.PseudoCode, entries);
        }
    }
}
