/*
 * Runs the built Setup.exe silently from a copy of the download in a fresh Sandbox per test, then
 * checks the target folder, the location record, Mono's registry files and the JSON result Setup
 * writes. Each test gets Setup.exe from s.Setup() and runs it through s.Install, which adds
 * --silent --no-shortcut and a result path of its own and returns the exit code with the parsed
 * result. Several tests run Setup more than once on one sandbox, so later runs see the files,
 * record and registry the earlier ones left. Disposing the sandbox stops any server that left a
 * server-*.key file and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace OOBooks.Tests
{
    // Setup.exe --silent started with mono from a copy of the built download, as a user starts it.
    public class SetupTests
    {
        /// <summary>
        /// Arg("install-dir", "/tmp/x/prog") gives --install-dir="/tmp/x/prog"; the quotes keep a
        /// path with a space, such as "Programs/OO Books", as one argument.
        /// </summary>
        static string Arg(string name, string path) { return "--" + name + "=\"" + path + "\""; }

        /// <summary>
        /// LOCALAPPDATA is a folder of this sandbox, so each test reads only the record its own
        /// installs wrote.
        /// </summary>
        static string LocationFile(Sandbox s) { return Path.Combine(s.Env["LOCALAPPDATA"], "OO Books", "location.json"); }

        static List<string> ManifestFiles(string setup)
        {
            string manifest = File.ReadAllText(Path.Combine(Path.GetDirectoryName(setup), "OO Books", "MANIFEST.json"));
            // Finds the shipped paths by text, so it depends on the manifest writing each entry as
            // "path": " with exactly one space after the colon.
            return Regex.Matches(manifest, "\"path\": \"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        // Job 11: a new install with its own company folder and the autostart.
        [Fact]
        public void InstallCopiesTheFilesAndRecordsTheInstall()
        {
            using (var s = new Sandbox())
            {
                // None of these folders exist yet; Setup has to create the nested "Programs/OO
                // Books" target itself.
                string setup = s.Setup(), target = s.File("Programs/OO Books"), data = s.File("Company files");
                Dictionary<string, object> r;
                // --start-with-windows is what puts the --background entry under the Run key
                // checked at the end.
                Assert.Equal(0, s.Install(setup, Arg("install-dir", target) + " " + Arg("data-dir", data) + " --start-with-windows", out r));
                // The file list comes from the staged manifest, so every file the download ships
                // must reach the target under the same relative path.
                foreach (string f in ManifestFiles(setup)) Assert.True(File.Exists(Path.Combine(target, f)), f);
                Assert.True(File.Exists(Path.Combine(target, "uninstall.exe")));
                // ReadJson returns JSON arrays as object[], so the "files" list is cast before the
                // string is looked up in it.
                Assert.Contains("uninstall.exe", (object[])Sandbox.ReadJson(Path.Combine(target, "install-manifest.json"))["files"]);
                var location = Sandbox.ReadJson(LocationFile(s));
                Assert.Equal(data, location["home"]);
                Assert.Equal("chosen", location["mode"]);
                Assert.True(Directory.Exists(data));
                // Registry reads Mono's values.xml for the key; null would mean Setup wrote no
                // uninstall entry under the sandbox's own root.
                Assert.Contains("--uninstall", s.Registry(s.Env["OOBOOKS_SETUP_REGROOT"] + @"\OOBooks"));
                // values.xml is XML, so the quote that closes the exe path appears as &quot;
                // before --background.
                Assert.Contains("OOBooks.exe&quot; --background", s.Registry(s.Env["OOBOOKS_SHELL_RUNKEY"]));
            }
        }

        // Job 11: a newer version removes what it no longer ships, and a damaged file stops it.
        [Fact]
        public void ReinstallRemovesDroppedFilesAndRefusesADamagedOne()
        {
            using (var s = new Sandbox())
            {
                string setup = s.Setup(), target = s.File("prog"), args = Arg("install-dir", target) + " " + Arg("data-dir", s.File("data"));
                string stage = Path.Combine(Path.GetDirectoryName(setup), "OO Books"), manifest = Path.Combine(stage, "MANIFEST.json");
                Dictionary<string, object> r;
                // The first install gives the target a full set of files for the reinstall to
                // compare against.
                Assert.Equal(0, s.Install(setup, args, out r));

                // Drops the pdb entry together with its trailing ", " so the manifest stays valid
                // JSON; the pattern only matches while that entry is not the last one.
                File.WriteAllText(manifest, Regex.Replace(File.ReadAllText(manifest), "\\{\"path\": \"OOBooks.pdb\", \"sha256\": \"[0-9a-f]+\"\\}, ", ""));
                Assert.Equal(0, s.Install(setup, args, out r));
                Assert.False(File.Exists(Path.Combine(target, "OOBooks.pdb")));
                Assert.True(File.Exists(Path.Combine(target, "OOBooks.exe")));

                string page = File.ReadAllText(Path.Combine(target, "app.html"));
                // Changing the staged page after the manifest was written makes its sha256
                // disagree with the manifest.
                File.AppendAllText(Path.Combine(stage, "app.html"), "<!-- changed -->");
                Assert.Equal(1, s.Install(setup, args, out r));
                Assert.Contains("damaged", (string)r["error"]);
                // The installed page is unchanged, so the damaged file was refused before any copy
                // replaced it.
                Assert.Equal(page, File.ReadAllText(Path.Combine(target, "app.html")));
            }
        }

        // Job 12: company files in the program folder (the old layout) stay there, unrecorded.
        [Fact]
        public void CompanyFilesInTheProgramFolderStayThere()
        {
            using (var s = new Sandbox())
            {
                string target = s.File("prog");
                Directory.CreateDirectory(Path.Combine(target, "books"));
                Directory.CreateDirectory(Path.Combine(target, "data"));
                Dictionary<string, object> r;
                Assert.Equal(0, s.Install(s.Setup(), Arg("install-dir", target), out r));
                // Without --data-dir, the books and data folders found in the target are reported
                // in that order as "legacy" and become the data folder.
                Assert.Equal(new object[] { "books", "data" }, (object[])r["legacy"]);
                Assert.Equal(target, r["dataDir"]);
                // A legacy layout writes no location.json, so nothing records the data folder
                // elsewhere.
                Assert.False(File.Exists(LocationFile(s)));
                Assert.True(Directory.Exists(Path.Combine(target, "books")));
            }
        }

        // Job 12: an OO Books in use is adopted only where its folder holds books/ and data/, and a
        // folder with its own key is recorded as existing.
        [Fact]
        public void AnExistingFolderIsAdoptedOnlyWithItsCompanyFiles()
        {
            using (var s = new Sandbox())
            {
                string setup = s.Setup(), target = s.File("prog"), used = s.File("used");
                Dictionary<string, object> r;
                // --use-existing on a path that is not there is refused with exit 1.
                Assert.Equal(1, s.Install(setup, Arg("install-dir", target) + " " + Arg("use-existing", used), out r));
                Assert.Contains("does not exist", (string)r["error"]);
                Directory.CreateDirectory(used);
                Assert.Equal(1, s.Install(setup, Arg("install-dir", target) + " " + Arg("use-existing", used), out r));
                // An empty folder gets both missing-folder reasons in one error message.
                Assert.Contains("has no books folder", (string)r["error"]);
                Assert.Contains("has no data folder", (string)r["error"]);
                // Neither refusal created the target.
                Assert.False(Directory.Exists(target));

                Directory.CreateDirectory(Path.Combine(used, "books"));
                Directory.CreateDirectory(Path.Combine(used, "data"));
                // The data/key file is what makes Setup report ownKey true, and the record's mode
                // "existing" rather than "chosen".
                File.WriteAllText(Path.Combine(used, "data", "key"), "k");
                Assert.Equal(0, s.Install(setup, Arg("install-dir", target) + " " + Arg("data-dir", used), out r));
                Assert.Equal(true, r["ownKey"]);
                var location = Sandbox.ReadJson(LocationFile(s));
                Assert.Equal(used, location["home"]);
                Assert.Equal("existing", location["mode"]);
            }
        }

        // Job 12: a damaged location.json stops a silent install; --data-dir goes round it and
        // keeps the damaged record as location.json.previous.
        [Fact]
        public void ADamagedRecordStopsASilentInstallUntilAFolderIsGiven()
        {
            using (var s = new Sandbox())
            {
                string setup = s.Setup(), target = s.File("prog"), data = s.File("data");
                Directory.CreateDirectory(Path.GetDirectoryName(LocationFile(s)));
                Dictionary<string, object> r;
                // Each damaged record pairs with a fragment of the expected error: a relative
                // home, an unknown mode, and text that is not JSON.
                foreach (var damaged in new Dictionary<string, string> {
                    { "{\"home\": \"Books\", \"mode\": \"chosen\"}", "full path" },
                    { "{\"home\": \"" + data + "\", \"mode\": \"moved\"}", "mode" },
                    { "D:\\Books", "not valid JSON" } })
                {
                    File.WriteAllText(LocationFile(s), damaged.Key);
                    Assert.Equal(1, s.Install(setup, Arg("install-dir", target), out r));
                    Assert.Contains(damaged.Value, (string)r["error"]);
                    // Each refusal happens before anything is written to the target.
                    Assert.False(Directory.Exists(target));
                }

                Assert.Equal(0, s.Install(setup, Arg("install-dir", target) + " " + Arg("data-dir", data), out r));
                Assert.Equal(data, Sandbox.ReadJson(LocationFile(s))["home"]);
                // The last damaged text, which is not JSON, is kept byte for byte as
                // location.json.previous.
                Assert.Equal("D:\\Books", File.ReadAllText(LocationFile(s) + ".previous"));
            }
        }

        // Job 13: the server running from the target folder is stopped before files are replaced.
        [Fact]
        public void InstallStopsTheServerRunningFromTheTarget()
        {
            using (var s = new Sandbox())
            {
                string setup = s.Setup(), target = s.File("prog"), args = Arg("install-dir", target) + " " + Arg("data-dir", s.File("data"));
                Dictionary<string, object> r;
                Assert.Equal(0, s.Install(setup, args, out r));
                // --background returns 0 and leaves a detached server for the target on the
                // sandbox port, with its key file under .shell.
                Assert.Equal(0, s.Run(Path.Combine(target, "OOBooks.exe"), "--background --port=" + s.Port));
                int pid = Convert.ToInt32(Sandbox.Instance(s.Port)["pid"]);

                Assert.Equal(0, s.Install(setup, args, out r));
                var steps = ((object[])r["steps"]).Cast<string>().ToList();
                int stopped = steps.FindIndex(x => x.StartsWith("stopped the OO Books server"));
                // FindIndex gives -1 when no step matches, so this fails when either step is
                // missing or the stop comes after the first copy; the message lists all steps.
                Assert.True(stopped >= 0 && stopped < steps.FindIndex(x => x.StartsWith("copied ")), string.Join("; ", steps));
                Assert.Null(Sandbox.Instance(s.Port));
                // The server's key file is gone, so Sandbox.Dispose has no server left to stop.
                Assert.False(File.Exists(Path.Combine(target, ".shell", "server-" + s.Port + ".key")));
            }
        }

        // Job 14: uninstall.exe relaunches from TEMP and removes exactly what Setup installed.
        [Fact]
        public void UninstallRemovesExactlyTheInstalledFiles()
        {
            using (var s = new Sandbox())
            {
                string setup = s.Setup(), target = s.File("prog"), data = s.File("data"), result = s.File("uninstall.json");
                Dictionary<string, object> r;
                Assert.Equal(0, s.Install(setup, Arg("install-dir", target) + " " + Arg("data-dir", data), out r));
                // Neither .shell/logs nor notes.txt comes from Setup; only notes.txt is expected
                // to remain afterwards.
                Directory.CreateDirectory(Path.Combine(target, ".shell", "logs"));
                File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");

                // uninstall.exe exits 0 once it has relaunched from TEMP, so the result file is
                // written later by the relaunched copy.
                Assert.Equal(0, s.Run(Path.Combine(target, "uninstall.exe"), "--uninstall --silent " + Arg("result", result)));
                // Polls every 100 ms for up to 600 rounds, about 60 s; the extra 500 ms gives the
                // copy time to finish writing before the file is read.
                for (int i = 0; i < 600 && !File.Exists(result); i++) Thread.Sleep(100);
                Thread.Sleep(500);
                r = Sandbox.ReadJson(result);
                Assert.Equal(0, r["code"]);
                Assert.Equal(true, r["dataDirIntact"]);
                Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName));
                Assert.True(Directory.Exists(data));
                Assert.Null(s.Registry(s.Env["OOBOOKS_SETUP_REGROOT"] + @"\OOBooks"));
            }
        }
    }
}
