namespace Clink.Audio;

/// <summary>The tracks the engine records; each has a fixed English name that is also its name in the file.</summary>
internal enum TrackKind { Mix, Game, Mic, Voice, Desktop }

/// <summary>What an audio source is doing, or why it is not running.</summary>
internal enum AudioDetailKind
{
    /// <summary>A device or app name, passed through as it is.</summary>
    Name,
    Everything, EverythingExcept, MixParts, WaitingForApp, NotConnectedOrDisabled, InUseExclusive,
    AccessDenied, MicBlocked, NotOutputDevice, NotInputDevice, AudioServiceDown,
    /// <summary>Free text (an HRESULT), passed through as it is.</summary>
    Other,
}

/// <summary>Why an endpoint cannot be used: none for an active one.</summary>
internal enum AudioProblemKind { None, NotConnected, Disabled }

/// <summary>A source's detail as a kind and its argument; <see cref="English"/> gives the English text.</summary>
internal sealed record AudioDetail(AudioDetailKind Kind, string? Arg = null)
{
    public string English => AudioText.Detail(Kind, Arg);

    public static readonly AudioDetail Everything = new(AudioDetailKind.Everything);
    public static readonly AudioDetail MixParts = new(AudioDetailKind.MixParts);
    public static readonly AudioDetail WaitingForApp = new(AudioDetailKind.WaitingForApp);

    public static AudioDetail EverythingExcept(string? app) => new(AudioDetailKind.EverythingExcept, app);

    /// <summary>A device or app name; no name is no detail.</summary>
    public static AudioDetail? Named(string? name) => name is null ? null : new(AudioDetailKind.Name, name);

    public static AudioDetail Other(string text) => new(AudioDetailKind.Other, text);
}

/// <summary>A capture or render endpoint as the device pickers list it.</summary>
internal sealed record AudioDeviceInfo(string Id, string Name, AudioProblemKind ProblemKind)
{
    public string? Problem => AudioText.Problem(ProblemKind);
}

/// <summary>The English of the audio kinds: track names (also written into clips), details and problems.</summary>
internal static class AudioText
{
    public static string TrackName(TrackKind kind) => kind switch
    {
        TrackKind.Mix => "Mix",
        TrackKind.Game => "Game",
        TrackKind.Mic => "Mic",
        TrackKind.Voice => "Voice",
        TrackKind.Desktop => "Desktop",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public static bool TryKindOf(string name, out TrackKind kind)
    {
        foreach (var k in Enum.GetValues<TrackKind>())
            if (TrackName(k) == name) { kind = k; return true; }
        kind = default;
        return false;
    }

    /// <summary>The kind of a track name; an unknown name is a bug.</summary>
    public static TrackKind KindOf(string name)
        => TryKindOf(name, out var kind) ? kind : throw new ArgumentException($"Not a track name: {name}", nameof(name));

    public static string? Problem(AudioProblemKind kind) => kind switch
    {
        AudioProblemKind.NotConnected => "not connected",
        AudioProblemKind.Disabled => "disabled",
        _ => null,
    };

    public static string Detail(AudioDetailKind kind, string? arg) => kind switch
    {
        AudioDetailKind.Everything => "everything",
        AudioDetailKind.EverythingExcept => "everything except " + arg,
        AudioDetailKind.MixParts => "game + mic + voice, always track 1",
        AudioDetailKind.WaitingForApp => "waiting for app",
        AudioDetailKind.NotConnectedOrDisabled => "not connected or disabled",
        AudioDetailKind.InUseExclusive => "in use by another app (exclusive mode)",
        AudioDetailKind.AccessDenied => "access denied",
        AudioDetailKind.MicBlocked => "blocked: allow microphone access for desktop apps in Windows privacy settings",
        AudioDetailKind.NotOutputDevice => "not an output device",
        AudioDetailKind.NotInputDevice => "not an input device",
        AudioDetailKind.AudioServiceDown => "Windows Audio service not running",
        _ => arg ?? "",
    };

    /// <summary>The detail of a track row; a track that only feeds the mix says so.</summary>
    public static string? Detail(AudioDetail? info, bool mixOnly)
    {
        var detail = info?.English;
        if (!mixOnly) return detail;
        return detail is null ? "mix only" : detail + ", mix only";
    }
}
