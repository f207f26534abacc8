/*
 * Moves a file to the Windows recycle bin by calling the shell's SHFileOperation with a struct
 * that mirrors the native one, using Unicode strings.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace TVBrowser.Utility;

public static class RecycleBin
{
    /// <summary>
    /// The field order and types must match the native structure, because it is passed by reference
    /// as-is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    /// <summary>
    /// Without this flag the delete would be permanent instead of going to the recycle bin. The
    /// other flags suppress progress, confirmation and error dialogs.
    /// </summary>
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    // Moves a file to the recycle bin without asking. Returns false when the operation
    // failed, was aborted, or the file is still there afterwards.
    public static bool Send(string path)
    {
        // pFrom is a list of names, each ended by a null, with an extra null ending the list.
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT),
        };

        // A zero return can still mean the user or the shell aborted, so the file's absence is
        // checked as well.
        return SHFileOperation(ref operation) == 0 && !operation.fAnyOperationsAborted && !File.Exists(path);
    }
}
