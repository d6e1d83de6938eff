namespace Clink.Services;

using System;
using System.Linq;
using System.Text.RegularExpressions;

using Clink.Services.Localization;

/// <summary>
/// A written reason that doesn't render until it is printed: a localized sentence by key and arguments, a plural
/// one, a verbatim text, or one composed while it prints — shown in the UI language, or as English.
/// </summary>
internal sealed class Note
{
    private readonly (string Key, object? Value)[] _args;
    private readonly long? _count;                      // a gettext plural argument (L.Plural)
    private readonly string? _verbatim;                 // the text itself, shown and in English alike
    private readonly bool _trimPeriod;                  // the final mark is trimmed: for a holder that prints its own
    private readonly Func<string>? _compose;            // a sentence composed while it prints

    public string Key { get; }
    /// <summary>
    /// The arguments are copied into a new array, so later changes to the caller's array don't
    /// alter this note; a null array becomes empty.
    /// </summary>
    private Note(string key, (string Key, object? Value)[] args, long? count = null, string? verbatim = null, bool trimPeriod = false, Func<string>? compose = null)
    { Key = key; _args = [..args ?? []]; _count = count; _verbatim = verbatim; _trimPeriod = trimPeriod; _compose = compose; }

    /// <summary>This note without its final mark, for holders that print their own.</summary>
    public Note WithoutFinalPeriod() => new(Key, _args, _count, _verbatim, true, _compose);

    /// <summary>A sentence computed while it prints (see <see cref="_compose"/>): its key is <c>(composed)</c>, which no locale carries.</summary>
    public static Note Build(Func<string> compose) => new("(composed)", [], null, null, false, compose);

    /// <summary>Arguments are rendered recursively; <see cref="Note"/>, ltr, isolate and size args are resolved per render language.</summary>
    public static Note Of(string key, params (string Key, object? Value)[] args) => new(key, args);
    /// <summary>
    /// The text doubles as the key, so a verbatim note's Key is its own wording, not a locale key.
    /// </summary>
    public static Note Verbatim(string text) => new(text, [], null, text);
    /// <summary>Wrap for left-to-right text: shown through L.Ltr, plain in English.</summary>
    public static LtrArg Ltr(string text) => new(text);
    /// <summary>Wrap for free text inside a sentence: shown through L.Isolate, plain in English.</summary>
    public static IsolateArg Isolate(string text) => new(text);
    /// <summary>Wrap for a byte count: shown in the UI language's units (L.Bytes), in English by L.BytesIn.</summary>
    public static SizeArg Size(long bytes) => new(bytes);

    /// <summary>A gettext plural sentence for <paramref name="count"/> (L.Plural).</summary>
    public static Note PluralOf(string key, long count, params (string Key, object? Value)[] args) => new(key, args, count);

    /// <summary>Flatten to the (Key, value) list for the requested side: nested notes, ltr, isolate and sizes use that side's wording. Any other value is unchanged.</summary>
    private (string Key, object? Value)[] Resolve(bool english)
    {
        // Each nested value is rendered in the same language as the outer sentence, so an English
        // note never carries shown-language pieces inside it.
        return [.. _args.Select(a =>
        {
            if(a.Value is Note inner) return (a.Key, (object?)(english ? inner.English : inner.Shown));
            if(a.Value is LtrArg l) return (a.Key, (object?)(english ? l.Text : L.Ltr(l.Text)));
            if(a.Value is IsolateArg i) return (a.Key, (object?)(english ? i.Text : L.Isolate(i.Text)));
            // English sizes go through L.BytesIn with "en" so the English text never takes the UI
            // language's units.
            if(a.Value is SizeArg sz) return (a.Key, (object?)(english ? L.BytesIn("en", sz.Bytes) : L.Bytes(sz.Bytes)));
            return (a.Key, a.Value);
        })];
    }

    /// <summary>The UI-language text.</summary>
    public string Shown => Trim(_verbatim
                                ?? (_compose is not null
                                        ? _compose()
                                        : _count is { } n ? Localization.L.Plural(Key, n, Resolve(false)) : Localization.L.T(Key, Resolve(false))));

    /// <summary>
    /// Only the one final mark run is trimmed: Latin, ideographic, fullwidth and danda stops, each
    /// left as is when _trimPeriod is false.
    /// </summary>
    private string Trim(string s) => _trimPeriod ? s.TrimEnd('.', '。', '．', '।') : s;

    /// <summary>The English text, with nested notes in English, sizes by L.BytesIn("en", ...), and bidi marks removed.</summary>
    public string English
    {
        get
        {
            string text;
            // Verbatim text wins over everything, and it gets no mark stripping, so it is printed
            // exactly as given in both languages.
            if(_verbatim is not null) text = _verbatim;
            else if(_compose is not null) text = s_marks.Replace(Localization.L.InEnglish(_compose), "");
            else
            {
                (string Key, object? Value)[] args = _count is { } n ? [.. Resolve(true), ("count", n)] : Resolve(true);
                // The English lookup can still carry bidi marks from its arguments or template, so
                // they are stripped here just as for composed text.
                text = s_marks.Replace(Localization.L.TIn("en", Key, args), "");
            }
            return Trim(text);
        }
    }
    /// <summary>
    /// Logs and string interpolation get the English text, not the UI language.
    /// </summary>
    public override string ToString() => English;

    /// <summary>Bidi isolates/marks, removed from the English text.</summary>
    private static readonly Regex s_marks = new(@"[\u202A-\u202E\u200E\u200F\u2066-\u2069]", RegexOptions.Compiled);

    internal readonly record struct LtrArg(string Text);
    internal readonly record struct SizeArg(long Bytes);
    internal readonly record struct IsolateArg(string Text);
}

/// <summary>How a save turned out: its outcome, where it was saved, and the error if any.</summary>
internal sealed record SaveResult(SaveOutcome Outcome, string SavedTo, string? Error);
