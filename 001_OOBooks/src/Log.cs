/*
 * Appends timestamped lines to per-day shell and server log files under the directory given to
 * Init, with one lock serialising writes. Until Init runs, Dir is null and every write is dropped.
 * Init also deletes .log files last written more than 14 days ago.
 */
using System;
using System.IO;
using System.Text;

namespace OOBooks
{
    // Append-only daily log files. Log files older than 14 days are deleted on start.
    static class Log
    {
        public static string Dir;
        static readonly object Gate = new object();

        public static void Init(string dir)
        {
            Dir = dir;
            try
            {
                Directory.CreateDirectory(dir);
                foreach (string f in Directory.GetFiles(dir, "*.log"))
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)) File.Delete(f);
            }
            catch { }
        }

        public static string ServerLogPath
        {
            // The name is built from the local date on each call, so a run that crosses midnight
            // continues in a new file.
            get { return Path.Combine(Dir ?? ".", "server-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Shell(string line)
        {
            Append(Path.Combine(Dir ?? ".", "shell-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
        }

        public static void Server(string line)
        {
            Append(ServerLogPath, line);
        }

        static void Append(string file, string line)
        {
            // Before Init, lines are discarded even though the path getters would fall back to
            // ".".
            if (Dir == null) return;
            lock (Gate)
            {
                // Write errors are swallowed so that logging can never throw into the caller.
                try { File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine, Encoding.UTF8); }
                catch { }
            }
        }
    }
}
