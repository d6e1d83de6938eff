using Clink.Services;

namespace Clink.UI;

/// <summary>Decides when choosing the Sydalor+ target counts as ticking it.
/// A selection made in the open list counts at once; any other selection is remembered and counts once focus leaves the item.</summary>
internal sealed class SydalorPlusTick
{
	private bool _pending;

	/// <summary>Whether the account owns Sydalor+: linked through Connect and holding a token.</summary>
	public static bool AccountOwnsPlus(bool linkedViaConnect, bool hasToken) => linkedViaConnect && hasToken;

	/// <summary>Whether this selection ticks Sydalor+ now: <paramref name="box"/> is a pick in the open list,
	/// <paramref name="shown"/> a tick already there.
	/// A selection of Sydalor+ outside the open list is remembered for <see cref="FocusLeft"/> instead.</summary>
	public bool Selected(string targetId, bool box, bool shown)
	{
		// A target that is already ticked never ticks again.
		var ticks = IsSydalorPlus(targetId) && !shown;
		// Every selection overwrites what was remembered, so choosing another target before focus
		// leaves cancels the pending tick.
		_pending = ticks && !box;
		// Only the open list's own selection counts at once.
		return ticks && box;
	}

	/// <summary>Whether leaving this item ticks it, after a selection of Sydalor+ outside the open list; <paramref name="box"/> is a
	/// tick already there. What was remembered is cleared either way.</summary>
	public bool FocusLeft(string targetId, bool box)
	{
		// The target is checked again here, since focus can leave with a different item selected.
		var counted = _pending && !box && IsSydalorPlus(targetId);
		_pending = false;
		return counted;
	}

	/// <summary>Whether the target is Sydalor+, matched through the size target lookup so every id that resolves to it counts.</summary>
	private static bool IsSydalorPlus(string targetId) => Capabilities.SizeTargetFor(targetId).Id == "copiumplus";
}
