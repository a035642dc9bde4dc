using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace OOBooks.Tests
{
    // ServerManager in this process, as HostForm drives it. One class, so the shell's static
    // state directory and log are never shared by two tests at once.
    public class ServerManagerTests
    {
        static ServerManager Owned(Sandbox s, string root)
        {
            Shell.StateDir = Path.Combine(root, ".shell");
            Log.Init(Path.Combine(Shell.StateDir, "logs"));
            var srv = new ServerManager(root, s.Port);
            Assert.True(srv.Ensure(), srv.Message);
            Assert.Equal("owned", srv.Mode);
            return srv;
        }

        static string Next(BlockingCollection<string> states)
        {
            string st;
            Assert.True(states.TryTake(out st, 30000), "no server state change");
            return st;
        }

        // Job 7: a killed own server is started again once; a second death within 5 minutes fails.
        [Fact]
        public void AnOwnedServerThatDiesIsRestartedAtMostOnceIn5Minutes()
        {
            using (var s = new Sandbox())
            {
                ServerManager srv = Owned(s, s.Shell());
                var states = new BlockingCollection<string>();
                srv.StateChanged += (state, detail) => states.Add(state);
                int pid = srv.Proc.Id;

                srv.Proc.Kill();
                Assert.Equal("down", Next(states));
                Assert.Equal("up", Next(states));
                Assert.Equal("owned", srv.Mode);
                Assert.NotEqual(pid, srv.Proc.Id);
                Assert.Equal(srv.Proc.Id, Sandbox.Instance(s.Port)["pid"]);

                srv.Proc.Kill();
                Assert.Equal("down", Next(states));
                Assert.Equal("failed", Next(states));
                Assert.Equal("failed", srv.Mode);
            }
        }

        // Job 7: an attached server that vanishes is replaced by an own one (WatchHealth); the
        // checks that come while the new server takes 7 s to start change nothing.
        [Fact]
        public void AnAttachedServerThatVanishesIsReplaced()
        {
            using (var s = new Sandbox())
            {
                string root = s.Shell();
                Shell.StateDir = Path.Combine(root, ".shell");
                var other = s.StartServer(root);
                string node = Path.Combine(root, "runtime", "node.exe");
                File.Move(node, node + ".real");
                s.Script(node, "#!/bin/sh\n[ \"$1\" = --version ] || sleep 7\nexec \"" + node + ".real\" \"$@\"\n");
                var srv = new ServerManager(root, s.Port);
                Assert.True(srv.Ensure());
                Assert.Equal("attached", srv.Mode);
                var states = new BlockingCollection<string>();
                srv.StateChanged += (state, detail) => states.Add(state);
                srv.WatchHealth();

                other.Kill();
                Assert.Equal("down", Next(states));
                Assert.Equal("up", Next(states));
                string late;
                Assert.False(states.TryTake(out late, 3000), "then " + late);
                Assert.Equal("owned", srv.Mode);
                Assert.Equal(srv.Proc.Id, Sandbox.Instance(s.Port)["pid"]);
                srv.Stop(false, new List<string>(), null);
            }
        }

        // Job 8: without a window to ask, Stop ends the server although another client is still
        // connected; keepRunning leaves it running.
        [Fact]
        public void StopEndsTheServerDespiteOtherClientsAndKeepRunningDetaches()
        {
            using (var s = new Sandbox())
            {
                ServerManager srv = Owned(s, s.Shell());
                var events = WebRequest.Create(srv.BaseUrl + "api/core/events?client=someone-else");
                using (events.GetResponse())
                {
                    Assert.True(srv.Stop(false, new List<string> { "my-window" }, null));
                    Assert.True(srv.Proc.HasExited);
                    Assert.Equal(0, srv.Proc.ExitCode);
                }

                srv = Owned(s, srv.Root);
                Assert.True(srv.Stop(true, new List<string>(), null));
                Thread.Sleep(500);
                Assert.False(srv.Proc.HasExited);
                Assert.Equal("attached", new ServerManager(srv.Root, s.Port).Classify());
            }
        }
    }
}
