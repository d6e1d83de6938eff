using Clink.Services;

namespace Clink.Tests;

/// <summary>Where the Clink executable lives. Classified from paths and the shell's cloud-root list.</summary>
internal static class InstallLocationTests
{
    /// <summary>
    /// Drive-type codes returned by the fake DriveTypeOf probe. Env defaults every drive to
    /// DriveFixed, so a path is removable, optical or remote only when a test passes its own
    /// lambda.
    /// </summary>
    private const uint DriveRemovable = 2;
    private const uint DriveFixed = 3;
    private const uint DriveRemote = 4;
    private const uint DriveCdRom = 5;

    /// <summary>
    /// Attribute bits returned by the fake AttributesOf probe. The tests treat RecallOnDataAccess,
    /// Pinned and Unpinned as cloud markers. Archive and RecallOnOpen on their own are not cloud
    /// markers.
    /// </summary>
    private const int AttrArchive = 0x20;
    private const int AttrRecallOnOpen = 0x40000;
    private const int AttrPinned = 0x80000;
    private const int AttrUnpinned = 0x100000;
    private const int AttrRecallOnDataAccess = 0x400000;

    /// <summary>
    /// A null argument falls back to a default: no cloud roots from variables or reader, every
    /// drive fixed, every attribute zero, and the local Documents folder. The null! defaults let
    /// callers omit the parameters despite non-null types.
    /// </summary>
    private static InstallEnvironment Env(string[] cloudEnv = null!, string[] registry = null!,
        Func<string, uint> drive = null!, Func<string, int> attrs = null!,
        string documents = null!)
    {
        // InstallEnvironment supports with-expressions, so tests derive variants from this
        // baseline by replacing a single folder, reader or probe.
        return new InstallEnvironment
        {
            Downloads = @"C:\Users\u\Downloads",
            Desktop = @"C:\Users\u\Desktop",
            Documents = documents ?? @"C:\Users\u\Documents",
            ProgramsFolder = @"C:\Users\u\AppData\Local\Programs",
            ProgramFiles = [@"C:\Program Files", @"C:\Program Files (x86)"],
            Temp = [@"C:\Users\u\AppData\Local\Temp", @"C:\Windows\Temp"],
            CloudEnvRoots = cloudEnv ?? [],
            CloudReader = new FakeRoots(registry ?? []),
            DriveTypeOf = drive ?? (_ => DriveFixed),
            AttributesOf = attrs ?? (_ => 0)
        };
    }

    /// <summary>
    /// A null environment means a fresh Env(), so most checks share the same fake user layout.
    /// </summary>
    private static LocationClass Of(string path, InstallEnvironment env = null!) =>
        InstallLocation.Classify(path, env ?? Env());

    [UnitTest]
    public static void Downloads_desktop_documents_and_other_are_told_apart()
    {
        Check.Equal(LocationClass.Downloads, Of(@"C:\Users\u\Downloads\Clink.exe"));
        Check.Equal(LocationClass.Downloads, Of(@"C:\Users\u\Downloads\sub\Clink.exe"));
        Check.Equal(LocationClass.Desktop, Of(@"C:\Users\u\Desktop\Clink.exe"));
        Check.Equal(LocationClass.Documents, Of(@"C:\Users\u\Documents\Clink\Clink.exe"));
        Check.Equal(LocationClass.Other, Of(@"D:\Tools\Clink.exe"));
        // Matching works on whole path segments. DownloadsX begins with the same letters as
        // Downloads but is not inside it.
        Check.Equal(LocationClass.Other, Of(@"C:\Users\u\DownloadsX\Clink.exe"),
            "a sibling that starts with the same letters");
    }

    [UnitTest]
    public static void A_browser_duplicate_name_is_still_a_downloads_exe()
    {
        Check.Equal(LocationClass.Downloads, Of(@"C:\Users\u\Downloads\Clink (1).exe"));
        // A parenthesised number directly before the extension counts, with or without a space
        // before it. Text after the bracket, or a null path, does not count.
        Check.True(InstallLocation.IsBrowserDuplicateName(@"C:\Users\u\Downloads\Clink (1).exe"));
        Check.True(InstallLocation.IsBrowserDuplicateName(@"C:\x\Clink (12).exe"));
        Check.True(InstallLocation.IsBrowserDuplicateName(@"C:\x\Clink(1).exe"));
        Check.False(InstallLocation.IsBrowserDuplicateName(@"C:\x\Clink.exe"));
        Check.False(InstallLocation.IsBrowserDuplicateName(@"C:\x\Clink(1)x.exe"));
        Check.False(InstallLocation.IsBrowserDuplicateName(null));
    }

    [UnitTest]
    public static void Paths_are_compared_without_case_trailing_separators_or_the_long_path_prefix()
    {
        // Windows is case-insensitive, and Explorer shows the real casing; nobody can be sure of it.
        Check.Equal(LocationClass.Downloads, Of(@"c:\USERS\U\downloads\clink.EXE"));
        // The \\?\ long-path prefix is stripped and forward slashes are treated as separators
        // before matching.
        Check.Equal(LocationClass.Downloads, Of(@"\\?\C:\Users\u\Downloads\Clink.exe"));
        Check.Equal(LocationClass.Downloads, Of("C:/Users/u/Downloads/Clink.exe"));
        // '..' is resolved before the comparison.
        Check.Equal(LocationClass.Downloads, Of(@"C:\Users\u\Other\..\Downloads\Clink.exe"));
        // Normalize drops a trailing separator except at a drive root, where both C: and C:\
        // become C:\. The \\?\UNC\ form becomes a plain \\server path, and whitespace alone gives
        // an empty string.
        Check.Equal(@"C:\Users\u", InstallLocation.Normalize(@"C:\Users\u\"));
        Check.Equal(@"C:\", InstallLocation.Normalize(@"C:\"));
        Check.Equal(@"C:\", InstallLocation.Normalize("C:"));
        Check.Equal(@"\\srv\share\a", InstallLocation.Normalize(@"\\?\UNC\srv\share\a\"));
        Check.Equal("", InstallLocation.Normalize("  "));

        // A configured folder with a trailing separator still matches, because the folder and the
        // path pass through the same normalization.
        InstallEnvironment e = Env() with { Downloads = @"C:\Users\u\Downloads\" };
        Check.Equal(LocationClass.Downloads, Of(@"C:\Users\u\Downloads\Clink.exe", e));
    }

    [UnitTest]
    public static void Temp_and_zip_extraction_folders_are_temp()
    {
        Check.Equal(LocationClass.Temp, Of(@"C:\Users\u\AppData\Local\Temp\Clink.exe"));
        Check.Equal(LocationClass.Temp, Of(@"C:\Users\u\AppData\Local\Temp\Temp1_Clink.zip\Clink.exe"));
        Check.Equal(LocationClass.Temp, Of(@"C:\Windows\Temp\x\Clink.exe"));
        // Extraction folders count as temp even outside the Temp folders. These include a TempN_
        // prefix with .zip, any folder ending in .zip, a 7zO prefix and a Rar$EX prefix. A name
        // that merely begins with Temp, such as Temperature, does not count.
        Check.Equal(LocationClass.Temp, Of(@"D:\Stuff\Temp3_Clink.zip\Clink.exe"));
        Check.Equal(LocationClass.Temp, Of(@"D:\Stuff\Clink.zip\Clink.exe"));
        Check.Equal(LocationClass.Temp, Of(@"D:\Stuff\7zO12AB34CD\Clink.exe"));
        Check.Equal(LocationClass.Temp, Of(@"D:\Stuff\Rar$EXa1234.567\Clink.exe"));
        Check.Equal(LocationClass.Other, Of(@"D:\Stuff\Temperature\Clink.exe"));
    }

    [UnitTest]
    public static void Program_files_and_the_programs_folder_are_told_apart()
    {
        Check.Equal(LocationClass.ProgramFiles, Of(@"C:\Program Files\Clink\Clink.exe"));
        Check.Equal(LocationClass.ProgramFiles, Of(@"C:\Program Files (x86)\Clink\Clink.exe"));
        Check.Equal(LocationClass.ProgramsFolder,
            Of(@"C:\Users\u\AppData\Local\Programs\Clink\Clink.exe"));
        // Only the Programs subfolder counts. A sibling folder under AppData\Local is Other.
        Check.Equal(LocationClass.Other, Of(@"C:\Users\u\AppData\Local\Clink\Clink.exe"));
    }

    [UnitTest]
    public static void A_unc_path_or_a_mapped_network_drive_is_network()
    {
        Check.Equal(LocationClass.Network, Of(@"\\nas\share\Clink.exe"));
        Check.Equal(LocationClass.Network, Of(@"\\?\UNC\nas\share\Clink.exe"));
        // The probe receives the path's drive root, and here only drive Z reports remote.
        InstallEnvironment e = Env(drive: root =>
            root.StartsWith("Z", StringComparison.OrdinalIgnoreCase) ? DriveRemote
                                                                     : DriveFixed);
        Check.Equal(LocationClass.Network, Of(@"Z:\tools\Clink.exe", e));
        Check.Equal(LocationClass.Other, Of(@"D:\tools\Clink.exe", e));
        // Network outranks Downloads, so the usual Downloads layout on a remote drive is still
        // Network.
        Check.Equal(LocationClass.Network, Of(@"Z:\Users\u\Downloads\Clink.exe", e));
    }

    [UnitTest]
    public static void A_removable_or_optical_drive_is_removable_and_beats_downloads()
    {
        InstallEnvironment e = Env(drive: root =>
            root.StartsWith("E", StringComparison.OrdinalIgnoreCase) ? DriveRemovable :
            root.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? DriveCdRom :
                                                                       DriveFixed);
        // The removable code and the optical code both map to Removable.
        Check.Equal(LocationClass.Removable, Of(@"E:\Clink.exe", e));
        Check.Equal(LocationClass.Removable, Of(@"F:\Clink.exe", e));
        // A Downloads folder on a USB stick is still a USB stick.
        InstallEnvironment d = Env(drive: _ => DriveRemovable) with
            { Downloads = @"E:\Downloads" };
        Check.Equal(LocationClass.Removable, Of(@"E:\Downloads\Clink.exe", d));
    }

    [UnitTest]
    public static void Precedence_is_network_removable_temp_program_files_programs_cloud_downloads()
    {
        // Making the whole profile a sync root shows what outranks Cloud. Temp and ProgramsFolder
        // still win, while Downloads, Desktop and Documents become Cloud.
        InstallEnvironment cloudUser = Env(cloudEnv: [@"C:\Users\u"]);
        // Temp inside a synced folder is still temp.
        Check.Equal(LocationClass.Temp, Of(@"C:\Users\u\AppData\Local\Temp\Clink.exe", cloudUser));
        Check.Equal(LocationClass.ProgramsFolder,
            Of(@"C:\Users\u\AppData\Local\Programs\Clink\Clink.exe", cloudUser));
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\Downloads\Clink.exe", cloudUser));
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\Desktop\Clink.exe", cloudUser));
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\Documents\Clink.exe", cloudUser));
        // A sync root at the drive root does not swallow Program Files.
        InstallEnvironment cloudRoot = Env(cloudEnv: [@"C:\"]);
        // Program Files is checked before cloud roots, so even a sync root of C:\ leaves it as
        // ProgramFiles.
        Check.Equal(LocationClass.ProgramFiles, Of(@"C:\Program Files\Clink\Clink.exe", cloudRoot));
    }

    [UnitTest]
    public static void A_onedrive_documents_folder_is_cloud_and_documents_is_reported_synced()
    {
        const string onedrive = @"C:\Users\u\OneDrive";
        // IsDocumentsCloudSynced asks whether the configured Documents folder lies under a cloud
        // root. A null Documents gives false rather than an exception.
        InstallEnvironment e = Env(cloudEnv: [onedrive], documents: onedrive + @"\Documents");
        Check.Equal(LocationClass.Cloud, Of(onedrive + @"\Documents\Clink\Clink.exe", e));
        Check.True(InstallLocation.IsDocumentsCloudSynced(e));
        Check.False(InstallLocation.IsDocumentsCloudSynced(Env()), "plain local Documents");
        Check.False(InstallLocation.IsDocumentsCloudSynced(Env() with { Documents = null }));
    }

    [UnitTest]
    public static void Every_onedrive_variable_and_registry_source_is_a_cloud_root()
    {
        // Roots from environment variables and from the reader are merged. The reader's trailing
        // separator is trimmed, and the expected count of four shows that nothing is duplicated or
        // added.
        InstallEnvironment e = Env(
            cloudEnv: [@"C:\Users\u\OneDrive", @"C:\Users\u\OneDrive - Contoso"],
            registry: [@"D:\Dropbox", @"C:\Users\u\OneDrive Personal\"]);
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\OneDrive\x\Clink.exe", e));
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\OneDrive - Contoso\Clink.exe", e));
        Check.Equal(LocationClass.Cloud, Of(@"D:\Dropbox\Clink.exe", e), "a Dropbox root (sync root manager)");
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\OneDrive Personal\Clink.exe", e),
            "a registered root with a trailing separator");
        // As with the known folders, a root matches only whole segments, so DropboxOther is not
        // under D:\Dropbox.
        Check.Equal(LocationClass.Other, Of(@"D:\DropboxOther\Clink.exe", e));
        Check.Equal(4, InstallLocation.CloudRoots(e).Count, "four roots, normalised");
    }

    [UnitTest]
    public static void Cloud_file_attributes_make_a_file_or_its_folder_cloud()
    {
        int[] bits = [AttrRecallOnDataAccess, AttrPinned, AttrUnpinned];
        for (int i = 0; i < bits.Length; i++)
        {
            int bit = bits[i];
            // Each cloud bit is combined with Archive, so classification must test the single bit
            // rather than compare the whole attribute value.
            InstallEnvironment e = Env(attrs: p => p.EndsWith("Clink.exe", StringComparison.OrdinalIgnoreCase)
                ? bit | AttrArchive : AttrArchive);
            Check.Equal(LocationClass.Cloud, Of(@"D:\Stuff\Clink.exe", e),
                "file bit 0x" + bit.ToString("X"));
        }
        // Here only the parent folder carries Pinned and the file's own attributes are zero, so
        // the folder's bits are consulted as well as the file's.
        InstallEnvironment folder = Env(attrs: p => p.EndsWith(@"Stuff", StringComparison.OrdinalIgnoreCase)
            ? AttrPinned : 0);
        Check.Equal(LocationClass.Cloud, Of(@"D:\Stuff\Clink.exe", folder), "the folder is pinned");
        // Ordinary files carry other bits; none of them are cloud bits.
        Check.Equal(LocationClass.Other, Of(@"D:\Stuff\Clink.exe", Env(attrs: _ => 0x21)));
        // RecallOnOpen is not among the cloud bits, so this path stays Other.
        Check.Equal(LocationClass.Other, Of(@"D:\Stuff\Clink.exe",
            Env(attrs: _ => AttrRecallOnOpen)), "RECALL_ON_OPEN alone is not a cloud file");
    }

    [UnitTest]
    public static void A_broken_reader_or_probe_does_not_throw()
    {
        // Every probe and the reader throw. Classification must still reach Downloads from the
        // path alone, and a null or empty path gives Other.
        InstallEnvironment e = Env() with
        {
            CloudReader = new ThrowingReader(),
            AttributesOf = _ => throw new InvalidOperationException("x"),
            DriveTypeOf = _ => throw new InvalidOperationException("y")
        };
        Check.Equal(LocationClass.Downloads, Of(@"C:\Users\u\Downloads\Clink.exe", e));
        Check.Equal(LocationClass.Other, Of(null, e));
        Check.Equal(LocationClass.Other, Of("", e));
    }

    [UnitTest]
    public static void The_system_environment_and_registry_reader_run_without_throwing()
    {
        // This test runs against the real machine, so it only asserts that nothing throws and that
        // Documents and the reader's list are non-null.
        InstallEnvironment env = InstallEnvironment.FromSystem();
        Check.NotNull(env.Documents);
        InstallLocation.CloudRoots(env); // may discover none at all
        InstallLocation.Classify(Environment.ProcessPath, env);
        Check.NotNull(new RegistryCloudRootReader().ReadRoots());
    }

    [UnitTest]
    public static void The_cloud_roots_are_read_once_per_environment()
    {
        // Cloud roots are cached per environment. Five classifications plus a direct CloudRoots
        // call cause one read, and the cached root still classifies D:\Cloud paths as Cloud.
        var reader = new CountingReader();
        InstallEnvironment e = Env() with { CloudReader = reader };
        for (int i = 0; i < 5; i++) Of(@"D:\Cloud\x\Clink.exe", e);
        InstallLocation.CloudRoots(e);
        Check.Equal(1, reader.Reads);
        Check.Equal(LocationClass.Cloud, Of(@"D:\Cloud\x\Clink.exe", e));
    }

    [UnitTest]
    public static void Only_the_current_users_sync_roots_count()
    {
        // Each row pairs a user SID with a sync-root path. The lower-case row is kept, so SID
        // matching ignores case. Other users, non-SID keys and empty paths are dropped, and input
        // order is kept. A null or empty SID selects nothing.
        var rows = new[]
        {
            ("S-1-5-21-1-2-3-1001", @"C:\Users\me\Sync"),
            ("S-1-5-21-1-2-3-1002", @"C:\Users\other\Sync"),
            ("S-1-5-21-1-2-3-1001".ToLowerInvariant(), @"D:\Mine"),
            ("NotASid", @"E:\x"),
            ("S-1-5-21-1-2-3-1001", "")
        };
        Check.Equal(new[] { @"C:\Users\me\Sync", @"D:\Mine" },
            RegistryCloudRootReader.SelectUserSyncRoots(rows, "S-1-5-21-1-2-3-1001").ToArray());
        Check.Equal(0, RegistryCloudRootReader.SelectUserSyncRoots(rows, null).Count());
        Check.Equal(0, RegistryCloudRootReader.SelectUserSyncRoots(rows, "").Count());
    }

    [UnitTest]
    public static void Dropbox_info_and_the_google_drive_mount_point_are_understood()
    {
        // The expected result is the path of each top-level object that has one. Scalars and
        // objects without a path are skipped, and invalid JSON, a top-level array or null give an
        // empty list.
        string json = "{\"personal\":{\"path\":\"C:\\\\Users\\\\u\\\\Dropbox\",\"host\":1}," +
                      "\"business\":{\"path\":\"D:\\\\Dropbox (Work)\"},\"x\":5,\"y\":{\"nopath\":1}}";
        Check.Equal(new[] { @"C:\Users\u\Dropbox", @"D:\Dropbox (Work)" },
            RegistryCloudRootReader.ParseDropboxInfo(json).ToArray());
        Check.Equal(0, RegistryCloudRootReader.ParseDropboxInfo("not json").Count);
        Check.Equal(0, RegistryCloudRootReader.ParseDropboxInfo("[1]").Count);
        Check.Equal(0, RegistryCloudRootReader.ParseDropboxInfo(null).Count);

        // A single drive letter, optionally with a colon and backslash, is trimmed and upper-cased
        // into a root. Empty, UNC and multi-letter input give null.
        Check.Equal(@"G:\", RegistryCloudRootReader.GoogleDriveMountRoot("g"));
        Check.Equal(@"G:\", RegistryCloudRootReader.GoogleDriveMountRoot(@"G:"));
        Check.Equal(@"G:\", RegistryCloudRootReader.GoogleDriveMountRoot(@" G:\ "));
        Check.Null(RegistryCloudRootReader.GoogleDriveMountRoot(""));
        Check.Null(RegistryCloudRootReader.GoogleDriveMountRoot(@"\\srv\share"));
        Check.Null(RegistryCloudRootReader.GoogleDriveMountRoot("GG"));
        // A mount root expands into three fixed folders, and each one then acts as its own cloud
        // root.
        Check.Equal(new[] { @"G:\My Drive", @"G:\Shared drives", @"G:\Computers" },
            RegistryCloudRootReader.GoogleDriveFolders(@"G:\").ToArray());
        InstallEnvironment e = Env(registry:
            RegistryCloudRootReader.GoogleDriveFolders(@"G:\").Append(@"C:\Users\u\My Drive").ToArray());
        Check.Equal(LocationClass.Cloud, Of(@"G:\My Drive\Clink.exe", e));
        Check.Equal(LocationClass.Cloud, Of(@"C:\Users\u\My Drive\Clink.exe", e));
    }

    /// <summary>
    /// Reader that returns the roots it was given, unchanged.
    /// </summary>
    private sealed class FakeRoots(params string[] roots) : ICloudRootReader
    {
        public IReadOnlyList<string> ReadRoots() => roots;
    }

    private sealed class ThrowingReader : ICloudRootReader
    {
        public IReadOnlyList<string> ReadRoots() => throw new InvalidOperationException("registry");
    }

    /// <summary>
    /// Counts ReadRoots calls so the caching test can require exactly one read.
    /// </summary>
    private sealed class CountingReader : ICloudRootReader
    {
        public int Reads;
        public IReadOnlyList<string> ReadRoots() { Reads++; return [@"D:\Cloud"]; }
    }
}
