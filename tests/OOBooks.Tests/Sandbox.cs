using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OOBooks.Tests
{
    // A folder, a port and an environment of one test's own: the built programs run in it with
    // mono as a user starts them, each with its own HOME (and so Mono's registry), LOCALAPPDATA,
    // APPDATA, TEMP, registry keys and port.
    sealed class Sandbox : IDisposable
    {
        static readonly DirectoryInfo Bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
        static readonly string Repo = FindRepo(Bin).FullName;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "oobooks-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly int Port = FreePort();
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Sandbox()
        {
            foreach (string d in new[] { "home", "local", "roaming", "tmp" }) Directory.CreateDirectory(Path.Combine(Dir, d));
            Env["HOME"] = Path.Combine(Dir, "home");
            Env["LOCALAPPDATA"] = Path.Combine(Dir, "local");
            Env["APPDATA"] = Path.Combine(Dir, "roaming");
            Env["TMPDIR"] = Path.Combine(Dir, "tmp");
            Env["OOBOOKS_SETUP_REGROOT"] = @"Software\OOBooksTest\Uninstall";
            Env["OOBOOKS_SHELL_RUNKEY"] = @"Software\OOBooksTest\Run";
            Env["OOBOOKS_SETUP_PROBE_PORT"] = Port.ToString();
            Env["MONO_IOMAP"] = "all";
            Env["BROWSER"] = "true";     // where xdg-open exists, no browser opens
        }

        static DirectoryInfo FindRepo(DirectoryInfo d)
        {
            while (!System.IO.File.Exists(Path.Combine(d.FullName, "OOBooks.sln"))) d = d.Parent;
            return d;
        }

        public string File(string name) { return Path.Combine(Dir, name); }

        // A copy of the built program folder (bin/<Configuration>/net48 of OOBooks.csproj).
        public string Shell(string name = "OO Books")
        {
            return CopyTree(Path.Combine(Repo, "001_OOBooks", "bin", Bin.Parent.Name, "net48"), File(name));
        }

        // A copy of the built download: Setup.exe with its "OO Books" folder beside it. Returns Setup.exe.
        public string Setup()
        {
            return Path.Combine(CopyTree(Path.Combine(Repo, "002_OOBooks", "bin", Bin.Parent.Name, "net48"), File("download")), "Setup.exe");
        }

        static string CopyTree(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(from.Length + 1);
                if (rel.StartsWith(".shell")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel)));
                System.IO.File.Copy(f, Path.Combine(to, rel));
            }
            return to;
        }

        public void Script(string file, string text)
        {
            System.IO.File.WriteAllText(file, text);
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
        }

        // Runs a program of the build with mono; its exit code.
        public int Run(string exe, string args, int ms = 90000)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Dir };
            foreach (var kv in Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                if (!p.WaitForExit(ms)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return p.ExitCode;
            }
        }

        // OOBooks.exe --selftest with one case: its JSON report.
        public Dictionary<string, object> SelfTest(string root, string kase)
        {
            string report = File(kase + ".json");
            Run(Path.Combine(root, "OOBooks.exe"), "--selftest=\"" + report + "\" --selftest-case=" + kase + " --port=" + Port);
            return ReadJson(report);
        }

        // Setup.exe --silent; its exit code, and its result file in result.
        public int Install(string setup, string args, out Dictionary<string, object> result)
        {
            string r = File("result-" + Guid.NewGuid().ToString("N") + ".json");
            int code = Run(setup, "--silent --no-shortcut --result=\"" + r + "\" " + args);
            result = ReadJson(r);
            return code;
        }

        public static Dictionary<string, object> ReadJson(string file)
        {
            return Json.Obj(System.IO.File.ReadAllText(file));
        }

        // What Mono's registry holds for a key of HKCU under this HOME, or null without the key.
        public string Registry(string key)
        {
            string f = Path.Combine(Env["HOME"], ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
            return System.IO.File.Exists(f) ? System.IO.File.ReadAllText(f) : null;
        }

        public string ShellLog(string root)
        {
            string text = "";
            foreach (string f in Directory.GetFiles(Path.Combine(root, ".shell", "logs"), "shell-*.log")) text += System.IO.File.ReadAllText(f);
            return text;
        }

        // GET /api/core/instance on a port, or null when nothing answers.
        public static Dictionary<string, object> Instance(int port)
        {
            int status;
            return Json.Obj(Http.Get("http://127.0.0.1:" + port + "/api/core/instance", 3000, out status));
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A stand-in server started by hand from a program folder, as no shell starts it.
        public Process StartServer(string root)
        {
            var psi = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "\"" + Path.Combine(root, "server.mjs") + "\" " + Port)
                { UseShellExecute = false, WorkingDirectory = root };
            Process p = Process.Start(psi);
            for (int i = 0; i < 100 && Instance(Port) == null; i++) Thread.Sleep(100);
            return p;
        }

        // Stops the server of a program folder with the key in its .shell/server-PORT.key, as Setup does.
        public static void StopServer(string keyFile)
        {
            var k = ReadJson(keyFile);
            int status;
            Http.Post("http://127.0.0.1:" + k["port"] + "/api/core/shutdown", "{}", (string)k["key"], 5000, out status);
            try { Process.GetProcessById((int)k["pid"]).WaitForExit(15000); } catch (ArgumentException) { }
        }

        public void Dispose()
        {
            foreach (string kf in Directory.GetFiles(Dir, "server-*.key", SearchOption.AllDirectories)) StopServer(kf);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
