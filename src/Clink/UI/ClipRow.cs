using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Clink.Services;
using Clink.Services.Localization;
using static Clink.Services.Localization.L;

namespace Clink.UI;

/// <summary>One row, created once and then updated in place. Progress comes from the uploader, thumbnail from the cache, status from wherever the action is reported.</summary>
internal sealed class ClipRow : INotifyPropertyChanged
{
	/// <summary>
	/// Backing fields for the raised properties. Each is changed only through its property or
	/// through SetNesting and SetSelection, so that a notification always goes out.
	/// </summary>
	private BitmapSource? _thumb;
	private bool _uploading, _problem, _gone, _deleting;
	private double _progress;
	private string? _status;
	private ClipRowKind _kind;
	private int _childCount;
	private bool _expanded, _selected, _selectMode;

	// These texts are seen a lot, so they are given their own properties.
	public static string ArchiveOffline
	{
		get { return Clink.Services.Localization.L.T("archive offline", []); }
	}
	public static string DeletedFromArchiveText
	{
		get { return Clink.Services.Localization.L.T("deleted from the archive", []); }
	}
	public static string LocalDeleted
	{
		get { return Clink.Services.Localization.L.T("local file deleted", []); }
	}

	public static string LookingText
	{
		get { return Clink.Services.Localization.L.T("Looking in the archive…", []); }
	}
	public static string LinkCopiedText
	{
		get { return Clink.Services.Localization.L.T("Link copied to clipboard", []); }
	}

	// Names which action could not find its file in the archive.
	// The same text the offline status has, just with the action named in it.
	public static string CannotText(string what)
	{
		return what switch
		{
			"share" => Clink.Services.Localization.L.T("archive offline: cannot share right now", []),
			"save" => Clink.Services.Localization.L.T("archive offline: cannot save right now", []),
			"trim" => Clink.Services.Localization.L.T("archive offline: cannot trim right now", []),
			"open its folder" => Clink.Services.Localization.L.T("archive offline: cannot open its folder right now", []),
			"play it" => Clink.Services.Localization.L.T("archive offline: cannot play it right now", []),
			_ => ArchiveOffline
		};
	}

	// The five "cannot" statuses, recognised by their text.
	private static readonly string[] s_cannotWhat = ["share", "save", "trim", "open its folder", "play it"];
	/// <summary>
	/// The texts are translated again on every call, so a status set before a language change no
	/// longer counts as a "cannot" status.
	/// </summary>
	private static bool IsCannotText(string s)
	{
		return s_cannotWhat.Any(w => CannotText(w) == s);
	}

	public ClipRow(ClipEntry e) { Entry = e; }
	public ClipEntry Entry { get; }
	private bool _hasLocal = true;

	public string Title
	{
		get
		{
			// The game this was played in is missing when the name file is off, or for a clip taken outside a game.
			// In that case the name is the date, which is already on the second line, so that date is not repeated here.
			if (!string.IsNullOrEmpty(Entry.Game))
			{
				return Entry.IsTrim
					? Clink.Services.Localization.L.T("{game} (trim)", ("game", Clink.Services.Localization.L.Isolate(Entry.Game)))
					: L.Isolate(Entry.Game);
			}
			return Entry.IsTrim
				? Clink.Services.Localization.L.T("Trimmed clip", [])
				: Clink.Services.Localization.L.T("Clip", []);
		}
	}

	/// <summary>The game this clip was played in, or nothing when the name holds that already.</summary>
	public string? GameTitle
	{
		// This is Title itself, so a trim's game title carries the "(trim)" suffix too.
		get { return string.IsNullOrEmpty(Entry.Game) ? null : Title; }
	}
	public string Meta
	{
		// The duration is read later than the file size, so a row can briefly have a size but no duration.
		get
		{
			// With Duration 0 the line reads like "Mar 3, 14:05 · 12 MB", with no empty length
			// part between the date and the size.
			var length = Entry.Duration > 0 ? L.ClipLength(Entry.Duration) + " · " : "";
			return L.Isolate(Entry.Created.ToString("MMM d, HH:mm", L.FormatCulture)) + " · " + length + L.Bytes(Entry.Size);
		}
	}

	/// <summary>The second line of a cloud-only clip, which has no local file to measure.</summary>
	public string CloudMeta
	{
		// The order of the checks matters. With a local file, only an archive note is added.
		// Without one, the row says "local deleted" when not archived, "deleted from the archive"
		// when the recheck found it gone, and "archive offline" otherwise.
		get
		{
			// The size may be 0 here, and is then left out.
			var size = Entry.Size > 0 ? " · " + L.Bytes(Entry.Size) : "";
			// What the clip is now, said in its own words rather than as a problem.
			// A clip that is in neither place anymore is said outright, rather than left to be discovered by Play.
			var archived = HasLocalFile ? Entry.IsArchived ? " · " + L.T("in the archive", []) : "" :
				!Entry.IsArchived ? " · " + LocalDeleted :
				DeletedFromArchive ? " · " + DeletedFromArchiveText :
				" · " + ArchiveOffline;
			// Unlike Meta, this includes the year, since cloud-only clips can be older.
			return L.Isolate(Entry.Created.ToString("MMM d, yyyy HH:mm", L.FormatCulture)) + size + archived;
		}
	}

	// ---- Share link state, which stays readable while the upload menu is closed ----

	public string ShareLabel => ShareChoices.ButtonLabel(CloudOn, HasToken, HasLink);
	public string ShareName => ShareChoices.ButtonName(CloudOn, HasToken, HasLink);
	public bool ShareSplit => ShareChoices.IsSplit(CloudOn, HasToken, HasLink);
	public bool SharePlainVisible => ShareChoices.PlainVisible(CloudOn, HasToken, HasLink);
	public IReadOnlyList<ShareChoiceItem> ShareMenuItems => ShareChoices.For(CloudOn, HasToken, HasLink);

	/// <summary>Whether the signed-in account owns a Sydalor account.</summary>
	private static bool HasToken
	{
		// With no controller yet, this counts as having no token.
		get { return AppController.Instance?.HasSydalorToken == true; }
	}

	/// <summary>Whether the signed-in account has cloud sharing turned on.</summary>
	private static bool CloudOn
	{
		// "!= false" makes a missing controller count as cloud sharing on, not off.
		get { return AppController.Instance?.Settings.CloudSharingEnabled != false; }
	}

	// ---- Row styling ----

	/// <summary>Whether the share button shows, decided from cloud sharing and whether the clip already has a link.</summary>
	public bool ShareVisible => ShareChoices.Visible(CloudOn, HasLink);
	public bool HasLink => !string.IsNullOrEmpty(Entry.SydalorLink);
	public string? Link => Entry.SydalorLink;
	public bool IsShared => Entry.IsShared;
	public bool IsTrim => Entry.IsTrim;
	public bool IsArchived => Entry.IsArchived;

	/// <summary>A clip still only in the clip folder: not shared, not a trim and not archived.</summary>
	public bool IsLocalOnly => !Entry.IsShared && !Entry.IsTrim && !Entry.IsArchived;

	/// <summary>The archived row's tooltip: when the clip was archived and into which folder.</summary>
	public string ArchiveTip => Entry.IsArchived ? L.T("Archived {date} → {folder}", ("date", L.Isolate(Entry.ArchivedAt!.Value.ToString("MMM d, HH:mm", L.FormatCulture))), ("folder", L.Ltr(Path.GetDirectoryName(Entry.Path) ?? ""))) : "";

	public bool HasLocalFile
	{
		get { return _hasLocal; }
		set
		{
			// Unchanged values raise nothing. This matters because CloudMeta is rebuilt on every
			// raise.
			if (_hasLocal == value) return;
			_hasLocal = value;
			Raise(nameof(HasLocalFile));
			// CloudMeta reads HasLocalFile, so it must be raised along with it.
			Raise(nameof(CloudMeta));
		}
	}

	// An archive-only clip's file was found to be gone from the archive.
	public bool DeletedFromArchive
	{
		get { return _gone; }
		set
		{
			if (_gone == value) return;
			_gone = value;
			Raise(nameof(CloudMeta));
		}
	}

	/// <summary>Whether this row is ticked.</summary>
	public bool Checked { get; set; }

	public long CheckedSize { get; set; }

	// Whether the archive is being looked in for this clip.
	public bool Looking { get; set; }

	public BitmapSource? Thumbnail
	{
		get { return _thumb; }
		// This raises on every set, even when the value is unchanged.
		set { _thumb = value; Raise(nameof(Thumbnail)); }
	}
	public bool IsUploading
	{
		get { return _uploading; }
		set { _uploading = value; Raise(nameof(IsUploading)); }
	}
	/// <summary>The clip is being saved, so it must not be deleted while the save runs.</summary>
	public bool IsSaving { get; set; }
	public static string SavingDeleteText
	{
		get { return Clink.Services.Localization.L.T("This clip is being saved. Delete it after the save finishes.", []); }
	}

	/// <summary>The file is being deleted, so the row is no longer a deletion target.</summary>
	public bool IsDeleting
	{
		get { return _deleting; }
		// CanDelete is derived from _deleting, so both are raised together.
		set { _deleting = value; Raise(nameof(IsDeleting)); Raise(nameof(CanDelete)); }
	}

	public bool CanDelete => !_deleting;
	public double Progress
	{
		get { return _progress; }
		set { _progress = value; Raise(nameof(Progress)); }
	}
	public string? Status
	{
		get { return _status; }
		set { _status = value; Raise(nameof(Status)); }
	}
	public bool IsProblem
	{
		get { return _problem; }
		set { _problem = value; Raise(nameof(IsProblem)); }
	}


	// ---- Nesting: where this row sits in the carousel tree ----

	/// <summary>Where this row sits in the tree: a parent, one of its children, or - the common case - neither.</summary>
	public bool IsParent => _kind == ClipRowKind.Parent;
	public bool IsChild => _kind == ClipRowKind.Child;
	public bool IsExpanded => _expanded;

	/// <summary>The parent's child count, for its label; 0 anywhere else.</summary>
	public int ChildCount => _childCount;
	public string TrimsLabel => ClipGrouping.TrimsLabel(_childCount);
	public string ToggleName => ClipGrouping.ToggleName(_expanded, _childCount, GameTitle, Entry.IsTrim);

	/// <summary>Children sit one step in from their parent, so the two levels read as levels and not a flat list.</summary>
	public Thickness NestMargin => new(IsChild ? 28 : 0, 0, 0, 2);

	/// <summary>Sets this row's place in the tree, raising only the properties whose value changed.</summary>
	public void SetNesting(ClipRowKind kind, int childCount, bool expanded)
	{
		// When nothing changed, nothing is raised, so repeated layout passes stay cheap.
		if (_kind == kind && _childCount == childCount && _expanded == expanded) return;
		_kind = kind;
		_childCount = childCount;
		_expanded = expanded;
		// This list must name every property that reads _kind, _childCount or _expanded. A
		// property left out would show a stale value.
		foreach (var name in new[] { nameof(IsParent), nameof(IsChild), nameof(IsExpanded), nameof(ChildCount), nameof(TrimsLabel), nameof(ToggleName), nameof(NestMargin) })
		{
			Raise(name);
		}
	}


	// ---- Select mode ----

	/// <summary>Whether this clip is selected.</summary>
	public bool IsSelected => _selected;

	/// <summary>Whether select mode is open. The list sets this, not the row alone.</summary>
	public bool SelectMode => _selectMode;

	/// <summary>What the checkbox reads aloud, with the text that follows it: without this an assistive user reaches a row of checkboxes and hears "checkbox" for every one.</summary>
	public string SelectName
	{
		get
		{
			var date = L.Isolate(Entry.Created.ToString("MMM d, HH:mm", L.FormatCulture));
			var game = GameTitle;
			if (game != null)
				return L.T("Select {title}, {date}", ("title", game), ("date", date));
			return Entry.IsTrim ? L.T("Select Trimmed clip, {date}", ("date", date)) : L.T("Select Clip, {date}", ("date", date));
		}
	}

	public void SetSelection(bool selected, bool selectMode)
	{
		// This runs for every visible row whenever the select list changes, so only actually changed values are raised, or each change would repaint the whole carousel.
		if (_selected != selected)
		{
			_selected = selected;
			Raise(nameof(IsSelected));
		}
		if (_selectMode != selectMode)
		{
			_selectMode = selectMode;
			Raise(nameof(SelectMode));
		}
	}


	/// <summary>Marks the row as having a problem, with the text as its status.</summary>
	public void SetProblem(string text)
	{
		IsProblem = true;
		Status = text;
	}

	/// <summary>Shows a file problem, unless the row already shows a status that is not a file problem.</summary>
	public void SetFileProblem(string text)
	{
		// A "cannot" status outranks the archive being offline: the recheck can turn one into the other, and should not be able to un-say the reason an action failed.
		var cannot = _status != null && text == ArchiveOffline && IsCannotText(_status);
		// A status that is not a file problem is never overwritten. A file problem is replaced
		// only by a different one, and never by "archive offline" when it is a "cannot" status.
		// For example, "cannot share" followed by "archive offline" stays "cannot share".
		if (_status == null || (IsFileProblem(_status) && _status != text && !cannot))
			SetProblem(text);
	}

	/// <summary>Clears the status when it is a file problem.</summary>
	public void ClearFileProblem()
	{
		// Only file problems are cleared. Any other status and its problem flag stay.
		if (_problem && Status != null && IsFileProblem(Status)) { Status = null; IsProblem = false; }
	}

	private static bool IsFileProblem(string s) => s == ArchiveOffline || IsCannotText(s) || s == DeletedFromArchiveText || s == LocalDeleted;

	/// <summary>Raises the properties read from the clip, for when the share link state changes without the clip list being re-displayed.</summary>
	public void Refresh()
	{
		// These are the properties that read Entry or the share state. Nesting and selection raise
		// their own properties in SetNesting and SetSelection.
		foreach (var name in new[] { nameof(ShareLabel), nameof(ShareName), nameof(ShareVisible), nameof(ShareSplit), nameof(SharePlainVisible), nameof(ShareMenuItems), nameof(HasLink), nameof(Link), nameof(Meta), nameof(CloudMeta), nameof(Title), nameof(IsShared), nameof(IsTrim), nameof(IsArchived), nameof(IsLocalOnly), nameof(ArchiveTip), nameof(ToggleName), nameof(SelectName) })
		{
			Raise(name);
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;
	private void Raise([CallerMemberName] string? name = null)
	{
		// The name defaults to the calling property through CallerMemberName.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
