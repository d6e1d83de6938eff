using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Markup;

using Clink.Services;
using Clink.Services.Localization;
using static Clink.Tests.Check;

using L = Clink.Services.Localization.L;

namespace Clink.Tests;

/// <summary>Tests for the localization catalogs, the service and the pseudolocale. Every
/// catalog rule is checked against every embedded language.</summary>
internal static class LocalizationCatalogTests
{
    private static string EnglishOf(string key) => L.EnglishOf(key);

    /// <summary>The texts that carry product names, web addresses, file extensions and
    /// command flags.</summary>
    private static readonly Regex s_protected = new(
        @"https?://[^\s]+|Sydalor\+?|Clink|\.mp4\b|\.png\b|--[a-z][a-z0-9-]*|eup_\w+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The names in an English text that a translation must keep: URLs, the
    /// product names, and file extensions and command flags used as examples.</summary>
    private static IEnumerable<string> Protected(string english)
        => s_protected.Matches(english).Select(m => Regex.Replace(m.Value, "[).,;:!?]+$", ""))
            .Where(s => s.Length > 0).Distinct();

    /// <summary>The plural forms that may leave out {count}.</summary>
    private static bool MayOmitCount(string form) => form is "zero" or "one" or "two";

    /// <summary>Every form key a language is allowed to use: its own CLDR categories, plus
    /// "many" in the four languages that also offer it.</summary>
    private static string[] AllowedForms(string locale)
    {
        var forms = PluralRules.Required(locale).ToList();
        // "many" is allowed on top of the required categories but never required, so a catalog for
        // these languages may include it or leave it out.
        if (locale is "es" or "fr" or "it" or "pt-BR") forms.Add("many");
        return forms.ToArray();
    }

    /// <summary>Rules of embedded English itself: the value is the key (or the text after the
    /// context separator), the "other" form is the key text, and every form uses the same
    /// placeholders.</summary>
    internal static List<string> EnglishProblems(Catalog en)
    {
        var bad = new List<string>();
        foreach (var (key, e) in en.Entries)
        {
            var english = EnglishOf(key);
            if (e.Text is not null)
            {
                if (e.Text.Length == 0) bad.Add($"en \"{key}\": empty value");
                // A context key such as "menu|Open" has the value "Open"; EnglishOf gives that
                // expected text.
                if (e.Text != english)
                    bad.Add($"en \"{key}\": the value must be the key (or the text after \"context|\"): \"{e.Text}\"");
            }
            else
            {
                // English is checked against English plural rules, so every English plural needs
                // "one" and "other" and nothing more.
                CheckForms(bad, "en", key, e.Forms, "en", e.Forms.GetValueOrDefault("other"));
                if (e.Forms.GetValueOrDefault("other") != english)
                    bad.Add($"en \"{key}\": the \"other\" form must be the key text \"{english}\"");
            }
            // The flat format knows one format specifier only: {name}.
            if (key.Contains('{') && !Regex.IsMatch(key, @"^(?:[^{}]|\{[A-Za-z_][A-Za-z0-9_]*\})*$"))
                bad.Add($"en \"{key}\": placeholders are {{name}} only, no format specifiers or literal braces");
        }
        return bad;
    }

    // Every form the language needs must be there, no form it does not use, and every
    // form uses the placeholders of the "other" form; zero, one and two may leave out
    // {count}.
    private static void CheckForms(
        List<string> bad,
        string locale,
        string key,
        IReadOnlyDictionary<string, string> forms,
        string pluralLocale,
        string? other)
    {
        var allowed = AllowedForms(pluralLocale);
        foreach (var form in PluralRules.Required(pluralLocale))
            if (!forms.ContainsKey(form))
                bad.Add($"{locale} \"{key}\": missing the plural form \"{form}\"");
        foreach (var form in forms.Keys)
            if (!allowed.Contains(form))
                bad.Add($"{locale} \"{key}\": the plural form \"{form}\" is not used by this language");
        // With no "other" form the missing form is already reported and there is nothing to
        // compare placeholders against.
        if (other is null) return;
        var expected = L.PlaceholdersOf(other);
        foreach (var (form, text) in forms)
        {
            var placeholders = L.PlaceholdersOf(text);
            // The placeholder sets are compared as sets, so order and repeats do not matter: "{a}
            // {a}" equals "{a}".
            if (placeholders.SetEquals(expected)
                || (MayOmitCount(form) && placeholders.SetEquals(expected.Where(p => p != "count"))))
                continue;
            bad.Add($"{locale} \"{key}\": form \"{form}\" has the placeholders " +
                $"{{{string.Join(",", placeholders)}}}, the \"other\" form has {{{string.Join(",", expected)}}}");
        }
    }

    /// <summary>The catalog rules for a translated language against English.</summary>
    internal static List<string> TranslationProblems(Catalog en, Catalog loc, string locale,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> glossary)
    {
        var bad = new List<string>();
        foreach (var key in en.Entries.Keys)
            if (!loc.Entries.ContainsKey(key)) bad.Add(locale + ": missing \"" + key + "\"");
        foreach (var key in loc.Entries.Keys)
            if (!en.Entries.ContainsKey(key)) bad.Add(locale + ": \"" + key + "\" is not in English");

        foreach (var (key, entry) in loc.Entries)
        {
            // A key English lacks is already reported above; skipping it here keeps it from being
            // reported a second time.
            if (!en.Entries.TryGetValue(key, out var source)) continue;
            var english = EnglishOf(key);
            // A plain text where English has a plural, or the other way round, is reported once
            // and the entry is skipped, since neither branch below fits it.
            if (entry.Text is null != (source.Text is null))
            {
                bad.Add(locale + " \"" + key + "\": a text where English has a plural, or the other way round");
                continue;
            }
            if (entry.Text is not null)
            {
                if (entry.Text.Length == 0) bad.Add(locale + " \"" + key + "\": empty value");
                if (!L.PlaceholdersOf(entry.Text).SetEquals(L.PlaceholdersOf(source.Text!)))
                    bad.Add(locale + " \"" + key + "\": placeholders differ from English");
                foreach (var name in Protected(english))
                    if (!entry.Text.Contains(name, System.StringComparison.Ordinal))
                        bad.Add(locale + " \"" + key + "\": \"" + name + "\" must stay as is");
                // A glossary term keeps the glossary's wording.
                if (glossary.TryGetValue(key, out var terms) && terms.TryGetValue(locale, out var term) && entry.Text != term)
                    bad.Add($"{locale} \"{key}\": the glossary says \"{term}\", not \"{entry.Text}\"");
            }
            else
            {
                // The language's own plural rules decide its forms, while the placeholder check
                // below compares against the English "other" form, not the translation's own.
                CheckForms(bad, locale, key, entry.Forms, locale, entry.Forms.GetValueOrDefault("other"));
                var expected = L.PlaceholdersOf(source.Forms["other"]);
                foreach (var (form, text) in entry.Forms)
                {
                    var placeholders = L.PlaceholdersOf(text);
                    // A form passes with the same placeholder set as English, or, for zero, one
                    // and two only, with that set minus {count}.
                    if (!placeholders.SetEquals(expected) &&
                        (!MayOmitCount(form) || !placeholders.SetEquals(expected.Where(p => p != "count"))))
                        bad.Add(locale + " \"" + key + "\": form \"" + form + "\" placeholders differ from English");
                    // Only the "other" form must keep every protected name, so a singular such as
                    // "one" may word it differently.
                    foreach (var name in Protected(english))
                        if (form == "other" && !text.Contains(name, System.StringComparison.Ordinal))
                            bad.Add(locale + " \"" + key + "\": \"" + name + "\" must stay as is");
                }
            }
        }

        return bad;
    }

    private static CatalogSet Make(params (string Locale, string Text)[] files)
        => CatalogSet.Build(files.Select(f => new CatalogSource(f.Locale, "t", f.Text)), null);

    // ---- the catalogs and the glossary -------------------------------------------

    [UnitTest]
    public static void The_embedded_catalogs_and_glossary_load_without_problems()
    {
        var set = L.Embedded;
        Equal(0, set.Problems.Count,
            string.Join("; ", set.Problems.SelectMany(p => p.Value)));
        True(set.Locales.ContainsKey("en"), "English is embedded");
        // Every folder found must be a Known language, otherwise a catalog would ship that cannot
        // be chosen.
        foreach (var code in set.Present)
            True(L.Known.Any(k => k.Code == code), "folder \"" + code + "\" is a Known language");
        True(set.English.Entries.Count >= 5, "English has the unit templates");
        foreach (var unit in new[] { "unit|{n} kB", "unit|{n} MB", "unit|{n} GB", "unit|{n} s", "unit|{n} h" })
            True(set.English.Entries.ContainsKey(unit), unit);
    }

    [UnitTest]
    public static void English_follows_the_source_rules()
    {
        // Embedded English must already follow the rules the source text follows:
        // the key is the text, every plural has its other form, every form uses
        // the plain {name} placeholders, the same ones.
        var problems = EnglishProblems(L.Embedded.English);
        Equal(Array.Empty<string>(), problems.ToArray(), null);
    }

    [UnitTest]
    public static void Every_embedded_language_matches_English_key_for_key()
    {
        var set = L.Embedded;
        foreach (var (code, catalog) in set.Locales)
        {
            if (code == "en") continue;
            Equal(Array.Empty<string>(),
                TranslationProblems(set.English, catalog, code, set.Glossary).ToArray(),
                code);
        }
    }

    private static List<string> LineBreakProblems(Catalog english, Catalog translated, string code)
    {
        // Counts non-overlapping occurrences by the length lost when they are removed; "x\n\ny"
        // has one "\n\n" and two "\n", so a blank line also counts as two line breaks.
        static int Count(string text, string what) => (text.Length - text.Replace(what, "").Length) / what.Length;
        static IEnumerable<string> Texts(Entry entry) =>
            entry.Text is not null ? [entry.Text] : entry.Forms.Values;
        var bad = new List<string>();
        foreach (var (key, entry) in translated.Entries)
        {
            if (!english.Entries.TryGetValue(key, out var source)) continue;
            var englishText = source.Primary;
            foreach (var text in Texts(entry))
            {
                var paragraphs = Count(text, "\n\n");
                var lines = Count(text, "\n");
                if (paragraphs != Count(englishText, "\n\n") || lines != Count(englishText, "\n"))
                    bad.Add($"{code}: \"{key}\" has {paragraphs} blank line(s) and {lines} line break(s), " +
                        $"English has {Count(englishText, "\n\n")} and {Count(englishText, "\n")}");
            }
        }
        return bad;
    }

    [UnitTest]
    public static void Every_translation_keeps_the_blank_lines_and_line_breaks_of_its_English_text()
    {
        // A multi-paragraph message keeps the shape of its English text: a blank line
        // where it breaks a paragraph, a line break where it continues.
        var set = L.Embedded;
        foreach (var (code, catalog) in set.Locales)
        {
            if (code == "en") continue;
            Equal(Array.Empty<string>(),
                LineBreakProblems(set.English, catalog, code).ToArray(), code);
        }
        // Fewer breaks than English and more breaks than English are both reported.
        var sample = CatalogSet.Build(new[]
        {
            new CatalogSource("en", "t", """{ "a": "x\n\ny", "b": "p\nq", "c": "plain" }"""),
            new CatalogSource("de", "t", """{ "a": "x y", "b": "p\nq", "c": "one\n\ntwo" }"""),
        }, null);
        var bad = LineBreakProblems(sample.English, sample.Locales["de"], "de");
        Equal(2, bad.Count, string.Join(" | ", bad));
        True(bad.Any(p => p.Contains("\"a\"")) && bad.Any(p => p.Contains("\"c\"")), string.Join(" | ", bad));
    }

    [UnitTest]
    public static void The_glossary_covers_known_languages_and_is_consistent_with_English()
    {
        var set = L.Embedded;
        True(set.Glossary.Count >= 9, "the seeded terms");
        foreach (var term in new[] { "Upload", "Copy link", "Share", "Share link", "Sign in", "Sign out", "Delete", "Cancel", "Language" })
        {
            True(set.Glossary.TryGetValue(term, out var translations), "glossary has " + term);
            foreach (var k in L.Known.Where(k => k.Code != "en"))
                True(translations!.TryGetValue(k.Code, out var t) && t.Length > 0, term + " in " + k.Code);
        }
        foreach (var (english, translations) in set.Glossary)
            foreach (var code in translations.Keys)
                True(L.Known.Any(k => k.Code == code && code != "en"), "glossary language " + code);
    }

    [UnitTest]
    public static void Available_is_English_plus_the_complete_languages_and_never_the_pseudo_locale()
    {
        var set = L.Embedded;
        True(set.Available.Contains("en"), null);
        False(set.Available.Contains("qps-ploc"), null);
        foreach (var code in set.Available)
        {
            True(L.Known.Any(k => k.Code == code), code + " is Known");
            if (code != "en") True(set.English.Entries.Keys.All(set.Locales[code].Entries.ContainsKey), code + " has every English key");
        }
        // A Known language that is not offered must be incomplete.
        foreach (var k in L.Known.Where(k => !set.Available.Contains(k.Code)))
        {
            // Null when the language has no catalog at all, which also counts as not complete.
            bool? complete = set.Locales.TryGetValue(k.Code, out var loc)
                ? set.English.Entries.Keys.All(loc.Entries.ContainsKey) : null;
            True(complete != true, k.Code + " is offered only when complete");
        }
        if (RequireAllKnownAvailable)
            Equal(L.Known.Select(k => k.Code).OrderBy(c => c).ToArray(),
                set.Available.OrderBy(c => c).ToArray(), "every Known language is Available");
    }

    /// <summary>
    /// While true, every Known language must be complete and offered, so a missing key in any
    /// language fails the build.
    /// </summary>
    internal static readonly bool RequireAllKnownAvailable = true;

    [UnitTest]
    public static void Known_has_the_sixteen_languages_with_native_names_and_only_arabic_is_right_to_left()
    {
        Equal(new[] { "en", "es", "fr", "de", "pt-BR", "it", "nl", "pl", "tr", "ru", "uk", "ar", "hi", "ja", "ko", "zh-CN" },
            L.Known.Select(k => k.Code).ToArray(), null);
        Equal(new[] { "ar" }, L.Known.Where(k => k.Rtl).Select(k => k.Code).ToArray(), null);
        Equal("Português (Brasil)", L.Known.First(k => k.Code == "pt-BR").NativeName, null);
        Equal("简体中文", L.Known.First(k => k.Code == "zh-CN").NativeName, null);
        foreach (var k in L.Known)
            NotNull(CultureInfo.GetCultureInfo(k.Culture), k.Code);
    }

    // ---- the validator itself -----------------------------------------------------

    [UnitTest]
    public static void The_english_rules_catch_a_key_that_differs_from_its_value_and_a_wrong_context_value()
    {
        // An English value is its key, and a context key uses the text after "context|"
        // as its value. Any other value is a problem.
        var set = Make(("en", """{ "Save": "Save", "menu|Open": "Open", "{count} clips": { "one": "{count} clip", "other": "{count} clips" }, "x|{n} items": { "one": "One item", "other": "{n} items" } }"""));
        var bad = EnglishProblems(set.English);
        Equal(1, bad.Count, string.Join("; ", bad));
        Contains(bad[0], "x|{n} items", null);

        var set2 = Make(("en", """{ "Save": "Store", "menu|Open": "menu|Open", "{count} clips": { "one": "{count} clip", "other": "{count} clip" }, "Odd {0:N}": "Odd {0:N}" }"""));
        var bad2 = EnglishProblems(set2.English);
        True(bad2.Any(p => p.Contains("\"Save\"")), "key != value");
        True(bad2.Any(p => p.Contains("\"menu|Open\"")), "context value must be the part after |");
        True(bad2.Any(p => p.Contains("\"{count} clips\"") && p.Contains("other")), "plural other must be the key");
        True(bad2.Any(p => p.Contains("Odd {0:N}") && p.Contains("placeholders")), "format specifier");
    }

    [UnitTest]
    public static void The_translation_rules_catch_missing_extra_empty_and_mismatched_entries()
    {
        var en = Make(("en", """{ "Save {name}": "Save {name}", "Open Clink": "Open Clink", "Get https://sydalor.example/x": "Get https://sydalor.example/x", "Export .mp4 --flag": "Export .mp4 --flag", "Share": "Share", "{count} clips": { "one": "{count} clip", "other": "{count} clips" } }""")).English;
        var glossary = new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            // A glossary term with its German wording.
            ["Share"] = new Dictionary<string, string> { ["de"] = "Teilen" },
        };

        // A complete and correct translation has no problems at all.
        var good = Make(("de", """{ "Save {name}": "{name} sichern", "Open Clink": "Clink öffnen", "Get https://sydalor.example/x": "Hole https://sydalor.example/x", "Export .mp4 --flag": "Export .mp4 --flag", "Share": "Teilen", "{count} clips": { "one": "{count} Clip", "other": "{count} Clips" } }""")).Locales["de"];
        Equal(Array.Empty<string>(), TranslationProblems(en, good, "de", glossary).ToArray(), null);

        // A lost placeholder, a changed product name, a changed URL, a lost flag and
        // extension, a glossary term reworded, an extra key, and a plural missing its
        // "other" form each show up.
        var badEntries = new Dictionary<string, Entry>(Make(("de", """{ "Save {name}": "Sichern", "Open Clink": "Öffnen", "Get https://sydalor.example/x": "Hole", "Export .mp4 --flag": "Export", "Share": "Weitergeben", "Extra": "Extra" }""")).Locales["de"].Entries)
        {
            // Built by hand because a plural without "other" would be dropped while the catalog is
            // read and so never reach TranslationProblems.
            ["{count} clips"] = new Entry(null, new Dictionary<string, string> { ["one"] = "{count} Clip" }),
        };
        var bad = new Catalog("de", badEntries);
        var problems = TranslationProblems(en, bad, "de", glossary);
        True(problems.Any(p => p.Contains("\"Save {name}\"") && p.Contains("placeholders")), "placeholder lost");
        True(problems.Any(p => p.Contains("\"Open Clink\"") && p.Contains("Clink")), "product name lost");
        True(problems.Any(p => p.Contains("https://sydalor.example/x")), "url lost");
        True(problems.Any(p => p.Contains("--flag")) && problems.Any(p => p.Contains(".mp4")), "flag and extension lost");
        True(problems.Any(p => p.Contains("glossary") && p.Contains("Teilen")), "glossary term");
        True(problems.Any(p => p.Contains("\"Extra\"") && p.Contains("not in English")), "extra key");
        True(problems.Any(p => p.Contains("missing the plural form \"other\"")), "required plural category");
        var empty = Make(("de", """{ "Share": "Teilen" }""")).Locales["de"];
        // Five of the six English keys are missing; "Share" is present, so exactly five are
        // reported.
        True(TranslationProblems(en, empty, "de", glossary)
            .Count(p => p.Contains("missing \"")) == 5, "five keys missing");

        // Arabic needs every one of its six CLDR categories.
        var arabic = Make(("ar", """{ "{count} clips": { "one": "مقطع", "other": "{count} مقطع" } }""")).Locales["ar"];
        True(TranslationProblems(en, arabic, "ar", glossary).Any(p => p.Contains("missing the plural form \"zero\"")), "arabic needs six forms");
        // {count} may be left out of one, never out of other.
        var french = Make(("fr", """{ "{count} clips": { "one": "{count} clip", "other": "des clips" } }""")).Locales["fr"];
        True(TranslationProblems(en, french, "fr", glossary).Any(p => p.Contains("placeholders")), "other must keep {count}");
        var frenchOne = Make(("fr", """{ "{count} clips": { "one": "un clip", "other": "{count} clips" } }""")).Locales["fr"];
        False(TranslationProblems(en, frenchOne, "fr", glossary).Any(p => p.Contains("{count} clips\": form \"one\"")), "one may drop {count}");
    }

    [UnitTest]
    public static void A_key_a_language_lacks_falls_back_to_english_and_a_key_english_lacks_is_returned_and_recorded()
    {
        var set = Make(
            ("en", """{ "Save": "Save", "Open": "Open", "menu|Close": "Close", "Hi {name}": "Hi {name}" }"""),
            ("de", """{ "Save": "Sichern", "menu|Close": "Schließen", "Hi {name}": "Hallo {name}" }"""));
        using (L.UseCatalogs(set))
        {
            L.ClearMissing();
            using (L.Scope("de"))
            {
                Equal("Sichern", L.T("Save"), null);
                Equal("Open", L.T("Open"), "not in de: English");
                Equal("Schließen", L.T("menu|Close"), null);
                Equal("Hallo Ann", L.T("Hi {name}", ("name", "Ann")), null);
                Equal(0, L.Missing.Count, "a fallback to English is not a missing key");

                // Neither language has it: the key, with its placeholders still filled.
                Equal("Nowhere {x}", L.T("Nowhere {x}"), null);
                Equal("Nowhere 5", L.T("Nowhere {x}", ("x", 5)), "placeholders are still filled");
                True(L.Missing.Contains("Nowhere {x}"), null);
            }

            using (L.Scope("en"))
            {
                Equal("Close", L.T("menu|Close"), "a context key shows the text after |");
                Equal("Hi {name}", L.T("Hi {name}"), "no args, no change");
                Equal("Hi {other}", L.T("Hi {other}", ("name", "x")), "an unknown placeholder stays");
            }

            // A language without a catalog falls back to English.
            using (L.Scope("fr"))
                Equal("Save", L.T("Save"), null);
            Equal("Sichern", L.TIn("de", "Save"), "TIn ignores the active language");
            Equal("Save", L.TIn("en", "Save"), null);
            Equal("Save", L.TIn("xx", "Save"), "an unknown language is English");

            // The two missing lookups are both "Nowhere {x}"; the fallbacks to English, through a
            // scope or TIn, are not counted.
            Equal(2, L.Missing.Count, string.Join(", ", L.Missing));
            L.ClearMissing();
            Equal(0, L.Missing.Count, null);
        }
    }

    // ---- bad catalogs take the language down, good ones do not --------------------

    [UnitTest]
    public static void An_unreadable_catalog_drops_the_whole_language_and_a_bad_entry_drops_only_itself()
    {
        // Not JSON, the wrong root, a comment where the format keeps none: the language's
        // file is one unit, so the language is missing instead of half a file.
        foreach (var (why, text) in new[]
        {
            ("not json", "{ nope"),
            ("root is an array", "[\"a\"]"),
            ("comment", """{ /* no */ "Save": "S" }"""),
        })
        {
            CatalogSet? set = null;
            try { set = Make(("en", """{ "Save": "Save" }"""), ("de", text)); }
            catch (Exception e) { Fail(why + ": building threw " + e.GetType().Name); }
            False(set!.Locales.ContainsKey("de"), why + ": de is dropped");
            True(set.Problems.ContainsKey("de") && set.Problems["de"].Count > 0, why + ": the problem is recorded");
            False(set.Available.Contains("de"), why + ": not Available");
            True(set.Locales.ContainsKey("en"), why + ": English is untouched");
            using (L.UseCatalogs(set))
                using (L.Scope("de"))
                    Equal("Save", L.T("Save"), why + ": English is used");
        }

        // One bad entry is an entry problem: the rest of the language keeps all of its
        // translations, and English fills the hole with English.
        foreach (var (why, text) in new[]
        {
            ("duplicate key, different values", """{ "Save": "Sichern", "Save": "Speichern", "Other": "x" }"""),
            ("empty value", """{ "Save": "", "Other": "x" }"""),
            ("number value", """{ "Save": 5, "Other": "x" }"""),
            ("plural without other", """{ "Save": { "one": "x" }, "Other": "x" }"""),
            ("unknown plural category", """{ "Save": { "other": "x", "several": "y" }, "Other": "x" }"""),
            ("empty plural form", """{ "Save": { "other": "" }, "Other": "x" }"""),
            ("empty key", """{ "": "x", "Other": "x" }"""),
        })
        {
            var set = Make(("en", """{ "Save": "Save", "Other": "Other" }"""), ("de", text));
            True(set.Locales.ContainsKey("de"), why + ": de is kept");
            True(set.Locales["de"].Entries.ContainsKey("Other"), why + ": the good entry is kept");
            // With an empty key, "Save" is never in the file, so the check holds without the entry
            // being dropped.
            False(set.Locales["de"].Entries.ContainsKey("Save") && why != "empty key", why + ": the bad entry is dropped");
            True(set.Problems.ContainsKey("de") && set.Problems["de"].Count > 0, why + ": the problem is recorded");
            False(set.Available.Contains("de"), why + ": incomplete, so not Available");
            using (L.UseCatalogs(set))
                using (L.Scope("de"))
                {
                    Equal("Save", L.T("Save"), why + ": English is used for the dropped entry");
                    Equal("x", L.T("Other"), why + ": ...and the translation where it is good");
                }
        }

        // One unreadable file drops the language, even next to a good file.
        False(CatalogSet.Build(
            new[] { new CatalogSource("de", "a", """{ "A": "a" }"""), new CatalogSource("de", "b", """{ nope""") },
            null).Locales.ContainsKey("de"), null);

        // A glossary that is not an object is a problem under "*" and leaves the glossary
        // empty; the languages are untouched.
        var root = CatalogSet.Build(new[] { new CatalogSource("en", "a", """{ "A": "A" }""") }, "[1]");
        True(root.Problems.ContainsKey("*"), null);
        Equal(0, root.Glossary.Count, null);
        True(root.Locales.ContainsKey("en"), null);

        // No languages at all: every string is returned as its key, nothing throws.
        using (L.UseCatalogs(CatalogSet.Build(Array.Empty<CatalogSource>(), null)))
            Equal("Anything", L.T("Anything"), null);
    }

    [UnitTest]
    public static void The_same_key_in_two_areas_is_fine_with_the_same_value_and_a_problem_with_another()
    {
        // The same key in two files: the same value in both merges, whatever the order of
        // its plural forms; a different value drops the key, never the whole language.
        var twoAreas = CatalogSet.Build(new[]
        {
            new CatalogSource("en", "a", """{ "A": "A", "{count} x": { "one": "{count} x", "other": "{count} xs" } }"""),
            new CatalogSource("en", "b", """{ "A": "A", "{count} x": { "other": "{count} xs", "one": "{count} x" } }"""),
        }, null);
        Equal(0, twoAreas.Problems.Count, string.Join("; ", twoAreas.Problems.SelectMany(p => p.Value)));
        True(twoAreas.English.Entries.ContainsKey("A") && twoAreas.English.Entries.ContainsKey("{count} x"), null);

        // A third file that repeats the FIRST value does not undrop a dropped key either —
        // the rule is per key, not per neighbouring pair.
        var conflict = CatalogSet.Build(new[]
        {
            new CatalogSource("de", "a", """{ "A": "a", "B": "b" }"""),
            new CatalogSource("de", "b", """{ "A": "other" }"""),
            new CatalogSource("de", "c", """{ "A": "a" }"""),
        }, null);
        True(conflict.Problems.ContainsKey("de"), null);
        True(conflict.Locales["de"].Entries.ContainsKey("B"), "the rest of the language stays");
        // Once the key conflicts it stays dropped; a later file agreeing with the first value does
        // not bring it back.
        False(conflict.Locales["de"].Entries.ContainsKey("A"),
            "the conflicting key is dropped, even when a third area repeats the first value");

        // And within English, the problem is in English itself and only the conflicting
        // key is dropped there.
        var englishConflict = CatalogSet.Build(new[]
        {
            new CatalogSource("en", "a", """{ "A": "A", "B": "B" }"""),
            new CatalogSource("en", "b", """{ "A": "Other" }"""),
        }, null);
        True(englishConflict.Problems.ContainsKey("en"), null);
        True(englishConflict.Locales["en"].Entries.ContainsKey("B"), "English keeps its valid entries");
    }

    [UnitTest]
    public static void English_is_never_dropped_and_other_languages_need_a_non_empty_English()
    {
        // An unreadable or bad English file drops only what is wrong in it; English
        // itself stays.
        var set = CatalogSet.Build(new[]
        {
            new CatalogSource("en", "good", """{ "A": "A", "B": "B" }"""),
            new CatalogSource("en", "bad", """{ nope"""),
            new CatalogSource("en", "worse", """{ "C": "" }"""),
            new CatalogSource("de", "t", """{ "A": "a", "B": "b" }"""),
        }, null);
        True(set.Locales.ContainsKey("en"), "English stays");
        Equal(2, set.English.Entries.Count, "its valid entries stay");
        True(set.Problems["en"].Count >= 2, "and the problems are recorded");
        // Completeness is judged against the English entries that survived, here A and B.
        True(set.Available.Contains("de"), "de is complete against the English that is left");

        // Without English entries only English is Available.
        var noEnglish = CatalogSet.Build(new[]
        {
            new CatalogSource("de", "t", """{ "A": "a" }"""),
            new CatalogSource("fr", "t", "{ }"),
        }, null);
        Equal(0, noEnglish.English.Entries.Count, null);
        // With no English entries, only English is offered, even though a language with entries
        // exists.
        Equal(new[] { "en" }, noEnglish.Available.ToArray(), "without English entries no other language is Available");
        var empty = CatalogSet.Build(new[] { new CatalogSource("en", "t", "{ }"), new CatalogSource("de", "t", """{ "A": "a" }""") }, null);
        Equal(new[] { "en" }, empty.Available.ToArray(), null);
    }

    [UnitTest]
    public static void Building_catalogs_never_throws_even_for_odd_input()
    {
        // A null file text and an odd glossary must not throw.
        CatalogSet? set = null;
        try { set = CatalogSet.Build(new CatalogSource[] { new("en", "a", null!) }, """{ "x": 5 }"""); }
        catch (Exception e) { Fail("Build threw " + e.GetType().Name); }
        NotNull(set, null);
        using (L.UseCatalogs(set!))
            Equal("Anything", L.T("Anything"), "L.T works on a set that failed to build");
    }

    [UnitTest]
    public static void A_language_is_available_only_when_it_has_every_english_key()
    {
        var set = Make(
            ("en", """{ "A": "A", "B": "B" }"""),
            ("de", """{ "A": "a", "B": "b" }"""),
            ("fr", """{ "A": "a" }"""),
            ("xx", """{ "A": "a", "B": "b" }"""));
        True(set.Available.Contains("en"), null);
        True(set.Available.Contains("de"), null);
        False(set.Available.Contains("fr"), "incomplete");
        False(set.Available.Contains("xx"), "not a Known language");
    }

    [UnitTest]
    public static void Catalogs_are_safe_to_read_from_many_threads()
    {
        using (L.UseCatalogs(Make(("en", """{ "Save": "Save", "{count} clips": { "one": "{count} clip", "other": "{count} clips" } }"""))))
        {
            var errors = new ConcurrentBag<string>();
            System.Threading.Tasks.Parallel.For(0, 8, _ =>
            {
                for (var i = 0; i < 2000; i++)
                {
                    if (L.TIn("en", "Save") != "Save") errors.Add("T");
                    // i % 3 cycles through 0, 1 and 2, so every thread reads both plural forms and
                    // the zero count at once.
                    var plural = L.Plural("{count} clips", i % 3);
                    if (plural != "0 clips" && plural != "1 clip" && plural != "2 clips") errors.Add("Plural " + i);
                }
            });
            Equal(0, errors.Count, string.Join(",", errors.Take(3)));
        }
    }

    // ---- the pseudolocale ----------------------------------------------------------

    [UnitTest]
    public static void The_pseudo_locale_accents_pads_wraps_and_keeps_placeholders_and_product_names()
    {
        var pseudo = PseudoLocale.Transform("Save {count} clips to Clink and Sydalor+ as .mp4 with --fast at https://sydalor.example/a");

        // Framed with "[!! " and " !!]".
        True(pseudo.StartsWith("[!! ", StringComparison.Ordinal) && pseudo.EndsWith(" !!]", StringComparison.Ordinal), pseudo);
        True(PseudoLocale.IsPseudo(pseudo), null);

        // The placeholders, the product names, the extension, the flag and the
        // link are copied verbatim.
        foreach (var fixedPart in new[] { "{count}", "Clink", "Sydalor+", ".mp4", "--fast", "https://sydalor.example/a" })
            Contains(pseudo, fixedPart, null);

        // About a third longer, so a layout made for short English still fits.
        var baked = PseudoLocale.Transform("Save the clip right now");
        // The sample has 23 characters; the frame adds 8 and the padding 7 more, giving exactly
        // 38.
        True(baked.Length == 38, $"padded by about 35% of the letters: 23 -> {baked.Length}");

        // Every other letter is accented, upper and lower case alike.
        var letters = pseudo[4..^4]
            .Replace("{count}", "").Replace("Clink", "").Replace("Sydalor+", "")
            .Replace(".mp4", "").Replace("--fast", "").Replace("https://sydalor.example/a", "");
        // The `&& c != '~'` binds only to the uppercase range, so any plain a-z letter fails the
        // check.
        False(letters.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' && c != '~'),
            "every other letter is accented: " + letters);
        True(letters.Contains('Š') || letters.Contains('š'), null);
        False(PseudoLocale.IsPseudo("Save clip"), null);
        True(PseudoLocale.Transform("").StartsWith("[!!"), null);
    }

    [UnitTest]
    public static void The_pseudo_locale_is_made_from_english_with_plural_structure_and_context_values()
    {
        // qps-ploc is the pseudolocale, made from English: plurals keep their forms,
        // {count} keeps its digits, a context key shows only its value, and a key
        // English lacks is returned as is.
        using (L.UseCatalogs(Make(("en", """{ "Save": "Save", "menu|Open": "Open", "{count} clips": { "one": "{count} clip", "other": "{count} clips" } }"""))))
        {
            using (L.Scope("qps-ploc"))
            {
                Equal("qps-ploc", L.Code, null);
                True(PseudoLocale.IsPseudo(L.T("Save")), null);
                var open = L.T("menu|Open");
                True(PseudoLocale.IsPseudo(open) && !open.Contains("menu"), "the context is not shown: " + open);

                var one = L.Plural("{count} clips", 1);
                Equal("[!! ", one[..4], null);
                Contains(one, "1", null);
                False(one.Contains("clips"), "singular form: " + one);
                Contains(L.Plural("{count} clips", 5), "5", null);

                Equal("Unknown key", L.T("Unknown key"), "a key English lacks is returned as is, not framed");
                False(L.IsRtl, null);
                // The pseudolocale formats and reads as English, so its UI culture is English.
                Equal("en", L.UiCulture.TwoLetterISOLanguageName, null);
            }
            False(L.Available.Contains("qps-ploc"), null);
            Equal("en", L.Code, "the scope has ended");
        }
    }

    [UnitTest]
    public static void Ltr_is_the_identity_in_left_to_right_languages_and_wraps_in_right_to_left_ones()
    {
        // In a language that is written left to right, Ltr returns its argument as the exact same string: one code path serves both directions, and nothing changes there.
        foreach (var code in new[] { "en", "de", "ja", "qps-ploc" })
        {
            using (L.Scope(code))
            {
                False(L.IsRtl, code);
                Equal(@"C:\Clips\a.mp4", L.Ltr(@"C:\Clips\a.mp4"), code);
            }
        }
        // In Arabic the text is isolated as left-to-right inside the surrounding right-to-left paragraph, with LRM around the pair, so it keeps its own direction instead of taking it from Arabic.
        using (L.Scope("ar"))
        {
            True(L.IsRtl, null);
            // LRM, then LRE and PDF around the text, then LRM; an empty string stays empty and
            // gains no marks.
            Equal("\u200E\u202AAlt+C\u202C\u200E", L.Ltr("Alt+C"), null);
            Equal("", L.Ltr(""), null);
            Equal("ar", L.UiCulture.TwoLetterISOLanguageName, null);
        }
    }

    // ---- format culture: the operating system's regional format, always -----------

    private static T WithCulture<T>(string name, Func<T> body)
    {
        // Restored in finally so a failing assertion does not leave a different culture for the
        // next test.
        var previous = CultureInfo.CurrentCulture;
        try
        {
            // Stands in for the PC's regional format.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(name);
            return body();
        }
        finally { CultureInfo.CurrentCulture = previous; }
    }

    [UnitTest]
    public static void The_format_culture_is_always_the_PC_regional_format_whatever_the_ui_language()
    {
        // Every UI language, including the pseudolocale, on every PC regional format.
        // The UI language is no input of the format culture.
        foreach (var ui in new[] { "en", "de", "pt-BR", "zh-CN", "ar", "qps-ploc" })
            using (L.Scope(ui))
                foreach (var pc in new[] { "en-GB", "en-US", "de-DE", "ja-JP", "fr-FR" })
                    Equal(pc, WithCulture(pc, () => L.FormatCulture.Name), "UI " + ui + ", PC " + pc);

        // The output is the PC separator in every language: 1234.5 is the English
        // grouping on an English PC, the German one on a German PC, whatever the UI.
        using (L.Scope("en"))
        {
            Equal("1.234,5", WithCulture("de-DE", () => L.Number(1234.5)), null);
            Equal("1,234.5", WithCulture("en-US", () => L.Number(1234.5)), null);
        }
        using (L.Scope("de"))
            Equal("1,234.5", WithCulture("en-US", () => L.Number(1234.5)),
                "a German UI on an English-format PC writes English-format numbers");
    }

    [UnitTest]
    public static void Formatting_under_the_arabic_ui_never_uses_the_arabic_culture_calendar()
    {
        // An Arabic culture's calendar is Hijri; under the Arabic UI, dates are still
        // written in the PC's own Gregorian format.
        var date = new DateTime(2026, 3, 5, 13, 30, 0);
        using (L.Scope("ar"))
        {
            Equal("ar", L.UiCulture.TwoLetterISOLanguageName, null);
            foreach (var pc in new[] { "en-US", "de-DE" })
            {
                var shortDate = WithCulture(pc, () => L.Date(date, L.DateKind.ShortDate));
                var longDate = WithCulture(pc, () => L.Date(date, L.DateKind.LongDate));
                Contains(shortDate, "2026", pc + " short date: " + shortDate);
                Contains(longDate, "2026", pc + " long date: " + longDate);
                Contains(WithCulture(pc, () => L.TIn("ar", "on {d}", ("d", date))), "2026",
                    pc + " via TIn");
                // The same day, month and year as the PC culture itself.
                Equal(date.ToString("d", CultureInfo.GetCultureInfo(pc)), shortDate, null);
            }
            // No Hijri year in a date filled into a text.
            DoesNotContain(WithCulture("en-US", () => L.T("on {d}", ("d", date))), "144", null);
        }
    }

    [UnitTest]
    public static void Bytes_duration_and_clip_length_match_the_english_output_of_Capabilities()
    {
        // In English, the localized sizes, durations and clip lengths are exactly what
        // Capabilities writes.
        WithCulture("en-US", () =>
        {
            // The values sit on both sides of each rounding and unit boundary, plus negatives and
            // zero, where the two formatters could part.
            foreach (var n in new[] { -5L, 0, 1, 499, 500, 999, 820_000, 999_499, 999_999, 1_000_000, 9_500_000, 9_949_999, 10_000_000, 190_000_000, 999_999_999, 1_000_000_000, 1_200_000_000, 9_999_999_999, 10_000_000_000, 12_000_000_000 })
                Equal(Capabilities.FormatBytes(n), L.Bytes(n), "bytes " + n);
            foreach (var s in new[] { -3, 0, 1, 15, 59, 60, 61, 90, 599, 600, 3599, 3600, 3601, 3900, 3605, 7200, 86400 })
                Equal(Capabilities.FormatDuration(s), L.Duration(s), "duration " + s);
            foreach (var s in new[] { -1.0, 0.0, 0.4, 42.0, 59.9, 60.0, 725.0, 3599.0, 3600.0, 3603.0, 7322.5 })
                Equal(Capabilities.FormatClipLength(s), L.ClipLength(s), "clip length " + s);
            return 0;
        });
        // The value itself, and the hour split ("1:05:00", not "0:65:00").
        Equal("9.5 MB", WithCulture("en-US", () => L.Bytes(9_500_000)), null);
        // 3900 s is 1 h 5 min; the minutes are taken modulo the hour, not the total.
        Equal("1:05:00", L.Duration(3900), null);
        Equal("1 h", L.Duration(3600), null);
        Equal("15 s", L.Duration(15), null);
    }

    [UnitTest]
    public static void Numbers_and_dates_follow_the_format_culture()
    {
        // Numbers and dates take the PC's regional format: German is `1.234,5`, English
        // `1,234.5`, whatever the UI language.
        using (L.Scope("de"))
        {
            // The German catalog in use has no unit entries, so the unit text stays English while
            // the number takes the German decimal comma.
            Equal("9,5 MB", WithCulture("de-DE", () => L.Bytes(9_500_000)), "units are English until de has its catalog; the number is German");
            Equal("1.234,5", WithCulture("de-DE", () => L.Number(1234.5)), null);
            // Dates are German on a German PC.
            Equal("05.03.2026", WithCulture("de-DE", () => L.Date(new DateTime(2026, 3, 5), L.DateKind.ShortDate)), null);
        }
        using (L.Scope("en"))
        {
            Equal("1,234.5", WithCulture("en-US", () => L.Number(1234.5)), null);
            Equal("3/5/2026", WithCulture("en-US", () => L.Date(new DateTime(2026, 3, 5), L.DateKind.ShortDate)), null);
            Equal("Thursday, March 5, 2026", WithCulture("en-US", () => L.Date(new DateTime(2026, 3, 5), L.DateKind.LongDate)), null);
            Equal(new DateTime(2026, 3, 5, 13, 30, 0).ToString("t", CultureInfo.GetCultureInfo("en-US")),
                WithCulture("en-US", () => L.Date(new DateTime(2026, 3, 5, 13, 30, 0), L.DateKind.Time)), null);
            Equal(new DateTime(2026, 3, 5, 13, 30, 0).ToString("g", CultureInfo.GetCultureInfo("en-US")),
                WithCulture("en-US", () => L.Date(new DateTime(2026, 3, 5, 13, 30, 0), L.DateKind.ShortDateTime)), null);
        }
    }

    [UnitTest]
    public static void Init_sets_the_active_language_and_the_scope_restores_it()
    {
        // Init resolves the setting and returns the language that will be used.
        L.Init("auto");
        var resolved = L.Code;
        using (var _ = L.Scope("ja"))
            Equal("ja", L.Code, null);
        // Disposing the scope restores the language Init resolved, not English.
        Equal(resolved, L.Code, null);

        using (L.Scope("pt-br"))
            Equal("pt-BR", L.Code, "case-insensitive");
        using (L.Scope("zz"))
            Equal("en", L.Code, "unknown: English");

        Equal("pt-BR", L.CanonicalCode("pt-br"), null);
        Equal("zh-CN", L.CanonicalCode(" ZH_cn "), null);
        Null(L.CanonicalCode("auto"), null);
        // The pseudolocale is never a user's setting.
        Null(L.CanonicalCode("qps-ploc"), null);
        Null(L.CanonicalCode(null), null);
    }

    [UnitTest]
    public static void The_UI_culture_is_applied_unless_the_setting_is_auto_and_English_was_resolved()
    {
        // Under auto, or a setting that fell back through auto, resolving to English
        // keeps Windows' own UI culture. Explicit English, and any other resolved
        // language, applies the culture Init resolved.
        False(L.ShouldApplyUiCulture("auto", "en"), "auto -> en: Windows' culture stays");
        False(L.ShouldApplyUiCulture(null, "en"), null);
        False(L.ShouldApplyUiCulture("xx", "en"), "an unknown code is auto");
        // A setting that was asked for but resolved to English fell back through auto, so Windows'
        // culture stays.
        False(L.ShouldApplyUiCulture("de", "en"), "an explicit language that was unavailable fell back through auto");
        True(L.ShouldApplyUiCulture("en", "en"), "explicit English");
        True(L.ShouldApplyUiCulture("EN", "en"), null);
        True(L.ShouldApplyUiCulture("auto", "de"), null);
        True(L.ShouldApplyUiCulture("ar", "ar"), null);
        True(L.ShouldApplyUiCulture("de", "pt-BR"), null);
    }

    [UnitTest]
    public static void A_missing_context_key_shows_its_English_text_never_the_context_prefix()
    {
        // A context key that the catalog lacks shows its plain English text, not the
        // context prefix.
        using (L.UseCatalogs(CatalogSet.Build(Array.Empty<CatalogSource>(), null)))
        {
            Equal("820 kB", L.Bytes(820_000), null);
            Equal("15 s", L.Duration(15), null);
            Equal("Nothing here", L.T("Nothing here"), "a plain missing key is returned as is");
            Equal("Hello 3", L.T("greeting|Hello {n}", ("n", 3)), null);
            Equal("3 clips", L.Plural("plural|{count} clips", 3), null);
        }
    }

    [UnitTest]
    public static void The_runner_pins_English_for_every_test()
    {
        // Neither the catalog override nor the scope is disposed, so that the reset alone must
        // undo them both.
        var real = L.UseCatalogs(Make(
            ("en", """{ "Save clip": "Save clip" }"""),
            ("de", """{ "Save clip": "Clip sichern" }""")));
        var german = L.Scope("de");
        Equal("Clip sichern", L.T("Save clip"), "the leak is real");

        TestRunner.ResetSharedForTest();
        Equal("en", L.Code, null);
        Equal("Save clip", L.T("Save clip"), null);
        // Reference equality: the reset reinstates the embedded set itself, not a copy.
        True(L.Catalogs == L.Embedded, "the embedded catalogs are back");

        GC.KeepAlive(real);
        GC.KeepAlive(german);
    }

    [UnitTest]
    public static void The_markup_extension_gives_the_catalog_text_wherever_a_string_goes()
    {
        // The markup extension works in attributes, style setters, templates and with Key=.
        var xaml = """
            <Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                    xmlns:l="http://schemas.lorlavia.com/clink"
                    Title="{l:T 'Clip window'}">
              <StackPanel>
                <StackPanel.Resources>
                  <Style x:Key="S" TargetType="TextBlock"><Setter Property="Text" Value="{l:T 'Styled'}"/></Style>
                  <ControlTemplate x:Key="T" TargetType="Button"><TextBlock Text="{l:T 'Inside'}"/></ControlTemplate>
                </StackPanel.Resources>
                <TextBlock x:Name="A" Text="{l:T 'Save clip'}" ToolTip="{l:T 'Tip'}"/>
                <Button x:Name="B" Content="{l:T 'Don\'t save'}" AutomationProperties.Name="{l:T 'Name'}"/>
                <Expander x:Name="C" Header="{l:T 'Settings'}"/>
                <TextBlock x:Name="D" Style="{StaticResource S}"/>
                <Button x:Name="E" Template="{StaticResource T}"/>
                <TextBlock x:Name="F" Text="{l:T Key='Save clip'}"/>
              </StackPanel>
            </Window>
            """;
        string[] Read(string locale)
        {
            using (L.Scope(locale))
            {
                var window = (Window)XamlReader.Parse(xaml);
                var panel = (System.Windows.Controls.StackPanel)window.Content!;
                var styled = (System.Windows.Controls.TextBlock)panel.Children[3];
                var templated = (System.Windows.Controls.Button)panel.Children[4];
                // The template is expanded only when applied; before that the button has no visual
                // child to read.
                templated.ApplyTemplate();
                var inside = (System.Windows.Controls.TextBlock)System.Windows.Media.VisualTreeHelper.GetChild(templated, 0);
                return new[]
                {
                    window.Title,
                    ((System.Windows.Controls.TextBlock)panel.Children[0]).Text,
                    (string)((System.Windows.Controls.TextBlock)panel.Children[0]).ToolTip!,
                    (string)((System.Windows.Controls.Button)panel.Children[1]).Content,
                    AutomationProperties.GetName(panel.Children[1]),
                    (string)((System.Windows.Controls.Expander)panel.Children[2]).Header,
                    styled.Text,
                    inside.Text,
                    ((System.Windows.Controls.TextBlock)panel.Children[5]).Text,
                };
            }
        }

        using (L.UseCatalogs(Make(("en", """{ "Save clip": "Save clip", "Don't save": "Don't save", "Clip window": "Clip window", "Name": "Name", "Settings": "Settings", "Tip": "Tip", "Styled": "Styled", "Inside": "Inside" }"""))))
        {
            Equal(new[] { "Clip window", "Save clip", "Tip", "Don't save", "Name", "Settings", "Styled", "Inside", "Save clip" },
                Read("en"), null);
            var pseudo = Read("qps-ploc");
            True(pseudo.All(PseudoLocale.IsPseudo), string.Join(" | ", pseudo));
            // The escaped apostrophe went through the catalog.
            Contains(pseudo[3], "Ďóñ'ţ", "the apostrophe survives the escaping");
        }
    }
}
