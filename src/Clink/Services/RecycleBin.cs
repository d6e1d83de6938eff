using System;
using System.IO;
using System.Threading;
using System.Windows.Interop;

using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.Storage.FileSystem;
using global::Windows.Win32.UI.Shell;

namespace Clink.Services;

/// <summary>
/// Moves files to the shell's Recycle Bin through
/// <see cref="PInvoke.SHFileOperation"/>.
/// </summary>
/// <remarks>
/// The shell is a COM client, and COM insists every call land on an
/// STA thread. The call is therefore made on a dedicated one that the
/// caller blocks on, so the move completes before the caller proceeds.
/// </remarks>
internal static class RecycleBin
{
    /// <summary>
    /// These mirror the shell's operation and flag values; FO_DELETE combined with FOF_ALLOWUNDO is
    /// what sends the file to the Recycle Bin instead of erasing it.
    /// </summary>
    private const uint FO_DELETE = 3u;
    private const ushort FOF_SILENT = 4;
    private const ushort FOF_NOCONFIRMATION = 16;
    private const ushort FOF_ALLOWUNDO = 64;
    private const ushort FOF_NOERRORUI = 1024;
    private const ushort FOF_WANTNUKEWARNING = 16384;

    /// <summary>
    /// The window the shell's prompts, progress UI, and undo history
    /// are scoped to.  Zero when there is no window to offer.  By
    /// default this is the application's main window, if any.
    /// </summary>
    internal static Func<nint> OwnerHandle { get; set; } = () =>
    {
        // Any failure reaching the application or its dispatcher yields zero, so a recycle still
        // goes ahead without an owner window.
        try
        {
            var app = System.Windows.Application.Current;
            if (app is null)
            {
                return 0;
            }

            // MainWindow belongs to the UI thread, so it is read there through the dispatcher.
            return app.Dispatcher.Invoke<nint>(() =>
            {
                var window = app.MainWindow;
                if (window is null)
                {
                    return 0;
                }

                return new WindowInteropHelper(window).Handle;
            });
        }
        catch
        {
            return 0;
        }
    };

    /// <summary>
    /// The one serial lane for the shell's move operation.  Only the
    /// recycle path takes this lock.
    /// </summary>
    internal static readonly object Lock = new();

    /// <summary>Recycle a path.  Throws <see cref="IOException"/> when
    /// the shell will not do it.</summary>
    internal static void Recycle(string path, nint owner)
    {
        // The shell is given an absolute path, so the result does not depend on how the caller
        // spelled it.
        var full = Path.GetFullPath(path);
        TestGuard.Check(full);
        if (owner == IntPtr.Zero)
        {
            owner = OwnerHandle();
        }

        // Only one shell move runs at a time; a second caller waits here until the first thread
        // has joined.
        lock (Lock)
        {
            // An exception left unhandled on the worker thread would end the process, so it is
            // captured here and rethrown after Join.
            Exception error = null;
            var apartment = new Thread(() =>
            {
                try { RecycleCore(full, owner); }
                catch (Exception ex) { error = ex; }
            })
            {
                // A background thread does not keep the process alive at exit.
                IsBackground = true,
                Name = "Clink.Recycle",
            };
            // The apartment state must be set before Start; after that it cannot be changed.
            apartment.SetApartmentState(ApartmentState.STA);
            apartment.Start();
            apartment.Join();
            if (error is not null)
            {
                // Callers only need to catch IOException; the original exception stays available
                // as the inner one.
                throw new IOException(error.Message, error);
            }
        }
    }

    /// <summary>
    /// The reparse tag the file system reports for a path, or zero
    /// when the path answers to nothing.
    /// </summary>
    internal static unsafe uint ReparseTag(string path)
    {
        try
        {
            HANDLE find;
            WIN32_FIND_DATAW data;
            find = Windows.Win32.PInvoke.FindFirstFile(path, out data);

            // The search returns INVALID_HANDLE_VALUE, which is -1, when nothing matches the path.
            if ((nint)find.Value == -1 || find.Value == null)
            {
                return 0;
            }

            // The find data is already filled, so the search handle can be closed before the tag
            // is read.
            Windows.Win32.PInvoke.FindClose(find);
            // dwReserved0 is where a reparse point carries its tag.
            return data.dwReserved0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Runs the shell's delete with undo, then checks that the file is
    /// really gone.
    /// </summary>
    private static unsafe void RecycleCore(string path, nint owner)
    {
        // pFrom is a list of null-terminated paths that ends with an empty one, so the single path
        // needs extra nulls after it. The fixed block keeps the buffer pinned for the whole call.
        fixed (char* from = path + "\0\0")
        {
            var op = new SHFILEOPSTRUCTW
            {
                hwnd = (HWND)owner,
                wFunc = FO_DELETE,
                pFrom = (PCZZWSTR)from,
                fFlags = (ushort)(FOF_WANTNUKEWARNING
                    | FOF_ALLOWUNDO
                    | FOF_NOCONFIRMATION
                    | FOF_SILENT
                    | FOF_NOERRORUI),
            };

            var result = Windows.Win32.PInvoke.SHFileOperation(ref op);
            // A zero result can still hide a cancelled or skipped operation, which the shell
            // reports through fAnyOperationsAborted.
            if (result != 0 || op.fAnyOperationsAborted)
            {
                throw new IOException(
                    "The file could not be moved to the Recycle Bin " +
                    "(code 0x" + result.ToString("X") + ")");
            }
        }

        // The shell's report is not relied on alone; the path must actually be gone.
        if (File.Exists(path))
        {
            throw new IOException(
                "The file is still there after the move to the Recycle Bin");
        }
    }
}
