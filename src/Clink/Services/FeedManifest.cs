using System;

namespace Clink.Services;

/// <summary>One release as the update feed's manifest describes it: channel, version, tag, date, notes and its downloadable assets.</summary>
internal sealed record FeedManifest(string Channel, ReleaseVersion Version, string Tag, DateTimeOffset Published, string NotesUrl,
    string MinRuntime, FeedAsset Exe, FeedAsset Installer, FeedAsset ExeFramework);
