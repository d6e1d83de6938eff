namespace Clink.Capture;

/// <summary>What became of the yellow outline Windows draws around a captured screen.</summary>
internal enum CaptureBorderState
{
    /// <summary>The outline is off.</summary>
    Hidden,
    /// <summary>No capture has reported yet: like Hidden, nothing to tell (AppController.CaptureBorderKnown
    /// says which).</summary>
    Unknown = Hidden,
    /// <summary>Turning it off was accepted, but whether it is off is not known.</summary>
    Unconfirmed,
    /// <summary>Windows settings do not let apps turn it off.</summary>
    Denied,
    /// <summary>This Windows cannot turn it off (needs Windows 11).</summary>
    UnsupportedOs,
    /// <summary>Turning it off threw.</summary>
    SetFailed,
}
