/*
 * Reads the English catalog JSON files embedded in the assembly and maps each file name to its
 * list of top-level keys. The first test counts, for each key, the files that hold it and fails on
 * any key held by more than one. The second test requires every glossary term to be a key only of
 * core.json, and at least five of them to be present there.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Clink.Services;
using Clink.Services.Localization;
using static Clink.Tests.Check;

namespace Clink.Tests;

internal static class LocalizationCatalogLayoutTests
{
   /// <summary>
   /// Resource names are compared after backslashes are turned into forward slashes. Names with a
   /// further slash after the prefix lie in subfolders and are skipped.
   /// </summary>
   private const string Prefix = "ClinkLocales/en/";

   // Every file under Locales/en/ is an embedded resource: its top-level keys are the English texts of the catalog
   private static Dictionary<string, List<string>> EmbeddedEnglishFiles()
   {
      var assembly = typeof(L).Assembly;
      var files = new Dictionary<string, List<string>>(StringComparer.Ordinal);
      foreach (string name in assembly.GetManifestResourceNames())
      {
         string stored = name.Replace('\\', '/');
         if (!stored.StartsWith(Prefix, StringComparison.Ordinal) || stored.IndexOf('/', Prefix.Length) >= 0)
            continue;
         using var stream = assembly.GetManifestResourceStream(name)!;
         using var document = JsonDocument.Parse(new StreamReader(stream).ReadToEnd());
         // Only top-level property names are kept, and values are ignored. The dictionary key is
         // the bare file name, for example core.json.
         files[stored.Substring(Prefix.Length)] = document.RootElement.EnumerateObject().Select(property => property.Name).ToList();
      }
      return files;
   }

   // One English text has exactly one home: a key left in two files duplicates a sentence
   [UnitTest]
   public static void No_English_key_is_in_more_than_one_catalog_file()
   {
      var files = EmbeddedEnglishFiles();
      // Without this check, finding no files would let the duplicate test pass with nothing to
      // compare.
      True(files.ContainsKey("core.json") && files.Count >= 4, "found the embedded English files: " + string.Join(", ", files.Keys));
      var homes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
      // Files are visited in ordinal name order, so the file list joined with " and " in a failure
      // message is stable.
      foreach (var (file, keys) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
         foreach (string key in keys)
         {
            if (!homes.TryGetValue(key, out var in_) ) homes[key] = in_ = new List<string>();
            in_.Add(file);
         }
      var duplicated = homes.Where(w => w.Value.Count > 1).Select(w => w.Key).OrderBy(k => k, StringComparer.Ordinal).Select(
         w => "\"" + w + "\" is in " + string.Join(" and ", homes[w])).ToArray();
      Equal(Array.Empty<string>(), duplicated, "keys in more than one Locales/en file (a shared word belongs in core.json only)");
   }

   // The glossary words are shared by many sentences, so they live in core.json
   [UnitTest]
   public static void The_glossary_terms_that_are_English_keys_live_in_core_json()
   {
      var files = EmbeddedEnglishFiles();
      var inCore = new HashSet<string>(files["core.json"], StringComparer.Ordinal);
      // The terms come from the glossary that L holds as embedded data.
      var terms = L.Embedded.Glossary.Keys.ToList();
      True(terms.Count > 0, "the glossary is embedded");
      // A term is a key only of core.json
      var outside = new List<string>();
      foreach (string term in terms)
         foreach (var (file, keys) in files)
            if (file != "core.json" && keys.Contains(term, StringComparer.Ordinal))
               outside.Add("glossary term \"" + term + "\" is a key of " + file + ", not core.json");
      Equal(Array.Empty<string>(), outside.ToArray(), "glossary terms outside core.json");
      // Guards against the loop above passing with no overlap at all: at least five terms must
      // actually be keys of core.json.
      True(terms.Count(inCore.Contains) >= 5, "the shared glossary words are in core.json: " + string.Join(", ", terms.Where(inCore.Contains)));
   }
}
