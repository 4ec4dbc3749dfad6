using System;
using System.IO;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Eldelin.Support
{
    class KartPostable : LogPoster.Postable
    {
        KartSnapshot _snapshot;

        public KartPostable(KartSnapshot snapshot)
        {
            _snapshot = snapshot;
        }

        // support.IPostable
        public string WriteTarGzip()
        {
            // The name is fixed, so two concurrent calls write to the same file.
            var tarballpath = Path.Combine(Base.Utils.GetTempPath(),
                GetType().Name.ToLower() + ".tgz");

            // Create truncates, so no trailing bytes of a previous run's longer archive remain.
            using (var fs = File.Create(tarballpath))
            using (var gzipstream = new GZipOutputStream(fs))
            {
                //NOTE: used to wrap gzip stream with tarball here but we're skipping that since we are only ever sending one file
                try
                {
                    // The data is gzipped as one stream with no tar wrapper, unlike the other
                    // postables.
                    gzipstream.Write(_snapshot.Data, 0, _snapshot.Data.Length);
                }
                catch (Exception e)
                {
                    Debug.WriteWarning("while tarring support package: " + e.ToString());
                    throw;
                }
            }

            return tarballpath;
        }
    }
}
