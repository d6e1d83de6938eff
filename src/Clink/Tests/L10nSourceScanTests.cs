    using System.IO;

    namespace Clink.Tests;

    /// <summary>
    /// A dist\sc build must still find the Clink folder: every source-scanning key test reads through
    /// L10nSourceScan.Root.
    /// </summary>
    internal static class L10nSourceScanTests
    {
        [UnitTest]
        public static void Root_finds_the_Clink_folder_from_dist_and_from_bin()
        {
            // A temp copy of the build layout (<repo>\Clink and <repo>\dist) instead of the real tree, which a
            // test must never touch.
            var tmp = Path.Combine(Path.GetTempPath(), "clink-l10n-root-" + Guid.NewGuid().ToString("N"));
            try
            {
                var clink = Path.Combine(tmp, "repo", "Clink");
                Directory.CreateDirectory(clink);
                File.WriteAllText(Path.Combine(clink, "Clink.csproj"), "<Project />");
                var dist = Path.Combine(tmp, "repo", "dist", "sc");
                var bin = Path.Combine(clink, "bin", "Release", "x");
                Directory.CreateDirectory(dist);
                Directory.CreateDirectory(bin);
                Check.Equal(clink, L10nSourceScan.Root(dist), "from a published exe under dist");
                Check.Equal(clink, L10nSourceScan.Root(bin), "from a bin build");
                Check.Equal(clink, L10nSourceScan.Root(clink), "from the project folder itself");
                Check.Equal(clink, L10nSourceScan.Root(Path.Combine(tmp, "repo")), "from the repo folder");
            }
            finally
            {
                // Cleanup failures are swallowed so a locked temp file cannot hide the test's own
                // result.
                try { Directory.Delete(tmp, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
