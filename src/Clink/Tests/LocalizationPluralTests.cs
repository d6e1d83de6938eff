/*
 * Checks how a count becomes a plural category and how that category picks a translated form.
 * PluralRules.Category maps a locale and count to a category. CategoryWithMillions can also return
 * "many" for exact millions. Required lists the forms a translation must supply. The last three
 * tests install small catalogs with L.UseCatalogs and switch language with L.Scope, both held in
 * using statements, then check that L.Plural chooses the form by category, fills {count}, and
 * falls back to "other" or to English.
 */
using Clink.Services.Localization;

namespace Clink.Tests;

/// Plural categories chart by chart (Unicode CLDR plural rules), per language.
internal static class LocalizationPluralTests
{
    /// Checks each count's category.
    private static void Expect(string locale, string category, params long[] counts)
    {
        // Each count is checked on its own, and the message names the locale and count so a
        // failure points at the exact case.
        foreach (var count in counts)
            Check.Equal(category, PluralRules.Category(locale, count), $"{locale} {count}");
    }

    [UnitTest]
    public static void Japanese_korean_and_chinese_have_only_other()
    {
        // The Chinese locale is given by its catalog code zh-CN, not bare zh.
        foreach (var locale in new[] { "ja", "ko", "zh-CN" })
            Expect(locale, "other", 0, 1, 2, 5, 11, 100, 1000000);
    }

    [UnitTest]
    public static void English_german_dutch_turkish_spanish_italian_have_one_for_exactly_1()
    {
        foreach (var locale in new[] { "en", "de", "nl", "tr", "es", "it" })
        {
            Expect(locale, "one", 1);
            // 21 and 101 stay "other" here; in Russian the same counts would be "one".
            Expect(locale, "other", 0, 2, 3, 11, 21, 100, 101);
        }
    }

    [UnitTest]
    public static void French_portuguese_and_hindi_have_one_for_0_and_1()
    {
        foreach (var locale in new[] { "fr", "pt-BR", "hi" })
        {
            // Unlike English, 0 takes the singular form in these languages.
            Expect(locale, "one", 0, 1);
            Expect(locale, "other", 2, 3, 10, 100);
        }
    }

    [UnitTest]
    public static void Exact_millions_are_many_in_spanish_french_italian_and_portuguese_only()
    {
        foreach (var locale in new[] { "es", "fr", "it", "pt-BR" })
        {
            // The "many" category applies to any exact multiple of a million: 1 000 000 and 3 000
            // 000 qualify, while 1 000 001 does not.
            Check.Equal("many", PluralRules.CategoryWithMillions(locale, 1_000_000), locale);
            Check.Equal("many", PluralRules.CategoryWithMillions(locale, 3_000_000), locale);
            Check.Equal("other", PluralRules.CategoryWithMillions(locale, 1_000_001), locale);
            Check.Equal("other", PluralRules.CategoryWithMillions(locale, 5), locale);
        }
        // Outside the four listed languages, CategoryWithMillions keeps the ordinary category.
        foreach (var locale in new[] { "en", "de", "tr", "hi", "ja" })
            Check.NotEqual("many", PluralRules.CategoryWithMillions(locale, 1_000_000), locale);
        Check.Equal("other", PluralRules.CategoryWithMillions("en", 1_000_000));
        // The million rule does not disturb the small counts: French 1 is still "one".
        Check.Equal("one", PluralRules.CategoryWithMillions("fr", 1));
    }

    [UnitTest]
    public static void Russian_and_ukrainian_follow_the_east_slavic_rules()
    {
        foreach (var locale in new[] { "ru", "uk" })
        {
            // The rules depend on the last digits: 21, 31, 101 and 1001 end in 1 but not in 11, so
            // they are "one".
            Expect(locale, "one", 1, 21, 31, 101, 1001);
            Expect(locale, "few", 2, 3, 4, 22, 23, 24, 102, 1002);
            // Counts ending in 11 to 14 are "many" even though their last digit is 1 to 4: 111 and
            // 211 end in 11, and 112 ends in 12.
            Expect(locale, "many", 0, 5, 6, 10, 11, 12, 13, 14, 15, 19, 20, 25, 30, 100,
                   111, 112, 113, 114, 211);
        }
    }

    [UnitTest]
    public static void Polish_follows_its_own_rules()
    {
        Expect("pl", "one", 1);
        // Polish uses "one" only for exactly 1, so 21 and 31 fall into "many" below, unlike
        // Russian; "few" still follows the last digit 2 to 4, outside 12 to 14.
        Expect("pl", "few", 2, 3, 4, 22, 23, 24, 32, 102, 104);
        Expect("pl", "many", 0, 5, 6, 9, 10, 11, 12, 13, 14, 15, 20, 21, 25, 31, 100,
               101, 111, 112, 114, 115);
    }

    [UnitTest]
    public static void Arabic_has_six_categories()
    {
        Expect("ar", "zero", 0);
        Expect("ar", "one", 1);
        Expect("ar", "two", 2);
        // Arabic looks at the last two digits: 103 and 203 end in 03, which lies in 3 to 10, so
        // they are "few".
        Expect("ar", "few", 3, 4, 5, 10, 103, 110, 203);
        // Last two digits 11 to 99 give "many": 111 ends in 11 and 199 ends in 99.
        Expect("ar", "many", 11, 12, 26, 50, 99, 111, 199);
        // Above 2, last two digits 00 to 02 give "other", so 100, 101 and 102 are not "zero",
        // "one" or "two".
        Expect("ar", "other", 100, 101, 102, 200, 201, 202, 1000);
    }

    [UnitTest]
    public static void A_negative_count_is_judged_by_its_size_and_an_unknown_language_by_English()
    {
        // A negative count is judged by its magnitude: -1 behaves like 1, and Russian -3 like 3.
        Check.Equal("one", PluralRules.Category("en", -1));
        Check.Equal("few", PluralRules.Category("ru", -3));
        // No plural rules for this language: the English ones.
        Check.Equal("one", PluralRules.Category("xx", 1));
        Check.Equal("other", PluralRules.Category("xx", 2));
        // long.MinValue has no positive counterpart in long; Japanese has only "other", so that is
        // the expected answer.
        Check.Equal("other", PluralRules.Category("ja", long.MinValue));
    }

    /// The essential categories every translation provides:
    /// every count of every language
    /// lands on one of them or on "many".
    [UnitTest]
    public static void Every_known_language_has_a_required_category_list_ending_in_other()
    {
        // Three locales have no plural form at all: every sentence is "other".
        Check.Equal(new[] { "other" }, PluralRules.Required("ja").ToArray());
        Check.Equal(new[] { "other" }, PluralRules.Required("ko").ToArray());
        Check.Equal(new[] { "other" }, PluralRules.Required("zh-CN").ToArray());
        // Two forms: one and other.
        foreach (var locale in new[] { "en", "de", "nl", "tr", "hi", "es", "it", "fr", "pt-BR" })
            Check.Equal(new[] { "one", "other" }, PluralRules.Required(locale).ToArray(), locale);
        // Four forms: one, few, many and other.
        foreach (var locale in new[] { "ru", "uk", "pl" })
            Check.Equal(new[] { "one", "few", "many", "other" }, PluralRules.Required(locale).ToArray(), locale);
        Check.Equal(
            new[] { "zero", "one", "two", "few", "many", "other" },
            PluralRules.Required("ar").ToArray());

        // Every language's list contains "other".
        foreach (var known in L.Known)
            Check.True(PluralRules.Required(known.Code).Contains("other"), known.Code);

        // And the contract behind it: every count of every language comes out as
        // one of the forms required above, or as "many".
        foreach (var known in L.Known)
        foreach (var count in new long[] { 0, 1, 2, 3, 4, 5, 11, 12, 21, 22, 25, 100, 101, 102, 111, 1000, 1000000 })
        {
            // Uses CategoryWithMillions so that the exact million in the count list is covered
            // too.
            var category = PluralRules.CategoryWithMillions(known.Code, count);
            // "many" is accepted even where Required omits it, because French, Spanish, Italian
            // and Portuguese return it for exact millions without listing it.
            Check.True(PluralRules.Required(known.Code).Contains(category) || category == "many",
                $"{known.Code} {count} -> {category}");
        }
    }

    [UnitTest]
    public static void L_Plural_picks_the_form_fills_count_and_falls_back_to_other()
    {
        // Replaces the catalogs for this test: Russian supplies four forms, Arabic six, and French
        // only "one" and "other".
        using var provider = L.UseCatalogs(CatalogSet.Build(
        [
            new CatalogSource("en", "t", "{ \"{count} clips\": { \"one\": \"{count} clip\", \"other\": \"{count} clips\" } }"),
            new CatalogSource("ru", "t", "{ \"{count} clips\": { \"one\": \"{count} клип\", " +
                "\"few\": \"{count} клипа\", \"many\": \"{count} клипов\", \"other\": \"{count} клипа\" } }"),
            new CatalogSource("ar", "t", "{ \"{count} clips\": { \"zero\": \"لا مقاطع\", \"one\": \"مقطع\", " +
                "\"two\": \"مقطعان\", \"few\": \"{count} مقاطع\", \"many\": \"{count} مقطعا\", \"other\": \"{count} مقطع\" } }"),
            // No "many" in French: an exact million is other there.
            new CatalogSource("fr", "t", "{ \"{count} clips\": { \"one\": \"{count} clip\", \"other\": \"{count} clips\" } }"),
        ]));
        using (L.Scope("en"))
        {
            Check.Equal("1 clip", L.Plural("{count} clips", 1));
            Check.Equal("0 clips", L.Plural("{count} clips", 0));
            Check.Equal("5 clips", L.Plural("{count} clips", 5));
            // 1234 is English "other", and {count} is filled with plain digits.
            Check.Equal("1234 clips", L.Plural("{count} clips", 1234), "plain digits, no grouping");
        }
        using (L.Scope("ru"))
        {
            Check.Equal("21 клип", L.Plural("{count} clips", 21));
            Check.Equal("22 клипа", L.Plural("{count} clips", 22));
            Check.Equal("11 клипов", L.Plural("{count} clips", 11));
            // 0 ends in 0, so Russian gives the "many" form.
            Check.Equal("0 клипов", L.Plural("{count} clips", 0));
        }
        using (L.Scope("ar"))
        {
            Check.Equal("لا مقاطع", L.Plural("{count} clips", 0), "a zero form may omit {count}");
            Check.Equal("مقطع", L.Plural("{count} clips", 1));
            Check.Equal("مقطعان", L.Plural("{count} clips", 2));
            Check.Equal("5 مقاطع", L.Plural("{count} clips", 5));
            Check.Equal("11 مقطعا", L.Plural("{count} clips", 11));
            // 100 ends in 00, so Arabic picks "other" (see the rules above).
            Check.Equal("100 مقطع", L.Plural("{count} clips", 100));
        }
        using (L.Scope("fr"))
        {
            Check.Equal("0 clip", L.Plural("{count} clips", 0));
            Check.Equal("2 clips", L.Plural("{count} clips", 2));
            // 3 000 000 is "many" in French, the catalog has no such form, so the "other" text is
            // used.
            Check.Equal("3000000 clips", L.Plural("{count} clips", 3_000_000), "no \"many\" form: other");
        }
        // No German catalog is installed here, so the English entry and the English category "one"
        // for 1 apply.
        using (L.Scope("de"))
            Check.Equal("1 clip", L.Plural("{count} clips", 1));      // missing key resolves to English
    }

    [UnitTest]
    public static void A_caller_supplied_count_text_wins_and_the_category_still_comes_from_the_number()
    {
        using var provider = L.UseCatalogs(CatalogSet.Build(
        [
            new CatalogSource("en", "t", "{ \"{count} clips\": { \"one\": \"{count} clip\", \"other\": \"{count} clips\" } }"),
            new CatalogSource("ru", "t", "{ \"{count} clips\": { \"one\": \"{count} клип\", " +
                "\"few\": \"{count} клипа\", \"many\": \"{count} клипов\", \"other\": \"{count} клипа\" } }"),
        ]));
        using (L.Scope("en"))
        {
            // The caller's ("count", text) pair replaces the {count} text, while 1234 still
            // selects "other".
            Check.Equal("1,234 clips", L.Plural("{count} clips", 1234, ("count", "1,234")));
            Check.Equal("1 clip", L.Plural("{count} clips", 1, ("count", "1")), "category one from the number 1");
            Check.Equal("one clip", L.Plural("{count} clips", 1, ("count", "one")), "the text comes from the argument");
        }
        // 21 selects Russian "one", and the caller's "21 000" is used as the count text.
        using (L.Scope("ru"))
            Check.Equal("21 000 клип", L.Plural("{count} clips", 21, ("count", "21 000")),
                        "ru category one from 21, text from the caller");
    }

    [UnitTest]
    public static void A_plural_that_falls_back_to_english_uses_the_english_categories()
    {
        // The Russian catalog lacks "{count} clips", so the plural comes from the English entry.
        using var provider = L.UseCatalogs(CatalogSet.Build(
        [
            new CatalogSource("en", "t", "{ \"{count} clips\": { \"one\": \"{count} clip\", \"other\": \"{count} clips\" } }"),
            // Russian catalog without the plural forms: the English one decides,
            // 21 is not in 1's category here.
            new CatalogSource("ru", "t", "{ \"Other\": \"Другое\" }"),
        ]));
        using (L.Scope("ru"))
        {
            // English judges 21 as "other", so the result is "clips"; the Russian rules would have
            // given "one".
            Check.Equal("21 clips", L.Plural("{count} clips", 21));
            Check.Equal("1 clip", L.Plural("{count} clips", 1));
            Check.Equal("2 clips", L.Plural("{count} clips", 2));
        }
    }
}
