// Stand-in server for the maker's services that RAATServer talks to and that can't be had here:
// configuration bits (GET /bits), internet discovery (POST /discovery/device, POST
// /discovery/service, GET /discovery) and support uploads (POST /support). It listens on
// http://127.0.0.1:<port>/. Usage: StandInServer <port> [name=value ...] [-uploads=DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServer
{
    static class Program
    {
        static Dictionary<string, string> _bits = new Dictionary<string, string>();
        static Dictionary<string, JsonNode> _devices = new Dictionary<string, JsonNode>();
        static Dictionary<string, JsonNode> _services = new Dictionary<string, JsonNode>();
        static string _uploads;

        static void Main(string[] args)
        {
            foreach (var arg in args.Skip(1))
            {
                if (arg.StartsWith("-uploads="))
                    _uploads = arg.Substring("-uploads=".Length);
                else if (arg.Contains('='))
                    _bits[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            }
            _uploads = Directory.CreateDirectory(_uploads ?? Path.Combine(Path.GetTempPath(), "standin_uploads_" + Guid.NewGuid().ToString("N"))).FullName;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/, uploads go to " + _uploads);

            while (true)
            {
                var ctx = listener.GetContext();
                int status;
                string answer;
                try
                {
                    status = Handle(ctx.Request, out answer);
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = e.Message;
                }
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status);
                var bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static int Handle(HttpListenerRequest req, out string answer)
        {
            var path = req.Url.AbsolutePath;
            answer = "";
            if (req.HttpMethod == "GET" && path == "/bits")
            {
                var prefixes = req.QueryString.GetValues("prefix") ?? new string[0];
                answer = JsonSerializer.Serialize(_bits.Where(b => prefixes.Any(p => b.Key.StartsWith(p))).ToDictionary(b => b.Key, b => b.Value));
                return 200;
            }
            if (req.HttpMethod == "POST" && (path == "/discovery/device" || path == "/discovery/service"))
            {
                // Each __ADDR__ and __LOCALADDR__ stands for the address that the request came from.
                var addr = req.RemoteEndPoint.Address.ToString();
                var text = new StreamReader(req.InputStream).ReadToEnd().Replace("__LOCALADDR__", addr).Replace("__ADDR__", addr);
                var node = JsonNode.Parse(text);
                if (path == "/discovery/device")
                    _devices[(string)node["id"]] = node;
                else
                    _services[(string)node["deviceId"] + " " + (string)node["type"]] = node;
                return 200;
            }
            if (req.HttpMethod == "GET" && path == "/discovery")
            {
                answer = new JsonObject {
                    ["devices"] = new JsonArray(_devices.Values.Select(n => n.DeepClone()).ToArray()),
                    ["services"] = new JsonArray(_services.Values.Select(n => n.DeepClone()).ToArray()),
                }.ToJsonString();
                return 200;
            }
            if (req.HttpMethod == "POST" && path == "/support")
            {
                var files = ReadSupportUpload(req);
                foreach (var file in files)
                    File.WriteAllBytes(Path.Combine(_uploads, file.Key), file.Value);
                answer = "kept " + files.Count + " files";
                return 200;
            }
            answer = "not found";
            return 404;
        }

        /// <summary>
        /// Reads the body as the support upload writes it: each part is "--B", its headers, a blank
        /// line and the file, then "\r\n--B"; a further part follows after "\r\n", and "--\r\n"
        /// ends the body.
        /// </summary>
        static Dictionary<string, byte[]> ReadSupportUpload(HttpListenerRequest req)
        {
            var boundary = req.ContentType.Split(';').Select(p => p.Trim()).Single(p => p.StartsWith("boundary=")).Substring("boundary=".Length);
            var body = new MemoryStream();
            req.InputStream.CopyTo(body);
            var data = body.ToArray();
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var files = new Dictionary<string, byte[]>();

            int pos = 0;
            while (true)
            {
                Expect(data, ref pos, delimiter);
                Expect(data, ref pos, Encoding.ASCII.GetBytes("\r\n"));
                int headersEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), pos);
                var headers = Encoding.UTF8.GetString(data, pos, headersEnd - pos);
                var marker = "filename=\"";
                int name = headers.IndexOf(marker);
                if (name < 0)
                    throw new InvalidDataException("a part has no filename");
                name += marker.Length;
                var filename = Path.GetFileName(headers.Substring(name, headers.IndexOf('"', name) - name));
                pos = headersEnd + 4;

                int end = IndexOf(data, Encoding.ASCII.GetBytes("\r\n--" + boundary), pos);
                files[filename] = data.AsSpan(pos, end - pos).ToArray();
                pos = end + 2 + delimiter.Length;

                if (pos + 4 == data.Length && Encoding.ASCII.GetString(data, pos, 4) == "--\r\n")
                    return files;
                Expect(data, ref pos, Encoding.ASCII.GetBytes("\r\n"));
            }
        }

        static void Expect(byte[] data, ref int pos, byte[] what)
        {
            if (pos + what.Length > data.Length || !data.AsSpan(pos, what.Length).SequenceEqual(what))
                throw new InvalidDataException("unexpected bytes at " + pos);
            pos += what.Length;
        }

        static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (int i = from; i + what.Length <= data.Length; i++)
                if (data.AsSpan(i, what.Length).SequenceEqual(what))
                    return i;
            throw new InvalidDataException("missing " + Encoding.ASCII.GetString(what).Trim());
        }
    }
}
