using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Converter
{
    /// <summary>
    /// Where a slide is read from or written to: a local path or a slide server.
    /// </summary>
    public enum FileType
    {
        FT_LOCAL = 0,
        FT_SERVER = 1
    }

    /// <summary>
    /// Which program handed the slides over; the value is stored in the queue file.
    /// </summary>
    public enum CallerApp
    {
        Manual = 0,
        CaseViewer = 1,
        MIVATIX = 2,
        Scanner = 3,
        ExternalCommand = 4
    }

    /// <summary>
    /// Shape of an annotation handed over for export, in the order of
    /// ConverterService.SlideConverter.AnnotationType.
    /// </summary>
    public enum AnnotationType
    {
        POLYGON = 0,
        CIRCLE = 1
    }

    /// <summary>
    /// Server output target: the selected folder itself, or a folder the server finds by
    /// parsing the barcode.
    /// </summary>
    public enum ServerFolderType
    {
        SFT_CCFOLDER = 0,
        SFT_CCBARCODEPARSE = 1
    }

    /// <summary>
    /// What the server parses to find the output folder: the barcode or the slide name.
    /// </summary>
    public enum BarcodeSource
    {
        BS_SERVERPARSING = 0,
        BS_SLIDENAME = 1
    }

    /// <summary>
    /// One slide or folder of a folder conversion that failed, with its error text.
    /// </summary>
    public class SubCommand
    {
        public ConverterService.SlideFormat format { get; set; }
        public string path { get; set; }
        public string errormessage { get; set; }
    }

    /// <summary>
    /// Values of the read, write and save rights of server folders (1 grants the right).
    /// </summary>
    public static class BrowserPermission
    {
        public const int PERMISSION_NONE = 0;
    }

    public static class NativeMethods
    {
        // Lets CreateFile open a directory.
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode, IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

        /// <summary>
        /// Resolves links in a path; the result carries the "\\?\" prefix, e.g. "\\?\D:\Slides".
        /// </summary>
        public static string GetFinalPathName(string path)
        {
            using (SafeFileHandle handle = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    throw new Win32Exception();
                }

                StringBuilder result = new StringBuilder(1024);

                if (GetFinalPathNameByHandle(handle, result, (uint)result.Capacity, 0) == 0)
                {
                    throw new Win32Exception();
                }

                return result.ToString();
            }
        }
    }
}
