/*
 * Finds or starts the local Node server for a root folder on a fixed loopback port, watches it,
 * and ends it when the window closes. Ensure calls Classify, which probes the port and then the
 * instance and companies routes. Only a free port leads to Start, which finds a suitable node.exe,
 * launches server.mjs with a fresh random key, and polls until the instance route reports the
 * child's pid. Output lines go to the log and to a 40-line tail used in error messages. The Exited
 * event and a 5-second timer both lead into Restart, while Stop and Detach end the owned server
 * over the key-protected shutdown route.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace OOBooks
{
    // Owns server/server.mjs. The Node process is a CHILD of this one.
    //
    // Outcomes when starting:
    //   attached = something already serves THIS folder   - reused, never owned
    //   legacy   = an older server without instance info  - reused, never owned
    //   foreign  = OO Books, but another folder           - refuse
    //   other    = someone else owns the port             - refuse, never kill
    // Only a process WE launched is stopped when the window closes.
    class ServerManager
    {
        public readonly string Root;
        public readonly int Port;
        public string InstanceRoot;
        public string NodePath, NodeVersion;
        public string Key;                                   // X-OO-Shell-Key for shutdown
        public Process Proc;
        public string Mode = "none";                         // attached | owned | legacy | foreign | other | failed
        public string Message = "";

        /// <summary>
        /// Raised from Restart, so it fires on the timer thread or on the thread that reports the
        /// process exit, never on the UI thread by itself.
        /// </summary>
        public event Action<string, string> StateChanged;    // (down|up|failed, detail)
        /// <summary>
        /// Raised once per output line on the process's stdout or stderr reader threads.
        /// </summary>
        public event Action<string> LastLine;

        /// <summary>
        /// Holds the 40 most recent output lines. It is locked because the stdout and stderr
        /// callbacks can run at the same time.
        /// </summary>
        readonly List<string> tail = new List<string>();
        /// <summary>
        /// MinValue means the first automatic restart is never throttled.
        /// </summary>
        DateTime lastRestart = DateTime.MinValue;
        readonly object restartGate = new object();
        /// <summary>
        /// It is volatile because the close path sets it while the timer and Exited callbacks read
        /// it on other threads.
        /// </summary>
        volatile bool stopping;

        public ServerManager(string root, int port) { Root = root; Port = port; }

        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        // ---------- start / attach ----------

        public static bool PortFree(int port)
        {
            try
            {
                // Binding succeeds only when nothing else listens on the port at the loopback
                // address.
                var l = new TcpListener(IPAddress.Loopback, port);
                l.Start(); l.Stop();
                return true;
            }
            catch { return false; }
        }

        /// <summary>"free" | "attached" | "legacy" | "foreign" | "other"</summary>
        public string Classify()
        {
            if (PortFree(Port)) return "free";

            int st;
            // A 3-second probe. A server that answers 200 with app "OO Books" reports the folder
            // it serves.
            string body = Http.Get(BaseUrl + "api/core/instance", 3000, out st);
            if (st == 200 && body != null)
            {
                var d = Json.Obj(body);
                if (d != null && "OO Books".Equals(Json.Str(d, "app")))
                {
                    InstanceRoot = Json.Str(d, "root");
                    // The path comparison resolves junctions, SUBST drives and casing, so the same
                    // folder reached two ways still counts as attached.
                    return NativeMethods.SamePath(InstanceRoot, Root) ? "attached" : "foreign";
                }
            }
            // An older server answers at the port but has no instance route;
            // reuse it, but never own it.
            int st2;
            string companies = Http.Get(BaseUrl + "api/companies", 1500, out st2);
            // Legacy means the companies route answers 200 with a body that starts with a JSON
            // array.
            if (st2 == 200 && companies != null && companies.TrimStart().StartsWith("["))
                return "legacy";
            return "other";
        }

        /// <summary>Make sure a usable server exists. Returns false with Message set on failure.</summary>
        public bool Ensure()
        {
            string c = Classify();
            Log.Shell("port " + Port + ": " + c + (InstanceRoot != null ? " (" + InstanceRoot + ")" : ""));
            switch (c)
            {
                case "attached":
                case "legacy":
                    Mode = c; return true;
                case "foreign":
                    Mode = c;
                    Message = "Port " + Port + " is serving a different OO Books folder:\n" + InstanceRoot + "\n\nClose that OO Books first.";
                    return false;
                case "other":
                    Mode = c;
                    Message = "Port " + Port + " is used by another program, so OO Books cannot open there.\n\n" +
                              "Close that program, or start OO Books with --port=" + (Port + 1) + ".";
                    return false;
            }
            // Only the "free" outcome reaches this point, so Start always launches onto an unused
            // port.
            return Start();
        }

        public static string FindNode(string root, out string version, out string error)
        {
            version = null; error = null;
            // The search order is the bundled runtime\node.exe, then OOBOOKS_NODE, then each PATH
            // entry, then Program Files\nodejs. The first candidate that runs and passes NodeOk
            // wins.
            var cand = new List<string>();
            cand.Add(Path.Combine(root, "runtime", "node.exe"));
            string env = Environment.GetEnvironmentVariable("OOBOOKS_NODE");
            if (!string.IsNullOrEmpty(env)) cand.Add(env);
            foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                if (p.Trim().Length > 0)
                    try { cand.Add(Path.Combine(p.Trim().Trim('"'), "node.exe")); } catch { }
            cand.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"));

            string found = null;
            foreach (string p in cand)
            {
                if (!File.Exists(p)) continue;
                string v = RunHidden(p, "--version", 5000);
                if (v == null) continue;
                v = v.Trim();
                if (NodeOk(v)) { version = v; return p; }
                // Only the first node that runs but is too old is kept, so it can be named in the
                // error message.
                if (found == null) found = v + " at " + p;
            }
            error = "OO Books needs Node.js 22.13 or newer." +
                    (found != null ? " (Found " + found + ".)" : "") +
                    "\n\nPut node.exe in " + Path.Combine(root, "runtime") + "\\ or install Node.js.";
            return null;
        }

        static bool NodeOk(string v)
        {
            // For example, "v22.13.1" gives 22 and 13 and passes, "v22.12.0" fails, "v20.18.0"
            // fails and "v23.0.0" passes. Text without a leading v fails.
            Match m = Regex.Match(v, @"^v(\d+)\.(\d+)");
            if (!m.Success) return false;
            int ma = int.Parse(m.Groups[1].Value), mi = int.Parse(m.Groups[2].Value);
            return ma > 22 || (ma == 22 && mi >= 13);
        }

        public static string RunHidden(string exe, string args, int ms)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    // Reading starts before the wait, so the child cannot stall on a full output
                    // pipe while this side waits for it to exit.
                    var outp = p.StandardOutput.ReadToEndAsync();
                    // A child that outlives the timeout is killed, and null counts as "did not
                    // run".
                    if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } return null; }
                    return outp.Result;
                }
            }
            catch { return null; }
        }

        /// <summary>Launch server.mjs and wait until it answers or dies. Returns false on failure.</summary>
        public bool Start()
        {
            string err;
            NodePath = FindNode(Root, out NodeVersion, out err);
            if (NodePath == null) { Mode = "failed"; Message = err; return false; }

            var rnd = new byte[16];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(rnd);
            // The 16 random bytes become 32 lowercase hex characters. A new key is made on every
            // Start, including restarts.
            Key = BitConverter.ToString(rnd).Replace("-", "").ToLowerInvariant();

            string script = Path.Combine(Root, "server.mjs");
            // The script path is quoted because the folder may contain spaces, and the port is
            // passed as the second argument.
            var psi = new ProcessStartInfo(NodePath, "\"" + script + "\" " + Port);
            psi.WorkingDirectory = Root;                       // so ../ and ./runtime/ agree
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;                         // no console window
            psi.RedirectStandardInput = true;                  // child gone -> stdin closes
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;         // default is the OEM code page and turns 'é' into mojibake
            psi.EnvironmentVariables["OOBOOKS_SHELL"] = "1";
            // The key reaches the child through its environment, not its command line.
            psi.EnvironmentVariables["OOBOOKS_SHELL_KEY"] = Key;

            var p = new Process();
            p.StartInfo = psi;
            // Exited only fires with this set. The handler itself is attached only after a
            // successful start.
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += (s, e) => OnLine(e.Data);
            p.ErrorDataReceived += (s, e) => OnLine(e.Data);

            Log.Shell("starting " + NodePath + " (" + NodeVersion + ") server.mjs " + Port);
            p.Start();
            // Asynchronous line reading can begin only after Start. Each line arrives in OnLine.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            Proc = p;

            // Wait for the server to answer (up to 120 s).
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 120000)
            {
                if (p.HasExited)
                {
                    int code = p.ExitCode;
                    Log.Shell("server exited early with code " + code);
                    // Exit code 3 is treated as losing the port to another server, so the port is
                    // reclassified.
                    if (code == 3)
                    {
                        // port collision we lost a race to - re-attach to the winner
                        string c = Classify();
                        // The winner is reused but not owned, so Proc is cleared and Stop will
                        // leave it alone.
                        if (c == "attached" || c == "legacy") { Mode = c; Proc = null; return true; }
                    }
                    Mode = "failed";
                    Message = "OO Books could not start its server (exit code " + code + ").\n\n" + Tail(15) + "\n\nLog: " + Log.ServerLogPath;
                    Proc = null;
                    return false;
                }
                int st;
                string body = Http.Get(BaseUrl + "api/core/instance", 1000, out st);
                if (st == 200 && body != null)
                {
                    var d = Json.Obj(body);
                    // The reported pid must equal our child's Id, so a different server that
                    // answers on the port is not mistaken for ours.
                    if (d != null && Json.Int(d, "pid", -1) == p.Id)
                    {
                        Mode = "owned";
                        InstanceRoot = Json.Str(d, "root");
                        // Attached only now, so an early exit inside the wait loop never triggers
                        // Restart.
                        p.Exited += OnExited;
                        WriteKeyFile();
                        return true;
                    }
                }
                // Each round is at most about 1.2 s (a 1 s HTTP timeout plus 200 ms), repeated
                // until 120,000 ms, which is 2 minutes.
                Thread.Sleep(200);
            }
            Mode = "failed";
            Message = "The OO Books server did not answer within 2 minutes.\n\n" + Tail(15) + "\n\nLog: " + Log.ServerLogPath;
            try { p.Kill(); } catch { }
            Proc = null;
            return false;
        }

        void OnLine(string s)
        {
            // A null line marks the end of that output stream.
            if (s == null) return;
            Log.Server(s);
            // When a 41st line is added, the oldest line is removed.
            lock (tail) { tail.Add(s); if (tail.Count > 40) tail.RemoveAt(0); }
            var h = LastLine; if (h != null) h(s);
        }

        public string Tail(int n)
        {
            lock (tail)
            {
                // With 40 stored lines, Tail(15) returns the last 15. With 6 stored lines, it
                // returns all 6.
                int from = Math.Max(0, tail.Count - n);
                return string.Join("\n", tail.GetRange(from, tail.Count - from).ToArray());
            }
        }

        // ---------- health watch (attached) ----------

        System.Threading.Timer health;
        public void WatchHealth()
        {
            // The first tick comes after 5 s and then every 5 s. Only attached mode acts, and
            // legacy servers are not watched.
            health = new System.Threading.Timer(delegate
            {
                if (stopping || Mode == "owned") return;      // owned uses the Exited event instead
                if (Mode != "attached") return;
                // A free port means the attached server has gone away.
                if (PortFree(Port))
                {
                    Restart("The OO Books server that was already running has stopped.");
                }
            }, null, 5000, 5000);
        }

        void OnExited(object s, EventArgs e)
        {
            // Not reached for a close begun through Stop or Detach, because both set stopping
            // first.
            if (!stopping) Restart("The OO Books server stopped.");
        }

        void Restart(string why)
        {
            lock (restartGate)              // Exited and a port vanishing can both report it
            {
                // A close that began while this waited for the lock takes precedence, and a report
                // that an earlier restart already answered (up or failed) is dropped.
                if (stopping || Mode == "failed" || Mode == "owned" && !Proc.HasExited) return;
                Raise("down", why);

                // At most one automatic restart every 5 minutes.
                if (DateTime.UtcNow - lastRestart < TimeSpan.FromMinutes(5))
                {
                    Mode = "failed";
                    Raise("failed", Log.ServerLogPath);
                    return;
                }
                lastRestart = DateTime.UtcNow;
                // Start runs under the lock and can take up to 2 minutes. A report waiting on the
                // lock then sees the new Mode and is dropped.
                if (Start()) Raise("up", "");
                else Raise("failed", Log.ServerLogPath);
            }
        }

        void Raise(string state, string detail)
        {
            Log.Shell("server " + state + " " + detail);
            var h = StateChanged;
            if (h != null) h(state, detail);
        }

        // ---------- shutdown ----------

        string KeyFile
        {
            // When Shell.StateDir is null, the file goes in .shell under Root and is named by
            // port.
            get { return Path.Combine(Shell.StateDir ?? Path.Combine(Root, ".shell"), "server-" + Port + ".key"); }
        }

        void WriteKeyFile()
        {
            // The window itself keeps the key in-process.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
                // The file records the port, pid, key and root as UTF-8 JSON without a byte-order
                // mark.
                File.WriteAllText(KeyFile, Json.Write(new Dictionary<string, object> {
                    { "port", Port }, { "pid", Proc.Id }, { "key", Key }, { "root", Root }
                }), new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Shell("key file: " + e.Message); }
        }

        void DropKeyFile()
        {
            try { if (File.Exists(KeyFile)) File.Delete(KeyFile); } catch { }
        }

        // POST to the shutdown route with the shell key; the caller decides what
        // the reply means.
        public string Post(string json, int ms)
        {
            // Key stays null when this instance never launched a server (attached or legacy), so
            // nothing is sent.
            if (Key == null) return null;
            int st;
            return Http.Post(BaseUrl + "api/core/shutdown", json, Key, ms, out st);
        }

        /// <summary>
        /// Keep the server we launched running as a background process after
        /// this window closes: tell it to detach.
        /// </summary>
        public void Detach()
        {
            if (Mode == "owned" && Proc != null && !Proc.HasExited)
            {
                // Set before posting, so the coming exit does not start a restart.
                stopping = true;
                Log.Shell("detach: the server keeps running without a window");
                // The reply is ignored. The key file is kept, so the detached server's key remains
                // on disk.
                Post("{\"detach\":true}", 3000);
            }
        }

        /// <summary>
        /// Stop the server we launched, if any. Returns FALSE when others are
        /// still connected and the user cancelled instead of keeping it running
        /// or stopping it.
        /// </summary>
        public bool Stop(bool keepRunning, IList<string> mine, System.Windows.Forms.IWin32Window owner)
        {
            // A server not launched here is never stopped, and that case counts as done.
            if (Mode != "owned" || Proc == null || Proc.HasExited) return true;
            if (keepRunning) { Detach(); return true; }

            stopping = true;
            // The first request asks the server to stop only if it is idle, and passes the
            // caller's mine list with it.
            string res = Post(Json.Write(new Dictionary<string, object> { { "ifIdle", true }, { "mine", mine } }), 5000);
            var d = Json.Obj(res);
            object resultObj = null;
            var result = d != null && d.TryGetValue("result", out resultObj) ? resultObj as Dictionary<string, object> : null;
            // Only an explicit stopped:false leads to the prompt. No reply, or stopped:true, goes
            // straight to waiting for the exit.
            if (result != null && result.ContainsKey("stopped") && !Json.Bool(result, "stopped"))
            {
                var others = new List<string>();
                object o;
                if (result.TryGetValue("others", out o) && o is IEnumerable)
                    foreach (object x in (IEnumerable)o)
                    {
                        var oc = x as Dictionary<string, object>;
                        if (oc != null) others.Add("• " + (Json.Str(oc, "ip") ?? "") + "  " + (Json.Str(oc, "ua") ?? ""));
                    }

                // With no owner window there is no prompt, and the answer is taken as No, which
                // stops the server.
                DialogResult keep = owner == null ? DialogResult.No :
                    MessageBox.Show(owner,
                        "Other OO Books windows or users are still connected:\n\n" + string.Join("\n", others.ToArray()) +
                        "\n\nKeep OO Books running for them?\n\n" +
                        "Yes — keep it running in the background (no window).\n" +
                        "No — stop it now (they will lose their connection).",
                        "OO Books", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                // Clearing stopping means a later crash is again restarted automatically.
                if (keep == DialogResult.Cancel) { stopping = false; return false; }
                if (keep == DialogResult.Yes) { Detach(); return true; }
                Post("{}", 5000);                      // unconditional
            }

            // This also runs when the shutdown post got no reply. After 15 s without an exit, the
            // process is killed.
            if (!Proc.WaitForExit(15000))
            {
                Log.Shell("server did not exit in 15 s - ending it (SQLite recovers its journal on the next open)");
                try { Proc.Kill(); } catch { }
            }
            else Log.Shell("server stopped, exit code " + Proc.ExitCode);
            // The key file is removed only once the server is gone, whether it exited or was
            // killed.
            DropKeyFile();
            return true;
        }
    }
}
