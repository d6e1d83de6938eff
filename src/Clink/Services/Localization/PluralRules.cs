namespace Clink.Services.Localization;

/// <summary>
/// The plural categories Unicode CLDR defines, and which one a count falls
/// into for a given language.
/// </summary>
internal static class PluralRules
{
    /// <summary>The closed category set.</summary>
    public static readonly string[] AllCategories = [Zero, One, Two, Few, Many, Other];
    /// <summary>
    /// These six are the complete category set; the localized tables only ever use these exact
    /// strings as keys.
    /// </summary>
    public const string Zero = "zero", One = "one", Two = "two", Few = "few", Many = "many", Other = "other";

    private enum Rule { OneIsOne, ZeroOrOne, Slavic, Arabic, None }

    /// <summary>The categories a language needs a form for.</summary>
    public static IReadOnlyList<string> Required(string locale) => Family(locale) switch
    {
        Rule.None => [Other],
        Rule.Slavic => [One, Few, Many, Other],
        Rule.Arabic => [Zero, One, Two, Few, Many, Other],
        _ => [One, Other],
    };

    /// <summary>The category the Unicode cardinal rules pick; <paramref name="count"/> is a magnitude (sign ignored).</summary>
    public static string Category(string locale, long count)
    {
        // Negating long.MinValue overflows, so that one value is cast straight to its unsigned
        // magnitude, 9223372036854775808.
        var n = count < 0 ? count == long.MinValue ? unchecked((ulong)long.MinValue) : (ulong)-count : (ulong)count;
        switch (Family(locale))
        {
            case Rule.None:
                /// <summary>No plural forms: every count the same.</summary>
                return Other;
            case Rule.OneIsOne:
                /// <summary>One only at 1; everything else, including zero, is the general case.</summary>
                return n == 1 ? One : Other;
            case Rule.ZeroOrOne:
                /// <summary>The French/Portuguese/Hindi rule: zero and one are "one".</summary>
                return n <= 1 ? One : Other;
            case Rule.Slavic:
            {
                // Polish differs from Russian and Ukrainian only for "one": 21 or 101 are "many"
                // in Polish but "one" in Russian.
                var polish = Language(locale) == "pl";
                var mod10 = n % 10; var mod100 = n % 100;
                if (polish)
                {
                    if (n == 1) return One;
                    // Example: 22 gives mod10 2 and mod100 22, so "few"; 12 gives mod100 12, so
                    // "many".
                    if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return Few;
                    return Many;
                }
                if (mod10 == 1 && mod100 != 11) return One;
                if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return Few;
                return Many;
            }
            case Rule.Arabic:
                if (n == 0) return Zero;
                if (n == 1) return One;
                if (n == 2) return Two;
                // Example: 103 gives mod 3, so "few"; 111 gives 11, so "many"; 100 and 200 give 0,
                // so "other".
                var mod = n % 100;
                if (mod is >= 3 and <= 10) return Few;
                if (mod is >= 11 and <= 99) return Many;
                return Other;
            default:
                return n == 1 ? One : Other;
        }
    }

    /// <summary>
    /// Like <see cref="Category"/>, but the languages that use "many" for
    /// exact millions get that form.
    /// </summary>
    public static string CategoryWithMillions(string locale, long count)
    {
        var category = Category(locale, count);
        // Zero is excluded because 0 % 1_000_000 is also 0.
        if (category == Other && count != 0 && count % 1_000_000 == 0
            && Language(locale) is "es" or "fr" or "it" or "pt")
            return Many;
        return category;
    }

    private static string Language(string locale)
    {
        // Both "pt-BR" and "pt_BR" reduce to "pt"; a locale with no separator is taken whole.
        var i = locale.IndexOfAny(['-', '_']);
        return (i < 0 ? locale : locale[..i]).ToLowerInvariant();
    }

    private static Rule Family(string locale) => Language(locale) switch
    {
        "ja" or "ko" or "zh" => Rule.None,
        "fr" or "pt" or "hi" => Rule.ZeroOrOne,
        "pl" or "ru" or "uk" => Rule.Slavic,
        "ar" => Rule.Arabic,
        _ => Rule.OneIsOne,
    };
}
