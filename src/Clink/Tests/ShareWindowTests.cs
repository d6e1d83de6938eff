using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using Clink.Engine;
using Clink.Services;
using Clink.UI;
using Localization = Clink.Services.Localization;

namespace Clink.Tests;

/// <summary>
/// The clip sharing window's smaller copy section: the panel's text, buttons and bar, the ask it makes when it
/// opens and again when the plan changes, Make smaller copy, a copy that keeps running when a window closes or
/// opens next to one under way, Cancel, the Sharing card's plan settings, and the multi-file window's count of
/// the files that are over the plan. The encoder, the game probe and the cache folder are fakes in a throwaway
/// folder.
/// </summary>
internal static class ShareWindowTests
{
	/// <summary>
	/// The card joins its parts with this separator, e.g. "46 MB · 0:45".
	/// </summary>
	private const string Dot = " · ";// The card's separator.

	private static ShareFitTarget Free => ShareFitModel.ForPlan("free");
	/// <summary>
	/// The Over text for the 46 MB clips used throughout, under the 20 MB free plan.
	/// </summary>
	private static string OverText => ShareFitModel.OverText(Free, 46_000_000);

	/// <summary>
	/// Every wait is bounded at 10 s; the message thread keeps running while the test waits.
	/// </summary>
	private static void Pump(Func<bool> done, string what) => ScreenshotUploadTests.Pump(done, what, 10000);
	private static bool Shown(UIElement e) => e.Visibility == Visibility.Visible;

	/// <summary>Which of the panel's buttons are showing, in order: "make,cancel,original", empty = none.</summary>
	private static string Buttons(ShareWindow w) => string.Join(",", new (Button Button, string Name)[]
	{
		(w.MakeCopyButton, "make"), (w.CancelCopyButton, "cancel"), (w.UseOriginalButton, "original")
	}.Where(b => Shown(b.Button)).Select(b => b.Name));

	/// <summary>A rig whose fake probes every clip as a 45 s 1080p60 h264 clip and whose transcode comes out at
	/// 18 MB and 45 s.</summary>
	private static ShareCopyJobTests.Rig NewRig(Func<bool>? elevated = null)
	{
		// The 18 MB result fits under the 20 MB free budget, so by default a copy succeeds and is
		// labelled 720p60.
		var rig = new ShareCopyJobTests.Rig(elevated)
		{
			Fake = { ProbeFor = p => new ShareProbeResult(45, "h264", 1920, 1080, 60, 1, 1), TranscodeSize = h => 18_000_000, OutSeconds = 45 }
		};
		return rig;
	}

	/// <summary>Opens the window on a clip and makes the first ask, as RefreshFit does when the window opens.</summary>
	private static ShareWindow Open(ClipEntry clip)
	{
		var w = new ShareWindow(clip);
		// settingChanged: true is what the window's own first look passes.
		w.RefreshFit(settingChanged: true);
		return w;
	}

	/// <summary>Lets the message thread run for a while.</summary>
	private static void Settled(int ms)
	{
		var sw = System.Diagnostics.Stopwatch.StartNew();
		Pump(() => sw.ElapsedMilliseconds >= ms, "a pause");
	}

	/// <summary>The cache key for a clip's copy under the free plan.</summary>
	private static string KeyOf(ClipEntry c) => ShareCache.KeyFor(c.Path, ShareFitModel.ForPlan("free").LimitBytes,
		"h264", "fit-v1");

	/// <summary>
	/// The finished copy keeps the original's file name under the key's folder.
	/// </summary>
	private static string FinalOf(ShareCopyJobTests.Rig rig, ClipEntry c) => rig.Cache.PathFor(KeyOf(c), Path.GetFileName(c.Path));
	/// <summary>
	/// The part path is where the copy is written while the encode runs.
	/// </summary>
	private static string PartOf(ShareCopyJobTests.Rig rig, ClipEntry c) => rig.Cache.PartPathFor(KeyOf(c), Path.GetFileName(c.Path));

	/// <summary>Waits until the window has settled on a look for its copy, bounded by the harness.</summary>
	private static void Settle(ShareWindow w) => Pump(() => w.FitIdle, "the window's look for a copy");

	// ---------------------------------------------------------------- the panel through a copy

	[UnitTest]
	public static void The_panel_walks_through_over_preparing_working_waiting_and_done_and_the_card_follows_the_copy()
	{
		using var rig = NewRig();
		var gate = new TaskCompletionSource();
		// The first copy runs in the gate, so the second can be asked while it is still being made.
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var a = rig.Clip("big.mp4", 46_000_000, 45); // Over the 20 MB plan.
		var b = rig.Clip("other.mp4", 47_000_000, 45);

		// The window opens on the clip that does not fit: its look comes from the ask the window made itself,
		// and nothing is copied without being asked.
		var w = new ShareWindow(a);
		Check.Equal(Visibility.Collapsed, w.FitPanel.Visibility, "nothing before the first look");
		w.RefreshFit(settingChanged: true);
		Settle(w);
		Check.Equal(ShareFitStateKind.Over, w.FitKind);
		Check.Equal(Visibility.Visible, w.FitPanel.Visibility);
		Check.Equal(OverText, w.FitText.Text);
		Check.Equal("make", Buttons(w));
		Check.Equal(ShareFitModel.MakeCopyText(Free), (string)w.MakeCopyButton.Content);
		Check.False(Shown(w.FitProgress), "no bar");
		Check.Equal(a.Path, w.SharePath);
		Check.Equal(0, rig.Fake.Probes + rig.Fake.Transcodes, "nothing started on its own");
		// The card reads the original: the size and the length, nothing about any copy.
		Check.Equal($"46 MB{Dot}0:45", w.MetaText.Text);

		// Press Make smaller copy: Preparing at once, then the copy's own progress, then Done, and the card
		// reads the copy that is being shared.
		w.MakeCopy();
		Check.Equal(ShareFitStateKind.Preparing, w.FitKind);
		Check.Equal(ShareFitModel.PreparingText, w.FitText.Text);
		Check.Equal("cancel", Buttons(w));
		Check.True(Shown(w.FitProgress) && w.FitProgress.IsIndeterminate, "a busy bar");
		// The fake reports 0.5 once its transcode starts, then holds in the gate, so 50% is a
		// stable point to wait on.
		Pump(() => w.FitText.Text.EndsWith("... 50%"), "the copy to be at 50%");
		Check.Equal(ShareFitStateKind.Working, w.FitKind);
		Check.True(w.FitText.Text.StartsWith("Making a 20 MB copy for Discord: 720p60 at 3."), w.FitText.Text);
		// The bitrate figure: cultures differ in the decimal mark, so the figure is not a literal here.
		Check.Contains(w.FitText.Text, " Mbps... 50%");
		Check.Equal("cancel", Buttons(w));
		Check.True(Shown(w.FitProgress) && !w.FitProgress.IsIndeterminate, "a determinate bar");
		// The bar runs from 0 to 1, not 0 to 100.
		Check.Near(0.5, w.FitProgress.Value, 1e-9);
		Check.Equal("Smaller copy progress", AutomationProperties.GetName(w.FitProgress), "a fixed name: the bar reports its own value");
		Check.Equal(a.Path, w.SharePath, "still the original");

		// A second window on another clip asks while the first job holds the slot: it waits.
		var w2 = Open(b);
		Settle(w2);
		w2.MakeCopy();
		Pump(() => w2.FitKind == ShareFitStateKind.Waiting, "the second copy to wait");
		Check.Equal(ShareFitModel.WaitingText, w2.FitText.Text);
		Check.Equal("cancel", Buttons(w2));
		Check.True(w2.FitProgress.IsIndeterminate);

		// Opening the gate ends the first copy; the second then gets the slot, and its own Hold
		// awaits the same finished gate.
		gate.SetResult();
		Pump(() => w.FitKind == ShareFitStateKind.Done && w2.FitKind == ShareFitStateKind.Done, "both copies");

		// Done on the window that made the copy: the card is the copy, the button that gets to the original is,
		// and the window shares the copy.
		string label = 18.0.ToString("0.0", Localization.L.FormatCulture) + $" MB{Dot}0:45{Dot}720p60";
		Check.Equal(label, w.FitText.Text);
		Check.Equal(label, w.MetaText.Text, "the card describes the file that is shared");
		Check.Equal("original", Buttons(w));
		Check.False(Shown(w.FitProgress));
		Check.NotEqual(a.Path, w.SharePath);
		Check.Equal(FinalOf(rig, a), w.SharePath);
		Check.True(w.SharePath.EndsWith("big.mp4", StringComparison.OrdinalIgnoreCase), "the original name");
		// A drag carries the shared path, which is now the copy, as a one-file FileDrop.
		Check.Equal(new[] { w.SharePath }, ShareWindow.FileData(w.SharePath).GetData(DataFormats.FileDrop) as string[], "what a drag carries");
		// Entry keeps the original, so library actions still act on the clip and not on the cache.
		Check.Equal(a.Path, w.Entry.Path, "Open folder shows the original");
		Check.Equal(ShareFitModel.UseOriginalText, (string)w.UseOriginalButton.Content);
		Check.Equal("Use the original clip", AutomationProperties.GetName(w.UseOriginalButton));
		// The cache mark keeps the copy from being cleaned up while a window is sharing it.
		Check.True(rig.Cache.IsInUse(KeyOf(a)), "the copy is in use while the window shows it");

		// Use the original clip puts everything back: the original is shared, the button asks again.
		w.UseOriginal();
		Check.Equal(a.Path, w.SharePath);
		Check.Equal(ShareFitStateKind.Over, w.FitKind);
		Check.Equal("make", Buttons(w));
		Check.Equal($"46 MB{Dot}0:45", w.MetaText.Text);
		Check.False(rig.Cache.IsInUse(KeyOf(a)), "the window let go of the copy");

		// And it can be made again, from the cache: the look comes back from the ask and Make smaller copy
		// answers with no new copy.
		w.RefreshFit(settingChanged: true);
		Settle(w);
		Check.Equal(ShareFitStateKind.Over, w.FitKind);
		Check.Equal(a.Path, w.SharePath);
		// The count is taken here so that only transcodes started by the next click are compared.
		int transcodesBefore = rig.Fake.Transcodes;
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the copy again");
		Check.Equal(transcodesBefore, rig.Fake.Transcodes, "the copy was in the cache: nothing made again");
		Check.Equal(FinalOf(rig, a), w.SharePath);
	}

	[UnitTest]
	public static void A_clip_that_fits_the_plan_shows_no_panel_and_a_changed_plan_is_looked_at_again()
	{
		using var rig = NewRig();
		// A 15 MB clip fits the 20 MB plan: the panel is collapsed.
		var small = Open(rig.Clip("small.mp4", 15_000_000, 20));
		Settle(small);
		Check.Equal(ShareFitStateKind.Fits, small.FitKind);
		Check.Equal(Visibility.Collapsed, small.FitPanel.Visibility);
		Check.Equal("", Buttons(small));
		// The window decides on the file size alone: only a clip over the limit gets probed.
		Check.Equal(0, rig.Fake.Probes, "a clip under the limit is never looked at");

		// Nitro Basic's 50 MB fits a 46 MB clip.
		var big = rig.Clip("big.mp4", 46_000_000, 45);
		rig.S.DiscordPlan = "basic";
		var withNitro = Open(big);
		Settle(withNitro);
		Check.Equal(ShareFitStateKind.Fits, withNitro.FitKind, "46 MB is within Nitro Basic's 50 MB");
		Check.Equal(Visibility.Collapsed, withNitro.FitPanel.Visibility);
		Check.Equal(50_000_000L, withNitro.FitTarget.LimitBytes);

		// Going down to the free plan for the same clip makes it over again; going up to Nitro makes it fit.
		rig.S.DiscordPlan = "free";
		// settingChanged: false is the path a plan change takes in an open window; the first look
		// passes true.
		withNitro.RefreshFit(settingChanged: false);
		Settle(withNitro);
		Check.Equal(ShareFitStateKind.Over, withNitro.FitKind);
		Check.Equal(OverText, withNitro.FitText.Text);
		Check.Equal(20_000_000L, withNitro.FitTarget.LimitBytes);
		rig.S.DiscordPlan = "nitro";
		withNitro.RefreshFit(settingChanged: false);
		// Fits is checked without Settle because a clip under the limit is decided at once, with
		// no background ask.
		Check.Equal(ShareFitStateKind.Fits, withNitro.FitKind);
		Check.Equal("Discord Nitro (1 GB)", withNitro.FitTarget.Label);
		Check.Equal(0, rig.Fake.Transcodes);
	}

	[UnitTest]
	public static void A_plan_change_while_a_copy_is_made_leaves_the_copy_running_and_finds_it_again_when_the_plan_comes_back()
	{
		using var rig = NewRig();
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitText.Text.EndsWith("... 50%"), "the copy under way");

		// The plan goes to Basic while the copy is made: nothing is cancelled, and the window shows that the
		// same clip fits the new plan while the copy keeps running.
		rig.S.DiscordPlan = "basic";
		w.RefreshFit(settingChanged: false);
		// The same at-once Fits: the running copy is neither needed nor cancelled.
		Check.Equal(ShareFitStateKind.Fits, w.FitKind, "the copy is not needed for the 50 MB plan");
		Check.False(rig.Fake.SawCancel, "the window leaving does not cancel it");

		// Back to Discord free: the window joins the copy the job is making instead of starting another.
		rig.S.DiscordPlan = "free";
		w.RefreshFit(settingChanged: false);
		// The window shows the job's current 50% again; a new copy would have started from the
		// beginning.
		Pump(() => w.FitKind == ShareFitStateKind.Working && w.FitText.Text.EndsWith("... 50%"), "the window to join the running copy again");
		gate.SetResult();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the copy");
		// One transcode in all shows the window joined the running job rather than starting
		// another.
		Check.Equal(1, rig.Fake.Transcodes);
		Check.Equal(FinalOf(rig, clip), w.SharePath);
	}

	[UnitTest]
	public static void A_clip_that_cannot_fit_says_how_long_to_trim_it_to_and_the_original_stays_the_one_shared()
	{
		using var rig = NewRig();
		// Too long for one copy at the budget (200 s at 20 MB): the panel says how long to trim it to, and the
		// original stays the one shared.
		rig.Fake.ProbeFor = _ => new ShareProbeResult(200, "h264", 1920, 1080, 60, 1, 1);
		// 3:20 is 200 s; a budget of 20 MB, or 160 megabits, over 200 s leaves 0.8 Mbps for the
		// whole file.
		var clip = rig.Clip("long.mp4", 400_000_000, 200);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.CantFit, "the answer");
		Check.True(w.FitText.Text.StartsWith("A 3:20 clip can't fit in 20 MB. Trim it to about "), w.FitText.Text);
		Check.Equal("", Buttons(w));
		Check.False(Shown(w.FitProgress));
		// CantFit never replaces the shared file: the original stays on the card.
		Check.Equal(clip.Path, w.SharePath);
		Check.Equal(0, rig.Fake.Transcodes);
	}

	[UnitTest]
	public static void A_failed_copy_says_why_names_the_original_and_sends_nothing()
	{
		using var rig = NewRig();
		// No free space on the cache drive: Make smaller copy fails before anything is made; the message says
		// why and names the original's size and the plan.
		rig.App.FreeSpaceProbe = _ => 0;
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Failed, "the failure");
		Check.True(w.FitText.Text.StartsWith("Couldn't make a smaller copy: there is not enough free disk space"), w.FitText.Text);
		Check.True(w.FitText.Text.EndsWith($" The original is 46 MB, over Discord free (20 MB)."), w.FitText.Text);
		// Out of disk space can be cured by another try, so Make is offered again, unlike
		// StayedTooBig.
		Check.Equal("make", Buttons(w), "a failure another try may cure offers the button again");
		Check.Equal(clip.Path, w.SharePath, "the original is not sent on its own: it is only what the card holds");
		Check.Equal(0, rig.Fake.Transcodes);

		// Trying again with the space available works.
		rig.App.FreeSpaceProbe = _ => long.MaxValue;
		w.MakeCopy();
		Check.Equal(ShareFitStateKind.Preparing, w.FitKind, "the click works from Failed");
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the retry");
		Check.Equal(FinalOf(rig, clip), w.SharePath);
		Check.Equal(1, rig.Fake.Transcodes);

		// A clip the decoder cannot read: the reason comes from the job and the original is named the same way.
		// (A fresh clip: the copy above is in the cache now, and Make smaller copy would find it.)
		rig.Fake.OnProbe = _ => throw new ShareTranscodeException(ShareTranscodeFailure.DecoderMissing,
			"Windows has no decoder for this clip", null);
		// The first clip's copy is cached now, so a new path is needed to reach the decoder
		// failure.
		var broken = rig.Clip("hevc.mp4", 46_000_000, 45);
		var w2 = Open(broken);
		Settle(w2);
		w2.MakeCopy();
		Pump(() => w2.FitKind == ShareFitStateKind.Failed, "the second failure");
		Check.Equal("Couldn't make a smaller copy: Windows has no decoder for this clip. The original is 46 MB, over Discord free (20 MB).",
			w2.FitText.Text);
	}

	[UnitTest]
	public static void An_elevated_Clink_shows_the_reason_at_once_and_makes_nothing()
	{
		using var rig = NewRig(elevated: () => true);
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		Check.Equal(ShareFitStateKind.Unavailable, w.FitKind);
		Check.Equal("Smaller copies are not available while Clink runs as administrator. The original is 46 MB, over Discord free (20 MB).",
			w.FitText.Text);
		Check.Equal("", Buttons(w), "nothing to press: the original is shared");
		Check.Equal(clip.Path, w.SharePath);
		Check.Equal(0, rig.Fake.Probes + rig.Fake.Transcodes);
		// Elevation is checked before anything else, so the cache root is never even created.
		Check.False(Directory.Exists(rig.Cache.Root), "and the cache was not touched");
	}

	[UnitTest]
	public static void A_game_in_front_with_copies_during_games_off_shows_the_game_text()
	{
		using var rig = NewRig();
		rig.S.ShareCopiesDuringGames = false;
		// Copies during games are off and a game is in front, so the job refuses instead of
		// encoding.
		rig.App.GameOrFullScreenProbe = () => true;
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Refused, "the refusal");
		Check.Equal(ShareFitModel.GameRefusalText(Free), w.FitText.Text);
		Check.Equal("make", Buttons(w), "the refusal is not a dead end: asking again works once the game is gone");
		Check.Equal(clip.Path, w.SharePath);
		Check.Equal(0, rig.Fake.Transcodes);

		rig.App.GameOrFullScreenProbe = () => false;
		w.MakeCopy();
		Check.Equal(ShareFitStateKind.Preparing, w.FitKind);
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the retry");
		Check.Equal(FinalOf(rig, clip), w.SharePath);
	}

	/// <summary>A game that starts during the wait for the slot: the copy is refused after the wait and can be
	/// asked for again.</summary>
	[UnitTest]
	public static void A_Make_that_waits_for_the_slot_and_meets_a_game_is_refused_and_can_be_asked_again()
	{
		using var rig = NewRig();
		rig.S.ShareCopiesDuringGames = false;
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var a = rig.Clip("first.mp4", 46_000_000, 45);
		var b = rig.Clip("second.mp4", 47_000_000, 45);
		var w1 = Open(a);
		Settle(w1);
		w1.MakeCopy();
		Pump(() => w1.FitText.Text.EndsWith("... 50%"), "the first copy to hold the slot");
		var w2 = Open(b);
		Settle(w2);
		w2.MakeCopy();
		Pump(() => w2.FitKind == ShareFitStateKind.Waiting, "the second to wait");
		rig.App.GameOrFullScreenProbe = () => true;
		// The game check runs after the slot is won, so a game that starts during the wait still
		// refuses the copy.
		gate.SetResult();                       // The first ends, the slot is free, a game is in front of the second copy.
		Pump(() => w2.FitKind == ShareFitStateKind.Refused, "the refusal after the wait");
		Check.Equal("make", Buttons(w2));

		// Close the game's window and ask again: the copy runs.
		rig.App.GameOrFullScreenProbe = () => false;
		w2.MakeCopy();
		Pump(() => w2.FitKind == ShareFitStateKind.Done, "the retry");
	}

	[UnitTest]
	public static void A_copy_that_stayed_too_big_offers_no_button_because_another_try_gives_the_same()
	{
		using var rig = NewRig();
		// The transcode comes out bigger than the budget: the window says the copy stayed too big and offers
		// no button; the original is what is shared.
		rig.Fake.TranscodeSize = _ => 30_000_000;
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Failed, "the failure");
		Check.Contains(w.FitText.Text, "the copy stayed too big");
		Check.Equal("", Buttons(w), "no button: trim the clip instead");
		int transcodes = rig.Fake.Transcodes;
		// StayedTooBig is final for this clip and plan, so the click is answered at once with no
		// new encode.
		w.MakeCopy();                           // Asking anyway gives the same answer at once.
		Check.Equal(ShareFitStateKind.Failed, w.FitKind);
		// An 80 ms pause lets a background transcode start if the second click had started one;
		// the count below shows it did not.
		Settled(80);
		Check.Equal(transcodes, rig.Fake.Transcodes);
		Check.Equal(clip.Path, w.SharePath);
	}

	// ---------------------------------------------------------- the panel's accessible presentation

	[UnitTest]
	public static void The_panel_texts_are_announced_politely_and_the_buttons_and_bar_have_names()
	{
		using var rig = NewRig();
		var w = new ShareWindow(rig.Clip("big.mp4", 46_000_000, 45));
		Check.Equal(AutomationLiveSetting.Polite, AutomationProperties.GetLiveSetting(w.FitText));
		Check.Equal(AutomationLiveSetting.Polite, AutomationProperties.GetLiveSetting(w.StatusText));
		Check.Equal("Smaller copy progress", AutomationProperties.GetName(w.FitProgress));
		Check.Equal("Cancel the smaller copy", AutomationProperties.GetName(w.CancelCopyButton));
		Check.Equal("Use the original clip", AutomationProperties.GetName(w.UseOriginalButton));
		Check.Equal(ShareFitModel.CancelText, (string)w.CancelCopyButton.Content);
	}

	[UnitTest]
	public static void The_panel_and_status_texts_are_announced_when_the_kind_of_state_changes_not_on_every_progress_tick()
	{
		using var rig = NewRig();
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = new ShareWindow(clip);
		Check.Equal(0, w.FitAnnouncements);

		w.RefreshFit(settingChanged: true);     // the ask finds the clip over the plan
		Settle(w);
		Check.Equal(1, w.FitAnnouncements, "Fits -> Over");

		w.MakeCopy();                           // Preparing
		Check.Equal(2, w.FitAnnouncements, "Over -> Preparing");
		Pump(() => w.FitKind == ShareFitStateKind.Working && w.FitText.Text.EndsWith("... 50%"), "the copy under way");
		Check.Equal(3, w.FitAnnouncements, "Preparing -> Working");

		// Progress ticks change the panel's text without changing its kind: each is written, none is announced.
		rig.Fake.LastProgress!.Report(0.6);
		Pump(() => w.FitText.Text.EndsWith("... 60%"), "a progress tick");
		rig.Fake.LastProgress.Report(0.7);
		Pump(() => w.FitText.Text.EndsWith("... 70%"), "another progress tick");
		// Two text changes with the same kind add no announcements: the count is still the three
		// kind changes.
		Check.Equal(3, w.FitAnnouncements, "progress ticks are not announced");

		gate.SetResult();                       // Done
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the copy");
		Check.Equal(4, w.FitAnnouncements, "Working -> Done");

		// The status line is announced when it gets text: here the copy is deleted and the share is checked again.
		int status = w.StatusAnnouncements;
		File.Delete(w.SharePath);
		// SharePathNow checks that the file still exists; if not, it sets the status line and goes
		// back to the original.
		Check.Null(w.SharePathNow());
		Check.Equal(status + 1, w.StatusAnnouncements, "the status line is announced when it gets text");

		// The re-ask started by the lost copy finishes before the rig and its folder are disposed.
		Settle(w);
	}

	[UnitTest]
	public static void The_focus_goes_to_cancel_after_make_and_to_copy_file_after_done_and_the_names_stay_fixed()
	{
		using var rig = NewRig();
		var w = new ShareWindow(rig.Clip("big.mp4", 46_000_000, 45));
		Check.True(w.CancelCopyButton == w.FocusFor(ShareFitStateKind.Preparing, ShareFitState.Preparing), "Make pressed");
		Check.True(w.CancelCopyButton == w.FocusFor(ShareFitStateKind.Working, ShareFitState.Working(0.2, null)));
		Check.True(w.CopyButton == w.FocusFor(ShareFitStateKind.Done, ShareFitState.Over), "Done: Copy file, the primary button");
		Check.True(w.MakeCopyButton == w.FocusFor(ShareFitStateKind.Over, ShareFitState.Over), "Cancel pressed: Make is back");
		// StayedTooBig shows no Make button, so focus goes to the primary button.
		Check.True(w.CopyButton == w.FocusFor(ShareFitStateKind.Failed, ShareFitState.Failed("the copy stayed too big",
			ShareCopyError.StayedTooBig)), "no Make button: Copy file");
		// With Copy file disabled, focus after Done goes to Use the original instead.
		w.CopyButton.IsEnabled = false;
		Check.True(w.UseOriginalButton == w.FocusFor(ShareFitStateKind.Done, ShareFitState.Over), "Copy file is off: Use the original");
	}

	[UnitTest]
	public static void A_smaller_copy_that_was_cleaned_up_says_so_and_the_panel_looks_again()
	{
		using var rig = NewRig();
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the copy");

		// The smaller copy left the folder while the window stayed open: the window goes back to the original,
		// says so, and the panel looks again.
		string copy = w.SharePath;
		Check.Equal(copy, w.SharePathNow(), "while it is there, it is the path");
		File.Delete(copy);
		Check.Null(w.SharePathNow(), "gone: nothing to share");
		Check.Equal("The smaller copy is not there any more. Clink looks again.", w.StatusText.Text);
		Check.Equal(clip.Path, w.SharePath, "the card is the original again");
		Settle(w);
		Check.Equal(ShareFitStateKind.Over, w.FitKind, "looked again: no copy, the button is back");
		Check.Equal("make", Buttons(w));
		Check.False(rig.Cache.IsInUse(KeyOf(clip)), "the lost copy's mark was released");
	}

	[UnitTest]
	public static void A_plan_change_while_the_copy_is_in_use_hands_the_card_back_to_the_original_and_back_again_on_the_tick()
	{
		using var rig = NewRig();
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the copy");
		Check.Equal(FinalOf(rig, clip), w.SharePath);

		// The plan rises while the copy is being shared: on the window's tick the clip fits, so the original is
		// shared again, the card is the original and the copy lets go of its mark.
		rig.S.DiscordPlan = "basic";
		w.OnStateTick();
		Check.Equal(ShareFitStateKind.Fits, w.FitKind, "46 MB fits the 50 MB plan: the copy is not needed");
		Check.Equal(clip.Path, w.SharePath);
		Check.Equal($"46 MB{Dot}0:45", w.MetaText.Text);
		Check.Equal(Visibility.Collapsed, w.FitPanel.Visibility);
		Check.False(rig.Cache.IsInUse(KeyOf(clip)), "the copy is let go of");

		// Back to Discord free: the window asks again on its own, finds the copy and shares it again.
		rig.S.DiscordPlan = "free";
		w.OnStateTick();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the copy to be found again");
		Check.Equal(FinalOf(rig, clip), w.SharePath);
		Check.Equal(1, rig.Fake.Transcodes, "found, not made again");
	}

	/// <summary>The controller's StateChanged reaches an open window, so a plan change shows there without a
	/// click; the window unsubscribes when it closes.</summary>
	[UnitTest]
	public static void The_controllers_tick_reaches_an_open_share_window_and_stops_when_it_closes()
	{
		using var rig = NewRig();
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = new ShareWindow(clip);
		// The check below expects the window to be subscribed once it has a handle; it is never
		// shown.
		new WindowInteropHelper(w).EnsureHandle();
		var field = typeof(AppController).GetField("StateChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
			?? throw new TestFailure("AppController.StateChanged is gone");
		// Only handlers whose target is this window count, so other subscribers to the
		// controller's tick cannot make the check pass.
		bool Subscribed() => ((Action?)field.GetValue(rig.App))?.GetInvocationList().Any(d => ReferenceEquals(d.Target, w)) == true;
		Check.True(Subscribed(), "subscribed to the controller's tick");

		// A plan change, then the controller's tick: the open window looks again and lands on the new plan's
		// ask — Over under the 20 MB free plan, Fits under 1 GB.
		rig.S.DiscordPlan = "free";
		((Action)field.GetValue(rig.App)!)();
		Pump(() => w.FitKind == ShareFitStateKind.Over, "the tick to make the window look at the clip");
		rig.S.DiscordPlan = "nitro";
		((Action)field.GetValue(rig.App)!)();
		// No pump here: a clip under the limit is settled at once, with no probe, so Fits is in
		// place as soon as the tick returns.
		Check.Equal(ShareFitStateKind.Fits, w.FitKind, "a changed plan reaches the open window on the next tick");

		w.Close();
		Check.False(Subscribed(), "and the window lets go of the tick when it closes");
	}

	// ------------------------------------------------- a copy that outlives the window that asked for it

	/// <summary>A window that opens while a copy of its clip is being made shows that copy's progress and then
	/// its Done, without making a copy of its own.</summary>
	[UnitTest]
	public static void A_window_that_opens_while_the_copy_is_being_made_joins_it_without_a_click()
	{
		using var rig = NewRig();
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var clip = rig.Clip("big.mp4", 46_000_000, 45);

		// The job is already running before the window exists, for this clip and the free plan.
		var maker = new ShareCopyJobTests.Sink();
		// The job runs on the thread pool, off the message thread the window will pump.
		var job = Task.Run(() => rig.App.MakeShareCopyAsync(clip, ShareFitModel.ForPlan("free"), maker, default));
		ShareCopyJobTests.Spin(() => maker.Seen.Any(p => p.Fraction >= 0.5), "the copy to be at 50%", 10000);

		var w = Open(clip);
		Pump(() => w.FitKind == ShareFitStateKind.Working && w.FitText.Text.EndsWith("... 50%"), "the window to be told where the job is");
		Check.Equal("cancel", Buttons(w));
		// The one transcode is the job started above; opening the window added none.
		Check.Equal(1, rig.Fake.Transcodes, "opening never starts a copy");

		gate.SetResult();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the window to show the copy");
		// The result is disposable; disposing it releases the job's hold on the copy.
		using var result = ShareCopyJobTests.Wait(job, "the copy");
		Check.Equal(result.Path, w.SharePath);
		Check.Equal(1, rig.Fake.Transcodes);
	}

	/// <summary>Make smaller copy, then close the window while the encode runs: the copy finishes with nobody
	/// listening and is there for the next window to find, without being made again.</summary>
	[UnitTest]
	public static void Closing_the_window_abandons_its_ask_and_the_copy_finishes_in_the_background_and_is_there_next_time()
	{
		using var rig = NewRig();
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitText.Text.EndsWith("... 50%"), "the copy under way");
		// Keys and paths are worked out now, while the window is open, for the checks after it
		// closes.
		string key = KeyOf(clip), part = PartOf(rig, clip), final = FinalOf(rig, clip);
		Check.True(rig.Cache.IsInUse(key));
		string before = w.FitText.Text;

		w.Close();                              // The window is gone.
		gate.SetResult();                       // The copy finishes on its own, with nobody listening.
		Pump(() => File.Exists(final), "the copy to finish with the window gone");
		// Two marks are held, the window's and the job's; the key is free only after the job has
		// ended too.
		Pump(() => !rig.Cache.IsInUse(key), "the marks to be released: the window's at once, the job's when it ends");
		Check.False(rig.Fake.SawCancel, "closing is not a cancel");
		Check.Equal(1, rig.Fake.Transcodes);
		Settled(80);                            // A late report or answer must not reach a closed window.
		Check.Equal(before, w.FitText.Text, "a late answer or report is ignored by a closed window");
		Check.Equal(ShareFitStateKind.Working, w.FitKind);
		// A finished copy leaves only its final file; the part file is renamed or removed.
		Check.False(File.Exists(part), "no part file left");

		// Asking again later finds the copy: a fresh window shows Done and the name is the original's.
		rig.Fake.ProbeFor = p => p.StartsWith(rig.Cache.Root, StringComparison.OrdinalIgnoreCase)
			? new ShareProbeResult(45, "h264", 1280, 720, 60, 1, 1)
			: new ShareProbeResult(45, "h264", 1920, 1080, 60, 1, 1);
		var again = Open(clip);
		Pump(() => again.FitKind == ShareFitStateKind.Done, "the copy to be found");
		Check.Equal(FinalOf(rig, clip), again.SharePath);
		Check.Equal(1, rig.Fake.Transcodes, "found, not made again");
		// The same label Done showed in the first window, built from the probe of the copy found
		// in the cache.
		Check.Equal(18.0.ToString("0.0", Localization.L.FormatCulture) + $" MB{Dot}0:45{Dot}720p60", again.FitText.Text);
		again.Close();
		// A window that found the copy also holds a mark on it and releases it when it closes.
		Pump(() => !rig.Cache.IsInUse(key), "the second window to let go");
	}

	[UnitTest]
	public static void Cancel_stops_the_copy_and_a_fresh_token_lets_the_next_click_work()
	{
		using var rig = NewRig();
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var clip = rig.Clip("big.mp4", 46_000_000, 45);
		var w = Open(clip);
		Settle(w);
		w.MakeCopy();
		Pump(() => w.FitText.Text.EndsWith("... 50%"), "the copy under way");

		w.CancelCopy();
		// Cancel puts the panel back to Over at once, without waiting for the job to stop.
		Check.Equal(ShareFitStateKind.Over, w.FitKind, "the button comes back at once");
		Check.Equal("make", Buttons(w));
		Check.Equal(OverText, w.FitText.Text);
		ShareCopyJobTests.Spin(() => rig.Fake.SawCancel, "the job to see the cancel", 10000);
		// The retry has no hold, so its own fresh transcode runs straight through.
		rig.Fake.Hold = null;                   // The retry (a fresh token, a fresh transcode) goes through.
		w.MakeCopy();
		Pump(() => w.FitKind == ShareFitStateKind.Done, "the second copy");
		// The cancelled transcode counts too: two in all.
		Check.Equal(2, rig.Fake.Transcodes);
		Check.Equal(FinalOf(rig, clip), w.SharePath);
		// The cancelled run's part file is gone once the retry has finished.
		Check.False(File.Exists(PartOf(rig, clip)), "no part left");

		// The ask the cancel abandoned does not repaint the panel when it finally answers.
		Settled(80);
		// The late answer to the ask that was cancelled is dropped, so it cannot pull the panel
		// back from Done.
		Check.Equal(ShareFitStateKind.Done, w.FitKind, "the cancelled ask's late answer changed nothing");
	}

	/// <summary>An asker that leaves (ShareCopyResult.Abandon) while its catch-up report is being delivered:
	/// Abandon waits for that call, and nothing queued behind it reaches the sink.</summary>
	[UnitTest]
	public static void An_asker_that_leaves_while_its_catch_up_is_being_delivered_gets_nothing_that_was_queued_behind_it()
	{
		using var rig = NewRig();
		rig.Fake.ProbeFor = _ => new ShareProbeResult(5, "h264", 1920, 1080, 60, 1, 1);
		var gate = new TaskCompletionSource();
		rig.Fake.Hold = (_, ct) => gate.Task.WaitAsync(ct);
		var clip = rig.Clip("f1.mp4", 6_000_000, 5);
		// A 2 MB target for a 6 MB, 5 s clip puts the clip over the limit, so the job really
		// encodes and can be held at 0.5.
		var spec = new ShareFitTarget(2 * 1_000_000, 0, "Discord test (2 MB)");
		var maker = new ShareCopyJobTests.Sink();
		var job = rig.App.MakeShareCopyAsync(clip, spec, maker, default);
		ShareCopyJobTests.Spin(() => maker.Seen.Any(p => p.Fraction >= 0.5), "the job to be at 0.5", 10000);

		// A window asks in the background (as RefreshFit does): a sink that holds its first report, so the
		// window can leave while a message is half delivered.
		var entered = new ManualResetEventSlim();
		var release = new ManualResetEventSlim();
		var finder = new ShareCopyJobTests.Sink
		{
			Before = (int called) =>
			{
				// Only the first report, the catch-up, is held; any later call passes straight
				// through, so finder.Seen shows exactly what got past the leave.
				if (called == 1)
				{
					entered.Set();
					// The wait is bounded so that a failed check cannot leave the job's delivery
					// thread stuck for good.
					release.Wait(10000);
				}
			}
		};
		// A second asker for the same clip and target gets the running job's state first (its
		// catch-up) and then the job's later reports.
		var find = rig.App.FindShareCopyAsync(clip, spec, finder, default);
		Check.True(entered.Wait(10000), "the catch-up to be under way (held in the sink)");
		// This 75% report queues behind the held catch-up, which is why the check below needs
		// Fraction < 0.75 to tell the two apart.
		rig.Fake.LastProgress!.Report(0.75);    // A message arrives that the asker will have to wait for.
		var disposed = new ManualResetEventSlim();
		var left = new ManualResetEventSlim();
		AppController.ListeningDisposedHook = s =>
		{
			if (ReferenceEquals(s, finder))
			{
				disposed.Set();                 // The asker's listening is disposed while the held call still runs.
			}
		};
		try
		{
			// Abandon blocks until the call in flight ends, so it runs on its own thread; on the
			// test thread it would wait for the release that only the test thread can give.
			var leaver = new Thread(() => { ShareCopyResult.Abandon(find); left.Set(); })
			{ IsBackground = true, Name = "f1-leaver" };
			leaver.Start();
			Check.True(disposed.Wait(10000), "the asker's listening to be disposed");
			// Abandon is still blocked here because the sink's first call is held in release.Wait.
			// If Abandon returned now, a report could reach the sink after its asker had left.
			Check.False(left.IsSet, "Abandon waits for the call in flight: nothing reaches the sink once it has returned");
			release.Set();
			Check.True(left.Wait(10000), "and returns when that call is over");
			Check.True(leaver.Join(10000), "the leaving thread to end");
		}
		finally
		{
			// The hook is static, so it is cleared whatever happens, or it would fire in later
			// tests.
			AppController.ListeningDisposedHook = null;
			// This also sets release if a check above threw, so the held sink call never sits out
			// its full 10 s.
			release.Set();
		}
		// The check that follows is about something not happening, so a fixed pause is the only
		// way to give a queued report the chance to arrive. 150 ms sets how long the test waits
		// before it trusts that nothing came, not how long delivery takes.
		Thread.Sleep(150);                      // Time for what was queued behind the held report (75%) to arrive, if it would.
		Check.Equal(1, finder.Seen.Length, "only the catch-up that was under way; what was queued behind it never reached a sink that had left");
		Check.True(finder.Seen[0].Fraction < 0.75, "and it is the catch-up");
		gate.SetResult();                       // The copy finishes.
		using var r1 = ShareCopyJobTests.Wait(job, "the copy");
		using var r2 = ShareCopyJobTests.Wait(find, "the copy");
		// Even the job's end, which comes after the leave, must not reach the sink.
		Check.Equal(1, finder.Seen.Length, "nor did the end of the job");
	}

	/// <summary>An asker that comes while a cancelled job is still cleaning up waits for it and is told Waiting
	/// at once; cancelling that wait ends it as cancelled.</summary>
	[UnitTest]
	public static void An_asker_that_waits_for_a_cancelled_job_is_told_it_waits()
	{
		using var rig = NewRig();
		rig.Fake.ProbeFor = _ => new ShareProbeResult(5, "h264", 1920, 1080, 60, 1, 1);
		// The transcode never finishes by itself and ends only through its token, so the job here
		// ends only by being cancelled.
		rig.Fake.Hold = (_, ct) => Task.Delay(Timeout.Infinite, ct);
		// A 600 ms clean-up keeps the cancelled job holding the slot long enough for the second
		// asker to be caught waiting.
		rig.Fake.CleanupDelayMs = 600;
		var clip = rig.Clip("f4.mp4", 6_000_000, 5);
		var spec = new ShareFitTarget(2 * 1_000_000, 0, "Discord test (2 MB)");

		// The job starts and is stopped in its transcode: the clean-up takes 600 ms.
		using var cts = new CancellationTokenSource();
		var job = Task.Run(() => rig.App.MakeShareCopyAsync(clip, spec, null, cts.Token));
		ShareCopyJobTests.Spin(() => rig.Fake.Transcodes == 1, "the transcode to be under way", 10000);
		cts.Cancel();
		ShareCopyJobTests.Spin(() => rig.Fake.SawCancel, "the job to see the cancel", 10000);

		var sink = new ShareCopyJobTests.Sink();
		using var cts2 = new CancellationTokenSource();
		var wait = Task.Run(() => rig.App.MakeShareCopyAsync(clip, spec, sink, cts2.Token));
		// Waiting is reported before the asker blocks on the slot; without that report the window
		// would show nothing during the clean-up.
		ShareCopyJobTests.Spin(() => sink.Seen.Length != 0, "Waiting to be reported before the wait", 10000);
		Check.Equal(ShareCopyStage.Waiting, sink.Seen[0].Stage);
		Check.False(wait.IsCompleted, "while the cancelled job is still cleaning up");

		cts2.Cancel();                          // Leaving the wait.
		using var waited = ShareCopyJobTests.Wait(wait, "the copy");
		// The cancelled first job is awaited and disposed too, so its slot and marks are gone
		// before the rig is.
		using var cancelled = ShareCopyJobTests.Wait(job, "the copy");
		// Cancelling the waiter's own token ends it as Cancelled, not Failed, even though it never
		// got to transcode.
		Check.Equal(ShareCopyOutcome.Cancelled, waited.Outcome);
	}

	// -------------------------------------------------------------- the Sharing card

	private static AppController NewApp(TempDir dir, Settings s)
	{
		// Settings are read and written under the temporary folder, so the test never touches the
		// user's real settings.
		Settings.DirOverride = dir.Path;
		s.ClipsFolder = dir.File("clips");
		Directory.CreateDirectory(s.ClipsFolder);
		return new AppController(s, new Updater(s));
	}

	private static void SetLoaded(MainWindow w) =>
		(typeof(MainWindow).GetField("_loading", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
			?? throw new TestFailure("MainWindow._loading is gone")).SetValue(w, false);

	[UnitTest]
	public static void The_Sharing_card_offers_the_three_plans_with_the_exact_labels_and_starts_on_the_saved_one()
	{
		using var dir = new TempDir();
		// An empty JSON object gives the default settings: the free plan, with copies during games
		// on.
		var s = Settings.FromJson("{}");
		using var app = NewApp(dir, s);
		var window = new MainWindow();
		window.FillSharingCard(s);
		Check.Equal(new[] { "Discord free (20 MB)", "Discord Nitro Basic (50 MB)", "Discord Nitro (1 GB)" },
			window.DiscordPlanCombo.Items.Cast<Choice>().Select(c => c.Label).ToArray());
		Check.Equal(new object[] { "free", "basic", "nitro" }, window.DiscordPlanCombo.Items.Cast<Choice>().Select(c => c.Value).ToArray());
		Check.Equal("free", ((Choice)window.DiscordPlanCombo.SelectedItem).Value, "new settings start on the free plan");
		Check.True(window.ShareCopiesDuringGamesCheck.IsChecked.GetValueOrDefault(), "the toggle is on by default");
		Check.Equal("Make smaller copies during games", (string)window.ShareCopiesDuringGamesCheck.Content);
		Check.Equal("My Discord plan", AutomationProperties.GetName(window.DiscordPlanCombo));

		// An older size target carries over to its plan, and a saved plan starts on its mark.
		var a = Settings.FromJson("{ \"SizeTarget\": \"discord500\" }");
		window.FillSharingCard(a);
		Check.Equal("nitro", ((Choice)window.DiscordPlanCombo.SelectedItem).Value);
		var b = Settings.FromJson("{ \"ShareCopiesDuringGames\": false, \"DiscordPlan\": \"basic\" }");
		window.FillSharingCard(b);
		Check.Equal("basic", ((Choice)window.DiscordPlanCombo.SelectedItem).Value);
		Check.True(window.ShareCopiesDuringGamesCheck.IsChecked == false);
	}

	[UnitTest]
	public static void The_Sharing_card_writes_the_plan_and_the_toggle_to_the_settings_and_they_survive_a_reload()
	{
		using var dir = new TempDir();
		var s = Settings.FromJson("{}");
		using var app = NewApp(dir, s);
		var window = new MainWindow();
		window.FillSharingCard(s);
		// The card's change handlers do not write while _loading is set, and the field is private,
		// so it is cleared by reflection.
		SetLoaded(window);                      // The card's events write only once the first fill has run.

		// Items are in the order free, basic, nitro, so index 1 is basic and 2 is nitro.
		window.DiscordPlanCombo.SelectedIndex = 1;
		Check.Equal("basic", s.DiscordPlan);
		window.DiscordPlanCombo.SelectedIndex = 2;
		Check.Equal("nitro", s.DiscordPlan);
		window.ShareCopiesDuringGamesCheck.IsChecked = false;
		Check.False(s.ShareCopiesDuringGames);

		// Saved, and loaded by the next start of the program: the chosen plan makes the target.
		var reloaded = Settings.Load();
		Check.Equal("nitro", reloaded.DiscordPlan, "saved");
		Check.False(reloaded.ShareCopiesDuringGames, "saved");
		// 1 GB here is decimal: 1 000 000 000 bytes.
		Check.Equal(1_000_000_000L, ShareFitModel.ForSettings(reloaded).LimitBytes);

		// A setting that is changed outside the card fills the card again.
		s.DiscordPlan = "free";
		window.FillSharingCard(s);
		Check.Equal("free", s.DiscordPlan);
		window.ShareCopiesDuringGamesCheck.IsChecked = true;
		Check.True(s.ShareCopiesDuringGames);
		// A fresh Load sees the toggle, so the card's change is saved at once, not just kept in
		// memory.
		Check.True(Settings.Load().ShareCopiesDuringGames);
	}

	// -------------------------------------------------------------- the multi-file window's count note

	private static ShareFileItem Item(TempDir dir, string name, long size) => new(dir.File(name), false, size, 30);

	[UnitTest]
	public static void The_multi_file_window_notes_how_many_files_are_over_the_plan_and_makes_no_copies()
	{
		using var dir = new TempDir();
		var s = Settings.FromJson("{}");
		using var app = NewApp(dir, s);
		var files = new[]                       // 46 MB and 25 MB are over Discord free's 20 MB; 5 MB is under.
		{
			Item(dir, "a.mp4", 46_000_000), Item(dir, "b.mp4", 25_000_000), Item(dir, "c.mp4", 5_000_000)
		};
		Check.Equal("2 files are over Discord free (20 MB): share them one at a time.",
			new ShareFilesWindow(files, isScreenshot: false).OverNoteText);

		var three = files.Append(Item(dir, "d.mp4", 21_000_000)).ToArray();
		Check.Equal("3 files are over Discord free (20 MB): share them one at a time.",
			new ShareFilesWindow(three, isScreenshot: false).OverNoteText, "the count is right");
		// One file over gets a note too.
		Check.Equal("1 file is over Discord free (20 MB): share it on its own.",
			new ShareFilesWindow(new[] { files[0], files[2] }, isScreenshot: false).OverNoteText, "one file over: a note too");
		Check.Equal("1 file is over Discord free (20 MB): share it on its own.",
			new ShareFilesWindow(new[] { files[0] }, isScreenshot: false).OverNoteText, "a single file");
		Check.Null(new ShareFilesWindow(new[] { files[0] }, isScreenshot: true).OverNoteText, "a screenshot is never over");
		Check.Null(new ShareFilesWindow(new[] { files[2], Item(dir, "e.mp4", 3_000_000) }, isScreenshot: false).OverNoteText, "none over");
		Check.Null(new ShareFilesWindow(files, isScreenshot: true).OverNoteText, "screenshots are small and are not clips");
		// files[2..] holds only the 5 MB file, so nothing is over and the note stays collapsed.
		Check.Equal(Visibility.Collapsed, new ShareFilesWindow(files[2..], isScreenshot: false).OverNote.Visibility);
		Check.Equal(AutomationLiveSetting.Polite, AutomationProperties.GetLiveSetting(new ShareFilesWindow(files, isScreenshot: false).OverNote));

		// The number follows the plan: 46 MB and 25 MB both fit Nitro Basic's 50 MB, 5 MB never did.
		s.DiscordPlan = "basic";
		Check.Null(new ShareFilesWindow(files, isScreenshot: false).OverNoteText, "46 MB and 25 MB are both within 50 MB");
		s.DiscordPlan = "free";
		// A file of exactly the limit fits (over means strictly more).
		Check.Null(ShareFilesWindow.OverNoteFor(new[] { Item(dir, "x.mp4", 20_000_000), Item(dir, "y.mp4", 20_000_000) },
			isScreenshot: false, target: ShareFitModel.ForPlan("free")), "exactly the limit fits");

		// No copy was made and nothing was added to the library.
		Check.Equal(0, app.Library.Entries.Count, "nothing was made or added");
	}

	/// <summary>The note follows the Discord plan on the next controller tick, and the line is only announced
	/// when its text changes to something new.</summary>
	[UnitTest]
	public static void The_multi_file_note_follows_a_plan_change_on_the_tick_and_is_announced_only_when_its_text_changes()
	{
		using var dir = new TempDir();
		var s = Settings.FromJson("{}");
		using var app = NewApp(dir, s);
		var files = new[] { Item(dir, "a.mp4", 46_000_000), Item(dir, "b.mp4", 25_000_000) };

		// Opened under the free plan: the note is announced when it first gets text.
		var w = new ShareFilesWindow(files, isScreenshot: false);
		Check.Equal("2 files are over Discord free (20 MB): share them one at a time.", w.OverNoteText);
		int announced = w.OverNoteAnnouncements;
		// At least one, because the note may be announced as it is first filled in while the
		// window is built.
		Check.True(announced >= 1, "announced when it first got text");

		// Another controller tick with nothing changed: the same text, nothing announced.
		w.OnStateTick();
		// The same text on a tick is not announced again.
		Check.Equal(announced, w.OverNoteAnnouncements, "the same text is not announced again by the tick");

		// The plan moves to Nitro Basic in the open window: the tick re-reads the plan and the note is gone.
		s.DiscordPlan = "basic";
		w.OnStateTick();
		Check.Null(w.OverNoteText, "the plan changed: the note follows within a tick");
		// A note that goes from text to none is not announced.
		Check.Equal(announced, w.OverNoteAnnouncements, "a note that went away is not announced");
		// And back under the free plan: it returns and is announced again (the text changed).
		s.DiscordPlan = "free";
		w.OnStateTick();
		Check.Equal("2 files are over Discord free (20 MB): share them one at a time.", w.OverNoteText);
		Check.Equal(announced + 1, w.OverNoteAnnouncements, "new text is announced");

		// A second window with one file over: its note clears under Nitro Basic and is announced again when the
		// plan goes back.
		var ok = new ShareFilesWindow(new[] { Item(dir, "c.mp4", 5_000_000), Item(dir, "d.mp4", 46_000_000) }, isScreenshot: false);
		// The count is taken after construction, so only the announcements made by later ticks are
		// compared.
		int okAnnounced = ok.OverNoteAnnouncements;
		s.DiscordPlan = "basic";        // 46 MB fits now: the note clears.
		ok.OnStateTick();
		Check.Null(ok.OverNoteText);
		s.DiscordPlan = "free";         // back above 20 MB: the line comes back and is announced.
		// The note is back under the free plan and counts as new text, so it is announced once
		// more.
		ok.OnStateTick();
		Check.Equal("1 file is over Discord free (20 MB): share it on its own.", ok.OverNoteText);
		Check.Equal(okAnnounced + 1, ok.OverNoteAnnouncements);
	}
}
