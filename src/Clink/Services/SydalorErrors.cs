using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>Sydalor failures: the log reads the English message, the user reads the note in their language.</summary>
internal static class SydalorErrors
{
    public static T Shown<T>(Func<string, T> make, Note note) where T : Exception =>
        UserText.Attach(make(note.English), note);
}
