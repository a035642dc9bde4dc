/*
 * Starts the desktop shell. It parses --key=value options, finds the program folder and loads
 * settings and a server manager, then runs a self-test, applies one setting, or opens a window on
 * the local or remote server. A named mutex keyed by a hash of root and port lets one instance run
 * per root and port. Later launches send an activate message over a named pipe, which the first
 * instance's PipeLoop thread serves. The window is a WebView2 form when a runtime of major version
 * 120 or more is present; otherwise, or after the form records a WebView2 failure, the address
 * opens in an Edge app window or the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// OO Books shell host: one WebView2 window around a local node server.
namespace OOBooks {
internal static class Shell {
	/// <summary>
	/// Replaced by the trimmed VERSION file from Root when it can be read; keeps this default
	/// otherwise.
	/// </summary>
	public static string Version = "0.000";
	/// <summary>
	/// Filled by WebView2Ok with the detected runtime version; empty when none was reported.
	/// </summary>
	public static string RuntimeVersion = "";
	public static string Root, StateDir;
	public static string Co;		// --co=SLUG
	public static string ExePath;
	/// <summary>
	/// Main replaces this default only with a --port value from 1 to 65535.
	/// </summary>
	public static int Port = 8801;
	/// <summary>
	/// When set, Url uses this address instead of the local server's BaseUrl, and no local server
	/// is started.
	/// </summary>
	public static Uri RemoteBase;	// --server=URL browser-only remote
	public static bool DevTools;
	public static ServerManager Server;
	public static ShellSettings Settings;
	/// <summary>
	/// Stays null until FallbackAfterWebViewFailure runs; Main reads it through PendingFallback
	/// after the message loop ends.
	/// </summary>
	private static string fallback;	// "edge" | "browser" after a WebView2 failure

	/// <summary>
	/// Only two keys are known. Anything else throws, and the --set path in Main turns that into
	/// exit code 1.
	/// </summary>
	public static void ApplySetting(string key, bool on) {
		if (key == "keepServerRunning") { Settings.KeepServerRunning = on; Settings.Save(); return; }
		if (key == "startWithWindows") { ShellSettings.SetStartWithWindows(on, ExePath); return; }
		throw new ArgumentException("Unknown setting " + key);
	}

	/// <summary>WebView2 proved unusable: Edge app mode or the default browser, NEW window.</summary>
	public static void FallbackAfterWebViewFailure() {
		// Prefers Edge when its executable is found; the choice is acted on only after
		// Application.Run returns in Main.
		fallback = File.Exists(EdgePath()) ? "edge" : "browser";
	}
	public static string PendingFallback { get { return fallback; } }

	public static string EdgePath() {
		// Searches the two Program Files folders first, then the per-user local app data folder.
		foreach (string folder in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
				Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("LOCALAPPDATA") }) {
			if (string.IsNullOrEmpty(folder)) continue;
			string p = Path.Combine(folder, "Microsoft", "Edge", "Application", "msedge.exe");
			if (File.Exists(p)) return p;
		}
		// Returns an empty string, not null, when no folder holds msedge.exe, so callers compare
		// against "".
		return "";
	}

	public static string Url() {
		string u = RemoteBase != null ? RemoteBase.AbsoluteUri : Server.BaseUrl;
		// Example: with no remote base and Co set to acme, the result is the server's BaseUrl
		// followed by ?co=acme; the slug is escaped.
		return string.IsNullOrEmpty(Co) ? u : u + "?co=" + Uri.EscapeDataString(Co);
	}
}

internal static class Program {
	/// <summary>
	/// Keys are case-insensitive, so --Port and --port fill the same entry, and a later duplicate
	/// overwrites an earlier one.
	/// </summary>
	private static Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	private static string Arg(string k) { string v; return Options.TryGetValue(k, out v) ? v : null; }

	[STAThread]
	static int Main(string[] args) {
		foreach (string a in args) {
			// Arguments without a leading -- are ignored. --devtools stores "1"; --port=9000
			// stores "9000" under port, split at the first '='.
			if (a.StartsWith("--")) {
				int eq = a.IndexOf('=');
				if (eq < 0) Options[a.Substring(2)] = "1"; else Options[a.Substring(2, eq - 2)] = a.Substring(eq + 1);
			}
		}
		Shell.ExePath = Application.ExecutablePath;
		string dir = Path.GetDirectoryName(Shell.ExePath);
		Shell.Root = Arg("root") ?? FindRoot(dir);
		if (Shell.Root == null) { Fail("OO Books could not find its program files (server.mjs and app.html) next to " + Shell.ExePath + "."); return 2; }
		// Root goes through NativeMethods.FinalPath before StateDir and the mutex hash are derived
		// from it.
		Shell.Root = NativeMethods.FinalPath(Shell.Root);
		Shell.StateDir = Path.Combine(Shell.Root, ".shell");
		int port;
		if (int.TryParse(Arg("port") ?? "", out port) && port > 0 && port < 65536) Shell.Port = port;
		Shell.Co = Arg("co");
		Shell.DevTools = Arg("devtools") != null;
		try { Shell.Version = File.ReadAllText(Path.Combine(Shell.Root, "VERSION")).Trim(); } catch { }
		Log.Init(Path.Combine(Shell.StateDir, "logs"));
		Shell.Settings = ShellSettings.Load(Path.Combine(Shell.StateDir, "shell.json"));
		Shell.Server = new ServerManager(Shell.Root, Shell.Port);
		Log.Shell("OOBooks.exe " + Shell.Version + " " + string.Join(" ", args) + " root=" + Shell.Root);

		// The self-test returns before the mutex is taken, so it never competes for the
		// single-instance lock; the selftest value names the report file.
		if (Arg("selftest") != null) return SelfTest.Run(Arg("selftest"), Arg("selftest-case") ?? "lifecycle", Options);

		if (Arg("set") != null) {
			// Example: --set=keepServerRunning=on gives key keepServerRunning and value on. Only
			// on, 1 or true switch a setting on, and a missing value switches it off.
			string[] kv = Arg("set").Split('=');
			try { Shell.ApplySetting(kv[0], kv.Length > 1 && (kv[1] == "on" || kv[1] == "1" || kv[1] == "true")); return 0; }
			catch (Exception e) { Log.Shell("set: " + e.Message); return 1; }
		}

		try { NativeMethods.SetCurrentProcessExplicitAppUserModelID("LorbeNia.OOBooks"); } catch { }
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);

		// Because the lowercased root and the port feed the hash, another root or port gets its
		// own mutex and pipe, and so its own instance.
		string id = Hash(Shell.Root.ToLowerInvariant() + "|" + Shell.Port);
		bool first;
		// first is true only when this process created the mutex and owns it.
		Mutex mutex = new Mutex(true, "Local\\OOBooks.Shell." + id, out first);
		if (!first) {
			// A second background start exits 0 without forwarding anything to the running
			// instance.
			if (Arg("background") != null) return 0;	// background start: stay silent
			if (Forward(id)) return 0;
			Fail("OO Books is already starting. If nothing appears, end OOBooks.exe in Task Manager and start it again.");
			return 1;
		}
		try {
			if (Arg("server") != null) {
				Uri u;
				// Remote mode skips Ensure, so no local server is started or attached.
				if (!Uri.TryCreate(Arg("server"), UriKind.Absolute, out u)) { Fail("--server needs a full address, e.g. http://office-pc:8801/"); return 2; }
				Shell.RemoteBase = u; Shell.Server.Mode = "remote";
			} else if (!Shell.Server.Ensure()) {
				Fail(Shell.Server.Message); return 3;
			}
			// A background start leaves the server running through Detach and exits without any
			// window.
			if (Arg("background") != null) { Shell.Server.Detach(); return 0; }

			// --browser wins over --edge. Otherwise WebView2 is used when usable, then Edge when
			// found, then the default browser.
			string pref = Arg("browser") != null ? "browser" : Arg("edge") != null ? "edge" : (WebView2Ok() ? "webview2" : (Shell.EdgePath() != "" ? "edge" : "browser"));
			if (pref != "webview2") return RunFallback(pref);

			// Only the WebView2 path serves the pipe. Fallback paths return at once and release
			// the mutex in finally.
			new Thread(() => PipeLoop(id)) { IsBackground = true, Name = "OOBooks.Pipe" }.Start();
			Shell.Server.WatchHealth();
			HostForm form = new HostForm(true, Shell.Url());
			Application.Run(form);
			// A WebView2 failure recorded while the form was running becomes a fallback window
			// once the form has closed.
			if (Shell.PendingFallback != null) return RunFallback(Shell.PendingFallback);
			return 0;
		} catch (Exception e) {
			Log.Shell("fatal: " + e);
			Fail("OO Books stopped: " + e.Message + "\n\nLog: " + Log.Dir);
			return 1;
		} finally {
			// Wrapped in try because ReleaseMutex throws when the calling thread does not own the
			// mutex.
			try { mutex.ReleaseMutex(); } catch { }
		}
	}

	private static string FindRoot(string dir) {
		// Checks the executable's folder and up to four parents, five folders in all, and needs
		// both files in the same folder.
		for (int i = 0; i <= 4 && dir != null; i++, dir = Path.GetDirectoryName(dir))
			if (File.Exists(Path.Combine(dir, "server.mjs")) && File.Exists(Path.Combine(dir, "app.html"))) return dir;
		return null;
	}

	private static string Hash(string s) {
		using (SHA1 h = SHA1.Create()) {
			string hex = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
			// Keeps the first 12 hex characters of the SHA-1 digest, lowercased, for use in the
			// mutex and pipe names.
			return hex.Substring(0, 12).ToLowerInvariant();
		}
	}

	private static void Fail(string msg) {
		Log.Shell("message: " + msg);
		// Self-test and background runs have no window to report to.
		if (Arg("selftest") != null || Arg("background") != null) return;
		MessageBox.Show(msg, "OO Books", MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	internal static bool WebView2Ok() {
		try {
			string v = CoreWebView2Environment.GetAvailableBrowserVersionString();
			Shell.RuntimeVersion = v ?? "";
			int major;
			// Example: "121.0.2277.83" yields major 121 and passes. A null version or a leading
			// part that does not parse fails.
			return v != null && int.TryParse(v.Split('.')[0], out major) && major >= 120;
		} catch (Exception e) {
			Log.Shell("WebView2 runtime not available: " + e.Message);
			return false;
		}
	}

	private static int RunFallback(string mode) {
		// This process returns right after opening the external window, so the server is detached
		// first.
		Shell.Server.Detach();
		string url = Shell.Url();
		try {
			// Edge gets its own user data folder under StateDir.
			if (mode == "edge" && Shell.EdgePath() != "")
				Process.Start(new ProcessStartInfo(Shell.EdgePath(),
					"--app=\"" + url + "\" --user-data-dir=\"" + Path.Combine(Shell.StateDir, "edge") + "\" --no-first-run --no-default-browser-check") { UseShellExecute = false });
			else HostForm.OpenExternal(url);
			Log.Shell("opened " + mode + " window at " + url);
			return 0;
		} catch (Exception e) {
			Fail("OO Books could not open a window: " + e.Message + "\n\nOpen " + url + " in your browser.");
			return 1;
		}
	}

	// Second launch: join named pipe "OOBooks.Shell.<hash>" and write
	// {"cmd":"activate","co":"SLUG"?}. Reply {"ok":true}. Other Shell.Root or Port =
	// another instance (own hash).

	/// <summary>The first instance may still be starting, so one connect attempt is
	/// not enough: keep trying until the pipe is actually served.</summary>
	private static bool Forward(string id) {
		// Retries for up to 10 seconds: each connect waits at most 500 ms, and each failure is
		// followed by a 250 ms pause.
		Stopwatch deadline = Stopwatch.StartNew();
		while (deadline.ElapsedMilliseconds < 10000) {
			try {
				using (NamedPipeClientStream c = new NamedPipeClientStream(".", "OOBooks.Shell." + id, PipeDirection.InOut)) {
					c.Connect(500);
					uint pid;
					// Let the first instance bring its window to the foreground.
					if (NativeMethods.GetNamedPipeServerProcessId(c.SafePipeHandle.DangerousGetHandle(), out pid))
						NativeMethods.AllowSetForegroundWindow((int)pid);
					StreamWriter w = new StreamWriter(c, new UTF8Encoding(false)) { AutoFlush = true };
					StreamReader r = new StreamReader(c, Encoding.UTF8);
					w.WriteLine(Json.Write(new Dictionary<string, object> {{ "cmd", "activate" }, { "co", Shell.Co }}));
					string reply = r.ReadLine();
					// Succeeds only when the reply line contains "ok":true. A closed pipe or a
					// different reply returns false at once, without a retry.
					return reply != null && reply.Contains("\"ok\":true");
				}
			} catch (Exception) {
				Thread.Sleep(250);
			}
		}
		return false;
	}

	private static void PipeLoop(string id) {
		while (true) {
			try {
				// A limit of one server instance means one client at a time; each pass serves one
				// client and disposes the pipe.
				using (NamedPipeServerStream s = new NamedPipeServerStream("OOBooks.Shell." + id, PipeDirection.InOut, 1)) {
					s.WaitForConnection();
					StreamReader r = new StreamReader(s, Encoding.UTF8);
					StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true };
					var msg = Json.Obj(r.ReadLine());
					// The reply is written before acting, even when the message did not parse, so
					// the second process can exit at once.
					w.WriteLine("{\"ok\":true}");
					HostForm f = HostForm.Main;
					if (f != null && msg != null) {
						string co = Json.Str(msg, "co");
						// BeginInvoke moves activation onto the UI thread. If no main form exists
						// yet, the message is acknowledged but dropped.
						f.BeginInvoke(new Action(() => f.ActivateFromSecond(co)));
					}
				}
			} catch (Exception e) {
				Log.Shell("pipe: " + e.Message);
				// The pause keeps repeated pipe errors from spinning the loop.
				Thread.Sleep(500);
			}
		}
	}
}

internal static class SelfTest {
	/// <summary>
	/// Set by the watch timer in HiddenWindow and read by Run to report noWindow.
	/// </summary>
	private static bool visibleSeen;

	/// <summary>Hidden WebView2 window → page ready → close sequence → owned server exits 0.
	/// Needs server + WebView2, never a user window.</summary>
	private static bool HiddenWindow(Dictionary<string, object> o, List<object> steps) {
		ServerManager srv = Shell.Server;
		if (!srv.Ensure()) { o["error"] = srv.Message; return false; }
		steps.Add("server: " + srv.Mode);
		if (!Program.WebView2Ok()) { o["error"] = "no WebView2 runtime"; return false; }
		o["runtime"] = Shell.RuntimeVersion;

		HostForm form = new HostForm(true, Shell.Url());
		string readyClient = null;
		string page = null;
		object reply = null;
		bool closed = false, gotProgress = false;
		Process proc = srv.Proc;

		// Browser settings can only be read once the form reports it is initialized.
		form.Initialized += () => { try {
			o["acceleratorKeysEnabled"] = form.Core.Settings.AreBrowserAcceleratorKeysEnabled;
			o["colorScheme"] = form.Core.Profile.PreferredColorScheme.ToString();
		} catch (Exception e) { o["settingsError"] = e.Message; } };
		form.Message += async (m) => {
			switch (Json.Str(m, "type")) {
				case "ready":
					// Only the first ready message reads page state and starts the close sequence.
					if (readyClient == null) {
						readyClient = Json.Str(m, "client");
						steps.Add("page ready (client " + readyClient + ", company " + Json.Str(m, "slug") + ")");
						try {
							page = await form.Eval(
								"({shell:typeof OO!=='undefined'&&!!OO.shell,host:OO.shell&&OO.shell.host,co:COSLUG,title:document.title,version:window.OO_VERSION||''," +
								"menus:document.querySelectorAll('#menubar *').length,wired:(OO.wiring&&OO.wiring().wired)||0,where:typeof OO.whereAreMyFiles})");
						} catch (Exception e) { page = "eval failed: " + e.Message; }
						steps.Add("page state read");
						// The page is then expected to send close-progress and close-reply, and
						// the form to close.
						form.AskClose();
					}
					break;
				case "close-progress": gotProgress = true; break;
				case "close-reply": reply = Json.Bool(m, "ok"); steps.Add("close-reply ok=" + reply); break;
			}
		};
		// ExitThread ends the form-less Application.Run below.
		form.FormClosed += (s, e) => { closed = true; Application.ExitThread(); };

		System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer();
		timeout.Interval = 120000;
		// After 120 seconds the form is forced closed, so the test cannot hang.
		timeout.Tick += (s, e) => { timeout.Stop(); steps.Add("timed out"); try { form.ForceClose(); } catch { } Application.ExitThread(); };
		System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
		watch.Interval = 250;
		watch.Tick += (s, e) => { if (form.Visible) visibleSeen = true; };
		timeout.Start();
		watch.Start();
		form.StartHeadless();
		// The message loop runs without a main form and ends only on FormClosed or the timeout.
		Application.Run();
		timeout.Stop();
		watch.Stop();

		object pageObj = Json.Obj(page);
		// The page holds JSON when Eval succeeded; otherwise the raw string, such as an eval
		// failure message, is kept.
		o["page"] = pageObj != null ? pageObj : (object)page;
		o["ready"] = readyClient != null;
		o["closeProgress"] = gotProgress;
		o["closeReply"] = reply;
		o["closed"] = closed;
		o["pid"] = proc != null ? proc.Id : -1;
		if (proc != null) {
			// Waits up to 15 seconds for the server this shell owns to exit after the close
			// sequence.
			proc.WaitForExit(15000);
			o["serverExited"] = proc.HasExited;
			o["serverExitCode"] = proc.HasExited ? proc.ExitCode : -1;
		}
		var pm = pageObj as Dictionary<string, object>;
		// Passes only when every step happened and the owned server exited with code 0.
		return readyClient != null && gotProgress && Equals(reply, true) && closed
			&& pm != null && Json.Bool(pm, "shell") && proc != null && proc.HasExited && proc.ExitCode == 0;
	}

	/// <summary>
	/// Writes a JSON report to outFile and returns 0 on pass, 1 on fail, or 2 when the report
	/// cannot be written.
	/// </summary>
	public static int Run(string outFile, string kase, Dictionary<string, string> args) {
		var o = new Dictionary<string, object>();
		o["case"] = kase;
		var steps = new List<object>();
		o["steps"] = steps;
		bool ok = true;
		try {
			ServerManager srv = Shell.Server;
			if (kase == "classify") {
				o["mode"] = srv.Classify();
				o["instanceRoot"] = srv.InstanceRoot;
			} else if (kase == "node") {
				string path, err;
				o["node"] = ServerManager.FindNode(Shell.Root, out path, out err);
				o["nodeVersion"] = path; o["error"] = err;
				ok = err == null;
			} else if (kase == "lifecycle") {
				// The lifecycle case expects free, then owned after Ensure, attached to a second
				// manager, exit code 0 after Stop, and free again.
				string before = srv.Classify();
				steps.Add("before: " + before);
				if (before != "free") ok = false;
				bool ensured = srv.Ensure();
				steps.Add("ensure: " + srv.Mode + (ensured ? "" : " — " + srv.Message));
				if (srv.Mode != "owned") ok = false;
				o["pid"] = srv.Proc != null ? srv.Proc.Id : -1;
				ServerManager second = new ServerManager(Shell.Root, Shell.Port);
				string mode2 = second.Classify();
				steps.Add("second probe: " + mode2);
				if (mode2 != "attached") ok = false;
				o["instanceRoot"] = srv.InstanceRoot;
				if (srv.Proc != null) {
					Process p = srv.Proc;
					bool stopped = srv.Stop(false, new List<string>(), null);
					steps.Add("stop: " + stopped + ", exited " + p.HasExited + (p.HasExited ? ", code " + p.ExitCode : ""));
					if (!p.HasExited || p.ExitCode != 0) ok = false;
					o["exitCode"] = p.HasExited ? p.ExitCode : -1;
				}
				string after = srv.Classify();
				steps.Add("after: " + after);
				if (after != "free") ok = false;
				o["serverLog"] = Log.ServerLogPath;
				o["serverLogExists"] = File.Exists(Log.ServerLogPath);
			} else if (kase == "window") {
				ok = HiddenWindow(o, steps);
			} else if (kase == "settings") {
				o["startWithWindows"] = ShellSettings.StartWithWindows;
				o["keepServerRunning"] = Shell.Settings.KeepServerRunning;
			} else if (kase == "webview2") {
				string ver = null;
				try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch (Exception e) { o["error"] = e.Message; }
				o["runtime"] = ver;
			} else { ok = false; o["error"] = "unknown case " + kase; }
		} catch (Exception e) {
			ok = false;
			o["error"] = e.ToString();
		}
		// True only when the process has no main window handle and the watch timer never saw the
		// form visible.
		o["noWindow"] = Process.GetCurrentProcess().MainWindowHandle == IntPtr.Zero && !visibleSeen;
		o["ok"] = ok;
		o["version"] = Shell.Version;
		o["root"] = Shell.Root;
		try { File.WriteAllText(outFile, Json.Write(o), new UTF8Encoding(false)); }
		catch { return 2; }
		return ok ? 0 : 1;
	}
}
}
