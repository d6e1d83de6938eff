/*
 * Resolves one UI language per process and turns catalog keys into text in that language, along
 * with locale-aware numbers, byte sizes, durations, dates and bidi marks. Init or SetForDev picks
 * a State, which Scope can swap globally, and InEnglish can override it on one thread through
 * t_state. T, TIn and Plural look a key up in the current CatalogSet, falling back to English,
 * then to the key's own text. Fill then substitutes named arguments into the result. Catalogs load
 * once and lazily from embedded resources, and UseCatalogs can swap in another set. Keys that no
 * catalog has are recorded in s_missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Clink.Services.Localization
{
    internal static class L
    {
        /// <summary>
        /// Selecting this code makes Find read the pseudo catalog instead of a real locale.
        /// </summary>
        public const string PseudoCode = "qps-ploc";

        public const string PseudoRtlCode = "qps-plocm";

        private const string ResourcePrefix = "ClinkLocales/";

        /// <summary>
        /// Per-thread override read before s_state; only InEnglish sets it, so other threads keep
        /// the global language.
        /// </summary>
        [ThreadStatic]
        private static State t_state;

        /// <summary>
        /// When non-null, replaces the embedded catalogs for every thread; UseCatalogs and Restore
        /// set it.
        /// </summary>
        private static volatile CatalogSet s_override;

        /// <summary>
        /// Order matters: Known[0] is the entry MakeState falls back to, and Match takes the first
        /// entry whose primary subtag fits, so "pt-PT" resolves to "pt-BR".
        /// </summary>
        public static readonly IReadOnlyList<LocaleInfo> Known = new LocaleInfo[]
        {
            new LocaleInfo("en", "English", false, "en-US"),
            new LocaleInfo("es", "Español", false, "es-ES"),
            new LocaleInfo("fr", "Français", false, "fr-FR"),
            new LocaleInfo("de", "Deutsch", false, "de-DE"),
            new LocaleInfo("pt-BR", "Português (Brasil)", false, "pt-BR"),
            new LocaleInfo("it", "Italiano", false, "it-IT"),
            new LocaleInfo("nl", "Nederlands", false, "nl-NL"),
            new LocaleInfo("pl", "Polski", false, "pl-PL"),
            new LocaleInfo("tr", "Türkçe", false, "tr-TR"),
            new LocaleInfo("ru", "Русский", false, "ru-RU"),
            new LocaleInfo("uk", "Українська", false, "uk-UA"),
            new LocaleInfo("ar", "العربية", true, "ar-SA"),
            new LocaleInfo("hi", "हिन्दी", false, "hi-IN"),
            new LocaleInfo("ja", "日本語", false, "ja-JP"),
            new LocaleInfo("ko", "한국어", false, "ko-KR"),
            new LocaleInfo("zh-CN", "简体中文", false, "zh-CN"),
        };

        private static volatile State s_state = MakeState(LanguageNegotiation.Fallback);

        /// <summary>
        /// ExecutionAndPublication makes the resources load once even when several threads ask at
        /// the same time.
        /// </summary>
        private static readonly Lazy<CatalogSet> s_embedded =
            new Lazy<CatalogSet>(LoadEmbedded, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Used as a concurrent set of keys that Find could not resolve; the byte value is ignored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_missing =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// A thread inside InEnglish sees English; every other thread sees the global state.
        /// </summary>
        private static State Current => t_state ?? s_state;

        private static CatalogSet Set => s_override ?? s_embedded.Value;

        public static string Code => Current.Code;

        public static bool IsRtl => Current.Info.Rtl;

        public static CultureInfo UiCulture => CultureFor(Current, ui: true);

        /// <summary>
        /// Number and date formatting follows the OS culture, not the chosen UI language, so a
        /// French UI can still show "1,234.5".
        /// </summary>
        public static CultureInfo FormatCulture => CultureInfo.CurrentCulture;

        /// <summary>
        /// Reading this forces the embedded catalogs to load unless an override is active.
        /// </summary>
        public static IReadOnlySet<string> Available => Set.Available;

        /// <summary>
        /// Snapshot copy, so callers can enumerate while other threads add keys.
        /// </summary>
        public static IReadOnlyCollection<string> Missing =>
            [.. s_missing.Keys];

        /// <summary>
        /// Any failure during negotiation, including reading the Windows language list, leaves the
        /// language at "en" instead of stopping startup.
        /// </summary>
        public static string Init(string settingValue)
        {
            var code = LanguageNegotiation.Fallback;
            try
            {
                code = LanguageNegotiation.Resolve(settingValue, LanguageNegotiation.WindowsPreferred(), Available);
            }
            catch (Exception ex)
            {
                Log.Error("[l10n] could not choose a language, using English", ex);
            }

            s_state = MakeState(code);
            return code;
        }

        /// <summary>
        /// Returns the code actually in effect; an unknown code such as "xx" comes back as "en".
        /// </summary>
        internal static string SetForDev(string code)
        {
            s_state = MakeState(code);
            return s_state.Code;
        }

        /// <summary>
        /// False only when resolution fell back to English although the setting did not name
        /// English. For example, setting "auto" and resolved "en" gives CanonicalCode null, so
        /// false; setting "en" gives true; any resolved non-English code gives true.
        /// </summary>
        public static bool ShouldApplyUiCulture(string setting, string resolved) =>
            !resolved.Equals(LanguageNegotiation.Fallback, StringComparison.OrdinalIgnoreCase)
            || CanonicalCode(setting) == LanguageNegotiation.Fallback;

        /// <summary>
        /// Case-insensitive and tolerant of underscores and outer spaces: " pt_br " gives "pt-BR".
        /// Unknown or pseudo codes give null. Whether a catalog exists is not checked.
        /// </summary>
        public static string CanonicalCode(string code)
        {
            if (code == null)
            {
                return null;
            }

            var tag = code.Trim().Replace('_', '-');
            foreach (var info in Known)
            {
                if (info.Code.Equals(tag, StringComparison.OrdinalIgnoreCase))
                {
                    return info.Code;
                }
            }

            return null;
        }

        /// <summary>
        /// Changes the global language for all threads until the result is disposed. Disposal
        /// restores the captured value, so nested scopes must be disposed innermost first.
        /// </summary>
        public static IDisposable Scope(string locale)
        {
            var previous = s_state;
            s_state = MakeState(locale);
            return new Undo(() => s_state = previous);
        }

        /// <summary>
        /// Throws on a null code. The pseudo codes format as en-US and set Pseudo, with the "m"
        /// variant marked right-to-left. Any unrecognised code becomes English.
        /// </summary>
        private static State MakeState(string code)
        {
            if (code.Equals(PseudoCode, StringComparison.OrdinalIgnoreCase))
            {
                return new State(PseudoCode, new LocaleInfo(PseudoCode, "Pseudo", false, "en-US"), true);
            }

            if (code.Equals(PseudoRtlCode, StringComparison.OrdinalIgnoreCase))
            {
                return new State(PseudoRtlCode, new LocaleInfo(PseudoRtlCode, "Pseudo RTL", true, "en-US"), true);
            }

            foreach (var info in Known)
            {
                if (info.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
                {
                    return new State(info.Code, info, false);
                }
            }

            return new State(LanguageNegotiation.Fallback, Known[0], false);
        }

        private static CultureInfo CultureFor(State st, bool ui)
        {
            try
            {
                // For the UI culture a real locale uses its short code (e.g. "fr"); format
                // requests and pseudo locales use the Culture field ("en-US" for pseudo). A code
                // the runtime does not know falls back to en-US.
                return CultureInfo.GetCultureInfo(ui && !st.Pseudo ? st.Info.Code : st.Info.Culture);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.GetCultureInfo("en-US");
            }
        }

        public static string T(string key, params (string Name, object Value)[] args) =>
            Translate(Current, key, args);

        /// <summary>
        /// Temporarily pins only the calling thread to English while compose runs, then restores
        /// what was there before, so nested calls and exceptions leave t_state as they found it.
        /// </summary>
        internal static string InEnglish(Func<string> compose)
        {
            var previous = t_state;
            t_state = MakeState(LanguageNegotiation.Fallback);
            try
            {
                return compose();
            }
            finally
            {
                t_state = previous;
            }
        }

        /// <summary>
        /// Translates into an explicit locale without touching global or thread state; an unknown
        /// locale yields English.
        /// </summary>
        public static string TIn(string locale, string key, params (string Name, object Value)[] args) =>
            Translate(MakeState(locale), key, args);

        /// <summary>
        /// Adds count as the first argument unless the caller already passed one, in which case the
        /// caller's value fills {count}. Plural("k", 3, ("n", 1)) fills with [("count", 3), ("n",
        /// 1)].
        /// </summary>
        public static string Plural(string key, long count, params (string Name, object Value)[] args)
        {
            var st = Current;
            var hasCount = Array.Exists(args, a => a.Name == "count");
            var merged = new (string Name, object Value)[args.Length + (hasCount ? 0 : 1)];
            if (!hasCount)
            {
                merged[0] = ("count", count);
            }

            Array.Copy(args, 0, merged, hasCount ? 0 : 1, args.Length);

            // entryLocale is the locale whose catalog supplied the entry, so plural rules follow
            // the language the text is really in; English fallbacks and pseudo entries report
            // "en".
            var entry = Find(st, key, out var entryLocale);
            if (entry == null)
            {
                return Fill(EnglishOf(key), merged, st);
            }

            if (entry.Forms == null)
            {
                return Fill(entry.Text, merged, st);
            }

            // When the rules return a category this entry lacks, the "other" form is used, and
            // that form must exist.
            var category = PluralRules.CategoryWithMillions(entryLocale, count);
            return Fill(entry.Forms.TryGetValue(category, out var form) ? form : entry.Forms["other"], merged, st);
        }

        private static string Translate(State st, string key, (string Name, object Value)[] args)
        {
            var entry = Find(st, key);
            // Missing entries fall back to the key with its context prefix removed.
            return Fill(entry?.Primary ?? EnglishOf(key), args, st);
        }

        /// <summary>
        /// Strips one leading "context|" prefix: "unit|{n} kB" becomes "{n} kB". The prefix may not
        /// contain whitespace, braces or a bar, so "a b|c" is returned unchanged.
        /// </summary>
        internal static string EnglishOf(string key)
        {
            var m = s_context.Match(key);
            return m.Success ? key[m.Length..] : key;
        }

        private static Entry Find(State st, string key) =>
            Find(st, key, out _);

        /// <summary>
        /// A pseudo state looks only at the pseudo catalog and does not fall back to English.
        /// Otherwise it tries the state's own catalog, skipped for English, then the English
        /// catalog. Every miss is recorded in s_missing.
        /// </summary>
        private static Entry Find(State st, string key, out string entryLocale)
        {
            var catalogs = Set;
            entryLocale = LanguageNegotiation.Fallback;
            if (st.Pseudo)
            {
                if (catalogs.Pseudo.Entries.TryGetValue(key, out var pseudo))
                {
                    return pseudo;
                }
            }
            else
            {
                if (st.Code != LanguageNegotiation.Fallback
                    && catalogs.Locales.TryGetValue(st.Code, out var catalog)
                    && catalog.Entries.TryGetValue(key, out var entry))
                {
                    entryLocale = st.Code;
                    return entry;
                }

                if (catalogs.English.Entries.TryGetValue(key, out var fallback))
                {
                    return fallback;
                }
            }

            s_missing.TryAdd(key, 0);
            return null;
        }

        /// <summary>
        /// Replaces {name} with the first argument of that name, ordinally compared. Strings go in
        /// as-is, IFormattable values use FormatCulture, and null becomes empty. Braces with an
        /// unknown or empty name are copied literally and scanning resumes after the '{'. Example:
        /// "{n} kB" with n="12" gives "12 kB".
        /// </summary>
        private static string Fill(string template, (string Name, object Value)[] args, State st)
        {
            // Early exit keeps templates without arguments or placeholders from being reallocated,
            // so literal braces survive there too.
            if (args.Length == 0 || template.IndexOf('{') < 0)
            {
                return template;
            }

            var sb = new StringBuilder(template.Length + 16);
            var format = FormatCulture;
            for (var i = 0; i < template.Length; i++)
            {
                var c = template[i];
                if (c != '{')
                {
                    sb.Append(c);
                    continue;
                }

                var close = template.IndexOf('}', i + 1);
                if (close > i + 1)
                {
                    var name = template[(i + 1)..close];
                    var idx = Array.FindIndex(args, a => a.Name == name);
                    if (idx >= 0)
                    {
                        var value = args[idx].Value;
                        sb.Append(value switch
                        {
                            string s => s,
                            IFormattable f => f.ToString(null, format),
                            { } o => o.ToString(),
                            _ => "",
                        });
                        i = close;
                        continue;
                    }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collects the distinct identifier placeholder names: "{n} of {total}" gives {"n",
        /// "total"}; "{1}" and "{ n }" are not counted.
        /// </summary>
        internal static IReadOnlySet<string> PlaceholdersOf(string text) =>
            Regex.Matches(text, @"\{([A-Za-z_][A-Za-z0-9_]*)\}").Select(m => m.Groups[1].Value)
                .ToHashSet(StringComparer.Ordinal);

        private static readonly Regex s_context = new Regex("^[^\\s|{}]+\\|", RegexOptions.Compiled);

        /// <summary>
        /// Group separators and at most two decimals in the OS culture: 1234.567 gives "1,234.57"
        /// under en-US.
        /// </summary>
        public static string Number(double value) =>
            value.ToString("#,0.##", FormatCulture);

        public static string Bytes(long bytes) =>
            BytesCore(null, bytes);

        public static string BytesIn(string locale, long bytes) =>
            BytesCore(locale, bytes);

        /// <summary>
        /// Decimal units, negatives clamped to 0. Values under 1 MB show whole kB (400 becomes "0
        /// kB"), under 10 MB or 10 GB one decimal (2,500,000 becomes "2.5 MB"), otherwise whole
        /// units. The unit label comes from the catalog.
        /// </summary>
        private static string BytesCore(string locale, long bytes)
        {
            var c = FormatCulture;
            if (bytes < 0)
            {
                bytes = 0;
            }

            var (key, scaled) = bytes switch
            {
                < 1_000_000 => ("unit|{n} kB", (bytes / 1e3).ToString("0", c)),
                < 10_000_000 => ("unit|{n} MB", (bytes / 1e6).ToString("0.#", c)),
                < 1_000_000_000 => ("unit|{n} MB", (bytes / 1e6).ToString("0", c)),
                < 10_000_000_000 => ("unit|{n} GB", (bytes / 1e9).ToString("0.#", c)),
                _ => ("unit|{n} GB", (bytes / 1e9).ToString("0", c)),
            };
            return locale != null ? TIn(locale, key, ("n", scaled)) : T(key, ("n", scaled));
        }

        /// <summary>
        /// Negative input is clamped to 0. Under a minute gives "45 s" from the catalog; under an
        /// hour gives m:ss, so 125 is "2:05". Whole hours give "2 h" for 7200; anything else gives
        /// h:mm:ss, so 3725 is "1:02:05". The colon forms are not translated.
        /// </summary>
        public static string Duration(int seconds)
        {
            seconds = Math.Max(0, seconds);
            if (seconds < 60)
            {
                return T("unit|{n} s", ("n", seconds.ToString(FormatCulture)));
            }

            if (seconds < 3600)
            {
                return $"{seconds / 60}:{seconds % 60:00}";
            }

            if (seconds % 3600 == 0)
            {
                return T("unit|{n} h", ("n", (seconds / 3600).ToString(FormatCulture)));
            }

            return $"{seconds / 3600}:{(seconds / 60) % 60:00}:{seconds % 60:00}";
        }

        /// <summary>
        /// Fractions are truncated by the format, so 75.4 gives "1:15"; one hour or more switches
        /// to h:mm:ss.
        /// </summary>
        public static string ClipLength(double seconds)
        {
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return ts.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        }

        public enum DateKind
        {
            ShortDate,
            LongDate,
            Time,
            ShortDateTime,
        }

        /// <summary>
        /// Standard .NET date patterns rendered with the OS culture; any other kind value uses the
        /// general short date and time pattern "g".
        /// </summary>
        public static string Date(DateTime value, DateKind kind) => value.ToString(kind switch
        {
            DateKind.ShortDate => "d",
            DateKind.LongDate => "D",
            DateKind.Time => "t",
            _ => "g",
        }, FormatCulture);

        private const char Lrm = '\u200E';

        private const char Rlm = '\u200F';

        /// <summary>
        /// In right-to-left UIs, wraps text in a left-to-right embedding (U+202A … U+202C) plus
        /// outer marks so paths or numbers keep their order. Left-to-right UIs and empty text pass
        /// through unchanged.
        /// </summary>
        public static string Ltr(string text) =>
            IsRtl && text.Length > 0 ? Lrm + "\u202A" + text + "\u202C" + Lrm : text;

        /// <summary>
        /// In right-to-left UIs, brackets text with a mark matching its own first strong direction
        /// so it does not take on the direction of the text around it.
        /// </summary>
        public static string Isolate(string text)
        {
            if (!IsRtl || text.Length == 0)
            {
                return text;
            }

            var mark = FirstStrongIsRtl(text) ? Rlm : Lrm;
            return string.Concat(mark, text, mark);
        }

        /// <summary>
        /// Walks code points, joining surrogate pairs, and decides by the first character that
        /// counts. Code points in the listed ranges count as right-to-left unless they are marks,
        /// format characters or one of the excluded values, which are skipped. The first letter
        /// outside those ranges means left-to-right, and text with neither gives false.
        /// </summary>
        private static bool FirstStrongIsRtl(string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                var at = i;
                int cp = text[i];
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    cp = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }

                var rtl = cp is (>= 0x0590 and <= 0x08FF)
                    or (>= 0xFB1D and <= 0xFDFF)
                    or (>= 0xFE70 and <= 0xFEFF)
                    or (>= 0x10800 and <= 0x10FFF)
                    or (>= 0x1E800 and <= 0x1EFFF);
                if (rtl)
                {
                    // Uses the start index, so surrogate pairs are classified as a whole code
                    // point.
                    var direction = CharUnicodeInfo.GetUnicodeCategory(text, at);
                    if (direction is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format)
                    {
                        continue;
                    }

                    if (!(cp is (>= 0x0660 and <= 0x0669) or (>= 0x06F0 and <= 0x06F9) or 0x066B or 0x066C
                        or 0x0606 or 0x0607 or 0x0609 or 0x060A or 0x060C or 0x060E or 0x060F
                        or 0x066A or 0x06DE or 0x06E9
                        or 0xFB29 or 0xFD3E or 0xFD3F or 0xFDCF or 0xFDFD or 0xFDFE or 0xFDFF or 0xFEFF
                        or (>= 0x10E60 and <= 0x10E7E)))
                    {
                        return true;
                    }

                    continue;
                }

                if (char.IsLetter(text, at))
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Skips null and empty parts and puts one space between the rest. For ja and zh-CN, no
        /// space follows a part that ends in one of the listed full-width closing characters, so
        /// ["A。", "B"] gives "A。B", while English gives "A. B".
        /// </summary>
        public static string JoinSentences(IEnumerable<string> parts)
        {
            var cjk = Code is "ja" or "zh-CN";
            var sb = new StringBuilder();
            string prev = null;
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }

                if (prev != null && (!cjk || "。！？）」".IndexOf(prev[^1]) < 0))
                {
                    sb.Append(' ');
                }

                sb.Append(part);
                prev = part;
            }

            return sb.ToString();
        }

        public static string JoinSentences(params string[] parts) =>
            JoinSentences((IEnumerable<string>)parts);

        /// <summary>
        /// Any failure yields an empty catalog set, so lookups fall back to the key text and the UI
        /// still shows something.
        /// </summary>
        private static CatalogSet LoadEmbedded()
        {
            try
            {
                return LoadEmbeddedCore();
            }
            catch (Exception ex)
            {
                Log.Error("[l10n] could not load the catalogs, using English keys", ex);
                return CatalogSet.Build(Array.Empty<CatalogSource>(), null);
            }
        }

        /// <summary>
        /// Accepts "ClinkLocales/glossary.json" as the glossary and
        /// "ClinkLocales/&lt;dir&gt;/&lt;name&gt;.json" as a catalog source, so ".../fr/main.json"
        /// gives ("fr", "main"). Backslashes are normalised first and deeper paths are ignored. An
        /// error mid-loop keeps the sources read so far.
        /// </summary>
        private static CatalogSet LoadEmbeddedCore()
        {
            var sources = new List<CatalogSource>();
            string glossaryJson = null;
            try
            {
                var asm = typeof(L).Assembly;
                foreach (var name in asm.GetManifestResourceNames())
                {
                    var norm = name.Replace('\\', '/');
                    if (!norm.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var parts = norm[ResourcePrefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
                    using var s = asm.GetManifestResourceStream(name);
                    if (s == null)
                    {
                        continue;
                    }

                    using var reader = new StreamReader(s, Encoding.UTF8);
                    var json = reader.ReadToEnd();
                    if (parts.Length == 1 && parts[0].Equals("glossary.json", StringComparison.Ordinal))
                    {
                        glossaryJson = json;
                    }
                    else if (parts.Length == 2 && parts[1].EndsWith(".json", StringComparison.Ordinal))
                    {
                        sources.Add(new CatalogSource(parts[0], parts[1][..^5], json));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[l10n] could not read the embedded catalogs, using English keys", ex);
            }

            return CatalogSet.Build(sources, glossaryJson);
        }

        internal static CatalogSet Embedded => s_embedded.Value;

        internal static CatalogSet Catalogs => Set;

        /// <summary>
        /// Replaces the catalogs for all threads until disposed, then puts back the previous
        /// override; nested uses must be disposed innermost first.
        /// </summary>
        internal static IDisposable UseCatalogs(CatalogSet set)
        {
            var previous = s_override;
            s_override = set;
            return new Undo(() => s_override = previous);
        }

        internal static void ClearMissing() => s_missing.Clear();

        /// <summary>
        /// Returns an opaque tuple that only Restore should read; the per-thread override is not
        /// included.
        /// </summary>
        internal static object Capture() => (s_state, s_override);

        /// <summary>
        /// Also clears the missing-key record, so keys missed under the restored state start fresh.
        /// </summary>
        internal static void Restore(object captured)
        {
            var (st, over) = ((State, CatalogSet))captured;
            s_state = st;
            s_override = over;
            s_missing.Clear();
        }

        /// <summary>
        /// Resets the global language to English, drops any catalog override and clears the
        /// missing-key record; t_state is left alone.
        /// </summary>
        internal static void PinEnglish()
        {
            s_state = MakeState(LanguageNegotiation.Fallback);
            s_override = null;
            s_missing.Clear();
        }

        private sealed record State(string Code, LocaleInfo Info, bool Pseudo);

        /// <summary>
        /// Runs its action at most once: a second Dispose does nothing.
        /// </summary>
        private sealed class Undo(Action undo) : IDisposable
        {
            private Action _undo = undo;

            public void Dispose()
            {
                _undo?.Invoke();
                _undo = null;
            }
        }
    }
}
