using Clink.Services;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace Clink.Tests;

/// <summary>
/// The rules of quiet mode: flag parsing, the off-screen placement, the
/// window filter, the overlay scope and the foreground guard. None of this
/// touches a real window.
/// </summary>
internal static class QuietModeTests
{
	// Handles standing for "a window of ours", "a window of another
	// process" and the capture overlay. They are never dereferenced.
	private const nint Other = 0x1111;
	private const nint Other2 = 0x2222;
	private const nint Main = 0x3333;
	private const nint Overlay = 0x4444;
	private const nint Tray = 0x5555;

	/// <summary>
	/// This builds a --dev run rooted in the temporary folder, followed by any extra switches.
	/// </summary>
	private static DevOptions Dev(TempDir dir, params string[] more)
		=> DevOptions.Parse([.. new[] { "--dev", dir.Path }.Concat(more)]);

	[UnitTest]
	public static void Dev_quiet_without_dev_is_an_error_and_on_with_it()
	{
		using var dir = new TempDir();

		// A quiet run is a dev run that stays indoors: never a normal
		// start with the switch ignored.
		Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev-quiet"]), "--dev-quiet alone is an error, never a normal start");
		Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev-quiet-record"]), "so is --dev-quiet-record alone");
		Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev-quiet", "--dev-quiet-record"]));
		Check.Throws<ArgumentException>(() => DevOptions.Parse(["--DEV-QUIET", "--show"]), "case does not matter");

		var plain = Dev(dir);
		Check.False(plain.Quiet, "plain --dev is not quiet");
		Check.False(plain.QuietRecord);

		var quiet = Dev(dir, "--dev-quiet");
		Check.True(quiet.Quiet, "--dev --dev-quiet");
		Check.False(quiet.QuietRecord, "quiet does not record unless asked");

		Check.True(DevOptions.Parse(["--dev-quiet", "--dev", dir.Path]).Quiet, "the order does not matter");

		var both = Dev(dir, "--dev-quiet", "--dev-quiet-record");
		Check.True(both.Quiet && both.QuietRecord, "--dev-quiet-record");

		// A typo in the dev group is still rejected, and a longer switch is
		// not read as this one with its end cut off.
		Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", dir.Path, "--dev-quiett"]));
		// A single dash is not the switch, so it is rejected as unknown.
		Check.Throws<ArgumentException>(() => DevOptions.Parse(["--dev", dir.Path, "-dev-quiet"]));
	}

	[UnitTest]
	public static void A_restart_keeps_the_quiet_switches_and_the_command_line_helper_drops_them()
	{
		// The effective switches, in a fixed order.
		var all = DevOptions.Switches(@"C:\d", false, false, false, null, true, true);
		Check.Equal<string[]>(["--dev", @"C:\d", "--dev-quiet", "--dev-quiet-record"], [.. all]);
		Check.Equal<string[]>(["--dev", @"C:\d"], [.. DevOptions.Switches(@"C:\d", false, false, false, null, false, false)], "nothing quiet unless asked");

		// WithoutSwitches drops them from a command line.
		Check.Equal<string[]>(["--show"], [.. DevOptions.WithoutSwitches(["--dev", @"C:\d", "--dev-quiet", "--show", "--dev-quiet-record"])]);
	}

	[UnitTest]
	public static void Quiet_is_false_for_a_normal_run_and_for_a_plain_dev_run()
	{
		// The pure decision: a quiet run is a dev run that asked to be quiet.
		Check.False(QuietMode.IsQuiet(false, false), "normal run");
		Check.False(QuietMode.IsQuiet(false, true), "--dev-quiet without --dev");
		Check.False(QuietMode.IsQuiet(true, false), "plain --dev");
		Check.True(QuietMode.IsQuiet(true, true), "--dev --dev-quiet");

		// And the state. A test process has no instance suffix at all.
		Check.False(AppController.IsQuiet, "a test process is not quiet");
		Check.False(QuietMode.Active);

		AppController.DevQuiet = true;
		// IsQuiet also needs an instance suffix, which is what a --dev run sets.
		Check.False(AppController.IsQuiet, "the flag alone, with no --dev, does nothing");
		AppController.InstanceSuffix = ".dev.test";
		Check.True(AppController.IsQuiet, "--dev and --dev-quiet");

		AppController.DevQuiet = false;
		Check.False(AppController.IsQuiet, "plain --dev");
	}

	[UnitTest]
	public static void A_quiet_instance_starts_paused_unless_it_is_asked_to_record_quietly()
	{
		// The pure decision: paused unless quiet recording was asked for.
		Check.False(QuietMode.StartsPaused(false, false, false, false), "a normal run records");
		Check.False(QuietMode.StartsPaused(false, true, true, true), "a normal run records whatever else is set");
		Check.True(QuietMode.StartsPaused(true, false, false, false), "plain --dev is paused");
		Check.False(QuietMode.StartsPaused(true, true, false, false), "--dev-record records");
		Check.True(QuietMode.StartsPaused(true, false, true, false), "--dev-quiet is paused");

		// --dev-quiet together with --dev-record stays paused: only
		// --dev-quiet-record records quietly.
		Check.True(QuietMode.StartsPaused(true, true, true, false), "--dev-quiet is paused even with --dev-record: no capture border on the user's screen");
		Check.False(QuietMode.StartsPaused(true, false, true, true), "--dev-quiet-record records");
		// The record flag counts only when quiet is on too.
		Check.True(QuietMode.StartsPaused(true, false, false, true), "--dev-quiet-record without --dev-quiet changes nothing: still paused");

		AppController.InstanceSuffix = ".dev.test";
		AppController.DevQuiet = true;
		Check.True(AppController.StartsPaused);
		AppController.DevQuietRecord = true;
		// This is the state behind the pure decision, and it gives the same answer.
		Check.False(AppController.StartsPaused);
	}

	[UnitTest]
	public static void A_quiet_window_is_placed_right_of_every_monitor_at_its_size()
	{
		var size = new Size(1100, 800);
		var one = new Rect(0, 0, 1920, 1080);
		const double by = 200;

		// With normal scaling the virtual screen is the one monitor.
		var origin = QuietPlacement.OffScreen(one, size, by);
		Check.Equal<double>(1920 + by, origin.X);
		Check.Equal<double>(0, origin.Y);
		Check.True(QuietPlacement.IsOffScreen(one, new Rect(origin, size)));

		// A second monitor left of it and higher up: at the top of the
		// virtual screen.
		var virtualLeft = new Rect(-2560, -200, 4480, 1440);
		origin = QuietPlacement.OffScreen(virtualLeft, size, by);
		Check.Equal<double>(1920 + by, origin.X);
		// Y is the top of the virtual screen, -200, not the primary monitor's 0, so the window
		// also stays clear of the higher monitor.
		Check.Equal<double>(-200, origin.Y);
		Check.True(QuietPlacement.IsOffScreen(virtualLeft, new Rect(origin, size)));

		// Primary on the right: the virtual screen does not start at 0.
		var primaryRight = new Rect(-5000, -3000, 3000, 2000);
		origin = QuietPlacement.OffScreen(primaryRight, size, by);
		// The virtual screen ends at -5000 + 3000 = -2000, so the window starts at -1800.
		Check.Equal<double>(-5000 + 3000 + by, origin.X);
		Check.Equal<double>(-3000, origin.Y);
		Check.True(QuietPlacement.IsOffScreen(primaryRight, new Rect(origin, size)));

		// A virtual screen reaching above the primary monitor: still off screen.
		var shorter = new Rect(0, -1080, 1920, 2160);
		origin = QuietPlacement.OffScreen(shorter, size, by);
		Check.True(QuietPlacement.IsOffScreen(shorter, new Rect(origin, size)));

		Check.Equal<double>(1920 + 50, QuietPlacement.OffScreen(one, size, 50).X);
		// A negative margin is treated as zero, so the window starts right at the edge.
		Check.Equal<double>(1920, QuietPlacement.OffScreen(one, size, -400).X, "a negative margin would put the window back on screen");
	}

	[UnitTest]
	public static void Off_screen_means_touching_no_part_of_the_virtual_screen()
	{
		var virtualScreen = new Rect(-1920, 0, 3840, 1080);
		Check.False(QuietPlacement.IsOffScreen(virtualScreen, new Rect(100, 100, 50, 50)), "inside");
		Check.False(QuietPlacement.IsOffScreen(virtualScreen, new Rect(1900, 1000, 500, 500)), "sticking out at the corner");
		Check.False(QuietPlacement.IsOffScreen(virtualScreen, new Rect(-2000, 10, 200, 200)), "sticking out on the left");
		// 1921 is beyond -1920 + 3840 = 1920, the right edge, so this rectangle touches no part of
		// the virtual screen.
		Check.True(QuietPlacement.IsOffScreen(virtualScreen, new Rect(1921, 0, 500, 500)), "just beyond the right edge");
		Check.True(QuietPlacement.IsOffScreen(virtualScreen, new Rect(-4000, 0, 500, 500)), "beyond the left edge");
	}

	[UnitTest]
	public static void A_concealed_window_keeps_one_pixel_column_over_the_right_most_monitor()
	{
		var size = new Size(470, 780);
		var one = new Rect(0, 0, 1920, 1080);

		// A single monitor: one pixel column at its right edge, at its top.
		var origin = QuietPlacement.Sliver([one], size)!.Value;
		// The window starts one pixel left of the monitor's right edge at 1920, so exactly one
		// column, x 1919, stays on screen.
		Check.Equal<double>(1920 - 1, origin.X);
		Check.Equal<double>(0, origin.Y);
		var covered = Rect.Intersect(new Rect(origin, size), one);
		Check.Equal<double>(1, covered.Width, "exactly one pixel column on the monitor");

		// Right of two monitors, which do not end at the same x: still one
		// pixel in the right monitor, not wedged between them.
		var right = new Rect(2560, -200, 1080, 1920);
		var monitors = new[] { new Rect(-1920, -1080, 1920, 1080), new Rect(0, 0, 2560, 1440), right };
		origin = QuietPlacement.Sliver(monitors, size)!.Value;
		// The right-most edge is 2560 + 1080 = 3640, so the window starts at x 3639.
		Check.Equal<double>(right.Right - 1, origin.X);
		Check.Equal<double>(-200, origin.Y, "at the top of that monitor, so the pixel is on it and not in the gap beside a shorter neighbour");
		Check.Equal<double>(1, Rect.Intersect(new Rect(origin, size), right).Width);
		Check.True(Rect.Intersect(new Rect(origin, size), monitors[1]).IsEmpty, "and on no other monitor");

		// Negative coordinates: the pixel column still goes on the right-most
		// edge, at the top of that monitor.
		origin = QuietPlacement.Sliver([new Rect(-3000, -500, 1000, 800), new Rect(-2000, -300, 1500, 900)], size)!.Value;
		// The right-most edge is -2000 + 1500 = -500, which is the second monitor, so the window
		// starts at -501 and at that monitor's top, -300.
		Check.Equal<double>(-500 - 1, origin.X);
		Check.Equal<double>(-300, origin.Y);

		// No monitors at all.
		Check.True(QuietPlacement.Sliver([], size) is null, "no monitor");
		// A monitor of zero size covers nothing, so it gives no edge to place the column on.
		Check.True(QuietPlacement.Sliver([new Rect(0, 0, 0, 0)], size) is null, "an empty rectangle is no monitor");
	}

	/// <summary>
	/// Our window, bare: no popup and no caption style, like the main
	/// window - so the rule cannot be the popup bit alone.
	/// </summary>
	private const uint OurWindow = 0x020F0000u;
	/// <summary>
	/// WPF's HwndWrapper class name. The rule matches on its prefix, with the case as written.
	/// </summary>
	private const string OurClass = "HwndWrapper[Clink;;e26b1e74-312e-4876-8b99-6c0ace406670]";

	[UnitTest]
	public static void A_window_is_the_applications_by_its_class_alone_whatever_its_style()
	{
		const bool noOverlay = false;
		const string noTitle = null;

		// All of these are caught by the class alone, whatever the style is.
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, OurWindow, 0, OurClass, "Clink TEST (dev1)", noOverlay), "the main window is marked although it has no popup or caption style");
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, 0, 0, OurClass, noTitle, noOverlay), "a style of 0 does not matter either");

		// Popups, tooltips and message boxes carry no title of our own but
		// are the application's all the same.
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, 0x80000000u, 0, OurClass, "", noOverlay), "a WPF popup (ComboBox dropdown, tooltip)");
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, 0xCF0000u, 0, OurClass, "Hidden Window", noOverlay), "WPF's hidden owner window");
		// 32770 is the dialog class given as an atom, so the class name is null. The atom alone
		// marks the window as ours.
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, 0x94C80000u, 32770, null, "Clink", noOverlay), "a message box (the dialog class as an atom)");
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, 0, 0, "#32770", "Select a folder", noOverlay), "a dialog by name");

		// Children and message-only windows belong to no visible thing.
		Check.Equal(QuietWindowKind.NotTopLevel, QuietWindows.Classify(false, 0x50000000u, 0, OurClass, noTitle, noOverlay), "a child window");
		Check.Equal(QuietWindowKind.NotTopLevel, QuietWindows.Classify(true, 0, 0, OurClass, noTitle, noOverlay), "a message-only window");

		// The capture overlay is told by the flag, never by its title.
		Check.Equal(QuietWindowKind.Overlay, QuietWindows.Classify(false, 0x80000000u, 0, OurClass, "Bildschirmfoto", true), "the capture overlay is exempt, whatever its (translated) title");
		Check.Equal(QuietWindowKind.Ours, QuietWindows.Classify(false, 0x80000000u, 0, OurClass, "Clink screenshot", noOverlay), "a window is not an overlay because of its title");

		// Everything else is foreign, including helper windows in our class.
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0, 0, "WindowsForms10.Window.0.app.0.5c39d4_r3_ad1", "", noOverlay), "the tray icon's WinForms window");
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0x88000000u, 0, "CicMarshalWndClass", "CicMarshalWnd", noOverlay), "a text-services window");
		// 32768 is the menu atom, and it is not treated as ours.
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0x80000000u, 32768, null, noTitle, noOverlay), "a native menu (#32768, an atom)");
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0x80000000u, 0, "hwndwrapper[x]", noTitle, noOverlay), "the class prefix is case-sensitive, as Windows spells it");
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0x80000000u, 0, null, noTitle, noOverlay), "no class at all");
		// These WPF helper windows share our class, and only their titles tell them apart from
		// ours.
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0, 0, OurClass, "SystemResourceNotifyWindow", noOverlay), "WPF's system-resource helper window");
		Check.Equal(QuietWindowKind.Foreign, QuietWindows.Classify(false, 0, 0, OurClass, "MediaContextNotificationWindow", noOverlay), "WPF's media-context helper window");
	}

	[UnitTest]
	public static void The_overlay_scope_always_returns_to_depth_zero()
	{
		// The exemption the overlay uses for its own screenshot: a scope, and
		// the depth is counted, so a scope opened inside another does not
		// close the outer one, and the count never goes below zero.
		Check.False(QuietMode.IsCreatingOverlay, "no scope at the start");

		using (QuietMode.CreatingOverlay()) {
			Check.True(QuietMode.IsCreatingOverlay);
			using (QuietMode.CreatingOverlay())
				Check.True(QuietMode.IsCreatingOverlay, "nested");
			Check.True(QuietMode.IsCreatingOverlay, "the outer scope is still open after the inner one");
		}
		Check.False(QuietMode.IsCreatingOverlay, "nested scopes unwind to 0");

		// A second Dispose of one scope does not close another's.
		var one = QuietMode.CreatingOverlay();
		var two = QuietMode.CreatingOverlay();
		one.Dispose();
		one.Dispose();
		// Each scope counts down at most once, so the second Dispose of one leaves two's depth in
		// place.
		Check.True(QuietMode.IsCreatingOverlay, "a second Dispose of one scope does not take another's depth");
		two.Dispose();
		Check.False(QuietMode.IsCreatingOverlay, "a repeated Dispose leaves the depth at 0, not negative");

		// An exception inside the using still closes the scope.
		try {
			using (QuietMode.CreatingOverlay())
				throw new InvalidOperationException("boom");
		}
		catch (InvalidOperationException) {
			// expected
		}
		// The scope is left by an exception, and the depth is still back to zero.
		Check.False(QuietMode.IsCreatingOverlay, "an exception inside the using still closes the scope");

		// And the depth still reads 0 afterwards: open and close once more.
		var again = QuietMode.CreatingOverlay();
		again.Dispose();
		// A repeated Dispose of a scope that is already closed must not push the depth below zero.
		again.Dispose();
		Check.False(QuietMode.IsCreatingOverlay, "never negative: a later scope still opens and closes cleanly");

		using (QuietMode.CreatingOverlay())
			Check.True(QuietMode.IsCreatingOverlay);
		Check.False(QuietMode.IsCreatingOverlay);
	}

	[UnitTest]
	public static void The_foreground_is_only_given_back_while_the_hidden_window_still_holds_it()
	{
		var guard = new QuietForegroundGuard();
		// This remembers Other so that the checks below have a window to restore.
		guard.OnForeground(Other, false, false, false, _ => true, Other, 0);

		// The guard acts only if the hidden window is still in front.
		Check.Equal(QuietForegroundAction.Stale, guard.OnForeground(Main, true, false, true, _ => true, Other2, 10).Item1, "the user has moved on since: nothing is done");
		Check.Equal(QuietForegroundAction.Restore, guard.OnForeground(Main, true, false, true, _ => true, Main, 20).Item1, "still the foreground: given back");
		// Handle 0 means no window has the foreground, so there is nothing to hand back and the
		// guard does nothing.
		Check.Equal(QuietForegroundAction.Stale, guard.OnForeground(Main, true, false, true, _ => true, 0, 30).Item1, "no foreground at all");
	}

	[UnitTest]
	public static void A_restore_target_is_an_existing_visible_uncloaked_window_of_another_process_minimized_or_not()
	{
		Check.True(QuietWindows.IsUsableTarget(true, true, false, false), "a normal window (a minimized one is visible too)");
		Check.False(QuietWindows.IsUsableTarget(false, true, false, false), "gone");
		Check.False(QuietWindows.IsUsableTarget(true, false, false, false), "not visible");
		Check.False(QuietWindows.IsUsableTarget(true, true, true, false), "cloaked");
		Check.False(QuietWindows.IsUsableTarget(true, true, false, true), "ours");
	}

	[UnitTest]
	public static void The_foreground_goes_back_to_the_last_window_of_another_process()
	{
		var guard = new QuietForegroundGuard();
		Func<nint, bool> usable = _ => true;

		Check.Equal(QuietForegroundAction.None, guard.OnForeground(0, false, false, false, usable, 0, 0).Item1, "no window");
		Check.Equal(QuietForegroundAction.Remembered, guard.OnForeground(Other, false, false, false, usable, Other, 0).Item1);
		Check.Equal<nint>(Other, guard.LastOther);
		Check.Equal(QuietForegroundAction.Remembered, guard.OnForeground(Other2, false, false, false, usable, Other2, 10).Item1);
		Check.Equal<nint>(Other2, guard.LastOther, "the latest one is remembered");

		// The third argument is true because the main window is hidden. The guard hands back
		// Other2, the latest window remembered.
		var (action, target) = guard.OnForeground(Main, true, false, true, usable, Main, 20);
		Check.Equal(QuietForegroundAction.Restore, action, "a hidden window of ours took the foreground");
		Check.Equal<nint>(Other2, target);
		Check.Equal<nint>(Other2, guard.LastOther, "a window of ours is never remembered");

		// The overlay flag is checked first, so the overlay keeps the foreground even though it is
		// a window of ours.
		Check.Equal(QuietForegroundAction.Exempt, guard.OnForeground(Overlay, true, true, false, usable, Overlay, 30).Item1, "the capture overlay");
		// The Tray window is ours but not hidden, so it may keep the foreground, and it is not
		// remembered either.
		Check.Equal(QuietForegroundAction.None, guard.OnForeground(Tray, true, false, false, usable, Tray, 40).Item1, "a visible window of ours");
		Check.Equal<nint>(Other2, guard.LastOther);
	}

	[UnitTest]
	public static void The_foreground_is_not_given_to_a_window_that_has_gone_and_never_fought_over()
	{
		var guard = new QuietForegroundGuard();
		Check.Equal(QuietForegroundAction.NothingToRestore, guard.OnForeground(Main, true, false, true, _ => true, Main, 0).Item1, "nothing remembered yet");

		guard.OnForeground(Other, false, false, false, _ => true, Other, 0);
		// The predicate reports Other as unusable here, so the remembered handle is dropped
		// instead of being restored.
		Check.Equal(QuietForegroundAction.NothingToRestore, guard.OnForeground(Main, true, false, true, handle => handle != Other, Main, 10).Item1, "the remembered window has gone (or its handle is ours now)");
		Check.Equal<nint>(0, guard.LastOther, "a dead handle is forgotten");
		Check.Equal(QuietForegroundAction.NothingToRestore, guard.OnForeground(Main, true, false, true, _ => true, Main, 20).Item1, "and not used later");

		// At most five restores in a second.
		guard.OnForeground(Other, false, false, false, _ => true, Other, 1000);
		for (var i = 0; i < 5; i++)
			Check.Equal(QuietForegroundAction.Restore, guard.OnForeground(Main, true, false, true, _ => true, Main, 1000 + i).Item1, "restore " + i);
		// Five restores at 1000 to 1004 fill the budget, and 1100 is still inside that second, so
		// a sixth is refused.
		Check.Equal(QuietForegroundAction.Throttled, guard.OnForeground(Main, true, false, true, _ => true, Main, 1100).Item1, "one too many in a second");
		// At 2000 a full second has passed since the first of those five restores, so the budget
		// is free again.
		Check.Equal(QuietForegroundAction.Restore, guard.OnForeground(Main, true, false, true, _ => true, Main, 2000).Item1, "again once the second has passed");

		guard.Reset();
		Check.Equal<nint>(0, guard.LastOther);
	}
}
