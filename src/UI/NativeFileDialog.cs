/*
 * Opens the Win32 GetOpenFileNameW file picker through P/Invoke and returns the chosen path. It
 * returns null on cancel, on a nonexistent path, or on any exception, such as when the DLL cannot
 * be loaded. PickFile allocates a 4096-character UTF-16 buffer, fills the dialog structure and
 * frees the buffer on every path. The .glb and .png helpers supply localized titles and filter
 * strings. OpenFolderInExplorer creates the folder if needed and launches explorer.exe, ignoring
 * any errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PeakCompanion.UI
{
    /// <summary>
    /// 原生 Windows 的「选择文件」对话框，直接调用 comdlg32.dll 的 GetOpenFileNameW（仅 Windows/Wine 提供）；
    /// 在其他平台或调用失败时返回 null，由调用方走手动输入路径。
    /// </summary>
    internal static class NativeFileDialog
    {
        // 参考：https://learn.microsoft.com/en-us/windows/win32/api/commdlg/ns-commdlg-openfilename
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            /// <summary>
            /// Field order and types must match the native structure exactly, because sequential
            /// layout maps them one to one; the Unicode charset marshals the string fields as
            /// UTF-16 pointers.
            /// </summary>
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public string lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            /// <summary>
            /// This is a raw pointer because the dialog writes the selected path into it; a string
            /// field would not carry the result back.
            /// </summary>
            public IntPtr lpstrFile; // 缓冲区（UTF-16）
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        /// <summary>
        /// The path and file must exist, the process working directory is left unchanged, and the
        /// Explorer-style dialog is used.
        /// </summary>
        private const int OfnPathMustExist = 0x0800;
        private const int OfnFileMustExist = 0x1000;
        private const int OfnNoChangeDir = 0x0008;
        private const int OfnExplorer = 0x00080000;

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileNameW([In, Out] ref OpenFileName ofn);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        public static string PickFile(string title, string filter, string initialDir = null)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // 4096 UTF-16 characters take 8192 bytes; nMaxFile counts characters, not bytes.
                buffer = Marshal.AllocHGlobal(4096 * 2); // UTF-16
                // A leading null character means no filename is pre-filled in the dialog.
                Marshal.WriteInt16(buffer, 0, 0);

                var ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf(typeof(OpenFileName)),
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = filter,
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = 4096,
                    lpstrInitialDir = !string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir) ? initialDir : null,
                    lpstrTitle = title,
                    Flags = OfnPathMustExist | OfnFileMustExist | OfnNoChangeDir | OfnExplorer
                };

                // False means the user cancelled or an error occurred; both lead to a null return.
                if (GetOpenFileNameW(ref ofn))
                {
                    // Reads up to the first null character, which is the full path when a single
                    // file is selected.
                    string result = Marshal.PtrToStringUni(buffer);
                    if (!string.IsNullOrWhiteSpace(result) && File.Exists(result)) return result;
                }
            }
            catch { /* 非 Windows 或 comdlg32 不可用时回退 */ }
            finally
            {
                // Runs after both success and exceptions, so the unmanaged buffer is never leaked.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
            return null;
        }
        // 打开「选择 .glb」对话框；在非 Windows 或对话框失败时返回 null。
        public static string PickGlbFile(string initialDir = null, string title = null)
        {
            // Filters are description/pattern pairs separated by null characters and ending with a
            // double null; filter index 1 preselects the *.glb pair.
            return PickFile(title ?? Loc.T("选择 3D 模型 (.glb)", "Select 3D Model (.glb)"),
                Loc.T("glTF 2.0 模型 (*.glb)\0*.glb\0所有文件 (*.*)\0*.*\0\0", "glTF 2.0 Model (*.glb)\0*.glb\0All Files (*.*)\0*.*\0\0"),
                initialDir);
        }

        // 打开「选择 .png」对话框；在非 Windows 或对话框失败时返回 null。
        public static string PickPngFile(string title, string initialDir = null)
        {
            // A null title falls back to the localized default, as it does for the .glb picker.
            return PickFile(title ?? Loc.T("选择 2D 立绘 (.png)", "Select 2D Sprite (.png)"),
                Loc.T("PNG 立绘 (*.png)\0*.png\0所有文件 (*.*)\0*.*\0\0", "PNG Sprite (*.png)\0*.png\0All Files (*.*)\0*.*\0\0"),
                initialDir);
        }

        // 在资源管理器中打开目录；目录不存在时先创建。
        public static void OpenFolderInExplorer(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Quoting the path keeps folders with spaces as a single argument; a failed launch
                // or directory creation is silently ignored.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"\"{dir}\"", UseShellExecute = true });
            }
            catch { }
        }
    }
}
