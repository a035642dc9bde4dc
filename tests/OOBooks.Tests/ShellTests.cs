/*
 * Starts OOBooks.exe with mono from a copy of its program folder in a fresh Sandbox and checks
 * exit codes, the shell log, the key file under .shell and what /api/core/instance on the sandbox
 * port reports. --selftest cases run inside the shell and write a JSON report that
 * Sandbox.SelfTest reads back. Environment changes such as OOBOOKS_NODE go into s.Env, so they
 * apply to every later Run of the same sandbox. A server left running by --background or --browser
 * is stopped by Sandbox.Dispose through its key file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace OOBooks.Tests
{
    // OOBooks.exe started with mono from a copy of its program folder, as a user starts it.
    public class ShellTests
    {
        // Job 6, case node: the bundled runtime passes; a Node.js older than 22.13 is refused.
        [Fact]
        public void SelfTestNodeFindsTheBundledRuntimeAndRefusesAnOlderOne()
        {
            using (var s = new Sandbox())
            {
                string root = s.Shell();
                var r = s.SelfTest(root, "node");
                Assert.True((bool)r["ok"], (string)r["error"]);
                // Only major and minor are compared: "v22.13.0" gives 22.13 and passes, "v22.12.9"
                // gives 22.12 and fails.
                Match v = Regex.Match((string)r["nodeVersion"], @"^v(\d+)\.(\d+)");
                Assert.True(new Version(int.Parse(v.Groups[1].Value), int.Parse(v.Groups[2].Value)) >= new Version(22, 13), (string)r["nodeVersion"]);

                // With the bundled runtime deleted, the test expects the shell to use the script
                // named by OOBOOKS_NODE, which reports v22.12.1.
                File.Delete(Path.Combine(root, "runtime", "node.exe"));
                s.Script(s.File("old-node"), "#!/bin/sh\necho v22.12.1\n");
                s.Env["OOBOOKS_NODE"] = s.File("old-node");
                r = s.SelfTest(root, "node");
                Assert.False((bool)r["ok"]);
                Assert.Contains("Node.js 22.13", (string)r["error"]);
                // The error has to name both the required version and the one found.
                Assert.Contains("v22.12.1", (string)r["error"]);
            }
        }

        // Job 1: an own server, detached when the browser window opens the company.
        [Fact]
        public void OpenStartsItsServerAndOpensTheCompany()
        {
            using (var s = new Sandbox())
            {
                string root = s.Shell();
                // BROWSER is "true" in the sandbox, so --browser only logs the window it opens;
                // the server stays after the shell exits.
                Assert.Equal(0, s.Run(Path.Combine(root, "OOBooks.exe"), "--browser --co=acme --port=" + s.Port));
                Thread.Sleep(1000);
                var inst = Sandbox.Instance(s.Port);
                Assert.NotNull(inst);
                // The instance reports the copied folder as its root, so the server came from this
                // copy.
                Assert.Equal(root, inst["root"]);
                Assert.Contains("opened browser window at http://127.0.0.1:" + s.Port + "/?co=acme", s.ShellLog(root));
                Sandbox.StopServer(Path.Combine(root, ".shell", "server-" + s.Port + ".key"));
                // After the shutdown request through the key file, nothing answers on the port.
                Assert.Null(Sandbox.Instance(s.Port));
            }
        }

        // Job 2: a port held by another program or by another folder's OO Books is refused; an
        // older server is reused.
        [Fact]
        public void ClassifyTellsWhoHoldsThePort()
        {
            using (var s = new Sandbox())
            {
                string root = s.Shell();
                // A bare TCP listener holds the port without speaking HTTP.
                var plain = new TcpListener(IPAddress.Loopback, s.Port);
                plain.Start();
                try
                {
                    Assert.Equal("other", s.SelfTest(root, "classify")["mode"]);
                    // With the port held by another program, --background exits 3.
                    Assert.Equal(3, s.Run(Path.Combine(root, "OOBooks.exe"), "--background --port=" + s.Port));
                }
                finally { plain.Stop(); }

                string elsewhere = s.Shell("Other Books");
                // A second copy of the program folder runs its own server on the same port.
                var server = s.StartServer(elsewhere);
                try
                {
                    var r = s.SelfTest(root, "classify");
                    Assert.Equal("foreign", r["mode"]);
                    Assert.Equal(elsewhere, r["instanceRoot"]);
                }
                finally { server.Kill(); server.WaitForExit(); }

                var legacy = new HttpListener();
                legacy.Prefixes.Add("http://127.0.0.1:" + s.Port + "/");
                legacy.Start();
                new Thread(() => {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = legacy.GetContext();
                            // Only /api/companies answers 200 with an empty list;
                            // /api/core/instance gets 404, which the shell classifies as "legacy".
                            bool companies = c.Request.Url.AbsolutePath == "/api/companies";
                            c.Response.StatusCode = companies ? 200 : 404;
                            byte[] b = Encoding.UTF8.GetBytes(companies ? "[]" : "{}");
                            c.Response.OutputStream.Write(b, 0, b.Length);
                            c.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                try { Assert.Equal("legacy", s.SelfTest(root, "classify")["mode"]); }
                finally { legacy.Close(); }
            }
        }

        // Job 3: the Start-with-Windows entry leaves one detached server, however often it runs.
        [Fact]
        public void BackgroundLeavesOneDetachedServer()
        {
            using (var s = new Sandbox())
            {
                string root = s.Shell();
                Assert.Equal(0, s.Run(Path.Combine(root, "OOBooks.exe"), "--background --port=" + s.Port));
                var first = Sandbox.Instance(s.Port);
                Assert.NotNull(first);
                // A second --background run on the same port must find the first server and start
                // none.
                Assert.Equal(0, s.Run(Path.Combine(root, "OOBooks.exe"), "--background --port=" + s.Port));
                Thread.Sleep(1000);
                var second = Sandbox.Instance(s.Port);
                Assert.NotNull(second);
                Assert.Equal(first["pid"], second["pid"]);
                // The key file still names the first server's pid.
                Assert.Equal(first["pid"], Sandbox.ReadJson(Path.Combine(root, ".shell", "server-" + s.Port + ".key"))["pid"]);
            }
        }

        // Job 4: --set stores both settings where the shell reads them; an unknown key exits 1.
        [Fact]
        public void SetStoresTheSettingsAndRefusesAnUnknownKey()
        {
            using (var s = new Sandbox())
            {
                string exe = Path.Combine(s.Shell(), "OOBooks.exe");
                Assert.Equal(0, s.Run(exe, "--set=keepServerRunning=on"));
                Assert.Equal(0, s.Run(exe, "--set=startWithWindows=on"));
                // An unknown setting key exits 1.
                Assert.Equal(1, s.Run(exe, "--set=darkMode=on"));
                var r = s.SelfTest(Path.GetDirectoryName(exe), "settings");
                Assert.True((bool)r["keepServerRunning"]);
                Assert.True((bool)r["startWithWindows"]);
                // The Run key value quotes the exe path, written as &quot; in Mono's XML, followed
                // by --background.
                Assert.Contains("OOBooks.exe&quot; --background", s.Registry(s.Env["OOBOOKS_SHELL_RUNKEY"]));

                Assert.Equal(0, s.Run(exe, "--set=startWithWindows=off"));
                Assert.False((bool)s.SelfTest(Path.GetDirectoryName(exe), "settings")["startWithWindows"]);
            }
        }

        // Job 5: a remote OO Books opens without a local server; a bad address exits 2.
        [Fact]
        public void ServerOpensARemoteAddressWithoutALocalServer()
        {
            using (var s = new Sandbox())
            {
                string root = s.Shell();
                string url = "http://127.0.0.1:" + s.Port + "/";
                // Nothing listens at this address, yet the shell exits 0 and only logs the remote
                // URL it opens.
                Assert.Equal(0, s.Run(Path.Combine(root, "OOBooks.exe"), "--server=" + url + " --browser --port=" + s.Port));
                Assert.Contains("opened browser window at " + url, s.ShellLog(root));
                // The port is still free, so no local server was started for the remote address.
                Assert.True(ServerManager.PortFree(s.Port));
                Assert.False(Directory.Exists(Path.Combine(root, ".shell", "server-" + s.Port + ".key")));
                // An address that is not a URL exits 2.
                Assert.Equal(2, s.Run(Path.Combine(root, "OOBooks.exe"), "--server=nonsense --background"));
            }
        }

        // Job 6, case lifecycle: free, owned, seen as attached by another manager, stopped, free.
        [Fact]
        public void SelfTestLifecycle()
        {
            using (var s = new Sandbox())
            {
                var r = s.SelfTest(s.Shell(), "lifecycle");
                // On failure, the report's steps are joined into the assertion message.
                Assert.True((bool)r["ok"], string.Join("; ", (object[])r["steps"]));
                Assert.Equal(0, r["exitCode"]);
            }
        }
    }
}
