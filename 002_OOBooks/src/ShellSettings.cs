using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
namespace OOBooks
{
	// Restores the window where you left it, remembers the zoom and the folders the pickers opened in last time, whether the server keeps running after Exit, and whether to Start with Windows.
	internal class ShellSettings
	{
		public const string RunValue = "OO Books";
		public int X = int.MinValue, Y = int.MinValue, W = 1400, H = 900; // MinValue = first run: Windows decides
		public bool Maximized;
		public double Zoom = 1.0;
		public Dictionary<string, string> LastDirs = new Dictionary<string, string>();
		public bool KeepServerRunning; // Exit stops the server by default; when enabled the server stays up
		string file;

		public static ShellSettings Load(string file)
		{
			var s = new ShellSettings { file = file };
			try
			{
				var o = Json.Obj(File.ReadAllText(file, Encoding.UTF8));
				if (o != null)
				{
					s.X = Json.Int(o, "x", int.MinValue); s.Y = Json.Int(o, "y", int.MinValue);
					s.W = Json.Int(o, "w", 1400); s.H = Json.Int(o, "h", 900);
					s.Maximized = Json.Bool(o, "maximized");
					s.KeepServerRunning = Json.Bool(o, "keepServerRunning");
					double z;
					// Zoom outside 0.25–5, or unreadable, stays 1.0. Str writes numbers in the
					// invariant culture, so "1.25" parses.
					if (double.TryParse(Json.Str(o, "zoom") ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out z) && z >= 0.25 && z <= 5) s.Zoom = z;
					object d;
					// A null entry becomes an empty string.
					if (o.TryGetValue("lastDirs", out d) && d is Dictionary<string, object>)
						foreach (var kv in (Dictionary<string, object>)d) s.LastDirs[kv.Key] = Convert.ToString(kv.Value);
				}
			}
			catch { /* first run / corrupt: defaults */ }
			return s;
		}

		public void Save()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				var o = new Dictionary<string, object>
				{
					{ "x", X }, { "y", Y }, { "w", W }, { "h", H }, { "maximized", Maximized },
					{ "zoom", Zoom }, { "keepServerRunning", KeepServerRunning }, { "lastDirs", LastDirs }
				};
				string tmp = file + ".tmp";
				File.WriteAllText(tmp, Json.Write(o), Encoding.UTF8);
				// File.Move fails when the target exists, hence the delete first.
				if (File.Exists(file)) File.Delete(file);
				File.Move(tmp, file);
			}
			catch { /* never fatal */ }
		}

		// The HKCU Run key, unless an environment variable names another key (used by tests).
		static string RunKeyPath { get { string p = Environment.GetEnvironmentVariable("OOBOOKS_SHELL_RUNKEY"); return p ?? @"Software\Microsoft\Windows\CurrentVersion\Run"; } }

		public static bool StartWithWindows
		{
			// A missing key or value, or any error reading it, counts as off.
			get { try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath)) return k != null && k.GetValue(RunValue) != null; } catch { return false; } }
		}

		public static void SetStartWithWindows(bool on, string exe)
		{
			// CreateSubKey creates the key when it is missing. Errors here reach the caller,
			// unlike the getter.
			using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath))
			{
				// The exe path is quoted so spaces in it survive, and Windows starts it with
				// --background.
				if (on) k.SetValue(RunValue, "\"" + exe + "\" --background", Microsoft.Win32.RegistryValueKind.String);
				else if (k.GetValue(RunValue) != null) k.DeleteValue(RunValue, false);
			}
		}
	}
}
