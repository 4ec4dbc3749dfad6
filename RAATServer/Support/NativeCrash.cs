/*
 * Packs a single native crash log into a new gzip'd tar in the temp directory and returns its path
 * for LogPoster, which deletes it after posting. The archive name is the lower-cased type name
 * plus the current tick count. The entry keeps the log's own file name, and a tarring error is
 * logged as a warning and rethrown.
 */
using System;
using System.IO;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Eldelin.Support
{
    class NativeCrash : LogPoster.Postable
    {
        public string CrashLogPath { get; private set; }

        public NativeCrash(string crashlogpath)
        {
            CrashLogPath = crashlogpath;
        }

        // support.IPostable
        public string WriteTarGzip()
        {
            var worktemp = DateTime.Now.Ticks.ToString();

            var tarballpath = Path.Combine(Base.Utils.GetTempPath(), 
                GetType().Name.ToLower() + "_" + worktemp + ".tgz");
            
            using (var fs = File.OpenWrite(tarballpath))
            using (var gzipStream = new GZipOutputStream(fs))
            using (var tarArchive = TarArchive.CreateOutputTarArchive(gzipStream))
            {
                try
                {
                    var tarEntry = TarEntry.CreateEntryFromFile(CrashLogPath);
                    tarEntry.Name = Path.GetFileName(CrashLogPath);
                    tarArchive.WriteEntry(tarEntry, false);
                }
                catch (Exception e)
                {
                    Debug.WriteWarning("while tarring crashes: " + e.ToString());
                    throw;
                }
            }

            return tarballpath;
        }
    }
}
