using System;
using System.Collections.Generic;
using System.IO;

namespace Clink.Services;

////
/// Settings found in another package's private copy of AppData.
////
internal sealed record ForeignSettings(
    string Package,                       // package name, taken from the path
    string Folder,                        // .../LocalCache/Roaming/clink
    DateTime SavedUtc,                    // settings.json's last write
    IReadOnlyList<string> Differences)
{
    public string? FriendlyName      => AppDataRedirect.FriendlyNameOf(Package);
    public string  SettingsPath      => Path.Combine(Folder, "settings.json");
    /// clips.json in the same folder.
    public string? ClipsPath         => Path.Combine(Folder, "clips.json");
    /// Package and save time in ticks, separated by '|'.
    public string  DeclineKey        => $"{Package}|{SavedUtc.Ticks}";

    /// <summary>
    /// The fixed format and invariant culture keep the text the same in every locale; only the time
    /// zone follows the machine.
    /// </summary>
    public string  SavedLocalText    => SavedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

////
/// Outcome of restoring a settings file.
////
internal sealed record ImportResult(string BackupPath,            // where the previous file was kept
                                    string? ClipsProblem,          // set if clips.json could not be brought across.
                                    IReadOnlyList<string>? NetworkPathsKept = null,   // UNC paths in the profile
                                    Func<string>? ClipsReason = null)   // resolved only when a notice or a log line is wanted
{
    /// <summary>
    /// ClipsReason wins over ClipsProblem, and the Build delegate defers the text until the note is
    /// shown.
    /// </summary>
    public Note? ClipsNoticeNote => ClipsReason is not null
        ? Note.Build(() => SettingsImport.ClipsNoticeFor(ClipsReason()))
        : ClipsProblem is not null ? Note.Build(() => SettingsImport.ClipsNoticeFor(ClipsProblem)) : null;
    /// <summary>
    /// This form reads only ClipsProblem, so a result that holds only ClipsReason has a note here
    /// but no plain notice.
    /// </summary>
    public string? ClipsNotice => ClipsProblem is null ? null : SettingsImport.ClipsNoticeFor(ClipsProblem);

    public string? NetworkPathsNotice {
        get {
            var kept = NetworkPathsKept;
            // An empty list yields no notice, the same as null.
            return kept is { Count: > 0 } ? SettingsImport.NetworkPathsNoticeFor(kept) : null;
        }
    }
}
