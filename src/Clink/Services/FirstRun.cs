namespace Clink.Services;

/// <summary>
/// Everything the first-run decision depends on, gathered once and
/// passed by value.
/// </summary>
/// <param name="Dev">
/// The hidden <c>--dev</c> flag. For driving UI iteration.
/// </param>
/// <param name="DevFirstRun">
/// The <c>--dev-first-run</c> companion to <see cref="Dev"/>: runs the full first-run flow.
/// Without it, <see cref="Dev"/> pins <see cref="FirstRunMode.None"/> and skips every step.
/// </param>
/// <param name="SettingsLoadedFromFile">
/// True when a settings file was found (the normal, returning launch). False means this process
/// is seeing the account for the first time.
/// </param>
/// <param name="SettingsImported">
/// True when settings came over this launch, via <c>--import</c>.
/// </param>
/// <param name="ForwardedCommand">
/// True when a second process handed its command line to this one and exited.
/// </param>
/// <param name="Minimized">
/// True for the Startup shortcut's <c>/min</c> launch. Short-circuits before elevation and
/// location, which would otherwise show first-run screens on every boot.
/// </param>
/// <param name="SetupContinue">
/// The hidden <c>--self-install</c> flag from a resident that moved the exe. Only
/// <see cref="SelfInstall.IsValidMoveRecord"/>'s <c>(MovedFrom, MovedFromSha256)</c> pairs let
/// Decide use this to offer Options; a bare flag decides nothing.
/// </param>
/// <param name="Elevated">
/// Any flag the elevation classifier gave.
/// </param>
/// <param name="Location">
/// Where the exe sits, from <see cref="Policies.PolicyPlatform.ClassifyLocation"/>. Decide acts
/// on <see cref="LocationClass.ProgramsFolder"/>; every other location gets the full first run.
/// </param>
/// <param name="MovedFrom">
/// Set only on the re-exec's command line: the install the user double-clicked before the
/// self-install move.
/// </param>
/// <param name="MovedFromSha256">
/// The content hash that <paramref name="MovedFrom"/> must match, or neither is trusted.
/// </param>
internal sealed record FirstRunInputs(
    bool Dev = false,
    bool DevFirstRun = false,
    bool SettingsLoadedFromFile = false,
    bool SettingsImported = false,
    bool ForwardedCommand = false,
    bool Minimized = false,
    bool SetupContinue = false,
    bool Elevated = false,
    LocationClass Location = LocationClass.Other,
    string MovedFrom = null,
    string MovedFromSha256 = null)
{
    /// <summary>
    /// A resident that moved the exe and is handing the first-run screens back to the re-exec.
    /// The hash is re-checked because this flag arrives off the command line.
    /// </summary>
    /// <remarks>
    /// Note this keys off the record, never off <see cref="SetupContinue"/> alone: a bare
    /// <c>--self-install</c> from the wild would otherwise hand the rest of the flow to a launch
    /// that has nothing to clean up.
    /// </remarks>
    public bool IsContinuation => SetupContinue && SelfInstall.IsValidMoveRecord(MovedFrom, MovedFromSha256);
}

/// <summary>
/// Which first-run flow, if any, the launch should run. This runs once per process launch,
/// after single-instance has already forwarded and exited duplicates.
/// </summary>
internal static class FirstRun
{
    /// <summary>
    /// Picks the first-run flow from <paramref name="i"/>. The ladder, in order:
    /// continuing the install's own Options step, <c>--dev --dev-first-run</c> for driving the
    /// full flow, <c>--dev</c> alone for everything else in the dev
    /// pipeline, a settings file already on disk,
    /// imported settings, a forwarded command or a <c>/min</c> boot start, elevation, and
    /// finally location.
    /// </summary>
    /// <param name="i">The launch's first-run inputs.</param>
    /// <returns>The flow to run, or <see cref="FirstRunMode.None"/> to run nothing.</returns>
    public static FirstRunMode Decide(FirstRunInputs i)
    {
        // The resident moved the exe and handed the rest back to a fresh process. This is checked
        // before forwarded-command and minimized: either one ranked above it would kill it.
        if (i.IsContinuation) return FirstRunMode.OptionsOnly;

        // --dev pins the result so dev-driven launches never show first-run screens by accident.
        if (i.Dev)
        {
            // --dev --dev-first-run is the one way to see a dev-driven launch's first-run flow.
            return i.DevFirstRun ? FirstRunMode.Full : FirstRunMode.None;
        }

        // A settings file on disk means a returning account.
        if (i.SettingsLoadedFromFile) return FirstRunMode.None;

        // --import landed this launch. The account has its settings now, so a first-run flow
        // would only repeat them.
        if (i.SettingsImported) return FirstRunMode.None;

        // Forwarded commands hand their real command here and exit: nobody is waiting on a
        // first run.
        if (i.ForwardedCommand) return FirstRunMode.None;

        // The Startup shortcut's log-on launch. Ahead of the checks below so a returning user
        // doesn't get first-run screens on every boot.
        if (i.Minimized) return FirstRunMode.None;

        // Elevated launches get the Options step only.
        if (i.Elevated) return FirstRunMode.OptionsOnly;

        // An install in the Programs folder gets the Options step. Every other location
        // falls through to the full first run.
        if (i.Location == LocationClass.ProgramsFolder) return FirstRunMode.OptionsOnly;

        // Anything else is a genuine first run.
        return FirstRunMode.Full;
    }
}
