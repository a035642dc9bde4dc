using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace OOBooks
{
    // Window geometry and shell options for the desktop app, kept by the shell
    // itself rather than by the server. Written via a temp file that then
    // replaces the old one.
    class ShellSettings
    {
        public const string RunValue = "OO Books";

        /// <summary>
        /// int.MinValue marks a position that was never saved.
        /// </summary>
        public int X = int.MinValue, Y = int.MinValue, W = 1400, H = 900;
        public bool Maximized;
        public double Zoom = 1.0;
        public Dictionary<string, string> LastDirs = new Dictionary<string, string>();
        public bool KeepServerRunning;

        string file;

        public static ShellSettings Load(string file)
        {
            var s = new ShellSettings { file = file };
            try
            {
                var d = Json.Obj(File.ReadAllText(file, Encoding.UTF8));
                if (d == null) return s;
                s.X = Json.Int(d, "x", int.MinValue);
                s.Y = Json.Int(d, "y", int.MinValue);
                s.W = Json.Int(d, "w", 1400);
                s.H = Json.Int(d, "h", 900);
                s.Maximized = Json.Bool(d, "maximized");
                s.KeepServerRunning = Json.Bool(d, "keepServerRunning");
                double z;
                // A zoom that cannot be parsed or lies outside 0.25 to 5 keeps 1.0.
                if (double.TryParse(Json.Str(d, "zoom") ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out z) && z >= .25 && z <= 5) s.Zoom = z;
                object ld;
                // A null value becomes an empty string.
                if (d.TryGetValue("lastDirs", out ld) && ld is Dictionary<string, object>)
                    foreach (var kv in (Dictionary<string, object>)ld) s.LastDirs[kv.Key] = Convert.ToString(kv.Value);
            }
            catch { /* a damaged window file must not stop the app */ }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var o = new Dictionary<string, object> {
                    { "x", X }, { "y", Y }, { "w", W }, { "h", H },
                    { "maximized", Maximized }, { "zoom", Zoom }, { "keepServerRunning", KeepServerRunning }, { "lastDirs", LastDirs }
                };
                // The temp file is written in full first, so a failed write leaves the old file
                // untouched. A crash between Delete and Move leaves only the .tmp file, and Load
                // then returns defaults.
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, Json.Write(o), Encoding.UTF8);
                if (File.Exists(file)) File.Delete(file);
                // File.Move fails when the target exists, hence the Delete before it.
                File.Move(tmp, file);
            }
            catch { /* never let saving geometry surface an error */ }
        }

        // ---------- Start with Windows ----------
        // HKCU only - no admin rights, per-user. Off by default. The value is a
        // quoted command: the path contains "OO Books" with a space, which must
        // be inside the quotes or Windows reads "OO" as the program.
        static string RunKeyPath
        {
            // Overridable only so a test run cannot touch the real Run key.
            get { return Environment.GetEnvironmentVariable("OOBOOKS_SHELL_RUNKEY") ?? "Software\\Microsoft\\Windows\\CurrentVersion\\Run"; }
        }

        public static bool StartWithWindows
        {
            get
            {
                // A missing key, a missing value or a read error all count as off.
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKeyPath)) return k != null && k.GetValue(RunValue) != null; }
                catch { return false; }
            }
        }

        public static void SetStartWithWindows(bool on, string exe)
        {
            // Unlike the getter, registry errors here reach the caller.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                // The stored value has the form "<exe>" --background.
                if (on) k.SetValue(RunValue, "\"" + exe + "\" --background", RegistryValueKind.String);
                else if (k.GetValue(RunValue) != null) k.DeleteValue(RunValue, false);
            }
        }
    }
}
