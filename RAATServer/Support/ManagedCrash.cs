/*
 * Stores crash reports as gzip'd tar archives in a crash directory and exposes stored ones as
 * Postables for upload. LogCrash packs an XML description of an ExceptionInfo, an optional
 * screenshot and a snapshot of the current file log into a temp archive. It then trims older
 * archives and moves the new one in under a name built from the MD5 of the description, so a later
 * crash with the same description is not stored. LoadCrashes wraps archives already on disk.
 * LogPoster sends them without deleting them, and DeleteFiles removes one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using Base;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

using Eldelin.Exceptions;

namespace Eldelin.Support
{
    class ManagedCrash : LogPoster.Postable
    {
        public DateTime CreationTimeUtc { get; private set; }

        string _tgzpath;
        private ManagedCrash(string path, DateTime ctime_utc)
        {
            _tgzpath = path;
            CreationTimeUtc = ctime_utc;
        }

        /// <summary>
        /// Returns null when an archive with the same description fingerprint already exists,
        /// whether that is found before or after packing; otherwise it returns the newly stored
        /// crash.
        /// </summary>
        public static ManagedCrash LogCrash(string crashdir, Eldelin.Exceptions.ExceptionInfo ei, int maxkeep=5)
        {
            var temp = Base.Utils.GetTempPath();
            // workid names this call's temp files: the archive, the XML and the screenshot.
            var workid = DateTime.Now.Ticks.ToString();
            var fp = Utils.StringMD5(ei.Description);
            var pretarball = Path.Combine(temp, "managedcrash_" + workid + ".tgz");
            var realtarball = Path.Combine(crashdir, "managedcrash_" + fp + ".tgz");

            // if an identical crash (same description-md5 filename) exists, we're actually not interested in it
            if (File.Exists(realtarball))
                return null;

            // The usings dispose in reverse order (tar, then gzip, then file), so the archive is
            // complete before it is moved below.
            using (var fs = File.OpenWrite(pretarball))
            using (var gzipStream = new GZipOutputStream(fs))
            using (var tarArchive = TarArchive.CreateOutputTarArchive(gzipStream))
            {
                {
                    // write crash info to a temp file, wrap it in a tar
                    var descpath = Path.Combine(temp, "managedcrash_" + workid + ".xml");
                    // this one has to be written a bit stricter for tyrant compatibility
                    using (XmlTextWriter xw = new XmlTextWriter(descpath, null))
                    {
                        xw.WriteStartElement("managedcrash");
                        xw.Formatting = Formatting.Indented;
                        xw.WriteElementString("appversion", ei.Version.Serialize('\n'));
                        xw.WriteElementString("exceptioninfo", ei.Description);
                        xw.WriteElementString("systeminfo", ei.SystemInfo);
                        xw.WriteEndElement();
                    }

                    // The temp XML is deleted whether or not adding it succeeds; inside the tar it
                    // is always named managedcrash.xml.
                    try
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(descpath);
                        tarEntry.Name = "managedcrash.xml";
                        tarArchive.WriteEntry(tarEntry, false);
                    }
                    finally
                    {
                        File.Delete(descpath);
                    }
                }

                // write screenshot
                if (ei.Screenshot != null)
                {
                    var imgpath = Path.Combine(temp, "managedcrash_" + workid + ".png");
                    File.WriteAllBytes(imgpath, ei.Screenshot);

                    try
                    {
                        var tarEntry = TarEntry.CreateEntryFromFile(imgpath);
                        tarEntry.Name = "screenshot.png";
                        tarArchive.WriteEntry(tarEntry, false);
                    }
                    finally
                    {
                        File.Delete(imgpath);
                    }
                }

                // try and grab the file writer to snapshot the log
                var fw = default(FileLogWriter);
                // Uses the log writer itself if it is a FileLogWriter, or else the first
                // FileLogWriter among a MultiLogWriter's writers. If there is none, no log is
                // added.
                if (Log.LogWriter is FileLogWriter)
                    fw = Log.LogWriter as FileLogWriter;
                else if (Log.LogWriter is MultiLogWriter)
                {
                    foreach (var writer in (Log.LogWriter as MultiLogWriter).Writers)
                    {
                        if (writer is FileLogWriter)
                        {
                            fw = writer as FileLogWriter;
                            break;
                        }
                    }
                }

                if (fw != null)
                {
                    try
                    {
                        // Unfreeze in finally releases the writer even if reading fails. A log
                        // over 50 MB (52,428,800 bytes) is left out.
                        fw.Freeze();
                        if(new FileInfo(fw.FileName).Length <= (50 * 1024 * 1024))
                        {
                            var tarEntry = TarEntry.CreateEntryFromFile(fw.FileName);
                            tarEntry.Name = "logfile.txt";
                            tarArchive.WriteEntry(tarEntry, false);
                        }
                    }
                    finally
                    {
                        fw.Unfreeze();
                    }
                }
            }

            // do some cleaning work, keep maxkeep most recent files
            var ctr = 0;
            var deathrow = new List<string>();
            // Counts existing archives newest first and marks the maxkeep-th onward for deletion.
            // With maxkeep 5, the four newest stay; the new archive is still in the temp directory
            // and uncounted, and makes five once moved in.
            foreach (var nfo in new DirectoryInfo(crashdir).EnumerateFiles("managedcrash_*.tgz").OrderByDescending(o => o.CreationTimeUtc))
            {
                ctr += 1;
                if (ctr >= maxkeep)
                    deathrow.Add(nfo.FullName);
            }
            // A file that can't be deleted is skipped.
            foreach (var f in deathrow)
            {
                try
                {
                    File.Delete(f);
                }
                catch (Exception)
                {
                }
            }

            // move to the crashes folder
            if (File.Exists(realtarball))
            {
                // Checked again, since the same fingerprint may have been stored while this call
                // was packing.
                File.Delete(pretarball);
                return null;
            }
            try
            {
                File.Move(pretarball, realtarball);
            }
            catch (IOException)
            {
                // A move that loses the race to an existing file returns null; the temp tarball is
                // removed.
                File.Delete(pretarball);
                return null;
            }

            // CreationTimeUtc is the current time, not read back from the moved file.
            return new ManagedCrash(realtarball, DateTime.UtcNow);
        }

        /// <summary>
        /// Enumerates lazily, using each file's creation time from the file system.
        /// </summary>
        public static IEnumerable<ManagedCrash> LoadCrashes(string crashdir)
        {
            foreach (var nfo in new DirectoryInfo(crashdir).EnumerateFiles("managedcrash_*.tgz"))
                yield return new ManagedCrash(nfo.FullName, nfo.CreationTimeUtc);
        }

        /// <summary>
        /// Writes nothing and returns the stored path; LogPoster does not delete it because it is a
        /// ManagedCrash.
        /// </summary>
        public string WriteTarGzip()
        {
            return _tgzpath;
        }

        /// <summary>
        /// Removes the stored archive; LogPoster leaves it in place, so it is kept until this is
        /// called.
        /// </summary>
        public void DeleteFiles()
        {
            File.Delete(_tgzpath);
        }
    }
}
