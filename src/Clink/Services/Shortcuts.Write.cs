using System.IO;
using Clink.Native;
using IPersistFile = Windows.Win32.System.Com.IPersistFile;
using IShellLinkW = Windows.Win32.UI.Shell.IShellLinkW;

namespace Clink.Services;

internal static partial class Shortcuts
{
    /// <summary>
    /// Writes <paramref name="lnk"/> as a shell link to <paramref name="exePath"/>, started in the
    /// exe's own folder, with <paramref name="description"/> as its tooltip. Throws on a failure.
    /// </summary>
    private static unsafe void Write(string lnk, string exePath, string description)
    {
        IShellLinkW* link = null;
        IPersistFile* file = null;
        try
        {
            link = Create();
            ComUtil.Check(link->SetPath(exePath), "IShellLinkW.SetPath");
            ComUtil.Check(link->SetWorkingDirectory(Path.GetDirectoryName(exePath) ?? ""), "IShellLinkW.SetWorkingDirectory");
            ComUtil.Check(link->SetDescription(description), "IShellLinkW.SetDescription");
            file = ComUtil.Query<IPersistFile>(link, "QueryInterface");
            TestGuard.Check(lnk);
            fixed (char* wide = lnk)
                ComUtil.Check(file->Save(new(wide), true), "IPersistFile.Save");
        }
        finally
        {
            ComUtil.Release(ref file);
            ComUtil.Release(ref link);
        }
    }
}
