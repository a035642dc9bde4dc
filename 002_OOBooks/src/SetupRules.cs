using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace OOBooks
{
	// The Setup wizard's rules live in modules/_shared/setup-ask.mjs. This class collects the wizard's questions and relays them through the copy of Node.js that ships with the installer.
	public static class SetupRules
	{
		// Our own Node.js, the rules script and the settings folder, set by Configure.
		static string node, script, settings;

		// Keeps the same question from being asked of Node twice.
		static readonly Dictionary<string, Dictionary<string, object>> Answers = new Dictionary<string, Dictionary<string, object>>();

		// Full path with no trailing slash - only ever compared, never opened.
		public static string Full(string p) {
			// Only compared, so the path need not exist. Example: "D:\Books\" becomes "D:\Books",
			// while "C:\" would trim to "C:", so the root "C:\" is kept instead.
			string full = Path.GetFullPath(p), root = Path.GetPathRoot(full) ?? "";
			string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return trimmed.Length < root.Length ? root : trimmed;
		}

		// Same folder, ignoring letter case and trailing slashes.
		public static bool SameFolder(string a, string b) {
			return !String.IsNullOrEmpty(a) && !String.IsNullOrEmpty(b) && String.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Cached answers depend on Node, the script and the settings folder, so configuring again
		/// drops them all.
		/// </summary>
		public static void Configure(string nodeExe, string programDir, string settingsDir) {
			node = nodeExe;
			script = Path.Combine(Path.Combine(Path.Combine(programDir, "modules"), "_shared"), "setup-ask.mjs");
			settings = settingsDir;
			Answers.Clear();
		}

		// Asks the Node process and hands back its answer. A missing file, a timeout, a non-zero exit or an answer carrying an error is a reason not to install.
		static Dictionary<string, object> Ask(Dictionary<string, object> q) {
			// The settings folder goes into the question before the key is made, so each settings
			// folder caches its own answers.
			q["settings"] = settings;
			string key = Json.Write(q);
			Dictionary<string, object> answered;
			// A cache hit hands back the same dictionary, so callers must not change it.
			if (Answers.TryGetValue(key, out answered)) return answered;
			if (String.IsNullOrEmpty(node) || !File.Exists(node) || !File.Exists(script))
				throw new Exception("This download is not complete (" + (node == null ? "Setup was not configured" : !File.Exists(node) ? node + " is missing" : script + " is missing") + "), so Setup cannot check your company files with OO Books' own rules. Extract the whole download again, then run Setup.exe from the extracted folder. Nothing was installed.");
			// The question goes on the command line as Base64 of its JSON; output comes back through pipes with no window.
			string question = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(key));
			string err, output = null;
			int exitCode;
			using (var p = Process.Start(new ProcessStartInfo(node, "\"" + script + "\" " + question)
			{
				UseShellExecute = false, CreateNoWindow = true,
				RedirectStandardOutput = true, RedirectStandardError = true,
				StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
				WorkingDirectory = Path.GetDirectoryName(script)
			}))
			{
				// Both pipes are read at once, before waiting, so a child that fills one pipe
				// cannot stall while Setup waits on it.
				var op = p.StandardOutput.ReadToEndAsync(); var ep = p.StandardError.ReadToEndAsync();
				// Generous, but not forever - a folder on a network drive that is not there any more can block, and Setup must not sit there silently.
				if (!p.WaitForExit(120000)) { try { p.Kill(); } catch {} throw new Exception("OO Books' own check of your company files did not answer within 2 minutes (is a network drive not connected?). Nothing was installed."); }
				p.WaitForExit(); // let the output streams reach the end, then take the results
				output = op.Result ?? ""; err = ep.Result ?? ""; exitCode = p.ExitCode;
			}
			// The last line of the output is the answer; anything but a clean exit with an error-free JSON answer stops the install.
			string[] lines = output.Trim().Split('\n');
			// Empty output splits to one empty line, which Obj reads as null, so it fails like a
			// bad answer.
			var a = Json.Obj(lines[lines.Length - 1].Trim());
			if (exitCode != 0 || a == null || Json.Str(a, "error") != null)
			{
				// The reason shown is the answer's own error first, then the first line of stderr,
				// then the exit code.
				string why = a != null && Json.Str(a, "error") != null ? Json.Str(a, "error") : err.Trim().Length > 0 ? err.Trim().Split('\n')[0].Trim() : "exit " + exitCode;
				throw new Exception("Setup could not check your company files with OO Books' own rules (" + why + "). Nothing was installed.");
			}
			// Only answers that passed every check are cached; a failure is asked again next time.
			Answers[key] = a; return a;
		}

		// Everything the rules know about a folder, and about a pointer file.
		static Dictionary<string, object> Folder(string dir) { return Ask(new Dictionary<string, object> { { "op", "folder" }, { "dir", dir } }); }
		static Dictionary<string, object> Pointer(string file) { return Ask(new Dictionary<string, object> { { "op", "pointer" }, { "file", file } }); }

		public static List<string> LegacyMarkers(string dir) { return Json.Strs(Folder(dir), "markers"); }

		// Why Setup cannot adopt this folder, if anything.
		public static List<string> CheckExisting(string dir)
		{
			// A blank or whitespace-only folder is answered here without starting Node.
			if (String.IsNullOrEmpty((dir ?? "").Trim()))
				return new List<string> { "Choose the folder of the OO Books you already use (the one with the books and data folders inside)." };
			return Json.Strs(Folder(Full(dir)), "problems");
		}

		/// <summary>
		/// A blank folder is never asked about and counts as having no key.
		/// </summary>
		public static bool OwnKey(string dir) { return !String.IsNullOrEmpty((dir ?? "").Trim()) && Json.Bool(Folder(Full(dir)), "ownKey"); }

		// The folder and mode in a pointer file [home, mode], or null when the rules give no pointer.
		public static string[] ReadPointer(string file)
		{
			var pointer = Pointer(file);
			object o;
			// A "pointer" that is missing or not a JSON object reads as no pointer.
			var p = pointer.TryGetValue("pointer", out o) ? o as Dictionary<string, object> : null;
			if (p == null) return null;
			return new string[] { Json.Str(p, "home"), Json.Str(p, "mode") };
		}

		public static string PointerProblem(string file) { return Json.Str(Pointer(file), "problem"); }
		public static bool PointerDamaged(string file) { return PointerProblem(file) != null; }

		// Writes the pointer through a temporary file, so it is replaced whole, keeping the old one as .previous.
		public static void WritePointer(string file, string home, string mode)
		{
			// Only these two modes are written, matching the values PointerToWrite returns.
			if (mode != "chosen" && mode != "existing") throw new ArgumentException("Unknown pointer mode: " + mode);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			string tmp = file + ".setup-tmp";
			File.WriteAllText(tmp, Json.Write(new Dictionary<string, object> { { "home", home }, { "mode", mode }, { "chosenAt", DateTime.UtcNow.ToString("o") }, { "chosenBy", "OO Books Setup" } }), new UTF8Encoding(false));
			// File.Replace needs an existing target, so the first write is a plain move. Each
			// replace overwrites the one .previous copy.
			if (File.Exists(file)) File.Replace(tmp, file, file + ".previous");
			else File.Move(tmp, file);
			Answers.Clear(); // answers given against the old pointer are no longer wanted
		}

		// Re-installing the folder the pointer already names; returns that folder when the rules say it is adopted, otherwise null.
		public static string ReinstallExisting(string pointerHome, string pointerMode)
		{
			if (String.IsNullOrEmpty(pointerHome)) return null;
			var answer = Ask(new Dictionary<string, object> { { "op", "adopted" }, { "home", pointerHome }, { "mode", pointerMode } });
			return Json.Bool(answer, "adopted") ? pointerHome : null;
		}

		// The mode the pointer needs writing with, or null when it needs no writing.
		public static string PointerToWrite(string pointerHome, string pointerMode, string dataDir, bool useExisting)
		{
			// Same folder: write "existing" only when it has its own key and the pointer says
			// otherwise. Different folder: "chosen" only for a new company with no key of its own.
			bool ownKey = OwnKey(dataDir);
			if (!String.IsNullOrEmpty(pointerHome) && SameFolder(pointerHome, dataDir))
				return ownKey && pointerMode != "existing" ? "existing" : null;
			if (!useExisting && !ownKey) return "chosen";
			return "existing";
		}

		// Where the "your data folder" box starts: an explicit --data-dir wins; then the current pointer home; then, only when the pointer is not damaged, the suggestion; otherwise empty.
		public static string InitialDataDir(string argDataDir, string pointerHome, bool pointerDamaged, string suggested)
		{
			if (!String.IsNullOrEmpty(argDataDir)) return argDataDir;
			if (!String.IsNullOrEmpty(pointerHome)) return pointerHome;
			return pointerDamaged ? "" : suggested;
		}

		// What the radio should start as: null when the pointer is damaged (the admin must choose); "existing" when a company is already here; otherwise "new".
		public static string Preselect(string existing, bool pointerDamaged)
		{
			if (pointerDamaged) return null;
			return !String.IsNullOrEmpty(existing) ? "existing" : "new";
		}
	}
}
