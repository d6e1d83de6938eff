/*
 * Checks how bidirectional marks behave. Positions lays text out with WPF in a right-to-left flow
 * and records where each character lands, and SizeReadsLeftToRight uses that to tell whether the
 * size string kept its digit order. The tests then run L.Isolate, L.Ltr, Note arguments,
 * L.InEnglish, the pseudo right-to-left locale, L.JoinSentences and Note.WithoutFinalPeriod.
 * L.Scope sets the language for a using block. L.UseCatalogs installs catalogs built from inline
 * JSON, so the Note tests read Shown and English inside those scopes.
 */
using System.Windows;
using System.Windows.Media;
using Clink.Services;
using Clink.Services.Localization;
using static Clink.Tests.Check;

namespace Clink.Tests;

// Mixed-direction text is ambiguous, so a number next to an Arabic word can be shown with its digits in the wrong
// order, making "Monitor 2 - 1920×1080" read as monitors 1920 and 1080. WPF ignores the embedding and isolate marks
// (U+202A..202E, U+2066..2069) but honours the left to right mark; L.Isolate and L.Ltr wrap a value in marks, and
// must change nothing in left to right text while keeping a run in order in right to left text
internal static class LocalizationBidiTests {
   /// <summary>
   /// Indices 0 to 3 hold "1920", index 4 holds the sign, and indices 5 to 8 hold "1080".
   /// SizeReadsLeftToRight relies on this layout when it compares offset 0 with offset 5.
   /// </summary>
   private const string Size = "1920×1080";
   /// <summary>
   /// The two Arabic runs are placed around the size so that it sits inside right-to-left text.
   /// Their inner spaces keep the runs apart from the value.
   /// </summary>
   private const string ArabicBefore = "ابج ";
   private const string ArabicAfter = " دهو";
   /// <summary>
   /// Lays the text out with a fixed culture, font and size in a right-to-left flow. It returns the
   /// left edge and width of the highlight box for each UTF-16 index, and NaN with width 0 where
   /// WPF gives no geometry.
   /// </summary>
   private static (double Left, double Width)[] Positions(string text)
   {
      var format = new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
         FlowDirection.RightToLeft, new Typeface("Segoe UI"), 16, Brushes.Black, 1);
      var result = new (double, double)[text.Length];
      for (int i = 0; i < text.Length; i++)
      {
         // Each index is measured alone with a length of 1, so a zero-width mark gets its own
         // empty box.
         var geometry = format.BuildHighlightGeometry(new Point(0, 0), i, 1);
         result[i] = geometry == null ? (double.NaN, 0) : (geometry.Bounds.Left, geometry.Bounds.Width);
      }
      return result;
   }

   /// <summary>
   /// Only the first occurrence of Size is checked. Text without it gives an index of -1, and the
   /// array access then throws.
   /// </summary>
   private static bool SizeReadsLeftToRight(string text)
   {
      int at = text.IndexOf(Size, StringComparison.Ordinal);
      var positions = Positions(text);
      // When the value is in order, the first '1' of 1920 lies left of the first '1' of 1080. If
      // the value is flipped, 1080 is drawn first and the comparison turns false.
      return positions[at].Left < positions[at + 5].Left;
   }

   /// <summary>
   /// Each form wraps Size in a Before and After pair. The name is used in messages, and its "LRM"
   /// prefix chooses which result the test expects.
   /// </summary>
   private static readonly (string Name, string Before, string After)[] Forms =
   {
      ("raw", "", ""),
      ("LRE-PDF", "\u202A", "\u202C"),
      ("FSI-PDI", "\u2068", "\u2069"),
      ("LRI-PDI", "\u2066", "\u2069"),
      ("LRO-PDF", "\u202D", "\u202C"),
      ("LRM", "\u200E", "\u200E"),
      ("LRM+LRE-PDF", "\u200E\u202A", "\u202C\u200E"),
   };

   [UnitTest]
   public static void WPF_ignores_embeddings_and_isolates_but_honours_the_left_to_right_mark()
   {
      foreach (var (name, before, after) in Forms)
      {
         // Builds Arabic text, the opening mark, the size, the closing mark and Arabic text. The
         // raw form adds nothing, which gives the baseline flip.
         string text = ArabicBefore + before + Size + after + ArabicAfter;
         var positions = Positions(text);
         // Every mark character must have zero width, so no form leaves a visible glyph.
         for (int i = 0; i < text.Length; i++)
            if ("\u202A\u202C\u2066\u2068\u2069\u202D\u200E".IndexOf(text[i]) >= 0)
               Equal(0.0, positions[i].Width, name + ": the mark at " + i + " is zero-width");
         // In Latin text every form, including raw, must keep the size in order.
         True(SizeReadsLeftToRight("abc " + before + Size + after + " def"), name + ": Latin text keeps the size in order");
         bool reordered = SizeReadsLeftToRight(text);
         // WPF applies none of the embedding or isolate marks, so a number in Arabic text flips exactly as it did
         // without one; only the left to right mark keeps it in order
         if (name.StartsWith("LRM"))
            True(reordered, name + " keeps 1920x1080 in order in Arabic text");
         else
            False(reordered, name + ": WPF does not apply this mark, the size is flipped in Arabic text "
               + "(if this fails, WPF honours it now: L.Isolate may use it)");
      }
   }

   [UnitTest]
   public static void Isolate_keeps_a_size_in_order_in_right_to_left_text_and_changes_nothing_in_left_to_right()
   {
      // English changes nothing; a right to left language marks the value by its first strong letter
      using (L.Scope("en"))
      {
         // In English Isolate returns its input unchanged, the empty string included.
         Equal(Size, L.Isolate(Size));
         Equal("", L.Isolate(""));
         Equal("abc", L.Isolate("abc"));
      }
      foreach (string language in new[] { "ar", "qps-plocm" })
         using (L.Scope(language))
         {
            // "qps-plocm" is held to the same results as "ar". The first strong character decides
            // the mark: a digit is skipped, so in a path the Latin letter chooses the
            // left-to-right mark.
            Equal("\u200E1920×1080\u200E", L.Isolate(Size), language + ": numbers and Latin text: left-to-right mark");
            Equal("\u200EC:\\Clips\u200E", L.Isolate(@"C:\Clips"));
            // When the first strong character is Arabic, the right-to-left mark is used on both
            // sides.
            Equal("\u200Fمرحبا\u200F", L.Isolate("مرحبا"), "starts with an Arabic letter: right-to-left mark");
            Equal("\u200F12 مر\u200F", L.Isolate("12 مر"), "digits are not strong: the first letter decides");
            // Empty input stays empty in right-to-left as well, with no marks around it.
            Equal("", L.Isolate(""));
            // End-to-end check: the marked value, laid out by WPF inside Arabic text, keeps its
            // order.
            True(SizeReadsLeftToRight(ArabicBefore + L.Isolate(Size) + ArabicAfter),
               language + ": the isolated size reads 1920x1080 in Arabic text");
         }
      // The LRM mark is what keeps the size in order: for comparison, without it the Arabic text flips the size
      False(SizeReadsLeftToRight("ابج 1920×1080 دهو"), "without it the Arabic text flips it");
   }

   [UnitTest]
   public static void A_note_isolates_an_argument_for_the_screen_and_not_for_the_log()
   {
      // The catalog has a single English source whose key maps to itself. The layout is then
      // decided only by the language scope and the argument's marking.
      var catalogs = CatalogSet.Build(new[] { new CatalogSource("en", "t", @"{ ""Monitor {size}"": ""Monitor {size}"" }") }, null);
      using (L.UseCatalogs(catalogs))
      {
         // The note is built once, outside any scope. Shown is read inside each scope, so the
         // marks depend on the language current at the time of reading.
         var note = Note.Of("Monitor {size}", ("size", Note.Isolate(Size)));
         using (L.Scope("en"))
            Equal("Monitor 1920×1080", note.Shown);
         using (L.Scope("ar"))
         {
            Equal("Monitor \u200E1920×1080\u200E", note.Shown, "right-to-left: marked");
            // English and ToString give the unmarked text that goes to the log.
            Equal("Monitor 1920×1080", note.English, "the log has no marks");
            Equal("Monitor 1920×1080", note.ToString());
         }
      }
   }

   [UnitTest]
   public static void Ltr_keeps_a_size_in_order_in_right_to_left_text_and_changes_nothing_in_left_to_right()
   {
      using (L.Scope("en"))
      {
         Equal(Size, L.Ltr(Size));
         Equal("", L.Ltr(""));
         Equal("abc", L.Ltr("abc"));
      }
      foreach (string language in new[] { "ar", "qps-plocm" })
         using (L.Scope(language))
         {
            // Ltr does not look at the first strong letter. It wraps the value in the
            // left-to-right mark, the embedding, the text, the end of the embedding and the mark
            // again, and a path gets the same wrapping.
            Equal("\u200E\u202A1920×1080\u202C\u200E", L.Ltr(Size), language + ": left-to-right mark, embedding, text, end of embedding, mark");
            Equal("", L.Ltr(""));
            // Per the first test, the outer left-to-right marks are what keep the order under WPF
            // here.
            True(SizeReadsLeftToRight(ArabicBefore + L.Ltr(Size) + ArabicAfter), language + ": the size reads 1920x1080 in Arabic text");
            Equal("\u200E\u202AC:\\Users\\x\u202C\u200E", L.Ltr(@"C:\Users\x"));
         }
   }

   [UnitTest]
   public static void A_note_with_a_left_to_right_argument_is_marked_for_the_screen_only_in_right_to_left()
   {
      var catalogs = CatalogSet.Build(new[] { new CatalogSource("en", "t", @"{ ""Monitor {size}"": ""Monitor {size}"" }") }, null);
      using (L.UseCatalogs(catalogs))
      {
         // Note.Ltr is the Ltr counterpart of Note.Isolate and is applied only when Shown is read.
         var note = Note.Of("Monitor {size}", ("size", Note.Ltr(Size)));
         using (L.Scope("en"))
         {
            Equal("Monitor 1920×1080", note.Shown);
            // In English both Shown and English are the plain text.
            Equal("Monitor 1920×1080", note.English);
         }
         using (L.Scope("ar"))
         {
            Equal("Monitor \u200E\u202A1920×1080\u202C\u200E", note.Shown, "right-to-left: marked");
            Equal("Monitor 1920×1080", note.English, "the log has no marks");
            Equal("Monitor 1920×1080", note.ToString());
         }
      }
   }

   [UnitTest]
   public static void Isolate_first_strong_letter_skips_digits_and_the_byte_order_mark_and_knows_the_astral_right_to_left_blocks()
   {
      using (L.Scope("ar"))
      {
         // Arabic-Indic digits are skipped while looking for the first strong letter, so the Latin
         // letter after them decides.
         Equal("\u200E١٢ abc\u200E", L.Isolate("١٢ abc"), "Arabic-Indic digits are not strong: the first letter decides");
         Equal("\u200E۱۲ abc\u200E", L.Isolate("۱۲ abc"), "extended Arabic-Indic digits are not strong");
         Equal("\u200F١ ا\u200F", L.Isolate("١ ا"));
         // The byte order mark is skipped in the same way; the letter after it decides.
         Equal("\u200E\uFEFFabc\u200E", L.Isolate("\uFEFFabc"), "the byte order mark is not strong");
         Equal("\u200F\uFEFFا\u200F", L.Isolate("\uFEFFا"));
         // Characters outside the BMP arrive as surrogate pairs. Isolate has to read the full code
         // point to classify it, as right-to-left here and left-to-right for the mathematical
         // letter.
         Equal("\u200F𐠀 a\u200F", L.Isolate("𐠀 a"), "U+10800 (Cypriot syllabary block start, right-to-left)");
         Equal("\u200F𞤀 a\u200F", L.Isolate("𞤀 a"), "U+1E900 Adlam");
         Equal("\u200E𝐀 a\u200E", L.Isolate("𝐀 a"), "a mathematical letter outside the right-to-left blocks is left-to-right");
         // A high surrogate with no partner finds no strong letter, so the result falls back to
         // the left-to-right mark.
         Equal("\u200E\uD83D\u200E", L.Isolate("\uD83D"), "a lone surrogate does not throw");
      }
   }

   // Arabic and Hebrew punctuation that is strong right to left decides like a right to left letter; the Arabic
   // combining marks, digits, number signs, and other neutral and weak signs do not decide
   [UnitTest]
   public static void Isolate_first_strong_treats_strong_right_to_left_punctuation_as_right_to_left_and_skips_the_neutral_and_weak_signs()
   {
      using (L.Scope("ar"))
      {
         // Each code point comes before " abc". Getting the right-to-left mark therefore shows
         // that the code point itself decided.
         foreach (int codePoint in new[] { 0x61B, 0x61F, 0x6D4, 0x60D, 0x608, 0x60B, 0x5BE, 0x5C0, 0x5C3, 0x5C6, 0x5F3, 0x5F4 })
         {
            string text = char.ConvertFromUtf32(codePoint) + " abc";
            Equal("\u200F" + text + "\u200F", L.Isolate(text), "U+" + codePoint.ToString("X4") + " is strong right-to-left");
         }
         // Each code point is tried twice, once before Latin and once before an Arabic letter.
         // Both results must follow the letter, which shows the code point is skipped.
         foreach (int codePoint in new[] { 0x64E, 0x610, 0x600, 0x6DD, 0x660, 0x669, 0x6F0, 0x6F9, 0x66B, 0x66C, 0x60C,
               0x609, 0x60A, 0x66A, 0x606, 0x607, 0x60E, 0x60F, 0x6DE, 0x6E9, 0xFD3E, 0xFD3F, 0xFEFF })
         {
            string left = char.ConvertFromUtf32(codePoint) + " abc";
            Equal("\u200E" + left + "\u200E", L.Isolate(left), "U+" + codePoint.ToString("X4") + " does not decide (left-to-right text follows)");
            string right = char.ConvertFromUtf32(codePoint) + " ا";
            Equal("\u200F" + right + "\u200F", L.Isolate(right), "U+" + codePoint.ToString("X4") + " does not decide (an Arabic letter follows)");
         }
         // Brackets and digits do not decide: the letter after them does
         Equal("\u200E(1) abc\u200E", L.Isolate("(1) abc"));
         // With an Arabic letter after the bracket and digit, the right-to-left mark is chosen.
         Equal("\u200F(1) ا\u200F", L.Isolate("(1) ا"));
      }
   }

   [UnitTest]
   public static void Inside_InEnglish_the_language_answers_English()
   {
      using (L.Scope("ar"))
      {
         Equal("ar", L.Code);
         True(L.IsRtl);
         Equal("ar", L.UiCulture.TwoLetterISOLanguageName);
         // Inside the callback the code, direction and culture all read as English, and Isolate
         // and Ltr add no marks.
         string flipped = L.InEnglish(() => string.Join("|", L.Code, L.IsRtl, L.UiCulture.TwoLetterISOLanguageName,
            L.Isolate(Size), L.Ltr("x")));
         Equal("en|False|en|1920×1080|x", flipped);
         // After the callback the scope's language is back in effect.
         Equal("ar", L.Code, "and back");
      }
      using (L.Scope("qps-plocm"))
         Equal("en|False", L.InEnglish(() => L.Code + "|" + L.IsRtl));
   }

   [UnitTest]
   public static void The_pseudo_right_to_left_locale_is_a_scope_only_language()
   {
      // The pseudo right-to-left locale is not listed, not offered and not accepted as a setting.
      // It can only be reached through L.Scope.
      False(L.Known.Any(k => k.Code == "qps-plocm"), "not a Known language");
      False(L.Available.Contains("qps-plocm"), "not Available");
      Equal(null, L.CanonicalCode("qps-plocm"), "not a setting value");
      Equal("qps-plocm", "qps-plocm");
      var catalogs = CatalogSet.Build(new[] { new CatalogSource("en", "t", @"{ ""Save clip"": ""Save clip"", ""Cancel"": ""Cancel"" }") }, null);
      using (L.UseCatalogs(catalogs))
      {
         False(catalogs.Available.Contains("qps-plocm"));
         using (L.Scope("qps-plocm"))
         {
            Equal("qps-plocm", L.Code);
            True(L.IsRtl);
            // It is right-to-left while keeping the English UI culture.
            Equal("en", L.UiCulture.TwoLetterISOLanguageName, "the pseudo languages use the English culture");
            True(PseudoLocale.IsPseudo(L.T("Save clip")), "pseudo-localized text: " + L.T("Save clip"));
            // It translates through the same pseudo catalog as qps-ploc and differs only in
            // direction.
            Equal(L.TIn("qps-ploc", "Save clip"), L.T("Save clip"), "the same catalog as qps-ploc");
         }
         using (L.Scope("qps-ploc"))
         {
            False(L.IsRtl, "qps-ploc stays left-to-right");
            Equal("qps-ploc", L.Code);
         }
         using (L.Scope("ar"))
            False(PseudoLocale.IsPseudo(L.T("Save clip")), "ar is not pseudo");
      }
   }

   [UnitTest]
   public static void JoinSentences_skips_empty_parts_and_uses_the_separator_of_the_language()
   {
      using (L.Scope("en"))
      {
         // Null and empty parts are dropped, and English joins the rest with a space.
         Equal("One. Two.", L.JoinSentences("One.", null, "", "Two."));
         Equal("", L.JoinSentences());
         Equal("", L.JoinSentences(null, ""));
         Equal("A", L.JoinSentences("A"));
         Equal("A B C", L.JoinSentences(new List<string> { "A", "B", "C" }));
         Equal("A B", L.JoinSentences("A", "", "B"));
         // English adds a space even after a full-width terminator.
         Equal("。 x", L.JoinSentences("。", "x"), "English always puts a space");
      }
      foreach (string code in new[] { "ja", "zh-CN" })
         using (L.Scope(code))
         {
            // In Japanese and Chinese no space follows a full-width terminator, including a
            // closing bracket or quote. Empty and null parts are still dropped.
            Equal("一。二！三？四）五」六", L.JoinSentences("一。", "二！", "", "三？", null, "四）", "五」", "六"),
               code + ": no space after a full-width terminator");
            Equal("A. B", L.JoinSentences("A.", "B"), code + ": a space after a Latin stop");
            // When there is no terminator at the end of a part, a space is used.
            Equal("一 B", L.JoinSentences("一", "B"), code + ": a space when there is no terminator");
         }
      // Korean, Arabic, and Hindi put a space after every sentence
      foreach (string code in new[] { "ko", "ar", "hi" })
         using (L.Scope(code))
            Equal("一。 二", L.JoinSentences("一。", "二"), code + ": always a space");
      // The log is English in every language
      using (L.Scope("ja"))
         Equal("一。 二", L.InEnglish(() => L.JoinSentences("一。", "二")), "the log joins the English way");
   }

   [UnitTest]
   public static void A_note_without_its_final_period_also_drops_a_full_width_or_devanagari_stop()
   {
      // Each translation ends with a different stop: the ideographic full stop, the full-width
      // full stop or the Devanagari danda. Each one must be removed in the same way as the English
      // period.
      var catalogs = CatalogSet.Build(new[]
      {
         new CatalogSource("en", "t", @"{ ""Saved."": ""Saved."", ""Done..."": ""Done..."" }"),
         new CatalogSource("ja", "t", "{ \"Saved.\": \"保存しました。\" }"),
         new CatalogSource("zh-CN", "t", "{ \"Saved.\": \"已保存．\" }"),
         new CatalogSource("hi", "t", "{ \"Saved.\": \"सहेजा।\" }"),
      }, null);
      using (L.UseCatalogs(catalogs))
      {
         var note = Note.Of("Saved.");
         using (L.Scope("en"))
         {
            Equal("Saved.", note.Shown);
            Equal("Saved", note.WithoutFinalPeriod().Shown);
            Equal("Saved", note.WithoutFinalPeriod().English);
            // A trailing "..." is removed as a whole, not one dot at a time.
            Equal("Done", Note.Of("Done...").WithoutFinalPeriod().Shown);
         }
         using (L.Scope("ja"))
         {
            Equal("保存しました", note.WithoutFinalPeriod().Shown);
            // English drops the period from the English text even when the shown text is Japanese.
            Equal("Saved", note.WithoutFinalPeriod().English, "the log stays English");
         }
         using (L.Scope("zh-CN"))
            Equal("已保存", note.WithoutFinalPeriod().Shown);
         using (L.Scope("hi"))
            Equal("सहेजा", note.WithoutFinalPeriod().Shown);
      }
   }
}
