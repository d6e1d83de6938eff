using Clink.Services.Localization;

namespace Clink.Tests;

/// Windows-style language mapping and the `auto`/explicit rules: Simplified
/// Chinese from the Chinese tags, Traditional Chinese is never answered with
/// Simplified, and only languages that are
/// actually available count. Pure given abstract catalog sets; the tests at
/// the end check the same rules against L with Known and Available.
internal static class LocalizationNegotiationTests
{
    /// <summary>
    /// Builds the full catalog set from every Known code, compared ordinally, so these tests check
    /// the mapping rules rather than which catalogs happen to be installed.
    /// </summary>
    private static IReadOnlySet<string> AllKnown() =>
        L.Known.Select(k => k.Code).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// An ordinal set of exactly the given codes, for cases where only some languages are
    /// available; case-insensitive matching is the job of LanguageNegotiation, not of the set.
    /// </summary>
    private static IReadOnlySet<string> Only(params string[] codes) =>
        new HashSet<string>(codes, StringComparer.Ordinal);

    /// <summary>
    /// Resolves with the "auto" setting, so the answer comes only from the preferred languages,
    /// tried in order, then from English.
    /// </summary>
    private static string Auto(IReadOnlySet<string> available, params string[] preferred) =>
        LanguageNegotiation.Resolve("auto", preferred, available);

    [UnitTest]
    public static void Exact_matches_ignore_case_and_underscores()
    {
        var all = AllKnown();
        Check.Equal("de",    Auto(all, "de"));
        Check.Equal("pt-BR", Auto(all, "pt-br"));      // lowercase from some PCs
        Check.Equal("pt-BR", Auto(all, "pt_BR"));      // underscore from others
        Check.Equal("zh-CN", Auto(all, "ZH-cn"));
    }

    [UnitTest]
    public static void Traditional_chinese_is_never_answered_with_simplified_and_the_next_language_is_tried()
    {
        var all = AllKnown();
        // No zh-TW catalog, ever: traditional tags match nothing, and the
        // negotiation moves on to the next preferred language.
        foreach (var tag in new[] { "zh-TW", "zh-Hant", "zh-Hant-HK", "zh-HK", "zh-MO",
                                    "zh-Hant-TW", "zh-tw" })
        {
            // Match yields null for a Traditional tag rather than any fallback, which is what lets
            // Resolve go on to the next preferred language.
            Check.Null(LanguageNegotiation.Match(tag, all), tag);
            // With nothing after the Traditional tag, the answer is English, never zh-CN.
            Check.Equal("en", Auto(all, tag), tag + " alone");
            Check.Equal("fr", Auto(all, tag, "fr-FR", "de"), tag + " then french");
        }
    }

    [UnitTest]
    public static void Simplified_chinese_forms_and_bare_zh_are_zh_CN()
    {
        var all = AllKnown();
        // zh and zh-Hans are real Windows tags, and zh-SG is simplified.
        foreach (var tag in new[] { "zh", "zh-Hans", "zh-SG", "zh-Hans-CN", "zh-CN", "zh-Hans-SG" })
            Check.Equal("zh-CN", Auto(all, tag), tag);
    }

    [UnitTest]
    public static void Every_portuguese_is_pt_BR_and_regions_of_other_languages_find_their_language()
    {
        var all = AllKnown();
        // Portuguese has one catalog, pt-BR, so any Portuguese tag, European or bare, maps to it.
        Check.Equal("pt-BR", Auto(all, "pt-PT"));      // European Portuguese gets Brazilian
        Check.Equal("pt-BR", Auto(all, "pt"));
        // Every other Base language reaches its language catalog the same way.
        Check.Equal("en", Auto(all, "en-GB"));
        Check.Equal("es", Auto(all, "es-MX"));
        Check.Equal("de", Auto(all, "de-AT"));
        Check.Equal("ar", Auto(all, "ar-EG"));
    }

    [UnitTest]
    public static void A_language_Clink_does_not_have_falls_through_to_the_next_then_to_english()
    {
        var all = AllKnown();
        // Clink has no Serbian catalog: the next preferred language, then English.
        Check.Equal("en", Auto(all, "sr-Latn"));
        Check.Equal("en", Auto(all, "sr-Latn", "fi-FI"));
        Check.Equal("ja", Auto(all, "sr-Latn", "fi-FI", "ja-JP", "de-DE"));
        Check.Equal("en", Auto(all));                                             // nothing at all
        // Empty, blank and malformed tags are skipped like unknown languages, never an error, and
        // the result is still English.
        Check.Equal("en", Auto(all, "", "  ", "not a tag", "123"));
    }

    [UnitTest]
    public static void A_language_that_is_not_available_yet_is_skipped()
    {
        // Only available languages count: one without a catalog gives way to
        // the next preferred language, then English.
        var available = Only("en", "fr");
        // de-DE is skipped because it is not in the available set, even though Clink knows German;
        // availability decides, not Known.
        Check.Equal("fr", Auto(available, "de-DE", "fr-FR", "ja"));
        Check.Equal("en", Auto(available, "de-DE", "ja"));
        Check.Equal("en", Auto(Only("en"), "de-DE"));
        // Family mappings such as pt-PT to pt-BR and zh-Hans to zh-CN also need the target to be
        // available; otherwise the tag is skipped and English is the answer.
        Check.Equal("en", Auto(Only("en"), "zh-Hans", "pt-PT"), "no pt-BR, no zh-CN yet");

        // pt-BR as the family answer for pt-PT once it is available.
        Check.Equal("pt-BR", Auto(Only("en", "pt-BR"), "pt-PT"));
    }

    [UnitTest]
    public static void An_explicit_available_setting_wins_over_windows()
    {
        var all = AllKnown();
        // An available explicit setting is returned as is, whatever the Windows languages say.
        Check.Equal("de",    LanguageNegotiation.Resolve("de", new[] { "fr-FR" }, all));
        // The explicit setting is matched without regard to case and comes back in its catalog
        // spelling, pt-BR.
        Check.Equal("pt-BR", LanguageNegotiation.Resolve("pt-br", new[] { "fr-FR" }, all));
        Check.Equal("en",    LanguageNegotiation.Resolve("en", new[] { "fr-FR" }, all),
                    "English can be chosen on a French PC");
        // An explicit zh-CN is honoured even on a Traditional Chinese system; only auto
        // negotiation refuses to answer Traditional with Simplified.
        Check.Equal("zh-CN", LanguageNegotiation.Resolve("zh-CN", new[] { "zh-TW" }, all));
    }

    [UnitTest]
    public static void An_explicit_setting_that_is_unavailable_or_invalid_behaves_like_auto()
    {
        var available = Only("en", "fr");
        // Not available yet: the language the Windows languages give.
        Check.Equal("fr", LanguageNegotiation.Resolve("de", new[] { "fr-FR" }, available),
                    "de not available");
        // Unavailable explicit de with only an unavailable Windows language leaves English, the
        // final fallback.
        Check.Equal("en", LanguageNegotiation.Resolve("de", new[] { "ja" }, available));
        // Nonsense: the Windows languages say french.
        Check.Equal("fr", LanguageNegotiation.Resolve("klingon", new[] { "fr-FR" }, available));
        Check.Equal("fr", LanguageNegotiation.Resolve("", new[] { "fr-FR" }, available));
        // Null, empty, unknown and upper-case "AUTO" settings all behave like auto, so a missing
        // or damaged setting never blocks startup.
        Check.Equal("fr", LanguageNegotiation.Resolve(null, new[] { "fr-FR" }, available));
        Check.Equal("fr", LanguageNegotiation.Resolve("AUTO", new[] { "fr-FR" }, available));
    }

    [UnitTest]
    public static void The_pseudo_locale_is_never_chosen()
    {
        var all = AllKnown();
        // Not a Base language and not Known: never chosen by any rule.
        Check.Equal("en", LanguageNegotiation.Resolve("qps-ploc", new[] { "qps-ploc" }, all));
        Check.Equal("en", Auto(all, "qps-ploc", "qps-plocm"));
        Check.Equal("de", Auto(all, "qps-ploc", "de"));
        Check.False(L.Available.Contains("qps-ploc"));
        Check.False(L.Known.Any(k => k.Code == "qps-ploc"));
        // Even if something made it available, it is still not negotiable.
        var withPloc = Only("en", "qps-ploc");
        // Being in the available set is not enough: the pseudo-locale is excluded by the
        // negotiation rules themselves, so it falls to English.
        Check.Equal("en", Auto(withPloc, "qps-ploc"), "even if someone made it available");
    }

    [UnitTest]
    public static void With_the_real_catalogs_all_sixteen_languages_are_available_and_regional_tags_resolve()
    {
        // Every Known language has a catalog, so Available is all sixteen:
        // exact tags resolve exactly and regional tags resolve to their language.
        Check.Equal(16, L.Available.Count, "every Known language is Available");
        // Each Known code must have a catalog; a Known language that lost its catalog fails here
        // by name.
        foreach (var known in L.Known)
            Check.True(L.Available.Contains(known.Code), known.Code);

        var available = L.Available;
        Check.Equal("de",    Auto(available, "de-AT"));
        Check.Equal("pt-BR", Auto(available, "pt-PT"));
        Check.Equal("ar",    Auto(available, "ar-SA"));
        Check.Equal("en",    Auto(available, "zh-TW"), "Traditional Chinese alone");
        Check.Equal("ja",    Auto(available, "zh-TW", "ja-JP"), "zh-TW falls to the next language");
        Check.Equal("zh-CN", Auto(available, "zh-SG"));
    }

    [UnitTest]
    public static void Init_with_the_real_catalogs_chooses_among_the_available_languages_only()
    {
        // Init returns the chosen code, and L.Code must agree with it afterwards.
        var explicitJa = L.Init("ja");
        Check.True(L.Available.Contains(explicitJa), "chosen " + explicitJa + " is available");
        Check.Equal(explicitJa, L.Code);

        // auto from the runner's Windows languages: whatever comes back is
        // one of the Available languages, never a language Clink does not have.
        L.Init("auto");
        // The runner's Windows languages vary between machines, so only membership in Available is
        // asserted, not a particular code.
        Check.True(L.Available.Contains(L.Code));
        L.Init("klingon");                                    // unknown & not Base: from Windows
        Check.True(L.Available.Contains(L.Code));
    }
}
