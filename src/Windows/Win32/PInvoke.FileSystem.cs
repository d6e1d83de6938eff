// The file calls the archive's delete guard makes: it opens the clip with the right to delete it
// and deletes the file that handle holds, never whatever bears its name by then (fileapi.h, winbase.h).

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        internal const uint GENERIC_READ = 0x80000000u;

        /// <summary>The right to delete the file (winnt.h); setting its delete disposition needs it.</summary>
        internal const uint DELETE = 0x00010000u;

        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe global::Windows.Win32.Foundation.HANDLE CreateFile(global::Windows.Win32.Foundation.PCWSTR lpFileName, uint dwDesiredAccess,
            global::Windows.Win32.Storage.FileSystem.FILE_SHARE_MODE dwShareMode, [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Security.SECURITY_ATTRIBUTES* lpSecurityAttributes,
            global::Windows.Win32.Storage.FileSystem.FILE_CREATION_DISPOSITION dwCreationDisposition, global::Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes,
            global::Windows.Win32.Foundation.HANDLE hTemplateFile);

        /// <summary>With FileDispositionInfo the file is deleted when its last handle closes.</summary>
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "SetFileInformationByHandle", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe global::Windows.Win32.Foundation.BOOL SetFileInformationByHandle(global::Windows.Win32.Foundation.HANDLE hFile,
            global::Windows.Win32.Storage.FileSystem.FILE_INFO_BY_HANDLE_CLASS FileInformationClass, void* lpFileInformation, uint dwBufferSize);
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [global::System.Flags]
    internal enum FILE_SHARE_MODE : uint
    {
        FILE_SHARE_NONE = 0U,
        FILE_SHARE_DELETE = 4U,
        FILE_SHARE_READ = 1U,
        FILE_SHARE_WRITE = 2U,
    }

    internal enum FILE_CREATION_DISPOSITION : uint
    {
        OPEN_EXISTING = 3U,
    }

    [global::System.Flags]
    internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        FILE_ATTRIBUTE_NORMAL = 0x00000080U,
    }

    internal enum FILE_INFO_BY_HANDLE_CLASS
    {
        FileDispositionInfo = 4,
    }

    internal partial struct FILE_DISPOSITION_INFO
    {
        internal global::Windows.Win32.Foundation.BOOLEAN DeleteFile;
    }
}
