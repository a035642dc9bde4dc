/*
 * Declares Win32 imports for the app identity, shutdown-block reasons, foreground focus and the
 * owner of a named pipe, and adds path comparison built on file handles. FinalPath opens the file
 * or folder without asking for read or write rights and asks Windows for the handle's final path.
 * It then strips the \\?\ or \\?\UNC\ prefix, or falls back to GetFullPath when the open or the
 * lookup fails. SamePath compares two such paths case-insensitively, so two spellings of one
 * folder match.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace OOBooks
{
    static class NativeMethods
    {
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string id);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string reason);

        [DllImport("user32.dll")]
        public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int pid);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa,
                                                 uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder buf, uint len, uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);

        // Canonical path: resolves junctions, SUBST drives, 8.3 names and casing.
        public static string FinalPath(string p)
        {
            try
            {
                // Access 0 requests no read or write rights. The handle is only used to query its
                // path.
                using (SafeFileHandle h = CreateFileW(p, 0, 7 /*share all*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/,
                                                       0x02000000 /*BACKUP_SEMANTICS - dirs need it*/, IntPtr.Zero))
                {
                    if (h.IsInvalid) return TrimSlash(System.IO.Path.GetFullPath(p));
                    var sb = new StringBuilder(2048);
                    uint n = GetFinalPathNameByHandleW(h, sb, 2048, 0);
                    // The call returns the number of characters written, or the size it would need
                    // when the buffer is too small. Both 0 (an error) and a result of 2048 or more
                    // fall back to GetFullPath.
                    if (n == 0 || n >= 2048) return TrimSlash(System.IO.Path.GetFullPath(p));
                    string s = sb.ToString();
                    // For example, \\?\UNC\server\share becomes \\server\share, since Substring(8)
                    // drops the eight-character prefix.
                    if (s.StartsWith(@"\\?\UNC\")) s = @"\\" + s.Substring(8);
                    else if (s.StartsWith(@"\\?\")) s = s.Substring(4);
                    return TrimSlash(s);
                }
            }
            catch { return TrimSlash(System.IO.Path.GetFullPath(p)); }
        }

        public static bool SamePath(string a, string b)
        {
            // An empty or null path never matches, not even another null.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(FinalPath(a), FinalPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This makes "C:\Data\" and "C:\Data" compare equal. A drive root "C:\" becomes "C:".
        /// </summary>
        static string TrimSlash(string s) { return s.TrimEnd('\\'); }
    }
}
