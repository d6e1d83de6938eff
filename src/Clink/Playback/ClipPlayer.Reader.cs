using Clink.Services.Localization;
using Windows.Win32.Foundation;
using Windows.Win32.Media.MediaFoundation;
using Windows.Win32.System.Com.StructuredStorage;
using Windows.Win32.System.Variant;

namespace Clink.Playback;

// The reader calls the player shares.
internal sealed unsafe partial class ClipPlayer
{
    static void Check(HRESULT hr, string what) => Native.ComUtil.Check(hr, what);

    /// <summary>Moves the reader to <paramref name="seconds"/>; the decoder goes on from the keyframe before it.</summary>
    static void SeekReader(IMFSourceReader* reader, double seconds)
    {
        var at = new PROPVARIANT();
        at.Anonymous.Anonymous.vt = VARENUM.VT_I8;
        at.Anonymous.Anonymous.Anonymous.hVal = (long)Math.Round(Math.Max(0, seconds) * 1e7);
        var format = Guid.Empty;
        Check(reader->SetCurrentPosition(&format, &at), "SetCurrentPosition");
    }
}

/// <summary>The preview could not open a clip; the note is what the user is shown, its English the message.</summary>
internal sealed class ClipPlayerException : Exception
{
    public ClipPlayerException(Services.Note note) : base(note.English) => UserText.Attach(this, note);
}
