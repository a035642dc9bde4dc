using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
namespace OOBooks
{
	// One log folder the admin can hand over when something fails; a log that cannot be written never stops the program. Each line opens, appends to and closes the day's file.
	internal static class Log
	{
		public static string Dir; // set once at startup; null until then
		static readonly object Gate = new object();

		// Logs older than 14 days are pruned on every start, so the folder cannot grow without bound.
		public static void Init(string dir)
		{
			Dir = dir;
			try
			{
				Directory.CreateDirectory(dir);
				// Age is judged by the last write time, and only *.log files are pruned. If this
				// fails, Dir stays set and later appends are still tried.
				foreach (var f in Directory.GetFiles(dir, "*.log"))
					if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)) File.Delete(f);
			} catch { /* best effort */ }
		}

		// Where the current day's server log lives.
		public static string ServerLogPath
		{
			// The file is named by the local date, so lines after midnight go to the next day's
			// file. "." is used before Init, though Append writes nothing then.
			get { return Path.Combine(Dir ?? ".", "server-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
		}

		public static void Shell(string line) { Append(Path.Combine(Dir ?? ".", "shell-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line); }
		public static void Server(string line) { Append(ServerLogPath, line); }

		static void Append(string file, string line)
		{
			if (Dir == null) return;
			// The lock keeps lines from different threads in this process from interleaving.
			lock (Gate) { try { File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine, Encoding.UTF8); } catch { } }
		}
	}

	// Talks to the server over its loopback address with a short timeout. status 0 = nothing answering or an unexpected error; -1 = connecting failed (refused, unreachable); -2 = timed out; otherwise the HTTP status.
	internal static class Http
	{
		public static string Get(string url, int timeoutMs, out int status)
		{
			return Send("GET", url, null, null, timeoutMs, out status);
		}

		public static string Post(string url, string json, string shellKey, int timeoutMs, out int status)
		{
			return Send("POST", url, json, shellKey, timeoutMs, out status);
		}

		static string Send(string method, string url, string body, string shellKey, int timeoutMs, out int status)
		{
			status = 0;
			try
			{
				var req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = method;
				req.Proxy = null; // loopback only; never system proxies
				req.Timeout = timeoutMs;
				req.ReadWriteTimeout = timeoutMs;
				req.KeepAlive = false; // no pooled connection outlives the request that made it
				req.UserAgent = "OOBooks-Shell";
				if (shellKey != null) req.Headers["x-oo-shell-key"] = shellKey;
				if (body != null)
				{
					var bytes = Encoding.UTF8.GetBytes(body);
					req.ContentType = "application/json";
					// ContentLength counts UTF-8 bytes, not characters: "é" is two bytes.
					req.ContentLength = bytes.Length;
					using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
				}
				using (var resp = (HttpWebResponse)req.GetResponse())
				{
					status = (int)resp.StatusCode;
					using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
				}
			}
			catch (WebException wex)
			{
				// A non-success HTTP status also throws. Its response still carries the status and
				// body.
				var hr = wex.Response as HttpWebResponse;
				if (hr != null)
				{
					// The server answered, but not with success: hand back its status and message.
					status = (int)hr.StatusCode;
					try { using (var r = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd(); } catch { return null; }
				}
				// Nobody listening reads as ConnectFailure; the timeout above is Timeout; everything else stays unknown.
				if (wex.Status == WebExceptionStatus.ConnectFailure) status = -1;
				else if (wex.Status == WebExceptionStatus.Timeout) status = -2;
				else status = 0;
				return null;
			}
			catch { status = 0; return null; }
		}
	}

	internal static class NativeMethods
	{
		const uint FILE_SHARE_ALL = 7; // read | write | delete
		const uint OPEN_EXISTING = 3;
		const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000; // lets a folder be opened
		const uint MaxPath = 2048;

		[DllImport("shell32.dll", SetLastError = true)]
		public static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string reason);

		[DllImport("user32.dll")]
		public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool AllowSetForegroundWindow(int pid);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder buf, uint len, uint flags);

		// The path with links and junctions resolved, without trailing backslash; the plain full path when it cannot be resolved.
		public static string FinalPath(string p)
		{
			try
			{
				// Access 0 only queries the handle and needs no read rights. Backup semantics lets
				// folders open too.
				using (var h = CreateFileW(p, 0, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
				{
					if (h.IsInvalid) return Path.GetFullPath(p).TrimEnd('\\');
					var buf = new StringBuilder((int)MaxPath);
					// When the buffer is too small, the call returns the size it needs, so n >=
					// MaxPath is treated as a failure.
					uint n = GetFinalPathNameByHandleW(h, buf, MaxPath, 0);
					if (n == 0 || n >= MaxPath) return Path.GetFullPath(p).TrimEnd('\\');
					string s = buf.ToString();
					// "\\?\UNC\server\share" becomes "\\server\share" (8 characters dropped), and
					// "\\?\C:\x" becomes "C:\x".
					if (s.StartsWith(@"\\?\UNC\")) s = @"\\" + s.Substring(8);
					else if (s.StartsWith(@"\\?\")) s = s.Substring(4);
					// Every branch trims the same way ("C:\" becomes "C:"), so two results always
					// compare alike.
					return s.TrimEnd('\\');
				}
			}
			catch { return Path.GetFullPath(p).TrimEnd('\\'); }
		}

		public static bool SamePath(string a, string b)
		{
			if (String.IsNullOrEmpty(a) || String.IsNullOrEmpty(b)) return false;
			// A path that does not exist is compared by its plain full path.
			return String.Equals(FinalPath(a), FinalPath(b), StringComparison.OrdinalIgnoreCase);
		}
	}
}
