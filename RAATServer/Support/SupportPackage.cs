/*
 * Builds a support archive: a gzip'd tar holding the application's logs, settings and registry
 * files, a sibling data folder's settings and logs, per-device logs from LogDump, an optional
 * binary Collection dump, and a system-info text. Files that may be in use are first copied into a
 * fresh GUID-named folder under the system temp directory. Everything is written under a top-level
 * folder named after the archive. Log writers stay frozen only while the application log files are
 * added. Temporary copies and the folder are removed in a finally block, and the archive path is
 * returned for LogPoster to send and delete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Base;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

using Eldelin.Exceptions;
using Eldelin.Msg.Music.Dump;
using Eldelin.Audio.Raat;

namespace Eldelin.Support
{
    class SupportPackage : LogPoster.Postable
    {
        string _support_id;
        /// <summary>
        /// Null when built with the two-argument constructor, in which case no collection dump is
        /// packed.
        /// </summary>
        Collection _collection;
        string _clientinfo;

        public SupportPackage(string support_id, string clientinfo)
        {
            _support_id = support_id;
            _clientinfo = clientinfo;
        }

        /// <summary>
        /// This overload requires a collection; the other one leaves it null.
        /// </summary>
        public SupportPackage(string support_id, Collection collection, string clientinfo)
        {
            _support_id = support_id;
            if (collection == null)
                throw new ArgumentNullException("collection");

            _collection = collection;
            _clientinfo = clientinfo;
        }

        public string FileName
        {
            get
            {
                // Also gives the archive's top-level folder name without ".tgz". For example,
                // support id "abc" gives "support_abc_" plus Debug.SerialNumber plus ".tgz".
                return "support_" + _support_id + "_" + Debug.SerialNumber + ".tgz";
            }
        }

        // support.IPostable
        public string WriteTarGzip()
        {
            // The archive goes in Base.Utils.GetTempPath(), while the snapshots below go in the
            // system temp directory.
            var tarballpath = Path.Combine(Base.Utils.GetTempPath(), FileName);

            // Every copied or generated file that must be deleted after packing is recorded here.
            var temporaryFiles = new List<string>();

            //NOTE: Use system temp directory directly, so that on DoTouch, it is in the same volume as the log file
            // this is necessary b/c currently we lock the log files (no write access) for the size of the zip file. 
            // This can be improved by waiting until the tgz is fully written before locking the logfile.
#pragma warning disable 618
            var tempdir = Path.GetTempPath();
#pragma warning restore

            // A new GUID folder per call keeps snapshot names from different calls apart.
            var targetdir = Path.Combine(tempdir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(targetdir);

            // application logs
            var logfiles = new List<string>();
            // Application log files are not copied; they are read in place later, while the log
            // writer is frozen.
            foreach (var f in Directory.GetFiles(Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Logs")))
            {
                // don't send our synthesized log file, it has null characters
                if (Path.GetFileName(f)[0] == '_')
                    continue;

                logfiles.Add(f);
            }

            // application settings
            var settingfiles = new List<string>();
            // Each settings file is copied into targetdir; a file that fails to copy is logged and
            // skipped.
            foreach (var f in Directory.GetFiles(Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Settings")))
            {
                string tf = null;
                try
                {
                    tf = _SnapshotToTempDir(targetdir , temporaryFiles, f);
                }
                catch (Exception e)
                {
                    Debug.WriteError("while snapshotting '{0}' for support pkg: {1}", f, e);
                    continue;
                }

                settingfiles.Add(tf);
            }

            // application registry
            var regfiles = new List<string>();
            var regdir = Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Database", "Registry");
            foreach (var f in Base.Utils.IterateFilesRecursively(regdir))
            {
                string tf = null;
                try
                {
                    // Registry files keep their subfolders below targetdir, so files with the same
                    // name in different subfolders don't overwrite each other.
                    var subdir = Path.Combine(targetdir, Path.GetDirectoryName(Path.GetRelativePath(regdir, f)));
                    // For example, regdir/a/b.dat goes to targetdir/a, and a file directly in
                    // regdir goes to targetdir itself, because its directory part is empty.
                    Directory.CreateDirectory(subdir);
                    tf = _SnapshotToTempDir(subdir, temporaryFiles, f);
                }
                catch (Exception e)
                {
                    Debug.WriteError("while snapshotting '{0}' for support pkg: {1}", f, e);
                    continue;
                }

                regfiles.Add(tf);
            }

            var raatFiles = new List<string>();
            // The data folder sits beside the local application data directory. Its Settings and
            // Logs subfolders are both optional, and a missing one adds nothing.
            var raatServerData = Path.Combine(Path.GetDirectoryName(Base.Utils.GetLocalApplicationDataDirectory()), "RAATServer"); 
            if (Directory.Exists(Path.Combine(raatServerData, "Settings")))
            {
                foreach (var f in Directory.GetFiles(Path.Combine(raatServerData, "Settings")))
                {
                    try
                    {
                        // A copy failure is logged and that file is skipped.
                        raatFiles.Add(_SnapshotToTempDir(targetdir, temporaryFiles, f));
                    }
                    catch (Exception e)
                    {
                        Debug.WriteError("while snapshotting '{0}' for support pkg: {1}", f, e);
                    }
                }
            }

            var raatLogFiles = new List<string>();
            if (Directory.Exists(Path.Combine(raatServerData, "Logs")))
            {
                foreach (var f in Directory.GetFiles(Path.Combine(raatServerData, "Logs")))
                {
                    try
                    {
                        raatLogFiles.Add(_SnapshotToTempDir(targetdir, temporaryFiles, f));
                    }
                    catch (Exception e)
                    {
                        Debug.WriteError("while snapshotting '{0}' for support pkg: {1}", f, e);
                    }
                }
            }

            var roArtLogFiles = new List<string>();
            // Each device log is written to a text file named from vendor, model and serial, or
            // the unique id when serial is null. String.Join turns a null vendor or model into
            // empty text.
            foreach (var log in LogDump.DumpAll(3000))
            {
                var filename = String.Join(" ", new[]
                                    {
                                        log.Device.Vendor,
                                        log.Device.Model,
                                        log.Device.Serial ?? log.Device.UniqueId
                                    }) + ".txt";

                // _CleanPath swaps disallowed characters one for one, so "Acme/X:1.txt" becomes
                // "Acme_X_1.txt".
                filename = _CleanPath(filename);

                var roartlogdir = Path.Combine(targetdir, "RoonReady");

                Directory.CreateDirectory(roartlogdir);

                var filepath = Path.Combine(roartlogdir, filename);
                // Recorded so the finally block below deletes it after packing.
                temporaryFiles.Add(filepath);

                using (var sw = new FileInfo(filepath).CreateText())
                    sw.Write(log.Log);

                roArtLogFiles.Add(filepath);
            }

            var cfile = default(string);
            if (_collection != null)
            {
                try
                {
                    // Encoded with FSEMessageHelper into collection.fse; on failure the error is
                    // logged and the package is built without the dump.
                    var cpath = Path.Combine(Base.Utils.GetTempPath(), "collection.fse");
                    using (var fs = File.Create(cpath))
                        Messaging.FSEMessageHelper.EncodeBinaryMessageToStream(_collection, fs);
                    // Set only after a successful write, so a failed dump is not packed.
                    cfile = cpath;
                    temporaryFiles.Add(cpath);
                }
                catch (Exception e)
                {
                    Debug.WriteError("while writing collection dump for support pkg: {0}", e);
                }
            }

            // Starts with ExceptionUtils' system text, then appends client info and the
            // df/mount/ulimit output, each on a new line and only when it is not null.
            var sysinfodesc = ExceptionUtils.SysInfoToString();
            var sysinfoadditional = _GetAdditionalSystemInfo();
            if (_clientinfo != null)
                sysinfodesc += "\n" + _clientinfo;
            if (sysinfoadditional != null)
                sysinfodesc += "\n" + sysinfoadditional;

            var sysinfofile = Path.Combine(Base.Utils.GetTempPath(), "system_info.txt");
            // Writes an empty file if no system text was produced at all.
            File.WriteAllText(sysinfofile, sysinfodesc ?? "");

            // File.Create truncates any archive an earlier call left under the same FileName.
            using (var fs = File.Create(tarballpath))
            using (var gzipStream = new GZipOutputStream(fs))
            using (var tarArchive = TarArchive.CreateOutputTarArchive(gzipStream))
            {
                try
                {
                    // Every entry goes under this folder, for example
                    // "support_abc_…/Logs/app.log".
                    var basename = Path.GetFileNameWithoutExtension(FileName);

                    // Freezes either the single file writer or the whole MultiLogWriter so log
                    // files don't change while they are read; the finally block unfreezes the same
                    // kind.
                    if (Log.LogWriter is FileLogWriter)
                        ((FileLogWriter)Log.LogWriter).Freeze();
                    else if (Log.LogWriter is MultiLogWriter)
                        ((MultiLogWriter)Log.LogWriter).Freeze();
                    try
                    {
                        foreach (var f in logfiles)
                        {
                            var tarEntry = TarEntry.CreateEntryFromFile(f);
                            tarEntry.Name = _TarDirCombine(basename, "Logs", Path.GetFileName(f));
                            tarArchive.WriteEntry(tarEntry, false);
                        }
                    }
                    finally
                    {
                        if (Log.LogWriter is FileLogWriter)
                            ((FileLogWriter)Log.LogWriter).Unfreeze();
                        else if (Log.LogWriter is MultiLogWriter)
                            ((MultiLogWriter)Log.LogWriter).Unfreeze();
                    }

                    // Settings, data-folder and device-log entries keep only the file name under
                    // their folder.
                    foreach (var f in settingfiles)
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(f);
                        tarEntry.Name = _TarDirCombine(basename, "Settings", Path.GetFileName(f));
                        tarArchive.WriteEntry(tarEntry, false);
                    }

                    foreach (var f in regfiles)
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(f);
                        var pathsegments = new List<String>();
                        pathsegments.Add(basename);
                        pathsegments.Add("Registry");
                        // Strips targetdir and its separator, then splits on both separator kinds.
                        // For example, "a/b.dat" becomes the entry "<basename>/Registry/a/b.dat".
                        pathsegments.AddRange(f.Substring(targetdir.Length + 1).Split(new[] { '\\', '/' }));
                        tarEntry.Name = _TarDirCombine(pathsegments.ToArray());
                        tarArchive.WriteEntry(tarEntry, false);
                    }

                    foreach (var rf in raatFiles)
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(rf);
                        tarEntry.Name = _TarDirCombine(basename, "RAATServer", "Settings", Path.GetFileName(rf));
                        tarArchive.WriteEntry(tarEntry, false);
                    }

                    foreach (var rf in raatLogFiles)
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(rf);
                        tarEntry.Name = _TarDirCombine(basename, "RAATServer", "Logs", Path.GetFileName(rf));
                        tarArchive.WriteEntry(tarEntry, false);
                    }

                    foreach (var rf in roArtLogFiles)
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(rf);
                        tarEntry.Name = _TarDirCombine(basename, "RoonReady", Path.GetFileName(rf));
                        tarArchive.WriteEntry(tarEntry, false);
                    }

                    if (cfile != null)
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(cfile);
                        tarEntry.Name = _TarDirCombine(basename, Path.GetFileName(cfile));
                        tarArchive.WriteEntry(tarEntry, false);

                        // The dump is removed right after being added and ignores a failed delete;
                        // it is also listed in temporaryFiles.
                        try
                        {
                            File.Delete(cfile);
                        }
                        catch
                        {
                        }
                    }
                    // system_info.txt is always the last entry.
                    var sysinfoEntry = TarEntry.CreateEntryFromFile(sysinfofile);
                    sysinfoEntry.Name = _TarDirCombine(basename, Path.GetFileName(sysinfofile));
                    tarArchive.WriteEntry(sysinfoEntry, false);

                    try
                    {
                        File.Delete(sysinfofile);
                    }
                    catch
                    { }
                }
                catch (Exception e)
                {
                    // A packing error is logged and rethrown, so no path is returned.
                    Debug.WriteWarning("while tarring support package: " + e.ToString());
                    throw;
                }
                finally
                {
                    // Runs on success and failure alike, removing every recorded temp file and
                    // ignoring errors.
                    foreach (var f in temporaryFiles)
                    {
                        try
                        {
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        // Recursive, since registry and device log snapshots sit in subfolders.
                        Directory.Delete(targetdir, true);
                    }
                    catch { }
                }
            }

            return tarballpath;
        }

        /// <summary>
        /// Keeps letters, digits, space and the characters -()[]_,. and maps every other character
        /// to '_', so the length is unchanged.
        /// </summary>
        static string _CleanPath(string path)
        {
            var sb = new StringBuilder();
            foreach (var ch in path)
            {
                if (Char.IsLetterOrDigit(ch) ||
                    ch == '-' ||
                    ch == '(' || ch == ')' ||
                    ch == '[' || ch == ']' ||
                    ch == '_' || ch == ',' ||
                    ch == ' ' || ch == '.')
                    sb.Append(ch);
                else
                    sb.Append('_');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Copies path into tmpdir under the same file name, replacing any file there of that name.
        /// The source is opened with FileShare.ReadWrite so a file another writer holds open can
        /// still be read. The copy is recorded in tmpfiles only after it succeeds.
        /// </summary>
        string _SnapshotToTempDir(string tmpdir, List<string> tmpfiles, string path)
        {
            var tempfile = Path.Combine(tmpdir, Path.GetFileName(path));
            using (var infile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var outfile = new FileStream(tempfile, FileMode.Create))
                Utils.CopyStream(infile, outfile);
            tmpfiles.Add(tempfile);
            return tempfile;
        }

        /// <summary>
        /// Joins segments with '/' regardless of the OS, trimming the trailing slash. For example,
        /// ("a", "Logs", "x.log") gives "a/Logs/x.log", and no segments give "".
        /// </summary>
        string _TarDirCombine(params string[] segments)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var s in segments)
            {
                sb.Append(s);
                sb.Append('/');
            }
            if (sb.Length > 0)
                sb.Length--;

            return sb.ToString();
        }

        // system stuff, that i don't want outside this class
        string _GetAdditionalSystemInfo()
        {
            // Runs df -h, mount and ulimit -n. Each output is appended under its command name and
            // a rule line, or replaced by a failure line when the exit code isn't 0. Any exception
            // makes the whole result null, which the caller then skips.
            try
            {
                var sb = new StringBuilder();

                var process_result = default(string);
                if (Utils.RunProcess("df", "-h", out process_result) != 0)
                    sb.AppendLine("failed to run 'df -h'");
                else
                {
                    sb.AppendLine("df -h");
                    sb.AppendLine("--------------------------------------------------------------------------------");
                    sb.AppendLine(process_result);
                    sb.AppendLine("");
                }

                if (Utils.RunProcess("mount", null, out process_result) != 0)
                    sb.AppendLine("failed to run 'mount'");
                else
                {
                    sb.AppendLine("mount");
                    sb.AppendLine("--------------------------------------------------------------------------------");
                    sb.AppendLine(process_result);
                    sb.AppendLine("");
                }

                if(Utils.RunProcess("ulimit", "-n", out process_result) != 0)
                    sb.AppendLine("failed to run 'ulimit -n'");
                else
                {
                    sb.AppendLine("ulimit -n");
                    sb.AppendLine("--------------------------------------------------------------------------------");
                    sb.AppendLine(process_result);
                    sb.AppendLine("");
                }

                return sb.ToString();
            }
            catch(Exception exc)
            {
                Debug.WriteError(exc.ToString());
                return null;
            }
        }
    }
}
