// Stand-in for Dropbox's servers, which are not reachable here. An HTTPS proxy on a loopback port: it answers
// CONNECT, runs TLS with a self-signed certificate for Dropbox's hosts (written as PEM to the given file), and
// serves the part of Dropbox's HTTP API that stubs/Dropbox.Api calls, plus the public shared-link download,
// with files and links kept in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DropboxServer
{
    public static class Program
    {
        private static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, string> links = new Dictionary<string, string>();
        private static X509Certificate2 certificate;

        /// <summary>
        /// Usage: DropboxServer &lt;port&gt; &lt;pem file&gt;
        /// </summary>
        public static void Main(string[] args)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=www.dropbox.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var host in new[] { "www.dropbox.com", "api.dropboxapi.com", "content.dropboxapi.com" }) names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            File.WriteAllText(args[1] + ".tmp", certificate.ExportCertificatePem());
            File.Move(args[1] + ".tmp", args[1]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var net = client.GetStream())
                {
                    var host = ReadHead(net)[0].Split(' ')[1].Split(':')[0];
                    net.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    using var tls = new SslStream(net);
                    tls.AuthenticateAsServer(certificate);
                    var head = ReadHead(tls);
                    var headers = head.Skip(1).Select(l => l.Split(':', 2)).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
                    var body = new byte[headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0];
                    tls.ReadExactly(body);
                    int status;
                    byte[] answer;
                    lock (files) (status, answer) = Answer(host, head[0].Split(' '), headers, body);
                    tls.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n"));
                    tls.Write(answer);
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }

        private static List<string> ReadHead(Stream stream)
        {
            var text = new StringBuilder();
            while (!text.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                text.Append((char)b);
            }
            return text.ToString().Split("\r\n").Where(l => l.Length > 0).ToList();
        }

        private static (int, byte[]) Answer(string host, string[] request, Dictionary<string, string> headers, byte[] body)
        {
            // This stub returns the file's raw bytes for any GET of a /s/ link, including ?dl=0,
            // where Dropbox itself serves a preview page rather than the file.
            if (host == "www.dropbox.com" && request[0] == "GET")
            {
                var segments = request[1].Split('/');
                if (segments.Length > 2 && segments[1] == "s" && links.TryGetValue(segments[2], out var linked) && files.TryGetValue(linked, out var bytes))
                    return (200, bytes);
                return (404, Encoding.UTF8.GetBytes("Not found"));
            }
            // Only the presence of an Authorization header is checked here, while Dropbox rejects
            // a token that is not valid with 401.
            if (!headers.ContainsKey("authorization")) return (401, Encoding.UTF8.GetBytes("Missing access token"));

            var arg = JsonDocument.Parse(host == "content.dropboxapi.com" ? headers["dropbox-api-arg"] : Encoding.UTF8.GetString(body)).RootElement;
            var path = arg.TryGetProperty("path", out var p) ? p.GetString().ToLowerInvariant() : null;
            switch (request[1])
            {
                case "/2/files/upload":
                    files[path] = body;
                    // Dropbox answers an upload with full file metadata such as name, id and size,
                    // but this stub gives only path_lower.
                    return Json(new { path_lower = path });
                case "/2/files/download":
                    return files.TryGetValue(path, out var content) ? (200, content) : NotFound("path/not_found/");
                case "/2/files/get_metadata":
                    return files.ContainsKey(path) ? Json(new { path_lower = path }) : NotFound("path/not_found/");
                case "/2/files/delete_v2":
                    return files.Remove(path) ? Json(new { metadata = new { path_lower = path } }) : NotFound("path/not_found/");
                case "/2/sharing/create_shared_link_with_settings":
                    if (!files.ContainsKey(path)) return NotFound("path/not_found/");
                    // Each call makes a new link, while Dropbox answers 409 with
                    // shared_link_already_exists when the path already has one.
                    var id = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", 15);
                    links[id] = path;
                    return Json(Link(id));
                case "/2/sharing/list_shared_links":
                    return Json(new { links = links.Where(l => l.Value == path).Select(l => Link(l.Key)) });
                case "/2/sharing/get_shared_link_metadata":
                    var url = arg.GetProperty("url").GetString().Split('/');
                    var at = Array.IndexOf(url, "s") + 1;
                    return at > 0 && at < url.Length && links.ContainsKey(url[at]) ? Json(Link(url[at])) : NotFound("shared_link_not_found/");
                default:
                    return (404, Encoding.UTF8.GetBytes("Unknown route"));
            }
        }

        private static object Link(string id)
        {
            return new { url = "https://www.dropbox.com/s/" + id + "/" + links[id].Split('/').Last() + "?dl=0", path_lower = links[id] };
        }

        private static (int, byte[]) Json(object value) => (200, JsonSerializer.SerializeToUtf8Bytes(value));

        private static (int, byte[]) NotFound(string summary) => (409, JsonSerializer.SerializeToUtf8Bytes(new { error_summary = summary }));
    }
}
