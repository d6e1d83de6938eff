/*
 * Pins FirstRun.Decide, which turns one FirstRunInputs record into None, Full or OptionsOnly. Each
 * test builds the inputs positionally: eight flags, a LocationClass, then the moved-from path and
 * its SHA-256. The test messages tie the first flag to --dev, the second to --dev-first-run and
 * the seventh to --setup-continue. Cont adds a valid moved-from record to any input, so a test can
 * show which rows a real continuation outranks.
 */
using Clink.Services;

namespace Clink.Tests;

/// <summary>The first-run decision table.
/// Eight inputs, the first matching row wins, and a consumer mapping that misses a row would
/// offer the import to a user whose relative settings it just rewrote — which is why the
/// legacy-upgrade row is test-pinned here, not left implicit.</summary>
internal static class FirstRunTests
{
    /// <summary>
    /// Sixty-four uppercase hex digits, the length of a SHA-256 hex string. The hash tests show
    /// that lowercase is accepted too, while 63 digits or a non-hex 'G' are rejected.
    /// </summary>
    private static readonly string Hash = new('A', 64);
    /// <summary>
    /// A full drive path with no colon after the drive, which is the only shape of moved-from path
    /// the continuation check lets through.
    /// </summary>
    private const string Moved = @"C:\Users\u\Downloads\Clink.exe";

    private static FirstRunMode D(FirstRunInputs i) => FirstRun.Decide(i);
    /// <summary>
    /// Sets all three continuation fields together. The `with` copy keeps every other input, so the
    /// same flags can be checked once as a plain start and once as a continuation.
    /// </summary>
    private static FirstRunInputs Cont(FirstRunInputs i) => i with { SetupContinue = true, MovedFrom = Moved, MovedFromSha256 = Hash };

    [UnitTest]
    public static void A_plain_first_start_is_the_full_wizard()
    {
        // The baseline: all eight flags off, location Other and no moved-from record.
        Check.Equal(FirstRunMode.Full, D(new(false, false, false, false, false, false, false, false, LocationClass.Other, null, null)));
        // Every location class, including the portable ones: the classification only decides
        // whether the wizard warns — it never changes which wizard runs.
        foreach (LocationClass c in new[] { LocationClass.Downloads, LocationClass.Desktop, LocationClass.Documents, LocationClass.Other,
                     LocationClass.Cloud, LocationClass.Temp, LocationClass.Network, LocationClass.Removable, LocationClass.ProgramFiles })
        {
            // ProgramsFolder is left out of this loop. The options-only test shows that this
            // location alone selects OptionsOnly.
            Check.Equal(FirstRunMode.Full, D(new(false, false, false, false, false, false, false, false, c, null, null)), c.ToString());
        }
    }

    [UnitTest]
    public static void Dev_starts_only_show_the_wizard_when_asked()
    {
        // The first flag alone suppresses the wizard. Adding the second flag on the next line
        // brings Full back.
        Check.Equal(FirstRunMode.None, D(new(true, false, false, false, false, false, false, false, LocationClass.Other, null, null)));
        Check.Equal(FirstRunMode.Full, D(new(true, true, false, false, false, false, false, false, LocationClass.Other, null, null)));
        // A bare --setup-continue (no moved-from record) is not a continuation: without
        // --dev-first-run the wizard must never run in it.
        Check.Equal(FirstRunMode.None, D(new(true, false, false, false, false, false, true, false, LocationClass.Other, null, null)),
            "a bare --setup-continue without a moved-from record is not a continuation");
        Check.Equal(FirstRunMode.OptionsOnly, D(Cont(new(true, true, false, false, false, false, false, false, LocationClass.Other, null, null))),
            "a continuation beats the dev rule");
        Check.Equal(FirstRunMode.OptionsOnly, D(Cont(new(true, false, false, false, false, false, false, false, LocationClass.Other, null, null))));
        // The existing-settings flag gives None on its own, yet here it still yields Full, so the
        // dev switch rule is checked before the existing-settings row.
        Check.Equal(FirstRunMode.Full, D(new(true, true, true, false, false, false, false, false, LocationClass.Other, null, null)), "--dev-first-run forces it");
        Check.Equal(FirstRunMode.Full, D(new(false, true, false, false, false, false, false, false, LocationClass.Other, null, null)), "the switch alone, without --dev, changes nothing");
    }

    [UnitTest]
    public static void Existing_or_imported_settings_mean_no_wizard()
    {
        // The third and fourth flags each give None on their own, which the test name ties to
        // existing and imported settings.
        Check.Equal(FirstRunMode.None, D(new(false, false, true, false, false, false, false, false, LocationClass.Other, null, null)));
        Check.Equal(FirstRunMode.None, D(new(false, false, false, true, false, false, false, false, LocationClass.Other, null, null)));
        // An upgrade with existing settings never shows the wizard — the classification from
        // the install itself is ignored.
        Check.Equal(FirstRunMode.None, D(new(false, false, true, false, false, false, false, true, LocationClass.ProgramsFolder, null, null)));
    }

    [UnitTest]
    public static void A_forwarded_command_or_minimized_start_is_never_a_first_run()
    {
        Check.Equal(FirstRunMode.None, D(new(false, false, false, false, true, false, false, false, LocationClass.Other, null, null)));
        Check.Equal(FirstRunMode.None, D(new(false, false, false, false, false, true, false, false, LocationClass.Other, null, null)));
        // The seventh flag with no moved-from record does not lift the minimized-start rule.
        Check.Equal(FirstRunMode.None, D(new(false, false, false, false, false, true, true, false, LocationClass.Other, null, null)), "no record: not a continuation");
        // The same minimized start becomes OptionsOnly once Cont supplies a valid record, so a
        // continuation is checked before the flags that give None.
        Check.Equal(FirstRunMode.OptionsOnly, D(Cont(new(false, false, false, false, false, true, false, false, LocationClass.Other, null, null))), "a continuation is row 1");
        Check.Equal(FirstRunMode.OptionsOnly, D(Cont(new(false, false, true, false, false, false, false, false, LocationClass.Other, null, null))));
    }

    [UnitTest]
    public static void Setup_continue_elevated_and_installed_show_the_options_only()
    {
        Check.Equal(FirstRunMode.OptionsOnly, D(Cont(new(false, false, false, false, false, false, false, false, LocationClass.Other, null, null))));
        // When the record is missing, the seventh flag falls through to the plain-start row
        // instead of giving None.
        Check.Equal(FirstRunMode.Full, D(new(false, false, false, false, false, false, true, false, LocationClass.Other, null, null)),
            "--setup-continue without its record is a plain first start");
        Check.Equal(FirstRunMode.OptionsOnly, D(new(false, false, false, false, false, false, false, true, LocationClass.Other, null, null)));
        Check.Equal(FirstRunMode.OptionsOnly, D(new(false, false, false, false, false, false, false, false, LocationClass.ProgramsFolder, null, null)));
        Check.Equal(FirstRunMode.OptionsOnly, D(Cont(new(false, false, false, false, false, false, false, true, LocationClass.Downloads, null, null))));
    }

    [UnitTest]
    public static void A_continuation_needs_a_full_path_without_stream_colons_and_a_hex_hash()
    {
        // Rejected paths are null, empty, a bare file name, a stream colon after the file name,
        // and a colon inside a directory name. Each one leaves the seventh flag without a valid
        // record, so the result is Full.
        foreach (string bad in new string[] { null, "", "Clink.exe", @"C:\x\Clink.exe:evil", @"C:\x:y\Clink.exe" })
            Check.Equal(FirstRunMode.Full, D(new(false, false, false, false, false, false, true, false, LocationClass.Other, bad, Hash)), bad ?? "null");
        // Rejected hashes are null, empty, too short, non-hex and 63 digits. The path stays valid,
        // so only the hash check can cause the fall back to Full.
        foreach (string bad in new string[] { null, "", "abc", new('G', 64), new('A', 63) })
            Check.Equal(FirstRunMode.Full, D(new(false, false, false, false, false, false, true, false, LocationClass.Other, Moved, bad)), bad ?? "null");
        Check.Equal(FirstRunMode.OptionsOnly, D(new(false, false, false, false, false, false, true, false, LocationClass.Other, Moved, Hash.ToLowerInvariant())));
    }
}
