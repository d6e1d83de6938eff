/*
 * Tests that the share, consent and welcome windows, the share menus, the client's error texts,
 * the sign-in session and the screenshot failure path all draw their user-facing text from the
 * catalog under the "qps-ploc" pseudo-locale, while exception messages and log lines stay plain
 * English. Most tests open an L.Scope, clear L.Missing, build a window or call a model, and then
 * check every visible string with Marked or NoneUnlocalized. NoMissing closes each check so that
 * catalog lookups which found no key make the test fail. Network behaviour is faked by swapping
 * the static SydalorClient.HttpOverride for a client over Canned, and SydalorConnect.Delay and
 * SydalorClient.BodyTimeout are swapped the same way. Each swap is restored in a finally block. A
 * last test scans the source files named in the slice and checks that every key they ask for is in
 * a catalog file, and that every key in sydalor.json is used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Clink.Screenshots;
using Clink.Services;
using Clink.Services.Localization;
using Clink.UI;

namespace Clink.Tests;

/// <summary>
/// The Sydalor surface under the pseudo-locale: the windows, the texts in
/// <c>Services</c>, and every error a user can see must come from the catalog, while
/// the messages that go into the log stay plain English. The share window's file
/// name and its address stay the same in every language.
/// </summary>
internal static class L10nTreeSydalorTests
{
	// Names that must come out the same in every language.
	private const string ClipFile = "Neon Drift 2026.mp4";
	/// <summary>
	/// A fixed, token-shaped value that stands for the stored account token in the connect and
	/// sign-in session tests.
	/// </summary>
	private const string Token = "eup_abcdefghijklmnopqrstuvwxyz0123";

	/// <summary>
	/// What the harness accepts without complaint in the file-specific windows: the
	/// file name and the address.
	/// </summary>
	private static bool Allow(string text)
	{
		string t = text.Trim();
		return t == ClipFile
			|| t.StartsWith("https://", StringComparison.Ordinal);
	}

	/// <summary>
	/// Asks the harness for every text in the visual tree that is neither pseudo-marked nor
	/// accepted by Allow, and expects none. The harness's last layout error goes into the failure
	/// message so that a tree that failed to lay out can be told apart from a real unlocalized
	/// text.
	/// </summary>
	private static void NoneUnlocalized(DependencyObject root, string what)
		=> Check.Equal(Array.Empty<string>(), L10nTreeHarness.Unlocalized(root, Allow).ToArray(),
			what + " (layout error: " + L10nTreeHarness.LastLayoutError + ")");

	/// <summary>
	/// Keys are sorted ordinally so a failure lists them in a stable order. This only covers
	/// lookups since the test's own L.ClearMissing call, which is why each test clears the list
	/// before it starts.
	/// </summary>
	private static void NoMissing(string what)
		=> Check.Equal(Array.Empty<string>(),
			L.Missing.OrderBy(k => k, StringComparer.Ordinal).ToArray(),
			what + ": keys missing from the catalog");

	/// <summary>
	/// Checks in two steps: the whole text must carry the pseudo marking, and what remains after
	/// the frames are stripped must be something the harness or Allow accepts. A null or empty text
	/// fails the first check, and a literal glued onto a catalog string fails the second.
	/// </summary>
	private static void Marked(string? text, string what)
	{
		Check.True(!string.IsNullOrEmpty(text) && PseudoLocale.IsPseudo(text), what + ": not from the catalog: \"" + text + "\"");
		string bare = L10nTreeHarness.StripFrames(text!);
		Check.True(L10nTreeHarness.IsAllowed(bare) || Allow(bare),
			what + ": has a hard-coded part: \"" + text + "\"");
	}

	/// <summary>
	/// Checks the two faces of a failure: UserText.Of must give catalog text, while ex.Message,
	/// which is what the log receives, must be neither pseudo-marked nor contain the "[!!" frame
	/// opener.
	/// </summary>
	private static void MarkedUser(Exception ex, string what)
	{
		Check.NotNull(ex, what + ": a failure was expected");
		Marked(UserText.Of(ex), what);
		Check.False(PseudoLocale.IsPseudo(ex.Message), what + ": the Message (the log's text) must stay English: \"" + ex.Message + "\"");
		Check.False(ex.Message.Contains("[!!"), what + ": no pseudo frame in the log text");
	}

	/// <summary>
	/// Builds a clip whose path sits in a temp folder that the test never creates, so the file is
	/// not on disk. The fixed size and duration give the meta line something to format, and
	/// archived only decides whether ArchivedAt is set.
	/// </summary>
	private static ClipEntry Clip(bool archived = false, string? link = null) => new()
	{
		Path = Path.Combine(Path.GetTempPath(), "clink-l10n-nonexistent", ClipFile),
		Size = 190_000_000,
		Duration = 90,
		Created = DateTime.Now,
		ArchivedAt = archived ? DateTime.Now : null,
		SydalorLink = link,
	};

	private static T Field<T>(object o, string name)
		=> (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

	/// <summary>
	/// Sets the private _state field and then invokes ShowState, in that order, so the window
	/// redraws for the chosen state without looking at the file system. The member names are looked
	/// up as strings, so renaming either member makes the null-forgiving lookup throw a
	/// NullReferenceException here.
	/// </summary>
	private static void SetState(ShareWindow w, ShareWindow.FileState state)
	{
		typeof(ShareWindow).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(w, state);
		typeof(ShareWindow).GetMethod("ShowState", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(w, null);
	}

	// -------------------------------------------------------------------- windows

	[UnitTest]
	public static void The_share_window_is_localized_in_every_state_of_its_file()
	{
		// Every lookup in this test runs inside the pseudo-locale scope, and the scope ends with
		// the using block.
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();
			// Six combinations of archived flag and file state, each with a label that appears in
			// failure messages. Not every pair of archived flag and state is listed.
			foreach ((bool archived, ShareWindow.FileState state, string name) in new[]
			{
				(false, ShareWindow.FileState.Present, "local, present"),
				(true, ShareWindow.FileState.Unknown, "archived, looking"),
				(true, ShareWindow.FileState.Offline, "archived, offline"),
				(false, ShareWindow.FileState.Missing, "local, deleted"),
				(true, ShareWindow.FileState.Missing, "archived, deleted"),
				(false, ShareWindow.FileState.Offline, "local, offline"),
			})
			{
				// A fresh window for each case, so no text from an earlier state can carry over.
				var w = new ShareWindow(Clip(archived));
				SetState(w, state);
				NoneUnlocalized(w, "the share window: " + name);
				Marked(w.Title, "the window title");
				Marked(w.HintText.Text, "the hint under the name (" + name + ")");
				Marked(w.MetaText.Text, "the size and length");
				// The status text is only checked in the offline state, the only state in this
				// list where the test expects a note there.
				if (state == ShareWindow.FileState.Offline)
					Marked(w.StatusText.Text, "the offline note");

				// Its tooltips: present and translated (the catalog wording keeps the
				// key names).
				string? closeTip = w.CloseX.ToolTip as string;
				// The tooltip is read as a string, so a non-string tooltip becomes null and fails
				// this check.
				Check.True(closeTip != null && PseudoLocale.IsPseudo(closeTip), "the close tooltip names Esc through the catalog");
				string? copyTip = w.CopyButton.ToolTip as string;
				Check.True(copyTip != null && PseudoLocale.IsPseudo(copyTip)
						&& copyTip.Contains("Ctrl+V") && copyTip.Contains("Ctrl+C"),
					"the copy tooltip keeps the key names as placeholders");
			}
			// Runs once after all six states, so a key missing in any one state fails the whole
			// test.
			NoMissing("the share window");
		}
	}

	[UnitTest]
	public static void The_share_window_intro_is_localized_for_both_audiences()
	{
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();
			Marked(ShareWindow.IntroFor(true), "the intro with a token");
			Marked(ShareWindow.IntroFor(false), "the intro without a token");
			// A nonzero size and length must format through the catalog.
			Marked(ShareWindow.MetaFor(5_000_000, 3_725), "the meta line");
			// With zero size and zero length the meta line is empty, so nothing is looked up for
			// an unknown file.
			Check.Equal("", ShareWindow.MetaFor(0, 0), "an unknown file has no meta line");
			NoMissing("the share window intro");
		}
	}

	[UnitTest]
	public static void The_consent_window_is_localized_in_both_modes()
	{
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();
			// Both consent and confirmation modes are built for each value of the auto-upload
			// flag, giving four windows in total.
			foreach (bool autoOffered in new[] { false, true })
			{
				// The consent window as it is first offered.
				var consent = new SydalorConsentWindow(SydalorConsentWindow.Mode.Consent, autoOffered, false);
				NoneUnlocalized(consent, "the consent window (auto-upload offered: " + autoOffered + ")");
				Marked(consent.WarningText.Text, "the public-link warning");

				// The same window as the cloud-sharing confirmation.
				var confirm = new SydalorConsentWindow(SydalorConsentWindow.Mode.ConfirmCloudSharing,
					autoOffered, false);
				NoneUnlocalized(confirm, "the cloud-sharing confirmation");
				Marked(confirm.Title, "the confirmation title");
				Marked(confirm.BodyText.Text, "the confirmation body");
				Marked(confirm.EnableButton.Content as string, "the confirmation yes");
				Marked(confirm.NotNowButton.Content as string, "the confirmation cancel");
				// The confirmation window's warning must be exactly the shared static warning, so
				// both modes show one text.
				Check.Equal(SydalorConsentWindow.WarningTextValue, confirm.WarningText.Text,
					"the same warning in both modes");
			}
			NoMissing("the consent window");
		}
	}

	[UnitTest]
	public static void The_welcome_window_is_localized_for_a_named_an_unnamed_and_a_long_account()
	{
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();
			// Four account names: a plain one, null, whitespace only, and one of 100 characters to
			// stress the layout.
			foreach (string? name in new[] { "Robin", null, "   ", new string('x', 100) })
			{
				var w = new SydalorWelcomeWindow(new SydalorWelcomeModel(true, (_, _) => { }),
					name, () => false);
				NoneUnlocalized(w, "the welcome window for " + (name ?? "(null)"));
				Marked(w.SignedInText.Text, "the signed-in line for " + (name ?? "(null)"));
				// The account name keeps its isolate frames.
				bool named = name?.Trim().Length > 0;
				// U+2068 is the Unicode first-strong-isolate mark. It must appear exactly when a
				// real name is embedded, so that a name written right to left cannot reorder the
				// sentence around it.
				Check.Equal(named, w.SignedInText.Text.Contains('\u2068'),
					"a name is isolated, no name has no isolate");
				string? start = w.StartButton.Content as string;
				// Compares the first three characters with the pseudo frame opener. A button whose
				// content is not a string yields "", and that fails the comparison.
				Check.Equal("[!!", start != null ? start[..3] : "",
					"Start sharing comes from the catalog");
			}
			NoMissing("the welcome window");
		}
	}

	[UnitTest]
	public static void The_share_choices_labels_tips_and_menu_items_come_from_the_catalog()
	{
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();

			// Every label, name and tip, in every combination the Share button has.
			Marked(ShareChoices.SplitMainLabel, "SplitMainLabel");
			Marked(ShareChoices.SplitMainName, "SplitMainName");
			Marked(ShareChoices.SplitArrowName, "SplitArrowName");
			Marked(ShareChoices.SplitMainTip, "SplitMainTip");
			Marked(ShareChoices.SplitArrowTip, "SplitArrowTip");
			// The arrow label is a fixed glyph and is expected to be the same in every language.
			Check.Equal("▾", ShareChoices.SplitArrowLabel, "the arrow is a glyph");

			// Three nested flags give 2 × 2 × 2 = 8 combinations of token, cloud sharing and
			// existing link.
			foreach (bool token in new[] { false, true })
			foreach (bool cloud in new[] { false, true })
			foreach (bool linked in new[] { false, true })
			{
				string ctx = $" (token {token}, cloud {cloud}, link {linked})";
				Marked(ShareChoices.ButtonLabel(token, cloud, linked), "ButtonLabel" + ctx);
				Marked(ShareChoices.ToastLabel(token, cloud, linked), "ToastLabel" + ctx);
				string? name = ShareChoices.ButtonName(token, cloud, linked);
				// ButtonName may be null for some combinations, and it is only checked when
				// present.
				if (name != null) Marked(name, "ButtonName" + ctx);
				// When the combination shows the split button, its label must be the shared main
				// label rather than a label of its own.
				if (ShareChoices.IsSplit(token, cloud, linked))
					Check.Equal(ShareChoices.SplitMainLabel,
						ShareChoices.ButtonLabel(token, cloud, linked), null);
			}

			(string Name, IReadOnlyList<ShareChoiceItem> Items)[] menus =
			{
				("upload menu", ShareChoices.For(hasToken: true, cloud: true, hasLink: false)),
				("linked menu", ShareChoices.For(hasToken: true, cloud: true, hasLink: true)),
				("trim menu", ShareChoices.ForTrim(hasToken: true, cloudSharing: true)),
			};
			// Each of the three menus is built as a real ContextMenu, so that NoneUnlocalized can
			// scan the finished tree.
			foreach ((string name, IReadOnlyList<ShareChoiceItem> items) in menus)
			{
				var menu = new ContextMenu();
				foreach (var item in items)
				{
					// Both the header and the tooltip of every item must come from the catalog.
					Marked(item.Header, name + " header");
					Marked(item.ToolTip, name + " tip");
					// The catalog value carries the access key; the accessible name a
					// MenuItem is built with loses it.
					Check.True(item.Header.Contains('_'),
						name + ": the catalog value carries the access key: " + item.Header);
					// The header keeps its underscore, which WPF reads as the access-key marker in
					// a MenuItem header.
					var mi = new MenuItem { Header = item.Header, ToolTip = item.ToolTip };
					// The accessible name is the header with every underscore removed, for example
					// "_Copy link" becomes "Copy link". The check below makes sure this still
					// leaves pseudo-marked text.
					AutomationProperties.SetName(mi, item.Header.Replace("_", ""));
					Check.True(PseudoLocale.IsPseudo(AutomationProperties.GetName(mi))
							&& !AutomationProperties.GetName(mi).Contains('_'),
						name + ": the accessible name loses the underscore");
					menu.Items.Add(mi);
				}
				// Scans the whole menu after all its items are added, so any text WPF adds around
				// them is checked too.
				NoneUnlocalized(menu, name);
			}
			NoMissing("share choices");
		}
	}

	[UnitTest]
	public static void The_share_choices_are_today_s_english_under_en()
	{
		// The English captions and menu items.
		Check.Equal("Share", ShareChoices.SplitMainLabel, null);
		// This test opens no scope, so every value is compared with the exact English wording,
		// character for character.
		Check.Equal("Share file", ShareChoices.SplitMainName, null);
		Check.Equal("Share options", ShareChoices.SplitArrowName, null);
		Check.Equal("More share options", ShareChoices.SplitArrowTip, null);
		Check.Equal("Open the share window: drag the file into Discord, a browser or a folder", ShareChoices.SplitMainTip, null);
		Check.Equal("Copy link", ShareChoices.ButtonLabel(false, true, true), null);
		Check.Equal("Share to Sydalor", ShareChoices.ToastLabel(true, false, false), null);
		// Within each menu the underscores mark different letters, here U, S and a, so each item
		// keeps its own access key.
		Check.Equal(new[] { "_Upload to Sydalor", "_Share file…", "S_ave a copy…" },
			ShareChoices.For(hasToken: true, cloud: true, hasLink: false).Select(i => i.Header).ToArray(), null);
		Check.Equal(new[] { "_Copy link", "_Share file…", "S_ave a copy…" },
			ShareChoices.For(hasToken: true, cloud: true, hasLink: true).Select(i => i.Header).ToArray(), null);
		// The trim menu's headers mark the letters u, h and c, again one distinct key per item.
		Check.Equal(new[] { "Save & _upload to Sydalor", "Save & s_hare file…", "Save & save a _copy…" },
			ShareChoices.ForTrim(hasToken: true, cloudSharing: true).Select(i => i.Header).ToArray(), null);
		Check.Equal("Copy the clip's Sydalor link",
			ShareChoices.For(hasToken: true, cloud: true, hasLink: true)[0].ToolTip, null);
	}

	[UnitTest]
	public static void The_plus_tick_rule_has_no_text_of_its_own()
	{
		// No language scope is opened here; the tick's selection rule is checked on its own. With
		// the same first two arguments, changing only the third flag from false to true turns the
		// result from selected to not selected.
		var tick = new SydalorPlusTick();
		Check.True(tick.Selected("copiumplus", true, false), null);
		Check.False(tick.Selected("copiumplus", true, true), null);
		// Starts from default settings and sets the consent screenshot count to 2, which must make
		// the nudge due at the current time.
		var s = Settings.FromJson("{}");
		s.SydalorConsentScreenshots = 2;
		Check.True(SydalorNudge.IsDue(s, DateTime.UtcNow), "the nudge rule is unchanged");
	}

	[UnitTest]
	public static void The_gate_the_popup_model_and_the_welcome_model_texts_are_from_the_catalog()
	{
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();
			Marked(ConsentGate.CloudOffTitle, "CloudOffTitle");
			Marked(ConsentGate.CloudOffText, "CloudOffText");
			Marked(SydalorPopupModel.ToggleLabel, "ToggleLabel");
			Marked(SydalorPopupModel.SignInLink, "SignInLink");
			Marked(SydalorPopupModel.PastedTokenLine, "PastedTokenLine");
			// A signed-out state with cloud sharing off must still yield a catalog line.
			Marked(SydalorPopupModel.From(new SignInState(SignInStatus.SignedOut, 0, null, null, false, false, false, null,
					false, false, null, null, null, false, 0, false), cloudOn: false, uploadOn: false).Line,
				"the cloud-off popup line");
			// Three signed-in variants: a real name, a whitespace-only name, and no name with a
			// different flag. model.Kind tells them apart in the failure message.
			foreach (var model in new[]
			{
				SydalorPopupModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true, "Robin",
					false, false, null, null, null, false, 0, false), cloudOn: true, uploadOn: false),
				SydalorPopupModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true, "  ",
					false, false, null, null, null, false, 0, false), cloudOn: true, uploadOn: false),
				SydalorPopupModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, false, null,
					false, false, null, null, null, false, 0, false), cloudOn: true, uploadOn: false),
			})
				Marked(model.Line, "the popup account line " + model.Kind);

			Marked(SydalorWelcomeModel.Title, "welcome Title");
			Marked(SydalorWelcomeModel.AutoUploadLabel, "welcome AutoUploadLabel");
			Marked(SydalorWelcomeModel.AutoUploadDetail, "welcome AutoUploadDetail");
			Marked(SydalorWelcomeModel.ClipsLine, "welcome ClipsLine");
			Marked(SydalorWelcomeModel.ChangeLaterLine, "welcome ChangeLaterLine");
			Marked(SydalorWelcomeModel.StartLabel, "welcome StartLabel");
			Marked(SydalorWelcomeModel.NotNowLabel, "welcome NotNowLabel");
			Marked(SydalorWelcomeModel.CloseLabel, "welcome CloseLabel");
			Marked(SydalorWelcomeModel.SignedInLine("Robin"), "SignedInLine(name)");
			Marked(SydalorWelcomeModel.SignedInLine(null), "SignedInLine(none)");
			Marked(SydalorConsentWindow.WarningTextValue, "the consent warning");
			NoMissing("gate and models");
		}

		// The English wording.
		Check.Equal("Cloud sharing is off", ConsentGate.CloudOffTitle, null);
		Check.Equal("Cloud sharing is off — enable it under App → Cloud sharing", ConsentGate.CloudOffText, null);
		Check.Equal("Auto-upload screenshots", SydalorPopupModel.ToggleLabel, null);
		Check.Equal("Sign in with Sydalor", SydalorPopupModel.SignInLink, null);
		Check.Equal("Sydalor: API token", SydalorPopupModel.PastedTokenLine, null);
		// In English the name is wrapped in U+2068 and U+2069, the isolate open and close marks.
		Check.Equal("Sydalor: \u2068Robin\u2069",
			SydalorPopupModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true, "Robin",
				false, false, null, null, null, false, 0, false), true, false).Line, null);
		// An empty name falls back to the plain "signed in" wording, with no isolate marks.
		Check.Equal("Sydalor: signed in",
			SydalorPopupModel.From(new SignInState(SignInStatus.SignedIn, 0, null, null, false, true, true, "",
				false, false, null, null, null, false, 0, false), true, false).Line, null);
		Check.Equal("Close", SydalorWelcomeModel.CloseLabel, null);
		Check.Equal("Signed in as \u2068Robin\u2069", SydalorWelcomeModel.SignedInLine("Robin"), null);
	}

	// ------------------------------------------------- the client, SydalorErrors

	private static HttpResponseMessage Reply(int code, string body = "")
		=> new((HttpStatusCode)code) { Content = new StringContent(body) };

	/// <summary>
	/// Runs the action on the thread pool and blocks until it ends. Continuations of the awaited
	/// work then do not need the caller's synchronization context while it blocks.
	/// GetAwaiter().GetResult() rethrows the original exception rather than an AggregateException,
	/// and the helper returns null if nothing was thrown.
	/// </summary>
	private static Exception? Failure(Func<Task> act)
	{
		try { Task.Run(act).GetAwaiter().GetResult(); return null; }
		catch (Exception e) { return e; }
	}

	/// <summary>
	/// Upload a file against a server that answers the way the test says.
	/// </summary>
	private static Exception? UploadFails(string file, Func<HttpRequestMessage, HttpResponseMessage> server,
		string? token = "eup_secret")
	{
		// Each call gets its own temp folder with a three-byte file. The test's file name, such as
		// a.mp4 or a.png, chooses the media kind.
		using var dir = new TempDir();
		string path = dir.File(file);
		File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
		// The previous client is saved so that the finally block can put it back even when the
		// upload throws.
		var saved = SydalorClient.HttpOverride;
		SydalorClient.HttpOverride = new HttpClient(new Canned(server));
		try
		{
			// The null-forgiving operator passes a null token through unchanged. The checks here
			// only look at the exception that comes out.
			return Failure(() => SydalorClient.UploadAsync(token!, path, "t", null, CancellationToken.None));
		}
		finally
		{
			SydalorClient.HttpOverride = saved;
		}
	}

	[UnitTest]
	public static void The_client_errors_are_from_the_catalog_with_the_servers_text_left_alone()
	{
		string serverText = "Weird {error} text [!! not ours !!]"; // replacements do not run on the server's part
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();

			// The client's own messages — the token check.
			MarkedUser(Failure(() => SydalorClient.UploadAsync(" ", "x.mp4", null, null, CancellationToken.None))!,
				"no token");

			// HTTP-level refusals per kind, both media kinds.
			foreach (string file in new[] { "a.mp4", "a.png" })
			{
				// Each server answer below runs a fresh upload, and every one must fail with
				// catalog user text and an English Message, for both the clip and the image file.
				MarkedUser(UploadFails(file, _ => Reply(302))!, file + " redirect");
				MarkedUser(UploadFails(file, _ => Reply(413))!, file + " 413");
				MarkedUser(UploadFails(file, _ => Reply(401))!, file + " 401");
				MarkedUser(UploadFails(file, _ => Reply(403, "{\"error\":\"File blocked\"}"))!, file + " 403");
				MarkedUser(UploadFails(file, _ => Reply(429))!, file + " 429");
				MarkedUser(UploadFails(file, _ => Reply(502, "<html>bad gateway</html>"))!, file + " 5xx");
				MarkedUser(UploadFails(file, _ => Reply(400, "{\"error\":\"Unsupported FORMAT\"}"))!, file + " 400 type");
				MarkedUser(UploadFails(file, _ => Reply(418))!, file + " other");
				// A 200 that is not what Sydalor says it is.
				MarkedUser(UploadFails(file, _ => Reply(200, "<html>portal</html>"))!, file + " not JSON");
				MarkedUser(UploadFails(file, _ => Reply(200, "[]"))!, file + " not an object");
				MarkedUser(UploadFails(file, _ => Reply(200, "{}"))!, file + " no link");
				MarkedUser(UploadFails(file, _ => Reply(200, "{\"link\":\"http://insecure.example/x\"}"))!, file + " bad link");
				// The connection failing.
				MarkedUser(UploadFails(file, _ => throw new HttpRequestException("offline"))!, file + " offline");
				// A request exception with an inner IOException stands for a dropped connection
				// rather than no connection at all.
				MarkedUser(UploadFails(file, _ => throw new HttpRequestException("dropped", new IOException()))!,
					file + " dropped");
				// A TaskCanceledException from the handler stands for a request that timed out.
				MarkedUser(UploadFails(file, _ => throw new TaskCanceledException("slow"))!, file + " timed out");
			}

			// The server's own text is kept as it is.
			var customized = UploadFails("a.png", _ => Reply(403, "{\"error\":\"" + serverText.Replace("\"", "'") + "\"}"));
			// Double quotes in the server text are swapped for single quotes so the JSON body
			// stays valid. The cast throws if the failure is not a SydalorHttpException, which
			// also fails the test.
			var customHttp = (SydalorHttpException)customized!;
			Check.Contains(customHttp.Message, "Weird {error} text", null);
			Check.Contains(customHttp.Message, "not ours", null);
			Check.Contains(UserText.Of(customized!), "Weird {error} text", null);
			// The HTTP status from the server is kept on the exception.
			Check.Equal(403, customHttp.StatusCode, null);

			// The whole body not read in time: a TimeoutException.
			var saved = SydalorClient.BodyTimeout;
			// The body timeout is cut to 150 ms so that the stalled body fails quickly. The saved
			// value is restored in the finally block.
			SydalorClient.BodyTimeout = TimeSpan.FromMilliseconds(150);
			try
			{
				// The response arrives at once with a 200 status, but Stall never delivers a byte
				// of its body, so only the body timeout can end the upload.
				var slow = UploadFails("a.mp4", _ => new HttpResponseMessage(HttpStatusCode.OK)
				{
					Content = new StreamContent(new Stall()),
				});
				// Only a TimeoutException passes; any other failure type is reported together with
				// its text.
				Check.True(slow is TimeoutException, "a stalled body times out: " + slow);
				MarkedUser(slow!, "stalled body");
			}
			finally { SydalorClient.BodyTimeout = saved; }

			NoMissing("the client");
		}

		// The English wordings.
		Check.Equal("Sydalor refused the upload (HTTP 418)", SydalorClient.ErrorMessage(418, "", "Clip"), null);
		Check.Equal("Sydalor rejected the token (HTTP 401)", SydalorClient.ErrorMessage(401, "", "Clip"), null);
		Check.Equal("Clip is larger than your Sydalor upload limit (HTTP 413)", SydalorClient.ErrorMessage(413, "", "Clip"), null);
		// When the body carries a message, that text replaces the status in the parentheses. Here
		// 413 with {"message":"Too big"} for "Screenshot" gives "... upload limit (Too big)".
		Check.Equal("Screenshot is larger than your Sydalor upload limit (Too big)",
			SydalorClient.ErrorMessage(413, "{\"message\":\"Too big\"}", "Screenshot"), null);
		Check.Equal("Too many uploads, wait a bit (HTTP 429)", SydalorClient.ErrorMessage(429, "", "Clip"), null);
		Check.Equal("Sydalor is having trouble (HTTP 503), try again later", SydalorClient.ErrorMessage(503, "", "Clip"), null);
		// The server's "error" field works the same way as "message", here giving "(Unsupported
		// media)" for a 415 answer.
		Check.Equal("Sydalor did not accept the image (Unsupported media)",
			SydalorClient.ErrorMessage(415, "{\"error\":\"Unsupported media\"}", "Screenshot"), null);
		// Offline: the client converts HttpRequestException to the sentence on screen.
		var offline = UploadFails("a.mp4", _ => throw new HttpRequestException("offline"));
		// Outside any scope the converted offline exception's Message is the English sentence the
		// user sees.
		Check.Equal("Can't reach Sydalor - check your connection", offline!.Message, null);
		Check.Equal("Sydalor sent an unexpected answer (HTTP 200, no link)",
			UploadFails("a.mp4", _ => Reply(200, "{}"))!.Message, null);
		Check.Equal("Sydalor sent an unexpected redirect (HTTP 302)",
			UploadFails("a.mp4", _ => Reply(302))!.Message, null);
		Check.Equal("No Sydalor token set. Create one under ShareX & API on sydalor.pics and paste it in Clink.",
			Failure(() => SydalorClient.UploadAsync("", "x.mp4", null, null, CancellationToken.None))!.Message, null);
	}

	// ----------------------------------------------------- the sign-in session

	private static ConnectException? ConnectFails(Func<HttpRequestMessage, HttpResponseMessage> server, Func<Task> act)
	{
		// Swaps in the canned client and restores the old one even on failure. Only a
		// ConnectException is returned, so any other exception type gives null, and the caller's
		// NotNull check then fails.
		var saved = SydalorClient.HttpOverride;
		SydalorClient.HttpOverride = new HttpClient(new Canned(server));
		try { return Failure(act) as ConnectException; }
		finally { SydalorClient.HttpOverride = saved; }
	}

	/// <summary>
	/// A session whose two callbacks do nothing. The dev-instance answer comes from the argument,
	/// and DevKeepsToken is always false.
	/// </summary>
	internal static SydalorSignInSession Session(Settings s, bool dev = false)
		=> new(s, _ => { }, () => { }) { IsDevInstance = () => dev, DevKeepsToken = () => false };

	[UnitTest]
	public static void The_connect_messages_are_plain_english_and_the_card_text_comes_from_the_failure_enum()
	{
		// A prepared connect start with a long lifetime, used as input for every WaitAsync case.
		var start = new ConnectStart("ABCD-EFGH", "poll", new Uri("https://sydalor.pics/connect?code=ABCD-EFGH"),
			TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(2));
		var savedDelay = SydalorConnect.Delay;
		// The delay is replaced with 1 ms that still honours the cancellation token. The finally
		// block at the end of the test restores the saved delay.
		SydalorConnect.Delay = (d, ct) => Task.Delay(1, ct); // the polling is not what is pinned here
		try
		{
			// The three service calls are kept as delegates, so each table row below can pair a
			// server answer with the call that should fail.
			Func<Task> start1 = () => SydalorConnect.StartAsync("PC", "n", CancellationToken.None);
			Func<Task> wait = () => SydalorConnect.WaitAsync(start, CancellationToken.None);
			Func<Task> account = () => SydalorConnect.GetAccountAsync(Token, CancellationToken.None);
			// The same table runs under both languages, and each exception message must be
			// identical both times.
			foreach (string language in new[] { "qps-ploc", "en" })
			{
				// The scope is disposed at the end of each loop pass, so the second language
				// starts from the default again.
				using var scope = L.Scope(language);
				L.ClearMissing();
				// Every message the service can show stays plain English.
				foreach ((string text, Func<HttpRequestMessage, HttpResponseMessage> server, Func<Task> act) in new (string, Func<HttpRequestMessage, HttpResponseMessage>, Func<Task>)[]
				{
					("This version of Sydalor cannot connect Clink yet", _ => Reply(400, "{\"error\":\"unknown app\"}"), start1),
					("Sydalor sent an unexpected answer (HTTP 418)", _ => Reply(418), start1),
					("Too many tries, wait a few minutes", _ => Reply(429), start1),
					("Sydalor is having trouble, try again later", _ => Reply(503), start1),
					("Sydalor sent an unexpected redirect (HTTP 302)", _ => Reply(302), start1),
					("Can't reach Sydalor - check your connection", _ => throw new HttpRequestException("offline"), start1),
					("That connection expired - press Sign in again", _ => Reply(410), wait),
					("The connection was cancelled in the browser", _ => Reply(403, "{\"error\":\"no\"}"), wait),
					("Sydalor sent an unexpected answer (token)", _ => Reply(200, "{\"token\":\"x\",\"username\":\"u\"}"), wait),
					("Sydalor does not accept this token", _ => Reply(401), account),
					("Sydalor could not be reached properly, try again later", _ => Reply(403, "<html>challenge</html>"), account),
					("Too many tries, wait a bit", _ => Reply(429), account),
					("Sydalor sent an unexpected answer (no username)", _ => Reply(200, "{\"username\":\"\"}"), account),
					("Sydalor sent an unexpected answer", _ => Reply(200, "nope"), account),
				})
				{
					// Each row gets a new canned server. The exception's Message must equal the
					// row's English text exactly.
					var ex = ConnectFails(server, act);
					Check.NotNull(ex, text + ": a ConnectException was expected");
					Check.Equal(text, ex!.Message, "plain English under " + language);
				}
				// The poll runs out of time.
				var short1 = new ConnectStart("ABCD-EFGH", "poll", start.ApproveUrl,
					TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(2));
				// A 1 ms lifetime with a server that keeps answering 202 makes the wait run out,
				// which gives the "code ran out" message.
				Check.Equal("The code ran out - press Sign in again",
					ConnectFails(_ => Reply(202), () => SydalorConnect.WaitAsync(short1, CancellationToken.None))!.Message, null);
				NoMissing("the connect errors under " + language);
			}

			// The line on the card is the catalog wording for every failure; the
			// English message is not on the card.
			using (L.Scope("qps-ploc"))
			{
				L.ClearMissing();
				// Every value of SignInFailure is checked, so a newly added value without a
				// catalog line fails here.
				foreach (SignInFailure failure in Enum.GetValues<SignInFailure>())
				{
					Marked(SydalorCardModel.FailureLine(failure, "an English message that is never shown"),
						"the card line for " + failure);
				}
				// No failure and no message must still give a catalog line.
				Marked(SydalorCardModel.FailureLine(null, null), "the card line for no failure");
				// The English message handed in must not appear in the card line; the line depends
				// only on the failure value.
				Check.False(SydalorCardModel.FailureLine(SignInFailure.Network, "an English message that is never shown")
					.Contains("never shown"), "the message is not on the card");
				NoMissing("the card failure lines");
			}
		}
		finally
		{
			// Restored here rather than per language, because both language passes share the same
			// replaced delay.
			SydalorConnect.Delay = savedDelay;
		}
	}

	[UnitTest]
	public static void The_sign_in_session_messages_are_plain_english_whatever_the_language()
	{
		// The stored sentences stay English on a pseudo-locale screen.
		var savedDelayTest = SydalorConnect.Delay;
		// The HTTP client is saved as well, because the unexpected-exception case below replaces
		// it without restoring it.
		var savedHttpTest = SydalorClient.HttpOverride;
		try
		{
			foreach (string language in new[] { "qps-ploc", "en" })
			{
				using var scope = L.Scope(language);
				L.ClearMissing();
				// Cloud sharing off: the sign-in fails at once.
				{
					// With cloud sharing off, Start fails at once with the CloudSharingOff
					// failure, before any request is made.
					var s = Settings.FromJson("{}");
					s.CloudSharingEnabled = false;
					var off = Session(s);
					off.Start("PC");
					Check.Equal(SignInStatus.Failed, off.Current.Status, null);
					Check.Equal(SignInFailure.CloudSharingOff, off.Current.Failure, null);
				}
				// The unavailable dev probe.
				var devProbe = Session(Settings.FromJson("{}"), dev: true);
				devProbe.Start("PC");
				Check.Equal("Not available in a test instance without --dev-token", devProbe.Current.Message, null);
				// Already signed in locally.
				var s2 = Settings.FromJson("{}");
				// A token is stored first, so Start must refuse with AlreadySignedIn instead of
				// starting a new sign-in.
				s2.SetSydalorToken(Token, "Robin", true);
				var signedIn = Session(s2);
				signedIn.Start("PC");
				Check.Equal(SignInFailure.AlreadySignedIn, signedIn.Current.Failure, null);
				Check.Equal("Already signed in to Sydalor - sign out first to use another account", signedIn.Current.Message, null);
				// The unexpected exception: the generic "Something went wrong signing
				// in".
				{
					// The handler throws an exception that is neither an HTTP failure nor a
					// connect failure, which must end in the generic Unexpected failure.
					SydalorClient.HttpOverride = new HttpClient(new Canned(_ => throw new InvalidOperationException("surprise")));
					var failing = Session(Settings.FromJson("{}"));
					failing.Start("PC");
					// The sign-in runs in the background, so the test waits up to 20 seconds for
					// the session to go idle. Wait returns false on timeout, and that fails the
					// check.
					Check.True(failing.WhenIdleAsync().Wait(TimeSpan.FromSeconds(20)), "the failing run ended");
					Check.Equal(SignInFailure.Unexpected, failing.Current.Failure, null);
					Check.Equal("Something went wrong signing in", failing.Current.Message, null);
				}
				// The card line is only checked in the pseudo-locale pass, where catalog text can
				// be told apart from English.
				if (language == "qps-ploc")
				{
					// The card's line for the session's failure, in the pseudo-locale.
					Marked(SydalorCardModel.FailureLine(signedIn.Current.Failure, signedIn.Current.Message),
						"the card line for 'already signed in'");
					NoMissing("the sign-in session");
				}
			}
		}
		finally
		{
			SydalorConnect.Delay = savedDelayTest;
			SydalorClient.HttpOverride = savedHttpTest;
		}
	}

	[UnitTest]
	public static void A_sydalor_failure_logs_english_and_shows_the_users_language()
	{
		// The Message is the English the log takes; the UserText goes through the
		// catalog.
		using (L.Scope("qps-ploc"))
		{
			L.ClearMissing();
			// Shown builds the exception through the given factory, so the caller chooses the
			// exception type. The note's English text becomes the Message, and UserText carries
			// the catalog text.
			var assembled = SydalorErrors.Shown(m => new TimeoutException(m),
				Note.Of("Upload timed out after {minutes} min - the connection is too slow or stalled",
					("minutes", 30)));
			// The {minutes} placeholder is filled with 30 in the English Message.
			Check.Equal("Upload timed out after 30 min - the connection is too slow or stalled", assembled.Message, null);
			Marked(UserText.Of(assembled), "UserText");
			Check.True(!PseudoLocale.IsPseudo(assembled.Message), null);
			// An AggregateException of one shows that one's text; of several, its own
			// message.
			var single = new AggregateException(assembled);
			// An AggregateException with one inner exception shows that exception's user text.
			Check.Equal(UserText.Of(assembled), UserText.Of(single), null);
			var several = new AggregateException(assembled, new InvalidOperationException("x"));
			// With two inner exceptions, the aggregate's own Message is shown.
			Check.Equal(several.Message, UserText.Of(several), null);
			// An exception not built through SydalorErrors shows its Message unchanged.
			Check.Equal("plain", UserText.Of(new InvalidOperationException("plain")), null);

			// An HTTP refusal keeps the server's text.
			var refused = new SydalorHttpException(503,
				SydalorClient.ErrorNote(503, "{\"error\":\"down\"}", "Clip"), "down");
			// The server's "error" value "down" takes the place of the status in the English
			// sentence, and it must also survive into the pseudo-localized user text.
			Check.Equal("Sydalor is having trouble (down), try again later", refused.Message, null);
			Marked(UserText.Of(refused), "refusal UserText");
			Check.Contains(UserText.Of(refused), "down", null);
			NoMissing("SydalorErrors");
		}
		// Under the English tag the user's sentence and the message are the same text.
		using (L.Scope("en"))
		{
			// Under the English tag the filled note gives the same text for the Message and for
			// the user text.
			var assembled = SydalorErrors.Shown(m => new IOException(m),
				Note.Of("Could not read the clip: {error}", ("error", "gone")));
			Check.Equal("Could not read the clip: gone", assembled.Message, null);
			Check.Equal(assembled.Message, UserText.Of(assembled), null);
			// It is an exception of the type asked for.
			Check.Equal(typeof(IOException), assembled.GetType(), null);
		}
	}

	[UnitTest]
	public static void A_file_that_cannot_be_read_during_the_upload_says_so_in_both_languages()
	{
		// Locked: reading the file during the upload fails with an IOException.
		using var dir = new TempDir();
		string path = dir.File("locked.png");
		// 4096 zero bytes, exactly the range that the lock below covers.
		File.WriteAllBytes(path, new byte[4096]);
		var saved = SydalorClient.HttpOverride;
		// The handler reads the whole request body, so the file is read during the send and runs
		// into the lock.
		SydalorClient.HttpOverride = new HttpClient(new Canned(req =>
		{
			req.Content!.ReadAsByteArrayAsync().GetAwaiter().GetResult();
			return Reply(200, "{}");
		}));
		// A second stream holds a byte-range lock on the whole file. Reading those bytes through
		// another stream then fails with an IOException.
		using var guard = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		guard.Lock(0, 4096);
		try
		{
			foreach (string language in new[] { "qps-ploc", "en" })
			{
				using var scope = L.Scope(language);
				L.ClearMissing();
				var err = Failure(() => SydalorClient.UploadAsync("eup_secret", path, null, null, CancellationToken.None));
				// The read failure must come out as an IOException, not be wrapped in another
				// type.
				Check.True(err is IOException, "an IOException: " + err);
				// The English message — English in every language; the user's sentence
				// keeps the words.
				Check.True(err!.Message.StartsWith("Could not read the screenshot: ", StringComparison.Ordinal), "English Message: " + err.Message);
				// In the pseudo-locale the user text must differ from the Message; under English
				// the two must be equal.
				if (language == "qps-ploc") { MarkedUser(err, "read error"); NoMissing("the read error"); }
				else Check.Equal(err.Message, UserText.Of(err), null);
			}
		}
		finally
		{
			// The lock is released before the client is restored, and both happen even when a
			// check fails.
			guard.Unlock(0, 4096);
			SydalorClient.HttpOverride = saved;
		}
	}

	[UnitTest]
	public static void The_screenshot_service_logs_the_english_message_and_shows_the_users_text()
	{
		// The upload fails with a SydalorErrors.Shown exception; the log gets the
		// English message and the toast the user's language.
		var logged = new ConcurrentQueue<string>();
		// Log lines are collected in a concurrent queue, so lines can be added from other threads
		// while the test reads them.
		Action<string> keep = line => logged.Enqueue(line);
		Log.Line += keep;
		try
		{
			using (L.Scope("qps-ploc"))
			{
				L.ClearMissing();
				using var dir = new TempDir();
				// The rig's upload delegate returns a task that already faulted with a Shown
				// timeout exception, so the capture goes straight to the failure path.
				var rig = ScreenshotUploadTests.Make(dir, cloud: true, hasToken: true, sydalor: true,
					copyToClipboard: false, autoUpload: true, history: true,
					upload: (_, _, _, _, _, _) => Task.FromException<SydalorUpload>(SydalorErrors.Shown(
						m => new TimeoutException(m),
						Note.Of("Upload timed out after {minutes} min - the connection is too slow or stalled",
							("minutes", 30)))));
				ScreenshotUploadTests.Capture(rig);
				const string english = "Upload timed out after 30 min - the connection is too slow or stalled";
				// The log line must contain the filled English Message after the "upload failed"
				// prefix.
				Check.True(logged.Any(l => l.Contains("screenshot: upload failed: " + english)), "the log has the English Message");
				// No failure log line may carry the pseudo frame opener.
				Check.False(logged.Any(l => l.Contains("screenshot: upload failed: ") && l.Contains("[!!")), "no pseudo text in the log");
				Marked(rig.Toasts.LastProblemText, "the problem toast text");
				NoMissing("the screenshot failure");
			}
		}
		finally
		{
			// Unsubscribed in finally, so later tests do not keep feeding this queue.
			Log.Line -= keep;
		}
	}

	// ------------------------------ the whole slice, both catalogs, nothing hidden

	[UnitTest]
	public static void Every_key_in_the_slice_sources_is_in_a_catalog_and_every_sydalor_key_is_used()
	{
		// When no source root is found, the test ends without any checks.
		string? root = L10nSourceScan.Root();
		if (root == null) return;
		// Keys of the sydalor and core catalog files are loaded separately from all the others,
		// because each set has its own rule below.
		var sydalor = L10nSourceScan.AreaKeys(root, "sydalor");
		var core = L10nSourceScan.AreaKeys(root, "core");
		var others = new HashSet<string>(StringComparer.Ordinal);
		// Every other area file under Locales/en adds its keys to the set of defined keys.
		foreach (string file in Directory.GetFiles(Path.Combine(root, "Locales", "en"), "*.json"))
		{
			// The area name is the JSON file name without its extension, for example sydalor.json
			// gives "sydalor".
			string area = Path.GetFileNameWithoutExtension(file);
			// Keys from every other area file count as defined, but the unused-key check below
			// applies only to sydalor.json.
			if (area is not ("sydalor" or "core")) others.UnionWith(L10nSourceScan.AreaKeys(root, area));
		}
		// The C# sources of the slice, as paths relative to the root.
		string[] cs =
		{
			"UI\\ShareWindow.xaml.cs", "UI\\SydalorConsentWindow.xaml.cs", "UI\\SydalorWelcomeWindow.xaml.cs",
			"UI\\SydalorPlusTick.cs", "UI\\ShareMenu.cs", "Services\\ShareChoices.cs",
			"Services\\ConsentGate.cs", "Services\\SydalorPopupModel.cs", "Services\\SydalorWelcomeModel.cs",
			"Services\\SydalorClient.cs", "Services\\SydalorConnect.cs", "Services\\SydalorSignInSession.cs",
			"Screenshots\\SydalorNudge.cs", "Services\\ShareFitModel.cs", "Engine\\ShareTranscoder.cs",
			"Engine\\ShareProbe.cs", "Services\\ShareCache.cs", "Services\\AppController.ShareFit.cs",
			"Services\\SydalorErrors.cs",
		};
		// Finds keys passed to L.T, L.Plural and Note.Of in those sources, and the XAML scan adds
		// the keys used in the three windows' markup.
		var hits = L10nSourceScan.CSharp(root, cs, "L.T(", "L.Plural(", "Note.Of(");
		hits.AddRange(L10nSourceScan.Xaml(root, "UI\\ShareWindow.xaml", "UI\\SydalorConsentWindow.xaml", "UI\\SydalorWelcomeWindow.xaml"));
		var used = hits.Select(h => h.Key).ToHashSet(StringComparer.Ordinal);
		// A key is missing only if no catalog set has it. Each entry is "file: key", with repeats
		// removed.
		string[] missing = hits.Where(h => !sydalor.Contains(h.Key) && !core.Contains(h.Key) && !others.Contains(h.Key))
			.Select(h => h.File + ": " + h.Key).Distinct().ToArray();
		// Requiring more than 80 hits catches a scan that silently finds almost nothing, which
		// would make the empty-list checks pass vacuously.
		Check.True(hits.Count > 80, "found the literals of the slice's sources: " + hits.Count);
		Check.Equal(Array.Empty<string>(), missing, "keys the sources ask for that no catalog has");
		// Every sydalor.json key must be used by at least one scanned source, and the list is
		// sorted for a stable failure message.
		string[] unused = sydalor.Where(k => !used.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToArray();
		Check.Equal(Array.Empty<string>(), unused, "sydalor.json keys no source of the slice uses");
		// No sydalor key lives in another catalog file as well.
		string[] owned = sydalor.Where(k => core.Contains(k) || others.Contains(k)).ToArray();
		// No key may be defined in sydalor.json and in any other catalog file at the same time.
		Check.Equal(Array.Empty<string>(), owned, "sydalor.json keys that another catalog file has too");
	}

	// ------------------------------------------------------------------ helpers

	/// <summary>A handler that answers every request with what the test says.</summary>
	private sealed class Canned : HttpMessageHandler
	{
		/// <summary>
		/// The function that maps each request to its canned response.
		/// </summary>
		private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

		public Canned(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

		/// <summary>
		/// The answer runs synchronously, so an exception it throws leaves SendAsync directly and
		/// reaches the client under test as a send failure.
		/// </summary>
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
			=> Task.FromResult(_answer(request));
	}

	/// <summary>A body that never delivers a byte until it is cancelled.</summary>
	private sealed class Stall : Stream
	{
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override void Flush() { }

		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		/// <summary>
		/// Waits until the token is cancelled. The cancelled Task.Delay then throws, so the return
		/// below is never reached and the reader sees a cancellation instead of end of stream.
		/// </summary>
		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
		{
			await Task.Delay(Timeout.Infinite, ct);
			return 0;
		}

		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}
