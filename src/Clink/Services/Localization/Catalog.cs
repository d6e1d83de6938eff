using System.Text.Json;

namespace Clink.Services.Localization;

/// <summary>One translatable entry: plain text, or CLDR plural forms ({<c>count</c>} in each).</summary>
internal sealed record Entry(string? Text, IReadOnlyDictionary<string, string>? Forms)
{
    /// <summary>
    /// The representative single form — the value when a caller has no count to pick a form
    /// with. A pluralized message's "other" is its generic form (always present), so a
    /// count-free caller reads that.
    /// </summary>
    public string Primary => Text ?? (Forms != null && Forms.TryGetValue("other", out var form) ? form : "");
}

/// <summary>
/// One locale's messages, keyed by stable dotted id; text uses ICU MessageFormat
/// ({0}/{name} placeholders). Immutable once built — an apply is a new set. The
/// "source catalogs" feed: English (assets/locales/en/*.json) are the base every other
/// locale falls back to per key.
/// </summary>
internal sealed class Catalog
{
    public string Locale { get; }
    public IReadOnlyDictionary<string, Entry> Entries { get; }

    public Catalog(string locale, IReadOnlyDictionary<string, Entry> entries) { Locale = locale; Entries = entries; }
}

/// <summary>A raw per-area catalog as read off disk: which locale, which area file, its JSON text.</summary>
internal readonly record struct CatalogSource(string Locale, string Area, string Json);

/// <summary>
/// The parsed string catalog: every locale's messages by stable key (English first), the
/// built-in pseudo-locale, and the do-not-translate glossary.
///
/// Construction never throws and never blocks — a malformed area file yields a per-area
/// problem record (so its keys fall back to English), and a build failure outright yields
/// English-keys-only sets. An app with broken string resources must still start.
/// </summary>
internal sealed class CatalogSet
{
    readonly System.Lazy<Catalog> _pseudo;

    public IReadOnlyDictionary<string, Catalog> Locales { get; }
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Glossary { get; }

    /// <summary>Problem text per locale tag (the glossary file uses the tag "*") — merged
    /// into the Options → Diagnostics events list when the set is installed.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Problems { get; }

    /// <summary>Locale tags whose catalogs were actually read (any area file), in read order —
    /// the validation "activity guard" merged under <see cref="Problems"/>: "en" gone from
    /// here means the assets folder held no catalogs and the app ships with keys as text.</summary>
    public IReadOnlyList<string> Present { get; }

    /// <summary>
    /// The English base catalog — the ultimate every value falls back to. An empty catalog
    /// (nothing parsed — the build-failure case) is valid and means "every string keeps its key".
    /// </summary>
    public Catalog English { get; }

    /// <summary>
    /// The locales the runtime ENABLES as picker choices: "en" always (the key-carrying
    /// fallback), plus every known locale whose catalog is present AND covers every English
    /// key. Present-but-incomplete and absent-but-known locales stay out of the picker.
    /// </summary>
    public IReadOnlySet<string> Available { get; }

    /// <summary>The built-in pseudo-locale derived from English; built on first use.</summary>
    public Catalog Pseudo => _pseudo.Value;

    CatalogSet(
        Dictionary<string, Catalog> locales,
        Dictionary<string, IReadOnlyDictionary<string, string>> glossary,
        Dictionary<string, IReadOnlyList<string>> problems,
        List<string> present)
    {
        Locales = locales;
        Glossary = glossary;
        Problems = problems;
        Present = present;
        English = locales.TryGetValue("en", out var en) ? en : new Catalog("en", new Dictionary<string, Entry>());

        // "en" is always in the set, even when no English catalog was read.
        var available = new HashSet<string>(StringComparer.Ordinal) { "en" };
        // With an empty English catalog there are no keys to measure coverage against, so only
        // "en" is offered. Without this guard, All() over no keys would be true for every present
        // locale.
        if (English.Entries.Count > 0)
            foreach (var info in L.Known)
                if (info.Code != "en" && locales.TryGetValue(info.Code, out var catalog)
                    && English.Entries.Keys.All(catalog.Entries.ContainsKey))
                    available.Add(info.Code);
        Available = available;

        // Lazy + thread-safe: a language switch builds no pseudo-locale (the derivation
        // walks every entry — wasted on the real-catalog hot path); the walk-through and
        // the pseudo test build exactly one, once.
        _pseudo = new System.Lazy<Catalog>(() =>
        {
            try { return PseudoLocale.From(English); }
            catch (System.Exception ex)
            {
                // Same shape as Build's catch (one defensive catch, logged, keys-only):
                // opening the walk-through panel is UI-thread work and must never crash
                // an app whose pseudo catalog failed to build.
                Log.Error("[l10n] could not make the pseudo-locale", ex);
                // This is the empty pseudo-catalog that every failed build returns. The Lazy
                // caches this result, so a failed build is not retried on later access.
                return new Catalog("qps-ploc", new Dictionary<string, Entry>());
            }
        }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Defensive wrapper — the no-crash guarantee: on ANY unexpected failure the result is
    /// English keys only (no locales, no glossary), which every consumer treats as "every
    /// string keeps its key".
    /// </summary>
    public static CatalogSet Build(IEnumerable<CatalogSource> sources, string? glossaryJson = null)
    {
        try { return BuildCore(sources, glossaryJson); }
        catch (System.Exception ex)
        {
            Log.Error("[l10n] could not build the catalogs, using English keys", ex);
            var problems = new Dictionary<string, IReadOnlyList<string>>
            { ["*"] = new[] { $"internal error: {ex.GetType().Name}: {ex.Message}" } };
            // The empty locale dictionary makes the constructor create an empty English catalog
            // and an Available set containing only "en".
            return new CatalogSet(new(), new(), problems, new List<string>());
        }
    }

    /// <summary>
    /// When a.Text is set only the text is compared, so a plain entry and a plural entry with equal
    /// text cannot match unless b.Text is equal too. When a.Text is null, a.Forms is non-null
    /// because BuildCore only makes entries with one or the other. Forms match when the counts are
    /// equal and every key maps to the same string, so key order does not matter.
    /// </summary>
    static bool SameEntry(Entry a, Entry b) => a.Text != null
        ? a.Text == b.Text
        : b.Forms != null && a.Forms!.Count == b.Forms.Count
          && a.Forms.All(f => b.Forms.TryGetValue(f.Key, out var v) && v == f.Value);

    /// <summary>
    /// Parse every catalog source leniently, in order. Each problem (bad JSON, root not an
    /// object, empty/duplicate key, malformed entry) is recorded against its locale and the
    /// bad piece dropped.
    ///
    /// A key that appears in two sources of one locale with differing values would silently
    /// flip with the read order; it is recorded as a problem and ALL occurrences are dropped,
    /// so the key falls back to English instead. Identical duplicates stay harmless.
    /// </summary>
    static CatalogSet BuildCore(System.Collections.Generic.IEnumerable<CatalogSource> sources, string? glossaryJson)
    {
        var messages = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);
        var problems = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        void Problem(string locale, string what)
        {
            if (!problems.TryGetValue(locale, out var list)) problems[locale] = list = new();
            list.Add(what);
        }

        var present = new List<string>();                        // locales with ≥1 source, read order
        var broken = new HashSet<string>(StringComparer.Ordinal);              // locales with a malformed catalog file
        var conflict = new HashSet<(string Locale, string Key)>();             // cross-area DIFFERING duplicates
        foreach (var source in sources)
        {
            // present is a List, so Contains is a linear scan. It keeps first-read order, and each
            // locale is added once however many area files it has.
            if (!present.Contains(source.Locale)) present.Add(source.Locale);
            if (!messages.TryGetValue(source.Locale, out var area))
                messages[source.Locale] = area = new(StringComparer.Ordinal);
            var origin = $"{source.Locale}/{source.Area}";
            try
            {
                // Comments and trailing commas are rejected here, so a hand-edited catalog has to
                // be strict JSON. The glossary below is parsed with the default options.
                using var doc = JsonDocument.Parse(source.Json, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false,
                });
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    Problem(source.Locale, $"{origin}: the root is not an object");
                    broken.Add(source.Locale);
                    // The continue skips this file's keys. Other areas of the same locale are
                    // still parsed and keep reporting problems, but the broken mark later stops
                    // the locale from getting a catalog.
                    continue;
                }
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (property.Name.Length == 0)
                    { Problem(source.Locale, $"{origin}: an empty key"); continue; }
                    // This check runs before the value is parsed, so a third copy of a conflicting
                    // key is reported and skipped even when it is well-formed and equal to one of
                    // the earlier copies.
                    if (conflict.Contains((source.Locale, property.Name)))
                    {
                        // already dropped for a cross-area conflict — stays dropped so a LATER copy can't half-resurrect it
                        Problem(source.Locale, $"{origin}: duplicate key \"{property.Name}\" (dropped)");
                        continue;
                    }
                    Entry? entry = null;
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        var text = property.Value.GetString() ?? "";
                        if (text.Length == 0)
                            Problem(source.Locale, $"{origin}: empty value for \"{property.Name}\"");
                        else
                            entry = new Entry(text, null);
                    }
                    else if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        // CLDR plural forms: {"one": "...", "other": "..."}.
                        var forms = new Dictionary<string, string>(StringComparer.Ordinal);
                        // One bad form makes the whole plural entry invalid. Keeping only the good
                        // forms could leave out a category the locale needs.
                        var valid = true;
                        foreach (var form in property.Value.EnumerateObject())
                        {
                            if (Array.IndexOf(PluralRules.AllCategories, form.Name) < 0)
                            { Problem(source.Locale, $"{origin}: \"{property.Name}\" has the unknown plural category \"{form.Name}\""); valid = false; }
                            else if (form.Value.ValueKind != JsonValueKind.String
                                     || string.IsNullOrEmpty(form.Value.GetString()))
                            { Problem(source.Locale, $"{origin}: \"{property.Name}\" form \"{form.Name}\" is not a non-empty string"); valid = false; }
                            else if (!forms.TryAdd(form.Name, form.Value.GetString()!))
                            { Problem(source.Locale, $"{origin}: \"{property.Name}\" repeats the form \"{form.Name}\""); valid = false; }
                        }
                        // This check is skipped when the entry is already invalid, so only one
                        // problem is reported for it. The "other" form is required because
                        // Entry.Primary reads it as the value to use when there is no count.
                        if (valid && !forms.ContainsKey("other"))
                        { Problem(source.Locale, $"{origin}: \"{property.Name}\" has no \"other\" form"); valid = false; }
                        if (valid) entry = new Entry(null, forms);
                    }
                    else
                        Problem(source.Locale, $"{origin}: \"{property.Name}\" is neither a string nor an object of plural forms");
                    if (entry != null)
                    {
                        // An entry reaches this point only after it has passed the empty-value and
                        // plural-form checks, so an invalid copy never replaces or conflicts with
                        // a valid one. It is only recorded as a problem.
                        if (!area.TryGetValue(property.Name, out var existing))
                            area[property.Name] = entry;      // only committed once both checks pass
                        else if (!SameEntry(existing, entry))
                        {
                            // Same key, different value, across sources: a silent flip across a
                            // build is exactly the inconsistency the locale system exists to
                            // prevent, so we drop every occurrence and log it.
                            area.Remove(property.Name);
                            // Removing the key from area is not enough on its own, because the
                            // next source would add it back. The conflict set keeps it dropped for
                            // every source read after this one.
                            conflict.Add((source.Locale, property.Name));
                            Problem(source.Locale, $"{origin}: duplicate key \"{property.Name}\" with a different value (dropped)");
                        }
                        // identical to the existing entry: harmless duplicate, nothing to do.
                    }
                }
            }
            catch (JsonException ex)
            {
                Problem(source.Locale, $"{origin}: not valid JSON ({ex.Message})");
                broken.Add(source.Locale);       // the file was a catalog; its keys fall back
            }
        }
        // A locale is a Catalog only if none of its files was malformed (English always is).
        // Present-but-broken locales get NO catalog — every key falls back to English — but
        // keep their problem entries (the Options → Diagnostics events list is filled from
        // the problems) and their presence in Present (the guard).
        var locales = new Dictionary<string, Catalog>(StringComparer.Ordinal);
        // A broken locale that is not English gets no Catalog at all, even for keys its other
        // files parsed cleanly, so the whole locale falls back to English. English keeps whatever
        // parsed, because it is the base every other locale falls back to.
        foreach (var (locale, entries) in messages)
            if (!broken.Contains(locale) || locale == "en")
                locales[locale] = new Catalog(locale, entries);

        var glossary = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        if (glossaryJson != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(glossaryJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    Problem("*", "glossary: the root is not an object");
                else
                    foreach (var section in doc.RootElement.EnumerateObject())
                    {
                        if (section.Value.ValueKind != JsonValueKind.Object)
                        { Problem("*", $"glossary: \"{section.Name}\" is not an object"); continue; }
                        var names = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var name in section.Value.EnumerateObject())
                        {
                            if (name.Value.ValueKind == JsonValueKind.String
                                && !string.IsNullOrEmpty(name.Value.GetString()))
                                names[name.Name] = name.Value.GetString()!;
                            else
                                Problem("*", $"glossary: \"{section.Name}\" / {name.Name} is not a non-empty string");
                        }
                        // A section whose names were all invalid is still stored, as an empty
                        // dictionary.
                        glossary[section.Name] = names;
                    }
            }
            catch (JsonException ex) { Problem("*", $"glossary: not valid JSON ({ex.Message})"); }
        }

        // Surface malformed sources in the activity log too — not only the Options →
        // Diagnostics events list. One summary line per problem locale (the first problem
        // carries the cause; the count covers the rest).
        foreach (var (locale, list) in problems)
            Log.Warn($"[l10n] {(locale == "*" ? "glossary" : $"catalog {locale}")} problem: {list[0]}"
                + (list.Count > 1 ? $" (+{list.Count - 1} more)" : ""));
        // The lists are cast rather than copied, and are shared with the returned set.
        return new CatalogSet(locales, glossary,
            problems.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value), present);
    }
}
