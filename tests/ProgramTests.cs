/*
 * Runs the built server as a separate process, with a temporary home and command-line switches,
 * and checks what it does from the outside. The tests look at the log lines it prints, the files
 * it leaves in that home, what a local Peer reports from discovery, and its exit codes. Each test
 * waits for particular log lines in turn, then stops the app or waits for it to exit by itself.
 * Tests started without -noexit check how long the process lives, which depends on clients
 * connected to RefCountPort.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using Mono.Unix.Native;
using Xunit;

namespace RAATServer.Tests
{
    /// <summary>
    /// The built program as a process; these run one at a time, since they share RefCountPort.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void StartLogsItsIdentityAndKeepsItsUniqueId()
        {
            var home = Helpers.TempDir();
            using (var peer = new Peer())
            {
                string id;
                // The service id is passed with spaces around it, and the first wait expects it
                // trimmed to 'custom'. The unique id is read as the text after '=' in the returned
                // line, trimmed.
                using (var app = new App(home, "-noexit", "-apiurl=" + peer.Url, "-serviceid= custom "))
                {
                    app.WaitFor("Info: [RAATServer]     service_id   = custom");
                    id = app.WaitFor("unique_id    = ").Split('=')[1].Trim();
                    app.WaitFor("Info: [raatmanager] created for machine_name=");
                    app.WaitFor("Debug: [raatmanager] listening on tcp port");
                    app.Stop();
                }
                // After the stop, the id must be stored in RAATServer/Settings/unique_id under the
                // home. The lines the test waited for must also be in the log file.
                var data = Path.Combine(home, "RAATServer");
                Assert.Equal(id, File.ReadAllText(Path.Combine(data, "Settings", "unique_id")));
                var log = File.ReadAllText(Path.Combine(data, "Logs", "RAATServer_log.txt"));
                Assert.Contains("Info: [RAATServer]     unique_id    = " + id, log);
                Assert.Contains("Info: [raatmanager] created for machine_name=", log);

                // Second run on the same home without -serviceid. The unique id must be reused
                // from the stored file, and the service id falls back to
                // Eldelin.RAATServer.ServiceId.
                using (var app = new App(home, "-noexit", "-apiurl=" + peer.Url))
                {
                    app.WaitFor("unique_id    = " + id);
                    app.WaitFor("service_id   = " + Eldelin.RAATServer.ServiceId);
                    app.Stop();
                }
            }
        }

        [Fact]
        public void AnnouncesDeviceAndService()
        {
            using (var peer = new Peer())
            using (var app = new App(Helpers.TempDir(), "-noexit", "-apiurl=" + peer.Url))
            {
                var id = app.WaitFor("unique_id    = ").Split('=')[1].Trim();
                // The port is the last space-separated word of the line, e.g. '... listening on
                // tcp port 9200' gives '9200'. It is checked later against the service endpoint.
                var port = app.WaitFor("listening on tcp port").Split(' ').Last();

                // Announcing is asynchronous, so discovery is polled up to 50 times, 100 ms apart
                // (about 5 s), until a service appears. After that there must be exactly one
                // device and one service.
                var discovery = peer.Discovery();
                for (int i = 0; i < 50 && discovery["services"].AsArray().Count == 0; i++)
                {
                    Thread.Sleep(100);
                    discovery = peer.Discovery();
                }
                var device = discovery["devices"].AsArray().Single();
                // Device and service share the id 'raatserver/' plus the unique id, and the
                // service points to its device through deviceId.
                Assert.Equal("raatserver/" + id, (string)device["id"]);
                Assert.Equal("addr:127.0.0.1", (string)device["addrs"][0]);
                Assert.Equal(Eldelin.MachineId.GetMachineId().ToString(), (string)device["props"]["machineId"]);
                Assert.StartsWith(Environment.MachineName, (string)device["props"]["machineName"]);
                Assert.False(string.IsNullOrEmpty((string)device["props"]["osVersion"]));
                Assert.Equal("RAATServer", (string)device["props"]["product"]);

                var service = discovery["services"].AsArray().Single();
                Assert.Equal("raatserver/" + id, (string)service["deviceId"]);
                Assert.Equal("com.torvolix.raatserver.tcp", (string)service["type"]);
                Assert.Equal("tcp://127.0.0.1:" + port, (string)service["endpoints"][0]);
                Assert.NotNull(service["protocolProps"]["raatVersion"]);
                Assert.True((int)service["protocolProps"]["protocolVersion"] > 0);
                Assert.True((int)service["protocolProps"]["configVersion"] > 0);
                app.Stop();
            }
        }

        [Fact]
        public void LivesWhileAClientHoldsTheRefCountPort()
        {
            using (var peer = new Peer())
            using (var app = new App(Helpers.TempDir(), "-apiurl=" + peer.Url))
            {
                app.WaitFor("running RAAT__manager");
                var client = new TcpClient();
                // Connecting is retried while the port is not open yet. The exception filter lets
                // the 51st failure (i = 50) escape and fail the test instead of looping forever.
                for (int i = 0; !client.Connected; i++)
                {
                    try { client.Connect("127.0.0.1", Eldelin.RAATServer.RefCountPort); }
                    catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                }

                // Waiting up to 13 s for a discovery refresh, plus 500 ms, keeps the client
                // connected past the roughly ten seconds after which a server with no client
                // exits.
                app.WaitFor("Trace: [raatmanager] refreshing discovery (network_change=false)", 13000);
                Thread.Sleep(500);
                Assert.False(app.Process.HasExited);

                // Closing the only client must make the server exit with code 0 within 5 s.
                client.Close();
                Assert.Equal(0, app.WaitForExit(5000));
            }
        }

        [Fact]
        public void ExitsAfterTenSecondsWithoutAClient()
        {
            // The api url points at a free port with nothing listening, and no client connects.
            // The process must exit with code 0 between 8 and 12 s after the manager starts
            // running.
            using (var app = new App(Helpers.TempDir(), "-apiurl=http://127.0.0.1:" + Helpers.FreePort()))
            {
                app.WaitFor("running RAAT__manager");
                var started = DateTime.UtcNow;
                Assert.Equal(0, app.WaitForExit(15000));
                Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 8, 12);
            }
        }

        [Fact]
        public void WakeRefreshesDiscoveryAndDevices()
        {
            using (var peer = new Peer())
            using (var app = new App(Helpers.TempDir(), "-noexit", "-apiurl=" + peer.Url))
            {
                app.WaitFor("running RAAT__manager");
                // The process treats SIGCONT as waking from sleep. It must log the wake, refresh
                // discovery with network_change=true and then refresh devices, and the waits
                // expect these lines in that order.
                app.Signal(Signum.SIGCONT);
                app.WaitFor("Trace: [RAATServer] woke from sleep");
                app.WaitFor("Trace: [raatmanager] refreshing discovery (network_change=true)");
                app.WaitFor("Trace: [raatmanager] refreshing devices");
                app.Stop();
            }
        }

        [Fact]
        public void UnhandledExceptionIsStoredAndExitsWithSix()
        {
            var home = Helpers.TempDir();
            var data = Path.Combine(home, "RAATServer");
            // A folder where the log file belongs makes Debug.Init throw.
            Directory.CreateDirectory(Path.Combine(data, "Logs", "RAATServer_log.txt"));
            // Started with no switches, the failed start must end the process with code 6. It must
            // also leave exactly one managedcrash_*.tgz under Crashes, whose managedcrash.xml
            // names UnauthorizedAccessException.
            using (var app = new App(home))
            {
                Assert.Equal(6, app.WaitForExit(10000));
                var crash = Directory.GetFiles(Path.Combine(data, "Crashes"), "managedcrash_*.tgz").Single();
                var xml = System.Text.Encoding.UTF8.GetString(Helpers.ReadTgz(crash)["managedcrash.xml"]);
                Assert.Contains("UnauthorizedAccessException", xml);
            }
        }
    }
}
