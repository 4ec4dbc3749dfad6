/*
 * Uploads one or more Postable archives to a URL as a single multipart/form-data POST. First every
 * Postable writes its .tgz, or names an existing one for ManagedCrash. The method then sums the
 * exact body length from the same byte pieces it later writes, so ContentLength can be sent with
 * write buffering off. HTTP outcomes map to PostResult values. Archives listed as temporary are
 * deleted in a finally block whatever the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Eldelin.Support
{
    static class LogPoster
    {
        public interface Postable
        {
            string WriteTarGzip();
        }

        public static PostResult Post(string url, Postable postable)
        {
            return Post(url, new List<Postable>(new Postable[] { postable }));
        }

        public static PostResult Post(string url, IEnumerable<Postable> postables)
        {
            // generate tars
            var tarlist = new List<string>();
            var templist = new List<string>();
            foreach (var p in postables)
            {
                // Every archive is produced before any network work starts.
                var tarname = p.WriteTarGzip();
                tarlist.Add(tarname);
                // A stored crash is not temporary; it stays until its owner calls DeleteFiles.
                if (!(p is ManagedCrash))
                    templist.Add(tarname);
            }

            // The boundary is "_=" followed by the current tick count in hexadecimal.
            var boundary = "_=" + DateTime.Now.Ticks.ToString("x");
            long postsize = 0;
            {
                // calculate post size
                bool first = true;
                // For one file the body is header, file bytes, CRLF plus "--boundary", then a
                // closing "--" and CRLF; each further file adds a leading CRLF. These pieces and
                // their order must match the write loop below exactly, or the bytes sent will
                // differ from ContentLength.
                foreach (var tarname in tarlist)
                {
                    if (!first)
                        postsize += Encoding.UTF8.GetBytes("\r\n").Length;
                    first = false;

                    postsize += Encoding.UTF8.GetBytes(_GetHeader(boundary, Path.GetFileName(tarname))).Length;
                    postsize += new FileInfo(tarname).Length;
                    postsize += Encoding.UTF8.GetBytes("\r\n--" + boundary).Length;
                }
                postsize += Encoding.UTF8.GetBytes("--\r\n").Length;
            }

            var hrq = (HttpWebRequest)WebRequest.Create(url);

            hrq.Method = "POST";
            // Sends the body without waiting for an interim 100 Continue response.
            hrq.ServicePoint.Expect100Continue = false;
            hrq.ContentType = "multipart/form-data; boundary=" + boundary;
            hrq.ContentLength = postsize;
            hrq.UserAgent = UserAgentStrings.RoonInternal;
            hrq.AllowAutoRedirect = false;
            hrq.KeepAlive = false;
            // With buffering off, data goes out as it is written, which needs ContentLength set
            // beforehand.
            hrq.AllowWriteStreamBuffering = false;

            // Allows 30 minutes (30 × 60 × 1000 ms) for stream reads and writes.
            hrq.ReadWriteTimeout = 30 * 60 * 1000;

            try
            {
                using (var postStream = hrq.GetRequestStream())
                {
                    bool first = true;
                    // Writes the same sequence whose length was summed above.
                    foreach (var tarname in tarlist)
                    {
                        if (!first)
                        {
                            var tb = Encoding.UTF8.GetBytes("\r\n");
                            postStream.Write(tb, 0, tb.Length);
                        }
                        first = false;

                        {
                            var bb = Encoding.UTF8.GetBytes(_GetHeader(boundary, Path.GetFileName(tarname)));
                            postStream.Write(bb, 0, bb.Length);
                        }

                        // The archive bytes go into the part body unchanged.
                        using (var fs = File.OpenRead(tarname))
                            Utils.CopyStream(fs, postStream);

                        {
                            var tb = Encoding.UTF8.GetBytes("\r\n--" + boundary);
                            postStream.Write(tb, 0, tb.Length);
                        }
                    }

                    {
                        var tb = Encoding.UTF8.GetBytes("--\r\n");
                        postStream.Write(tb, 0, tb.Length);
                    }
                }

                // The response body is read only so it can be logged.
                using (var wr = hrq.GetResponse())
                    using (var sr = new StreamReader(wr.GetResponseStream()))
                        Debug.WriteDebug("server said: " + sr.ReadToEnd());
                hrq.GetResponse().Close();

                return PostResult.Success;
            }
            catch (WebException e)
            {
                // 404 and 400 get their own results. Any other status, or no response at all, is
                // logged and reported as UnknownError.
                if (e.Response != null && e.Response is HttpWebResponse)
                {
                    var http_res = (e.Response as HttpWebResponse).StatusCode;
                    e.Response.Close();
                    if (http_res == HttpStatusCode.NotFound)
                        return PostResult.NotFound;
                    else if (http_res == HttpStatusCode.BadRequest)
                        return PostResult.BadRequest;
                }

                Debug.WriteWarning("while posting support data: " + e.ToString());
                return PostResult.UnknownError;
            }
            catch (Exception e)
            {
                Debug.WriteWarning("while posting support data: " + e.ToString());
                return PostResult.UnknownError;
            }
            finally
            {
                // don't need the temporary files any more
                foreach (var tarname in templist)
                {
                    // Only files in templist are removed, and a failed delete is ignored.
                    try
                    {
                        File.Delete(tarname);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds one part header: the opening "--boundary" line, a Content-Disposition that uses
        /// the file name as both field name and filename, a binary content type, and the blank line
        /// that separates the headers from the data.
        /// </summary>
        static string _GetHeader(string boundary, string filename)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("--" + boundary + "\r\n");
            sb.AppendFormat(
                "Content-Disposition: form-data; name=\"{0}\"; filename=\"{0}\";\r\n", filename);
            sb.Append("Content-Type: application/octet-stream\r\n");
            sb.Append("\r\n");

            return sb.ToString();
        }
    }
}
