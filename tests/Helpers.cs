using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;

namespace RAATServer.Tests
{
    static class Helpers
    {
        public static string TempDir()
        {
            return Directory.CreateTempSubdirectory("raatserver_tests_").FullName;
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS choose an unused port, which is read back from
            // LocalEndpoint. The listener is then stopped so that the caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Starts one of the programs built beside the tests with dotnet.
        /// </summary>
        public static Process StartDotnet(string dll, IEnumerable<string> args, string dataHome)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            if (dataHome != null)
                psi.Environment["XDG_DATA_HOME"] = dataHome;
            return Process.Start(psi);
        }

        public static Dictionary<string, byte[]> ReadTgz(string path)
        {
            var entries = new Dictionary<string, byte[]>();
            using (var tar = new TarInputStream(new GZipInputStream(File.OpenRead(path)), null))
            {
                TarEntry entry;
                while ((entry = tar.GetNextEntry()) != null)
                {
                    var ms = new MemoryStream();
                    tar.CopyEntryContents(ms);
                    // Entries are keyed by their stored path. If the same name appears twice, the
                    // later contents win.
                    entries[entry.Name] = ms.ToArray();
                }
            }
            return entries;
        }
    }

    /// <summary>
    /// The stand-in server under stubs/, on a free port, saving uploads into its own folder.
    /// </summary>
    sealed class Peer : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// Each Peer gets its own upload folder, so tests never see each other's files.
        /// </summary>
        public readonly string Uploads = Helpers.TempDir();
        readonly Process _process;

        public Peer()
        {
            var port = Helpers.FreePort();
            // The last argument presets one configuration bit for the server's GET /bits to
            // return.
            _process = Helpers.StartDotnet("StandInServer.dll", new[] { port.ToString(), "-uploads=" + Uploads, "roon.base.test=1" }, null);
            // Reading the first output line blocks until the server reports that it is listening,
            // so Url is usable as soon as the constructor returns.
            Assert.StartsWith("listening", _process.StandardOutput.ReadLine());
            Url = "http://127.0.0.1:" + port;
        }

        public JsonNode Discovery()
        {
            using (var http = new HttpClient())
                return JsonNode.Parse(http.GetStringAsync(Url + "/discovery").Result);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// RAATServer started as a process with its own data folder, its standard output collected.
    /// </summary>
    sealed class App : IDisposable
    {
        public readonly Process Process;
        readonly List<string> _lines = new List<string>();

        public App(string dataHome, params string[] args)
        {
            Process = Helpers.StartDotnet("RAATServer.dll", args, dataHome);
            // This handler runs once for each output line. A null e.Data marks the end of output.
            // The pulse is sent in that case too, so waiters wake and check again.
            Process.OutputDataReceived += (s, e) => {
                lock (_lines)
                {
                    if (e.Data != null)
                        _lines.Add(e.Data);
                    Monitor.PulseAll(_lines);
                }
            };
            Process.BeginOutputReadLine();
        }

        /// <summary>
        /// The first line of output that holds text, waiting for it as long as timeoutms.
        /// </summary>
        public string WaitFor(string text, int timeoutms = 10000)
        {
            // One deadline covers the whole wait, so wakeups for unrelated lines never extend it.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutms);
            lock (_lines)
            {
                while (true)
                {
                    // Searches every line seen so far, so a line printed before the call still
                    // counts, and the earliest match is returned.
                    var line = _lines.Find(l => l.Contains(text));
                    if (line != null)
                        return line;
                    var left = deadline - DateTime.UtcNow;
                    // Once the deadline has passed, the test fails with all output so far in the
                    // failure message.
                    Assert.True(left > TimeSpan.Zero, "no line with '" + text + "' in:\n" + string.Join("\n", _lines));
                    // Wait releases the lock so the output handler can add lines, and it returns
                    // on a pulse or when the time left runs out.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        public int WaitForExit(int timeoutms)
        {
            // WaitForExit returns false on timeout, and the process is left running.
            Assert.True(Process.WaitForExit(timeoutms), "still running");
            return Process.ExitCode;
        }

        public void Signal(Mono.Unix.Native.Signum signal)
        {
            Mono.Unix.Native.Syscall.kill(Process.Id, signal);
        }

        /// <summary>
        /// Ends the program with SIGTERM, which exits with code 1 once the program's signal thread
        /// has started; it starts just before the manager runs.
        /// </summary>
        public void Stop()
        {
            // Seeing this line means the signal thread has been started. The half-second pause
            // gives it time to begin waiting before SIGTERM arrives.
            WaitFor("running RAAT__manager");
            Thread.Sleep(500);
            Signal(Mono.Unix.Native.Signum.SIGTERM);
            Assert.Equal(1, WaitForExit(5000));
        }

        public void Dispose()
        {
            // The process is killed only if it is still running, and WaitForExit then waits for it
            // to end either way.
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
        }
    }
}
