namespace Clink.Services.Localization;

/// <summary>
/// Attaches the text meant for the user to an exception, so it survives the
/// exception being caught and passed on; without it the message is shown.
/// </summary>
internal static class UserText
{
    /// <summary>
    /// Key in Exception.Data; a Note or a string under it replaces the message.
    /// </summary>
    internal const string Key = "Clink.UserText";

    internal static T Attach<T>(this T ex, Note note) where T : Exception
    {
        ex.Data[Key] = note;
        return ex;
    }

    internal static T Attach<T>(T ex, string text) where T : Exception
    {
        ex.Data[Key] = text;
        return ex;
    }

    /// <summary>The text to show; a single wrapped exception is looked through.</summary>
    internal static string Of(Exception ex)
    {
        // A single inner exception is unwrapped so text attached before Task wrapping is still
        // found; two or more are not.
        if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate) ex = aggregate.InnerException!;
        return ex.Data[Key] switch
        {
            Note note => note.Shown,
            string text => text,
            _ => ex.Message,
        };
    }

    /// <summary>The attached note, or the text or message as a verbatim one.</summary>
    internal static Note NoteOf(Exception ex)
    {
        if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate) ex = aggregate.InnerException!;
        return ex.Data[Key] switch
        {
            Note note => note,
            string text => Note.Verbatim(text),
            _ => Note.Verbatim(ex.Message),
        };
    }
}
