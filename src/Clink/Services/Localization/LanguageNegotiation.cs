/*
 * Chooses the UI language code from a user setting, the Windows preferred UI languages and the set
 * of locales that have catalogs. An explicit, non-"auto" setting wins only when it exactly names a
 * known, available locale. Otherwise each Windows language is tried in order, first exactly and
 * then by primary subtag, with traditional Chinese tags never mapped to zh-CN. English is the
 * result when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Windows.Win32;

namespace Clink.Services.Localization;

internal static class LanguageNegotiation
{
    public const string Auto = "auto";

    public const string Fallback = "en";

    private const uint MuiLanguageName = 0x8;

    private static readonly Regex s_tag = new Regex(
        "^[a-z]{2,3}(-[a-z0-9]{1,8})*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex s_traditional = new Regex(
        @"^zh-(hant|tw|hk|mo)(-|$)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The setting gets no primary-subtag fallback: "pt" does not select pt-BR here and falls
    /// through to the Windows list. Windows ["de-AT", "en-US"] gives "de" through the subtag match.
    /// </summary>
    public static string Resolve(
        string setting,
        IReadOnlyList<string> windowsPreferred,
        IReadOnlySet<string> available)
    {
        if (!string.IsNullOrWhiteSpace(setting) && !setting.Trim().Equals(Auto, StringComparison.OrdinalIgnoreCase))
        {
            var exact = ExactKnown(Normalize(setting), available);
            if (exact != null)
            {
                return exact;
            }
        }

        foreach (var candidate in windowsPreferred ?? Array.Empty<string>())
        {
            var matched = Match(candidate, available);
            if (matched != null)
            {
                return matched;
            }
        }

        return Fallback;
    }

    /// <summary>
    /// Returns null for strings that are not lowercase letter-and-digit tags after normalising, so
    /// the caller moves on to the next candidate.
    /// </summary>
    public static string Match(string tag, IReadOnlySet<string> available)
    {
        var lower = Normalize(tag);
        if (!s_tag.IsMatch(lower))
        {
            return null;
        }

        var exact = ExactKnown(lower, available);
        if (exact != null)
        {
            return exact;
        }

        // Stops "zh-TW", "zh-Hant-HK" and similar tags from matching zh-CN by primary subtag; the
        // next Windows language is tried instead.
        if (s_traditional.IsMatch(lower))
        {
            return null;
        }

        var primary = lower.Split('-')[0];
        foreach (var info in L.Known)
        {
            if (available.Contains(info.Code)
                && info.Code.Split('-')[0].Equals(primary, StringComparison.OrdinalIgnoreCase))
            {
                return info.Code;
            }
        }

        return null;
    }

    private static string ExactKnown(string tagLower, IReadOnlySet<string> available)
    {
        foreach (var info in L.Known)
        {
            if (info.Code.Equals(tagLower, StringComparison.OrdinalIgnoreCase) && available.Contains(info.Code))
            {
                return info.Code;
            }
        }

        return null;
    }

    private static string Normalize(string tag) =>
        (tag ?? "").Trim().Replace('_', '-').ToLowerInvariant();

    /// <summary>
    /// Standard two-call pattern: the first call reports the buffer size in chars, the second fills
    /// a buffer of names separated and ended by nulls, which is split apart here. Any failure gives
    /// an empty list.
    /// </summary>
    public static unsafe IReadOnlyList<string> WindowsPreferred()
    {
        try
        {
            var flags = MuiLanguageName;
            uint count = 0;
            uint size = 0;
            if (!PInvoke.GetUserPreferredUILanguages(flags, &count, default, &size) || size == 0)
            {
                return [];
            }

            var buffer = new char[size];
            fixed (char* p = buffer)
            {
                if (!PInvoke.GetUserPreferredUILanguages(flags, &count, new Windows.Win32.Foundation.PZZWSTR(p), &size))
                {
                    return [];
                }
            }

            return new string(buffer, 0, (int)size).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        catch (Exception ex)
        {
            Log.Warn("Windows display languages unavailable: " + ex.Message);
            return [];
        }
    }
}
