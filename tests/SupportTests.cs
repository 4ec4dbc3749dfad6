/*
 * Tests crash reports, support packages and log upload inside the test process. The static
 * constructor points XDG_DATA_HOME at a fresh temporary folder before Debug.Init, so the data
 * folders and the test log land there. Thrown makes an ExceptionInfo from a real throw with an
 * inner exception, so the stack text and both messages are present. The upload test posts to a
 * local Peer and checks what reached its Uploads folder. Afterwards the temporary archives must be
 * gone, while the stored crash stays.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Eldelin;
using Eldelin.Audio.Raat;
using Eldelin.Exceptions;
using Eldelin.Msg.Music.Dump;
using Eldelin.Support;
using ICSharpCode.SharpZipLib.GZip;
using Xunit;

namespace RAATServer.Tests
{
    /// <summary>
    /// Crash reports, support packages and their upload, in this process with a data folder of
    /// its own.
    /// </summary>
    public class SupportTests
    {
        /// <summary>
        /// Runs once before any test in the class. Setting the variable before Debug.Init is what
        /// puts the 'Tests' log in the temporary folder, where the support package test later finds
        /// it as Logs/Tests_log.txt.
        /// </summary>
        static SupportTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Helpers.TempDir());
            Debug.Init("Tests");
        }

        /// <summary>
        /// Throwing and catching, instead of only creating the exception, gives it a stack trace.
        /// The inner ArgumentException carries 'inner ' plus the same message.
        /// </summary>
        static ExceptionInfo Thrown(string message)
        {
            try
            {
                throw new InvalidOperationException(message, new ArgumentException("inner " + message));
            }
            catch (Exception e)
            {
                return new ExceptionInfo(e);
            }
        }

        [Fact]
        public void CrashReportIsStoredOnceAndOnlyTheNewestAreKept()
        {
            var crashdir = Helpers.TempDir();
            var info = Thrown("first");
            // ToString is the system info text, a newline, then the description. The description
            // holds both the outer and the inner exception.
            Assert.Equal(ExceptionUtils.SysInfoToString() + "\n" + info.Description, info.ToString());
            Assert.Contains("System.InvalidOperationException: first", info.Description);
            Assert.Contains("System.ArgumentException: inner first", info.Description);

            // The last argument is how many reports crashdir keeps: after three different crashes
            // with a limit of 2, only two are left.
            var crash = ManagedCrash.LogCrash(crashdir, info, 2);
            var entries = Helpers.ReadTgz(crash.WriteTarGzip());
            var xml = XDocument.Parse(Encoding.UTF8.GetString(entries["managedcrash.xml"])).Root;
            Assert.Equal(Debug.Version.ToString().Replace('.', '\n'), xml.Element("appversion").Value);
            Assert.Equal(info.Description, xml.Element("exceptioninfo").Value);
            Assert.Equal(info.SystemInfo, xml.Element("systeminfo").Value);
            Assert.True(entries.ContainsKey("logfile.txt"));

            // Logging the same ExceptionInfo again returns null, so an identical crash is stored
            // only once.
            Assert.Null(ManagedCrash.LogCrash(crashdir, info, 2));

            Assert.NotNull(ManagedCrash.LogCrash(crashdir, Thrown("second"), 2));
            Assert.NotNull(ManagedCrash.LogCrash(crashdir, Thrown("third"), 2));
            Assert.Equal(2, ManagedCrash.LoadCrashes(crashdir).Count());
        }

        [Fact]
        public void SupportPackageHoldsEachPartAndSkipsAnUnreadableFile()
        {
            // data is the local application data folder under the temporary XDG_DATA_HOME. The
            // RAATServer folder sits beside it, and the package must gather files from both.
            var data = Base.Utils.GetLocalApplicationDataDirectory();
            var raat = Path.Combine(Path.GetDirectoryName(data), "RAATServer");
            Directory.CreateDirectory(Path.Combine(data, "Settings"));
            Directory.CreateDirectory(Path.Combine(data, "Database", "Registry", "a"));
            Directory.CreateDirectory(Path.Combine(data, "Database", "Registry", "b"));
            Directory.CreateDirectory(Path.Combine(raat, "Settings"));
            Directory.CreateDirectory(Path.Combine(raat, "Logs"));
            File.WriteAllText(Path.Combine(data, "Settings", "volume"), "7");
            // A symbolic link to a missing target cannot be read. The package must leave it out
            // instead of failing.
            File.CreateSymbolicLink(Path.Combine(data, "Settings", "broken"), "/nonexistent/file");
            File.WriteAllText(Path.Combine(data, "Database", "Registry", "a", "reg.db"), "a");
            File.WriteAllText(Path.Combine(data, "Database", "Registry", "b", "reg.db"), "b");
            File.WriteAllText(Path.Combine(raat, "Settings", "unique_id"), "id");
            File.WriteAllText(Path.Combine(raat, "Logs", "RAATServer_log.txt"), "raat log");
            Debug.WriteInfo("a line for the log");
            // The device log is added to a list shared by the whole process, so the finally block
            // clears it and later tests don't see it.
            LogDump.Devices.Add(new LogDump { Device = new Device { Vendor = "Acme/X", Model = "DAC:1", UniqueId = "u1" }, Log = "device log" });
            try
            {
                // The entries are read into memory and the archive file is deleted before any
                // assertion runs.
                var package = new SupportPackage("abc", new Collection(), "client info").WriteTarGzip();
                var entries = Helpers.ReadTgz(package);
                File.Delete(package);

                // Every entry sits under one top folder named from the package id 'abc' and the
                // serial number.
                var top = "support_abc_" + Debug.SerialNumber + "/";
                Assert.Contains("a line for the log", Encoding.UTF8.GetString(entries[top + "Logs/Tests_log.txt"]));
                Assert.Equal("7", Encoding.UTF8.GetString(entries[top + "Settings/volume"]));
                Assert.False(entries.ContainsKey(top + "Settings/broken"));
                // Registry subfolders keep their names: Database/Registry/a/reg.db is stored as
                // Registry/a/reg.db.
                Assert.Equal("a", Encoding.UTF8.GetString(entries[top + "Registry/a/reg.db"]));
                Assert.Equal("b", Encoding.UTF8.GetString(entries[top + "Registry/b/reg.db"]));
                Assert.Equal("id", Encoding.UTF8.GetString(entries[top + "RAATServer/Settings/unique_id"]));
                Assert.Equal("raat log", Encoding.UTF8.GetString(entries[top + "RAATServer/Logs/RAATServer_log.txt"]));
                // The device log name is vendor, model and unique id joined by spaces, with '/'
                // and ':' replaced by '_'. So the values added above give the name used here.
                Assert.Equal("device log", Encoding.UTF8.GetString(entries[top + "RoonReady/Acme_X DAC_1 u1.txt"]));
                // collection.fse contains the full type name of the Collection. system_info.txt
                // contains the client info string passed to the constructor.
                Assert.Contains(typeof(Collection).FullName, Encoding.UTF8.GetString(entries[top + "collection.fse"]));
                Assert.Contains("client info", Encoding.UTF8.GetString(entries[top + "system_info.txt"]));
            }
            finally
            {
                LogDump.Devices.Clear();
            }
        }

        [Fact]
        public void UploadSendsEachArchiveWholeAndRemovesTheTemporaryOnes()
        {
            var crashlog = Path.Combine(Helpers.TempDir(), "native.log");
            File.WriteAllText(crashlog, "native crash");
            var snapshot = new KartSnapshot(Encoding.UTF8.GetBytes("kart snapshot"));
            var crashdir = Helpers.TempDir();
            var managed = ManagedCrash.LogCrash(crashdir, Thrown("upload"));
            var managedbytes = File.ReadAllBytes(managed.WriteTarGzip());
            // A stale 4096-byte kartpostable.tgz is placed in the temp path first. The uploaded
            // file must still unzip to the snapshot and the stale file must be gone at the end, so
            // posting writes this file anew instead of sending what was there.
            File.WriteAllBytes(Path.Combine(Base.Utils.GetTempPath(), "kartpostable.tgz"), Encoding.UTF8.GetBytes(new string('x', 4096)));

            using (var peer = new Peer())
            {
                var url = peer.Url + "/support";
                // The native crash and the snapshot go together in one Post call, and the managed
                // crash goes alone.
                Assert.Equal(PostResult.Success, LogPoster.Post(url, new LogPoster.Postable[] { new NativeCrash(crashlog), new KartPostable(snapshot) }));
                Assert.Equal(PostResult.Success, LogPoster.Post(url, managed));

                var native = Directory.GetFiles(peer.Uploads, "nativecrash_*.tgz").Single();
                Assert.Equal("native crash", Encoding.UTF8.GetString(Helpers.ReadTgz(native)["native.log"]));
                var kartpath = Path.Combine(peer.Uploads, "kartpostable.tgz");
                using (var kart = new GZipInputStream(File.OpenRead(kartpath)))
                    Assert.Equal("kart snapshot", new StreamReader(kart).ReadToEnd());
                // The gzip trailer, which ends the file, holds the data's length.
                var kartbytes = File.ReadAllBytes(kartpath);
                // Matching the snapshot's length shows that the whole file arrived, e.g. 13 bytes
                // for 'kart snapshot'.
                Assert.Equal(snapshot.Data.Length, BitConverter.ToInt32(kartbytes, kartbytes.Length - 4));
                // The managed crash archive must arrive byte for byte as written in crashdir,
                // under the same file name.
                Assert.Equal(managedbytes, File.ReadAllBytes(Path.Combine(peer.Uploads, Path.GetFileName(managed.WriteTarGzip()))));

                // A path the peer doesn't serve gives NotFound, and a port with no listener gives
                // UnknownError.
                Assert.Equal(PostResult.NotFound, LogPoster.Post(peer.Url + "/nothing", new KartPostable(snapshot)));
            }
            Assert.Equal(PostResult.UnknownError, LogPoster.Post("http://127.0.0.1:" + Helpers.FreePort() + "/support", new LogPoster.Postable[] { new KartPostable(snapshot), managed }));

            // After the posts, the temporary archives must be gone from the temp path, while the
            // managed crash stored in crashdir must remain.
            Assert.Empty(Directory.GetFiles(Base.Utils.GetTempPath(), "nativecrash_*.tgz"));
            Assert.False(File.Exists(Path.Combine(Base.Utils.GetTempPath(), "kartpostable.tgz")));
            Assert.Single(ManagedCrash.LoadCrashes(crashdir));
        }
    }
}
