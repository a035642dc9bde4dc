/*
 * Installs and uninstalls OO Books for the current Windows user, driven by --name or --name=value
 * options, and can write a JSON summary of the run to the --result path. Install reads
 * MANIFEST.json from the staged folder beside the exe and decides where the company files live:
 * inside the program folder, in an existing folder, or in a new folder recorded in location.json.
 * It then stops a running server rooted in the target, copies and checksum-verifies each listed
 * file, and writes the shortcut, the per-user registry values and install-manifest.json. Uninstall
 * runs in two stages: the copy in the program folder confirms, copies itself to TEMP and starts
 * that copy, which deletes only what install-manifest.json lists plus the .shell folder. The
 * Options and Steps statics are shared by every method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OOBooks
{
    /// <summary>
    /// Installs OO Books for exactly one Windows user. No administrator rights:
    /// everything lands under %LOCALAPPDATA%. Product = OO Books.
    ///
    /// Two rules of the whole design:
    ///  - company files NEVER move: they stay in the folder the existing copy
    ///    already uses;
    ///  - uninstall deletes ONLY the files this version installed
    ///    (install-manifest.json), never the company files. Uninstall is
    ///    uninstall.exe, the copy of Setup placed in the program folder.
    /// </summary>
    static class Setup
    {
        /// <summary>
        /// Used in paths, messages and registry value names; FindRunningExisting also compares a
        /// server's "app" field against it, so changing it changes which running instances are
        /// recognised.
        /// </summary>
        const string Product = "OO Books";
        const string UninstallName = "uninstall.exe";

        /// <summary>
        /// Filled once in Main before anything else runs; keys ignore case, and a repeated option
        /// keeps its last value.
        /// </summary>
        static readonly Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same list object is stored as result["steps"], so lines added at any later point
        /// still appear in the JSON written at the end of Main.
        /// </summary>
        static readonly List<string> Steps = new List<string>();
        /// <summary>
        /// Returns null when the option was never given; a bare flag such as --silent stores "1".
        /// </summary>
        static string Arg(string k) { string v; return Options.TryGetValue(k, out v) ? v : null; }
        /// <summary>
        /// Any value counts, so --silent=0 is still silent; only the absence of the option turns
        /// the dialogs on.
        /// </summary>
        static bool Silent { get { return Arg("silent") != null; } }

        // %LOCALAPPDATA%\OO Books\ holds the settings, including the record of where the company files are kept.
        static string Env(string k, string fallback)
        {
            // An empty variable is treated the same as an unset one, so the fallback is used in
            // both cases.
            string v = Environment.GetEnvironmentVariable(k);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }
        /// <summary>
        /// The environment variable is consulted before the shell folder lookup, so setting
        /// LOCALAPPDATA moves the settings, default program folder and pointer file together.
        /// </summary>
        static string LocalAppData { get { return Env("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); } }
        static string AppData { get { return Env("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)); } }
        static string SettingsDir { get { return Path.Combine(LocalAppData, Product); } }
        /// <summary>
        /// The pointer record: SetupRules.ReadPointer returns the recorded folder and how it was
        /// chosen, and SetupRules.WritePointer replaces it during Install.
        /// </summary>
        static string PointerFile { get { return Path.Combine(SettingsDir, "location.json"); } }
        static string DefaultInstallDir { get { return Path.Combine(LocalAppData, "Programs", Product); } }
        static string StartMenuLink { get { return Path.Combine(AppData, @"Microsoft\Windows\Start Menu\Programs\OO Books.lnk"); } }
        /// <summary>
        /// The root of the key can be replaced through OOBOOKS_SETUP_REGROOT; "\OOBooks" is always
        /// appended, and the result is opened under HKEY_CURRENT_USER by both Install and
        /// Uninstall.
        /// </summary>
        static string UninstallKey { get { return Env("OOBOOKS_SETUP_REGROOT", @"Software\Microsoft\Windows\CurrentVersion\Uninstall") + @"\OOBooks"; } }
        /// <summary>
        /// Overridable through OOBOOKS_SHELL_RUNKEY; Install sets or clears a value named after the
        /// product here, and Uninstall removes it only when it mentions the program folder.
        /// </summary>
        static string RunKey { get { return Env("OOBOOKS_SHELL_RUNKEY", @"Software\Microsoft\Windows\CurrentVersion\Run"); } }

        /// <summary>
        /// WinForms dialogs such as FolderBrowserDialog and the WScript.Shell COM object used for
        /// shortcuts need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Arguments not starting with "--" are ignored. The split is at the first '=', so
            // "--install-dir=D:\a=b" gives key "install-dir" and value "D:\a=b".
            foreach (string a in args)
            {
                if (!a.StartsWith("--")) continue;
                int eq = a.IndexOf('=');
                if (eq < 0) Options[a.Substring(2)] = "1"; else Options[a.Substring(2, eq - 2)] = a.Substring(eq + 1);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Collects the outcome of either path; Main adds "code" and writes it as JSON to the
            // --result file.
            var result = new Dictionary<string, object>();
            result["steps"] = Steps;
            try
            {
                // Exit codes seen in this file: 0 success, 1 any exception, 2 cancelled by the
                // user, 3 uninstall finished with files it could not delete.
                int code = Arg("uninstall") != null ? Uninstall(result) : Install(result);
                result["code"] = code;
                // Skipped when this process only relaunched the uninstaller from TEMP; that copy
                // receives the same --result path and writes the real outcome.
                if (Arg("result") != null && !result.ContainsKey("relaunched"))
                    try { File.WriteAllText(Arg("result"), Json.Write(result), new UTF8Encoding(false)); } catch { }
                return code;
            }
            catch (Exception e)
            {
                // The exception message becomes both the "error" field and the last step, and is
                // shown in a dialog unless --silent was given.
                result["error"] = e.Message;
                Steps.Add("failed: " + e.Message);
                result["code"] = 1;
                if (!Silent) MessageBox.Show(e.Message, Product + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (Arg("result") != null && !result.ContainsKey("relaunched"))
                    try { File.WriteAllText(Arg("result"), Json.Write(result), new UTF8Encoding(false)); } catch { }
                return 1;
            }
        }

        // --------------------------------------------------------- install

        static int Install(Dictionary<string, object> result)
        {
            // The staged release is the "OO Books" folder next to the running exe, not the current
            // directory.
            string stage = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Product);
            string manifestPath = Path.Combine(stage, "MANIFEST.json");
            if (!File.Exists(manifestPath)) throw new Exception("This Setup.exe is not next to the " + Product + " program files (the \"" + Product + "\" folder with MANIFEST.json). Extract the whole download first, then run Setup.exe from the extracted folder.");
            // Each "files" entry is expected to carry a relative "path" with forward slashes and
            // may carry a "sha256" hex digest; a missing version is reported as "?".
            var manifest = Json.Obj(File.ReadAllText(manifestPath, Encoding.UTF8));
            string version = Json.Str(manifest, "version") ?? "?";
            var files = new List<Dictionary<string, object>>();
            object raw;
            // Entries that are not JSON objects are skipped without an error.
            if (manifest.TryGetValue("files", out raw) && raw is System.Collections.IEnumerable)
                foreach (var o in (System.Collections.IEnumerable)raw)
                {
                    var d = o as Dictionary<string, object>;
                    if (d != null) files.Add(d);
                }

            // The node inside the staged copy is the rules' launching runtime.
            SetupRules.Configure(Path.Combine(Path.Combine(stage, "runtime"), "node.exe"), stage, SettingsDir);
            // --install-dir wins over the per-user default; SetupRules.Full turns the choice into
            // the normalised path every later Inside check compares against.
            string target = SetupRules.Full(Arg("install-dir") ?? DefaultInstallDir);

            // A target folder holding .git is a developer copy: installing over it
            // would delete its code -> destructive -> blocked.
            if (Directory.Exists(Path.Combine(target, ".git")) || File.Exists(Path.Combine(target, ".git")))
                throw new Exception("This folder is a developer copy of " + Product + " (it has .git): " + target +
                    "\n\nSetup never installs over it. Choose another folder (the standard one is " + DefaultInstallDir + ").");

            // A non-empty list means the company files already live inside this program folder;
            // every later branch then leaves the pointer alone and reports the program folder as
            // the data folder.
            var legacy = SetupRules.LegacyMarkers(target);
            var pointerPath = PointerFile;
            // When a record exists, index 0 is the recorded folder and index 1 is how it was
            // recorded; "chosen" is the value tested when the final step is reported.
            var cur = SetupRules.ReadPointer(pointerPath);
            var curDir = cur == null ? null : cur[0];
            var curFrom = cur == null ? null : cur[1];
            var pointerProblem = SetupRules.PointerProblem(pointerPath);
            // A damaged record matters only when nothing else says where the files are: no legacy
            // markers in the target and neither --data-dir nor --use-existing given.
            var pointerDamaged = legacy.Count == 0 && pointerProblem != null && Arg("data-dir") == null && Arg("use-existing") == null;
            if (pointerDamaged)
            {
                result["pointerDamaged"] = pointerPath;
                result["pointerProblem"] = pointerProblem;
                // A silent run cannot ask, so it aborts here before any file, registry value or
                // record has been touched.
                if (Silent)
                    throw new Exception("The record of where your company files are kept (" + pointerPath + ") cannot be read: " + pointerProblem +
                        "\n\nNothing was installed. Run Setup with --data-dir=<folder> or --use-existing=<folder>, or correct that file.");
                MessageBox.Show("The record of where your company files are kept cannot be read:\n" + pointerPath + "\n\n" + pointerProblem +
                    "\n\nOn the next screen choose the folder that holds your company files (\"I already use " + Product +
                    "\" for the folder of an older " + Product + "). Setup then writes a new record and keeps the old one beside it (location.json.previous).",
                    Product + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // SetupRules.InitialDataDir combines the explicit option, the recorded folder, the
            // damaged flag and the suggestion from SuggestDataDir into the folder the dialog
            // starts with.
            string dataDir = SetupRules.InitialDataDir(Arg("data-dir"), curDir, pointerDamaged, SuggestDataDir());
            string existing = Arg("use-existing");
            // A running server is probed only when nothing else is known: no options, no record
            // and no legacy markers. With a record, SetupRules.ReinstallExisting derives the
            // existing folder from it instead.
            if (existing == null && Arg("data-dir") == null && curDir == null && legacy.Count == 0) existing = FindRunningExisting(target);
            else if (existing == null && curDir != null) existing = SetupRules.ReinstallExisting(curDir, curFrom);
            // From the command line only --use-existing selects the existing-folder path; in the
            // dialog the radio buttons replace this value.
            bool useExisting = Arg("use-existing") != null;
            bool startWithWindows = Arg("start-with-windows") != null;
            bool wantShortcut = Arg("no-shortcut") == null;
            result["version"] = version;
            result["installDir"] = target;
            result["legacy"] = legacy;

            if (!Silent)
            {
                // The dialog gets the legacy flag, whether a record exists (shown as "already
                // uses"), the prefilled existing folder and the radio choice from
                // SetupRules.Preselect.
                using (var f = new InstallForm(version, target, dataDir, legacy.Count > 0, curDir != null, existing,
                    SetupRules.Preselect(existing, pointerDamaged)))
                {
                    // Cancel returns before StopRunning or any copy, so nothing on disk or in the
                    // registry has changed.
                    if (f.ShowDialog() != DialogResult.OK) { result["cancelled"] = true; return 2; }
                    dataDir = f.DataDir;
                    startWithWindows = f.StartWithWindows;
                    useExisting = f.UseExisting;
                    // The typed existing folder is taken only when its radio button is checked;
                    // otherwise the earlier value stays but the existing-folder path is not used.
                    if (useExisting) existing = f.ExistingDir;
                }
            }

            // SetupRules.OwnKey on the chosen new folder switches the run to the existing-folder
            // path, with that folder as the existing one and "ownKey" set in the result.
            if (legacy.Count == 0 && !useExisting && !string.IsNullOrEmpty((dataDir ?? "").Trim()) && SetupRules.OwnKey(dataDir))
            {
                useExisting = true; existing = dataDir; result["ownKey"] = true;
            }

            // Stays null when SetupRules.PointerToWrite decides the current record need not be
            // rewritten; the write step then leaves location.json untouched.
            string pointerToWrite = null;
            if (legacy.Count == 0 && useExisting)
            {
                // company files stay where the existing copy keeps them — never moved
                if (string.IsNullOrEmpty((existing ?? "").Trim())) throw new Exception("Choose the folder of the " + Product + " you already use (the one with the books and data folders inside). Nothing was installed.");
                existing = SetupRules.Full(existing);
                // SetupRules.CheckExisting returns a list of problems; any entry aborts with all
                // of them joined, before anything is changed.
                var found = SetupRules.CheckExisting(existing);
                if (found.Count > 0) throw new Exception(string.Join("\n", found) + "\n\nNothing was installed. Choose the folder of the " + Product + " you already use (the one with the books and data folders inside).");
                var markers = SetupRules.LegacyMarkers(existing);
                // Checked both ways so the two folders can be neither equal nor nested in either
                // direction, because uninstall deletes inside the program folder.
                if (Inside(existing, target) || Inside(target, existing)) throw new Exception("Install " + Product + " into a different folder from the one that holds your company files (" + existing + ").");
                dataDir = existing;
                result["existing"] = markers;
                pointerToWrite = SetupRules.PointerToWrite(curDir, curFrom, dataDir, true);
            }
            else if (legacy.Count == 0)
            {
                if (string.IsNullOrEmpty((dataDir ?? "").Trim())) throw new Exception("Choose the folder for your company files (\"Keep my company files in:\"), or choose \"I already use " + Product + "\" and the folder of the " + Product + " you already use. Nothing was installed.");
                dataDir = SetupRules.Full(dataDir);
                // Only the data folder lying inside the program folder is rejected here; the
                // reverse nesting is not checked on this path.
                if (Inside(dataDir, target)) throw new Exception("Choose a folder for your company files OUTSIDE the program folder — an uninstall removes the program folder.");
                pointerToWrite = SetupRules.PointerToWrite(curDir, curFrom, dataDir, false);
            }
            // In legacy mode the program folder itself is reported as the company files folder.
            result["dataDir"] = legacy.Count > 0 ? target : dataDir;

            // First step that changes anything: servers rooted in the target are shut down before
            // their files are replaced.
            StopRunning(target, result);

            // ----- copy the new version (staging copy -> verified -> in place)
            Directory.CreateDirectory(target);
            var oldManifest = ReadInstallManifest(target);
            // Lower-cased so an old entry that differs only in case is still treated as shipped
            // and kept.
            var newNames = new HashSet<string>(files.Select(f => Json.Str(f, "path").ToLowerInvariant()));
            int copied = 0; long bytes = 0;
            // Each file goes to "<name>.setup-tmp", is checked, and only then replaces the
            // installed file. A mismatch stops at that file; files handled before it have already
            // been replaced.
            foreach (var f in files)
            {
                string rel = Json.Str(f, "path");
                string src = Path.Combine(stage, rel.Replace('/', '\\'));
                string dst = Path.Combine(target, rel.Replace('/', '\\'));
                // Path.GetFullPath inside Inside resolves "..", so a manifest path such as
                // "../x.dll" is rejected instead of written outside the program folder.
                if (!Inside(dst, target)) throw new Exception("Refusing a file outside the program folder: " + rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                string tmp = dst + ".setup-tmp";
                File.Copy(src, tmp, true);
                // Entries without "sha256" are copied unchecked; the comparison ignores case
                // because Sha256 returns lower-case hex.
                string want = Json.Str(f, "sha256");
                if (want != null && !want.Equals(Sha256(tmp), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new Exception("The download is damaged (" + rel + " does not match its checksum). Download " + Product + " again.");
                }
                // The two-argument File.Move throws when the destination exists, so the old file
                // is deleted first.
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(tmp, dst);
                // The sum feeds both the MB figure in the step line and EstimatedSize in the
                // registry.
                copied++; bytes += new FileInfo(dst).Length;
            }
            // files an older version installed but this one does not ship
            var shipped = new List<object>();
            foreach (var f in files) shipped.Add(Json.Str(f, "path"));
            int removed = 0;
            // Old entries missing from the new list are deleted if they are inside the target and
            // still exist. A deletion that throws is ignored and not counted, so the file stays.
            if (oldManifest != null)
                foreach (string old in Json.Strs(oldManifest, "files"))
                {
                    if (newNames.Contains(old.ToLowerInvariant())) continue;
                    string p = Path.Combine(target, old.Replace('/', '\\'));
                    if (!Inside(p, target) || !File.Exists(p)) continue;
                    try { File.Delete(p); removed++; } catch { }
                }
            // this Setup is part of the release: the uninstall entry can find it
            File.Copy(Application.ExecutablePath, Path.Combine(target, UninstallName), true);
            shipped.Add(UninstallName);
            // Integer division: 5,000,000 bytes gives 5,000,000 / 1,048,576 = 4 MB in the step
            // text.
            Steps.Add("copied " + copied + " files (" + (bytes / (1024 * 1024)) + " MB)" + (removed > 0 ? ", removed " + removed + " files of the previous version" : ""));

            if (legacy.Count == 0 && useExisting)
            {
                // Nothing is copied from the existing folder: this Setup only points to it.
                if (pointerToWrite != null) SetupRules.WritePointer(PointerFile, dataDir, pointerToWrite);
                Steps.Add(pointerToWrite == null && curFrom == "chosen"
                    ? "company files: " + dataDir + " (the folder chosen when " + Product + " was first installed - kept as it was recorded)"
                    : "company files: keeps using the " + Product + " in " + dataDir + " (" + string.Join(", ", (List<string>)result["existing"]) + ") - nothing moved or copied");
            }
            else if (legacy.Count == 0)
            {
                // The new folder is created even when the record is kept unchanged, so the program
                // finds it on first start.
                Directory.CreateDirectory(dataDir);
                if (pointerToWrite != null)
                {
                    SetupRules.WritePointer(PointerFile, dataDir, pointerToWrite);
                    Steps.Add("company files: " + dataDir + " (recorded in " + PointerFile + ")");
                }
                else Steps.Add("company files: " + dataDir + " (kept)");
            }
            else Steps.Add("company files stay in the program folder (" + string.Join(", ", legacy) + ") - nothing moved");

            string exe = Path.Combine(target, "OOBooks.exe");
            // Made unless --no-shortcut is given, silent runs included; its path is stored in the
            // manifest so uninstall can find it.
            if (wantShortcut) { MakeShortcut(StartMenuLink, exe, target); Steps.Add("Start menu: " + StartMenuLink); }

            // Add/Remove Programs entry (current user)
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", Product);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "LorbeNia");
                key.SetValue("InstallLocation", target);
                key.SetValue("DisplayIcon", exe + ",0");
                // The quoted path survives spaces in the program folder; --uninstall makes Main
                // take the uninstall branch.
                key.SetValue("UninstallString", "\"" + Path.Combine(target, UninstallName) + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + Path.Combine(target, UninstallName) + "\" --uninstall --silent");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The uninstall entry expects kilobytes, hence bytes / 1024 stored as a DWORD.
                key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("Comments", "Your company files are kept in " + (legacy.Count > 0 ? target : dataDir) + " - uninstalling never removes them.");
            }

            // When the option is off, an existing value is deleted, so unchecking it during a
            // reinstall stops the background start.
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (startWithWindows) run.SetValue(Product, "\"" + exe + "\" --background");
                else if (run.GetValue(Product) != null) run.DeleteValue(Product, false);
            }

            // What an uninstall is allowed to remove — and nothing else.
            var manifestOut = new Dictionary<string, object>
            {
                { "product", Product }, { "version", version }, { "installedAt", DateTime.UtcNow.ToString("o") },
                { "installDir", target }, { "dataDir", legacy.Count > 0 ? target : dataDir },
                { "startMenu", wantShortcut ? StartMenuLink : null },
                { "files", shipped },
                { "note", "Uninstall removes exactly these files (and .shell). It never removes the company files." }
            };
            // Written only after the copy, shortcut and registry steps completed; installedAt uses
            // the round-trip "o" format in UTC.
            File.WriteAllText(Path.Combine(target, "install-manifest.json"), Json.Write(manifestOut), new UTF8Encoding(false));

            // The count includes uninstall.exe.
            result["files"] = shipped.Count; result["ok"] = true;
            if (!Silent)
            {
                var r = MessageBox.Show(Product + " " + version + " is installed.\n\nYour company files are kept in:\n" + (legacy.Count > 0 ? target : dataDir) +
                    "\n\nUninstalling " + Product + " never removes them.\n\nOpen " + Product + " now?", Product + " Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                // Started through the shell with the program folder as working directory.
                if (r == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = target });
            }
            return 0;
        }

        // -------------------------------------------------------- uninstall

        // The uninstaller is a copy of Setup.exe. Run from the program folder,
        // it asks, then re-launches itself from a TEMP copy and exits; the TEMP
        // copy deletes the installed files: a process can not reliably delete
        // its own folder. Setup never removes company files and never any path
        // outside the program folder.
        static int Uninstall(Dictionary<string, object> result)
        {
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            // The relaunched TEMP copy gets the program folder through --from-temp; otherwise the
            // folder of the running exe is the one removed.
            string target = Arg("from-temp") ?? exeDir;
            target = SetupRules.Full(target);
            var manifest = ReadInstallManifest(target);
            // Without install-manifest.json nothing is deleted; the exception makes Main return 1.
            if (manifest == null) throw new Exception("No " + Product + " installed by Setup was found in " + target + " (install-manifest.json is missing) — nothing was removed.");
            string dataDir = Json.Str(manifest, "dataDir");
            result["installDir"] = target; result["dataDir"] = dataDir;

            // First stage: runs from the program folder and deletes nothing itself.
            if (Arg("from-temp") == null)
            {
                // UI flow: ask, then re-launch this copy from TEMP and exit.
                if (!Silent)
                {
                    var r = MessageBox.Show("Remove " + Product + " from this computer?\n\nYour company files in\n" + dataDir +
                        "\nare NOT removed — reinstalling " + Product + " opens them again.", "Uninstall " + Product,
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    // Cancel is the default button, so pressing Enter keeps OO Books installed.
                    if (r != DialogResult.OK) { result["cancelled"] = true; return 2; }
                }
                // A fresh name per run, for example "OOBooks-Uninstall-" followed by 8 hex digits
                // of a new GUID, so an older leftover copy is not in the way.
                string temp = Path.Combine(Path.GetTempPath(), Product.Replace(" ", "") + "-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Application.ExecutablePath, temp, true);
                // --parent passes this process id so the copy waits for it to exit; --silent and
                // --result are forwarded only when they were given to this run.
                string args = "--uninstall --silent-confirmed --from-temp=\"" + target + "\" --parent=" + System.Diagnostics.Process.GetCurrentProcess().Id +
                    (Silent ? " --silent" : "") + (Arg("result") != null ? " --result=\"" + Arg("result") + "\"" : "");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(temp, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
                // Marks the run as relaunched, so Main does not write the result file; the TEMP
                // copy does.
                result["relaunched"] = temp;
                return 0;
            }

            // from-temp flow
            int parent; if (int.TryParse(Arg("parent") ?? "", out parent)) try { System.Diagnostics.Process.GetProcessById(parent).WaitForExit(30000); } catch { }
            // Stops any server still running from the program folder so its files can be deleted.
            StopRunning(target, result);
            int deleted = 0;
            var failed = new List<string>();
            var listed = Json.Strs(manifest, "files");
            // install-manifest.json is added last, so it stays on disk until every listed file has
            // been tried.
            listed.Add("install-manifest.json");
            foreach (string rel in listed)
            {
                string p = Path.Combine(target, rel.Replace('/', '\\'));
                // Entries that resolve outside the program folder are skipped, never deleted.
                if (!Inside(p, target)) continue;
                // Up to 20 attempts 250 ms apart, about 5 seconds per locked file; "deleted"
                // counts only attempts that did not throw.
                for (int i = 0; i < 20 && File.Exists(p); i++)
                    try { File.Delete(p); deleted++; } catch { System.Threading.Thread.Sleep(250); }
                if (File.Exists(p)) failed.Add(rel);
            }
            string shell = Path.Combine(target, ".shell");
            // .shell is removed as a whole; if that throws, its message is added to the failures.
            if (Directory.Exists(shell)) try { Directory.Delete(shell, true); } catch (Exception e) { failed.Add(".shell (" + e.Message + ")"); }
            // Clears empty subfolders from the bottom up, and the program folder itself if it ends
            // up empty.
            RemoveEmptyDirs(target);
            var leftover = new List<string>();
            // Whatever remains was not listed in the manifest; it is reported but not removed.
            if (Directory.Exists(target)) foreach (string s in Directory.EnumerateFileSystemEntries(target)) leftover.Add(Path.GetFileName(s));
            if (Directory.Exists(target) && leftover.Count == 0) try { Directory.Delete(target); } catch { }

            string lnk = Json.Str(manifest, "startMenu");
            // Deleted only when the shortcut still points into this program folder; ShortcutTarget
            // returns "" on any error, so an unreadable shortcut stays.
            if (lnk != null && File.Exists(lnk) && ShortcutTarget(lnk).StartsWith(target, StringComparison.OrdinalIgnoreCase)) try { File.Delete(lnk); } catch { }
            // The false argument makes a missing key no error; any other failure is ignored as
            // well.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (run != null)
                {
                    var v = run.GetValue(Product) as string;
                    // A Run value that does not mention this program folder belongs to another
                    // copy and is kept.
                    if (v != null && v.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0) run.DeleteValue(Product, false);
                }
            }
            result["removed"] = deleted; result["failed"] = failed; result["leftovers"] = leftover;
            // Only reports whether the company folder still exists; uninstall never deletes it.
            result["dataDirIntact"] = dataDir != null && Directory.Exists(dataDir);
            result["ok"] = failed.Count == 0;
            Steps.Add("removed " + deleted + " program files" + (leftover.Count > 0 ? "; left in place (not installed by Setup): " + string.Join(", ", leftover) : ""));

            // At most 8 failed names are listed in the dialog.
            if (!Silent) MessageBox.Show(failed.Count == 0
                ? Product + " was removed.\n\nYour company files are still in:\n" + dataDir
                : Product + " could not remove " + failed.Count + " file(s) — close " + Product + " and run Uninstall again:\n" + string.Join("\n", failed.Take(8)),
                "Uninstall " + Product, MessageBoxButtons.OK, failed.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // This exe lives in %TEMP%: take it away once it is gone.
            try
            {
                string mine = Application.ExecutablePath;
                // Only a copy running from TEMP deletes itself; cmd pings the loopback address a
                // few times as a delay, so this process has exited before "del" runs.
                if (Inside(mine, Path.GetTempPath()))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"" + mine + "\"")
                        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            }
            catch { }
            // Returns 3 when any listed file or .shell could not be removed.
            return failed.Count == 0 ? 0 : 3;
        }

        // --------------------------------------------------------- helpers

        static bool Inside(string p, string dir)
        {
            // A trailing separator is added to both paths, so D:\OO Books2 is not inside D:\OO
            // Books. A path equal to the folder counts as inside.
            string fullPath = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." first, so "D:\OO Books\..\x" is not inside "D:\OO Books".
            return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks a local OO Books server where its company files are. Returns that root only if the
        /// reply is HTTP 200 with a matching "app", an absolute root that does not overlap the
        /// target, and legacy markers in that folder; otherwise null.
        /// </summary>
        static string FindRunningExisting(string target)
        {
            // A value that is not a number falls back to the default port.
            int port; if (!int.TryParse(Env("OOBOOKS_SETUP_PROBE_PORT", "8801"), out port)) port = 8801;
            int code;
            // The 1.5-second timeout keeps the install from waiting long when nothing is
            // listening.
            var body = Http.Get("http://127.0.0.1:" + port + "/api/core/instance", 1500, out code);
            if (code != 200) return null;
            var inst = Json.Obj(body);
            if (inst == null || Json.Str(inst, "app") != Product) return null;
            string root = Json.Str(inst, "root");
            if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root)) return null;
            root = SetupRules.Full(root);
            if (Inside(root, target) || Inside(target, root)) return null;
            return SetupRules.LegacyMarkers(root).Count > 0 ? root : null; // it must look like an OO Books companies folder
        }

        /// <summary>
        /// The suggested folder for the company files: "OO Books" in Documents,
        /// unless Documents is missing, lies in a synced folder (OneDrive,
        /// Dropbox, Google Drive, iCloud Drive) or is not on a fixed disk;
        /// then the settings folder under %LOCALAPPDATA%. The disk question is
        /// asked inside try/catch, so it can never abort the install.
        /// </summary>
        static string SuggestDataDir()
        {
            // The user's Documents folder; it is empty when Windows cannot resolve it, which
            // counts as unusable.
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            bool syncable = string.IsNullOrEmpty(personal) ||
                Regex.IsMatch(personal, @"\\(OneDrive|Dropbox|Google Drive|iCloudDrive)( - [^\\]+)?(\\|$)", RegexOptions.IgnoreCase);
            // Documents lying under any sync root named by these variables also counts as synced,
            // even if no folder name matches the pattern.
            foreach (string v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                string od = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(od) && !string.IsNullOrEmpty(personal) && Inside(personal, od)) syncable = true;
            }
            bool fixedDisk = false;
            try
            {
                // DriveInfo can throw, for example on a network path; fixedDisk then stays false
                // and the settings folder is suggested.
                fixedDisk = !string.IsNullOrEmpty(personal) && new DriveInfo(Path.GetPathRoot(personal)).DriveType == DriveType.Fixed;
            }
            catch { }
            // The Documents-based folder is used only when it is neither synced nor off a fixed
            // disk.
            return syncable || !fixedDisk ? SettingsDir : Path.Combine(personal, Product);
        }

        static Dictionary<string, object> ReadInstallManifest(string dir)
        {
            // Any read or parse error gives null, which both callers treat as "no previous
            // install".
            try { return Json.Obj(File.ReadAllText(Path.Combine(dir, "install-manifest.json"), Encoding.UTF8)); }
            catch { return null; }
        }

        static string Sha256(string f)
        {
            // 64 lower-case hex characters without dashes, the form compared against the
            // manifest's "sha256".
            using (var s = File.OpenRead(f))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Children first, so a parent emptied by deleting its subfolders is removed in the same
        /// pass; delete errors are ignored.
        /// </summary>
        static void RemoveEmptyDirs(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d);
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
            {
                var d = dir.TrimEnd('\\');
                // The drive root is never deleted, even when empty.
                if (!string.Equals(d, Path.GetPathRoot(dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) try { Directory.Delete(dir); } catch { }
            }
        }

        /// <summary>
        /// A running OO Books sits on this program folder: stop it through ITS
        /// OWN key file + the /api/core/shutdown request before any file is
        /// replaced. Only OO Books instances rooted in the target folder are touched.
        /// </summary>
        static void StopRunning(string target, Dictionary<string, object> result)
        {
            // Without a .shell folder no server can be matched, so nothing is stopped.
            string shell = Path.Combine(target, ".shell");
            if (!Directory.Exists(shell)) return;
            // Each key file is JSON with the server's port, process id and the key the shutdown
            // request is sent with.
            foreach (string kf in Directory.GetFiles(shell, "server-*.key"))
            {
                Dictionary<string, object> m;
                try { m = Json.Obj(File.ReadAllText(kf, Encoding.UTF8)); } catch { continue; }
                int port = Json.Int(m, "port", 0), pid = Json.Int(m, "pid", 0);
                string key = Json.Str(m, "key");
                // A file without a port or key is skipped and left on disk.
                if (port == 0 || key == null) continue;
                int code;
                var inst = Json.Obj(Http.Get("http://127.0.0.1:" + port + "/api/core/instance", 3000, out code));
                // Stops only a server whose reported pid equals the file's pid and whose root lies
                // inside the target; any other answer means the file is stale.
                if (inst == null || Json.Int(inst, "pid", -1) != pid || !Inside(Json.Str(inst, "root") ?? "", target))
                {   // the server on that port does not match this key file (stale file / port taken over): tidy it, touch nothing
                    try { File.Delete(kf); } catch { }
                    continue;
                }
                // Sent with the file's key, then waits up to 15 seconds for that pid to exit
                // before files are replaced or deleted.
                Http.Post("http://127.0.0.1:" + port + "/api/core/shutdown", "{}", key, 5000, out code);
                try { System.Diagnostics.Process.GetProcessById(pid).WaitForExit(15000); } catch { }
                Steps.Add("stopped the " + Product + " server that was running from this folder (port " + port + ")");
                try { File.Delete(kf); } catch { }
            }
        }

        /// <summary>Shortcut made over the Windows Script Host COM object.</summary>
        static void MakeShortcut(string lnk, string exe, string workDir)
        {
            // The Start menu Programs folder may not exist for a new profile, so it is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            // Late-bound through the ProgID, so no interop assembly is referenced.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = null;
            try
            {
                link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { exe });
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { workDir });
                lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
                lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Product + " — accounting on this computer" });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Released in finally so a failing property set still frees both COM objects
                // before the exception leaves.
                if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Any failure yields "", which makes the caller's StartsWith check fail and keeps the
        /// shortcut.
        /// </summary>
        static string ShortcutTarget(string lnk)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                string target = (string)link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                return target ?? "";
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------ form

        static readonly Color Desk = Color.FromArgb(0xe9, 0xef, 0xf6), Ink = Color.FromArgb(0x2b, 0x56, 0x79);

        /// <summary>
        /// Modal dialog whose public properties Install reads after OK. In legacy mode only the
        /// background-start checkbox is shown; otherwise two radio buttons in the same container
        /// pick an existing folder or a new one.
        /// </summary>
        class InstallForm : Form
        {
            readonly TextBox data = new TextBox();
            readonly CheckBox start = new CheckBox();
            readonly RadioButton newFolder = new RadioButton();
            readonly RadioButton useOld = new RadioButton();
            readonly TextBox oldDir = new TextBox();
            /// <summary>
            /// Trimmed, so a folder typed with trailing spaces is compared and created without
            /// them.
            /// </summary>
            public string DataDir { get { return data.Text.Trim(); } }
            public bool StartWithWindows { get { return start.Checked; } }
            public bool UseExisting { get { return useOld.Checked; } }
            public string ExistingDir { get { return oldDir.Text.Trim(); } }

            public InstallForm(string version, string target, string dataDir, bool legacy, bool kept, string existing, string preselect)
            {
                Text = "Install " + Product + " " + version;
                BackColor = Desk;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(620, 470);
                Font = new Font("Segoe UI", 9.75f);
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                // Controls are stacked top-down; y is the next free vertical position and every
                // added control pushes it down.
                int y = 18;
                Func<string, float, FontStyle, Label> label = (s, size, style) =>
                {
                    var l = new Label { Text = s, AutoSize = false, Left = 22, Top = y, Width = 576, Font = new Font("Segoe UI", size, style), ForeColor = Ink };
                    // Height is (int)(size × 2.2) per line, with one line per 78 characters: a
                    // 100-character text at 9.75 pt gives 21 × 2 = 42 pixels.
                    l.Height = ((int)(size * 2.2)) * Math.Max(1, s.Length / 78 + 1);
                    y += l.Height + 4;
                    Controls.Add(l);
                    return l;
                };
                label(Product + " " + version, 15, FontStyle.Bold);
                label("Free accounting that runs on this computer. Installs for " + Environment.UserName + " only — no administrator rights needed.", 9.75f, FontStyle.Regular);
                y += 6;
                label("Program folder:  " + target, 9.75f, FontStyle.Regular);
                y += 6;
                if (legacy)
                {
                    label("This " + Product + " already keeps its company files inside its program folder. They stay exactly where they are.", 9.75f, FontStyle.Bold);
                }
                else
                {
                    // choice 1 - the copy this computer already uses: the books do not move
                    useOld.Text = "I already use " + Product + " on this computer - keep using its company files where they are:";
                    useOld.Left = 22; useOld.Top = y; useOld.Width = 576; useOld.ForeColor = Ink;
                    useOld.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
                    Controls.Add(useOld); y += 26;
                    oldDir.Left = 40; oldDir.Top = y; oldDir.Width = 452;
                    // Prefilled with the folder found by the probe, the record or --use-existing.
                    oldDir.Text = existing ?? "";
                    Controls.Add(oldDir);
                    var browseOld = new Button { Text = "Browse...", Left = 500, Top = y - 1, Width = 98, Height = oldDir.Height + 2 };
                    Controls.Add(browseOld);
                    browseOld.Click += delegate
                    {
                        using (var fb = new FolderBrowserDialog())
                        {
                            fb.Description = "Choose the folder of the " + Product + " you already use (the one with the books folder inside)";
                            // Picking a folder also checks the matching radio button, so the
                            // choice follows the last folder browsed.
                            if (fb.ShowDialog(this) == DialogResult.OK) { oldDir.Text = fb.SelectedPath; useOld.Checked = true; }
                        }
                    };
                    y += oldDir.Height + 4;
                    label("Nothing is moved or copied. That folder's books, company list and key are used exactly where they are.", 9, FontStyle.Regular);
                    y += 4;
                    // choice 2 - new folder for the company files
                    newFolder.Text = "Keep my company files (books and backups) in:";
                    newFolder.Left = 22; newFolder.Top = y; newFolder.Width = 576; newFolder.ForeColor = Ink;
                    newFolder.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
                    Controls.Add(newFolder); y += 26;
                    // Preselect "existing" or "new" checks one button; any other value leaves both
                    // unchecked, which Install treats as the new-folder choice.
                    useOld.Checked = preselect == "existing";
                    newFolder.Checked = preselect == "new";
                    data.Left = 40; data.Top = y; data.Width = 452;
                    data.Text = dataDir;
                    Controls.Add(data);
                    var browse = new Button { Text = "Change…", Left = 500, Top = y - 1, Width = 98, Height = data.Height + 2 };
                    Controls.Add(browse);
                    browse.Click += delegate
                    {
                        using (var fb = new FolderBrowserDialog())
                        {
                            fb.Description = "Choose the folder for your " + Product + " company files";
                            // The browser starts at the current folder only when it exists.
                            fb.SelectedPath = Directory.Exists(data.Text) ? data.Text : "";
                            if (fb.ShowDialog(this) == DialogResult.OK)
                            {
                                // Appends "OO Books" unless the picked folder already has that
                                // name: "D:\Books" becomes "D:\Books\OO Books", while "D:\OO
                                // Books" stays as is.
                                data.Text = Path.Combine(fb.SelectedPath, Path.GetFileName(fb.SelectedPath) == Product ? "" : Product).TrimEnd('\\');
                                newFolder.Checked = true;
                            }
                        }
                    };
                    y += data.Height + 8;
                    // The "already uses" sentence is shown only when a location record exists.
                    label((kept ? "This is the folder " + Product + " already uses on this computer. " : "") + "Uninstalling " + Product + " never removes this folder — your books stay safe and open again after a reinstall.", 9, FontStyle.Regular);
                }
                y += 4;
                start.Text = "Start " + Product + " in the background when I sign in to Windows (opens faster)";
                start.Left = 22; start.Top = y; start.Width = 576; start.ForeColor = Ink;
                Controls.Add(start); y += 30;
                // Placed from the fixed 620×470 client size; DialogResult on the buttons closes
                // the dialog, and Enter and Esc map to Install and Cancel.
                var ok = new Button { Text = "Install", Width = 110, Height = 32, Left = ClientSize.Width - 240, Top = ClientSize.Height - 50, DialogResult = DialogResult.OK };
                Controls.Add(ok);
                var cancel = new Button { Text = "Cancel", Width = 100, Height = 32, Left = ClientSize.Width - 122, Top = ClientSize.Height - 50, DialogResult = DialogResult.Cancel };
                Controls.Add(cancel);
                AcceptButton = ok; CancelButton = cancel;
            }
        }
    }
}
