/*
 * Tests pin down how MonitorCapture.DecideBorder turns four inputs into a CaptureBorderState and a
 * reported status: whether the IsBorderRequired property exists, whether the access class exists,
 * the access request's status string, and any exception from setting the border. Together the
 * cases fix a precedence. An absent property gives UnsupportedOs, then a denied status gives
 * Denied, then a set exception gives SetFailed, then "Allowed" gives Hidden, and anything else
 * gives Unconfirmed. Two more tests check AppController.ShouldNotify over every state and flag
 * combination, and check that the dismissal flag persists through Settings.
 */
using Clink.Capture;
using Clink.Services;

namespace Clink.Tests;

/// <summary>
/// The capture border's reading of the monitor's configuration, and the toast that explains it.
/// </summary>
static class CaptureBorderTests
{
    [UnitTest]
    public static void A_missing_IsBorderRequired_means_an_unsupported_OS()
    {
        // A false first argument stands for the absent property; only the state is checked because
        // the status plays no part here.
        var (state, _) = MonitorCapture.DecideBorder(false, false, null, null);
        Check.Equal(CaptureBorderState.UnsupportedOs, state);
    }

    [UnitTest]
    public static void Allowed_access_and_a_successful_set_hides_the_border()
    {
        var (state, status) = MonitorCapture.DecideBorder(true, true, "Allowed", null);
        Check.Equal(CaptureBorderState.Hidden, state);
        Check.Equal("Allowed", status);
    }

    [UnitTest]
    public static void A_denied_request_is_Denied_with_the_status_even_when_the_set_succeeds()
    {
        // All four of these statuses count as a denial, and each is reported back unchanged as the
        // status.
        foreach (var status in new[] { "DeniedBySystem", "DeniedByUser", "UserPromptRequired", "NotDeclaredByApp" })
        {
            var (state, reported) = MonitorCapture.DecideBorder(true, true, status, null);
            Check.Equal(CaptureBorderState.Denied, state);
            Check.Equal(status, reported);
        }
    }

    [UnitTest]
    public static void A_denied_request_is_Denied_even_when_the_set_throws()
    {
        // Denial outranks a set failure: the exception's message is dropped and the denied status
        // is reported instead.
        var (state, status) = MonitorCapture.DecideBorder(true, true, "DeniedBySystem",
            new InvalidOperationException("nope"));
        Check.Equal(CaptureBorderState.Denied, state);
        Check.Equal("DeniedBySystem", status);
    }

    [UnitTest]
    public static void A_timed_out_request_with_a_working_set_is_Unconfirmed()
    {
        var (state, status) = MonitorCapture.DecideBorder(true, true, "Timeout", null);
        Check.Equal(CaptureBorderState.Unconfirmed, state);
        Check.Equal("Timeout", status);
    }

    [UnitTest]
    public static void A_throwing_request_with_a_working_set_is_Unconfirmed_with_the_message()
    {
        // A status carrying the "Error: " prefix has the prefix stripped, so "Error: boom" reports
        // "boom".
        var (state, status) = MonitorCapture.DecideBorder(true, true, "Error: boom", null);
        Check.Equal(CaptureBorderState.Unconfirmed, state);
        Check.Equal("boom", status);
    }

    [UnitTest]
    public static void Without_the_access_class_a_working_set_is_Unconfirmed()
    {
        // A false second argument means the access class is missing, and the reported status is
        // then a fixed text naming that class.
        var (state, status) = MonitorCapture.DecideBorder(true, false, null, null);
        Check.Equal(CaptureBorderState.Unconfirmed, state);
        Check.Equal("GraphicsCaptureAccess unavailable", status);
    }

    [UnitTest]
    public static void A_failed_set_is_SetFailed_with_the_message_whatever_the_unknown_access()
    {
        // Unlike a denial, a "Timeout" status loses to the exception, whose message becomes the
        // status.
        var (state, status) = MonitorCapture.DecideBorder(true, true, "Timeout",
            new InvalidOperationException("boom"));
        Check.Equal(CaptureBorderState.SetFailed, state);
        Check.Equal("boom", status);
    }

    [UnitTest]
    public static void Allowed_access_and_a_failed_set_is_SetFailed_with_the_message()
    {
        var (state, status) = MonitorCapture.DecideBorder(true, true, "Allowed",
            new InvalidOperationException("boom"));
        Check.Equal(CaptureBorderState.SetFailed, state);
        Check.Equal("boom", status);
    }

    [UnitTest]
    public static void An_absent_property_wins_over_an_Allowed_access()
    {
        var (state, _) = MonitorCapture.DecideBorder(false, true, "Allowed", null);
        Check.Equal(CaptureBorderState.UnsupportedOs, state);
    }

    [UnitTest]
    public static void A_present_access_type_with_no_status_and_a_working_set_is_Unconfirmed()
    {
        // A null status with the access class present is reported as "Unknown", not as null.
        var (state, status) = MonitorCapture.DecideBorder(true, true, null, null);
        Check.Equal(CaptureBorderState.Unconfirmed, state);
        Check.Equal("Unknown", status);
    }

    [UnitTest]
    public static void The_border_toast_shows_once_per_run_until_dismissed_and_never_for_Hidden_or_Unconfirmed()
    {
        foreach (var state in new[]
        {
            CaptureBorderState.Hidden, CaptureBorderState.Unconfirmed, CaptureBorderState.Denied,
            CaptureBorderState.UnsupportedOs, CaptureBorderState.SetFailed,
        })
        {
            // Only Denied, UnsupportedOs and SetFailed may notify, and only when the toast is
            // neither already shown this run nor dismissed; the nested loops cover all 20
            // combinations (5 states × 2 × 2).
            var shows = state is not (CaptureBorderState.Hidden or CaptureBorderState.Unconfirmed);
            foreach (var shown in new[] { false, true })
            {
                foreach (var dismissed in new[] { false, true })
                {
                    Check.Equal(shows && !shown && !dismissed,
                        AppController.ShouldNotify(state, shown, dismissed));
                }
            }
        }
    }

    [UnitTest]
    public static void The_border_notice_flag_defaults_off_and_survives_a_save()
    {
        using var home = new TempDir();
        // Pointing Settings at a fresh temporary directory keeps Load and Save off the real
        // settings and makes the first Load start from defaults.
        Settings.DirOverride = home.Path;

        var settings = Settings.Load();
        Check.False(settings.CaptureBorderNoticeDismissed);

        settings.CaptureBorderNoticeDismissed = true;
        settings.Save();

        // Reloading from disk, instead of reading the same object, proves that Save actually wrote
        // the flag.
        Check.True(Settings.Load().CaptureBorderNoticeDismissed);
    }
}
