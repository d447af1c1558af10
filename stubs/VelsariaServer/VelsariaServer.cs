// Stand-in for the velsaria.com web service, for running and testing CalreVo here.
// It answers what the client sends (README, "The velsaria.com stand-in") on real files in a data folder:
// DATA/ID/NAME holds a file, DATA/.meta/ID its killcode and whether it was a free upload.
// A file without a .meta entry (put there by hand) counts as uploaded with an account.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VelsariaStub
{
    public class VelsariaServer
    {
        private const int ServerNumber = 1;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly int requestedPort;
        private readonly string dataFolder;
        private readonly string metaFolder;
        private readonly Dictionary<string, string> accounts;
        private readonly object storeLock = new object();
        private TcpListener listener;

        public int Port { get; private set; }

        public VelsariaServer(int port, string datenordner, IDictionary<string, string> accounts)
        {
            requestedPort = port;
            dataFolder = Path.GetFullPath(datenordner);
            metaFolder = Path.Combine(dataFolder, ".meta");
            this.accounts = new Dictionary<string, string>(accounts);
        }

        public void Start()
        {
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            int port = 0;
            string data = null;
            var accounts = new Dictionary<string, string>();
            bool ok = args.Length % 2 == 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                int colon = value.IndexOf(':');
                if (args[i] == "--data") data = value;
                else if (args[i] == "--account" && colon > 0) accounts[value.Substring(0, colon)] = value.Substring(colon + 1);
                else if (args[i] != "--port" || !int.TryParse(value, out port)) ok = false;
            }
            if (!ok || data == null)
            {
                Console.Error.WriteLine("usage: VelsariaServer.exe --port N --data DIR [--account login:password ...]");
                Environment.ExitCode = 2;
                return;
            }

            var server = new VelsariaServer(port, data, accounts);
            server.Start();
            Console.WriteLine("VelsariaServer listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        // ---- connections ----

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;   // listener stopped
                }
                new Thread(() => Handle(client)) { IsBackground = true }.Start();
            }
        }

        private void Handle(TcpClient client)
        {
            try
            {
                var stream = new BufferedStream(client.GetStream());
                Request req = ReadRequest(stream);
                if (req == null)
                    SendPage(stream, 400, "Bad Request", "Bad request.", 0);
                else
                    Route(req, stream);
                stream.Flush();
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is SocketException || e is ObjectDisposedException))
                    Console.Error.WriteLine("VelsariaServer: " + e);
            }
            finally
            {
                client.Close();
            }
        }

        private class Request
        {
            public string Method;
            public string Host;
            public string Path;
            public string Query = "";
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
        }

        // Reads the head up to the empty line, then exactly Content-Length bytes of body.
        private static Request ReadRequest(Stream stream)
        {
            var head = new StringBuilder();
            for (int last = 0; last != 0x0D0A0D0A; )
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 65536) return null;
                head.Append((char)b);
                last = (last << 8) | b;
            }

            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length != 3) return null;
            var req = new Request { Method = first[0].ToUpperInvariant() };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            // Proxy form "http://host/path" or origin form "/path" with a Host header.
            string target = first[1];
            string host = Value(req.Headers, "Host");
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                target = target.Substring(7);
                int slash = target.IndexOf('/');
                host = slash < 0 ? target : target.Substring(0, slash);
                target = slash < 0 ? "/" : target.Substring(slash);
            }
            if (host.IndexOf(':') >= 0) host = host.Substring(0, host.IndexOf(':'));
            req.Host = host.ToLowerInvariant();
            int question = target.IndexOf('?');
            req.Path = question < 0 ? target : target.Substring(0, question);
            if (question >= 0) req.Query = target.Substring(question + 1);

            string lengthText = Value(req.Headers, "Content-Length");
            if (lengthText != "")
            {
                int length;
                if (!int.TryParse(lengthText, out length) || length < 0) return null;
                req.Body = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int n = stream.Read(req.Body, read, length - read);
                    if (n <= 0) return null;
                    read += n;
                }
            }
            return req;
        }

        private void Route(Request req, Stream s)
        {
            string path = req.Path.ToLowerInvariant();
            bool get = req.Method == "GET", post = req.Method == "POST";
            if (req.Host != "velsaria.com" && !req.Host.EndsWith(".velsaria.com", StringComparison.Ordinal))
                SendPage(s, 502, "Bad Gateway", "This stand-in serves velsaria.com only.", 0);
            else if (get && path == "/") SendPage(s, 200, "OK", "velsaria.com stand-in", 0);
            else if (get && path == "/cgi-bin/rsapi.cgi") Api(req, s);
            else if (get && path == "/cgi-bin/deletefile.cgi") Delete(req, s);
            else if (get && path.StartsWith("/files/", StringComparison.Ordinal)) Download(req, s);
            else if (post && (path == "/cgi-bin/upload.cgi" || path == "/cgi-bin/uploadresume.cgi"))
            {
                Form form = ParseMultipart(req);
                if (form == null || form.FileContent == null) SendPage(s, 400, "Bad Request", "Malformed upload.", 0);
                else if (path == "/cgi-bin/upload.cgi") Upload(form, s);
                else UploadResume(form, s);
            }
            else SendPage(s, 404, "Not Found", "Not found.", 0);
        }

        // ---- requests ----

        private void Api(Request req, Stream s)
        {
            Dictionary<string, string> query = ParseQuery(req.Query);
            string sub = Value(query, "sub");
            if (sub == "nextuploadserver_v1")
            {
                SendText(s, ServerNumber + "\n");
                return;
            }
            if (sub != "checkfiles_v1")
            {
                SendPage(s, 404, "Not Found", "Unknown sub.", 0);
                return;
            }

            // One line per id: "id,name,status,server"; status 1 = needs an account, 2 = free.
            var answer = new StringBuilder();
            foreach (string raw in Value(query, "files").Split(','))
            {
                string id = raw.Trim(), file = FindFile(id);
                if (id == "") continue;
                Meta meta = file == null ? null : ReadMeta(id);
                if (file == null) answer.Append(id + ",-,0,0\n");
                else answer.Append(id + "," + Path.GetFileName(file) + "," + (meta != null && meta.Free ? 2 : 1) + "," + ServerNumber + "\n");
            }
            SendText(s, answer.ToString());
        }

        private void Upload(Form form, Stream s)
        {
            // A premium upload must name a known account with its password, or nothing is stored.
            bool account = form.Fields.ContainsKey("login");
            string password;
            if (account && (!accounts.TryGetValue(form.Fields["login"], out password) || password != Value(form.Fields, "password")))
            {
                SendText(s, "savedfiles=0\n");
                return;
            }

            string name = CleanName(form.FileName);
            var meta = new Meta { Killcode = Guid.NewGuid().ToString("N").Substring(0, 16), Free = !account };
            string id;
            lock (storeLock)
            {
                id = NextId();
                WriteMeta(id, meta);
                Directory.CreateDirectory(Path.Combine(dataFolder, id));
                File.WriteAllBytes(Path.Combine(dataFolder, id, name), form.FileContent);
            }

            SendText(s, (account ? "savedfiles=1\n" : "")
                + "File1.1=http://velsaria.com/files/" + id + "/" + name + "\n"
                + "File1.2=http://velsaria.com/cgi-bin/deletefile.cgi?fileid=" + id + "&killcode=" + meta.Killcode + "\n"
                + "File1.3=" + form.FileContent.Length + "\n"
                + "File1.4=" + Md5(new MemoryStream(form.FileContent)) + "\n");
        }

        private void UploadResume(Form form, Stream s)
        {
            string id = Value(form.Fields, "fileid").Trim();
            string answer;
            lock (storeLock)
            {
                string file = FindFile(id);
                if (file == null || !KillcodeFits(id, Value(form.Fields, "killcode").Trim()))
                {
                    SendPage(s, 200, "OK", "Unknown file or wrong killcode.", 4);
                    return;
                }
                using (var stored = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
                {
                    long cut;
                    if (long.TryParse(Value(form.Fields, "truncate").Trim(), out cut) && cut >= 0 && cut < stored.Length)
                        stored.SetLength(cut);
                    stored.Seek(0, SeekOrigin.End);
                    stored.Write(form.FileContent, 0, form.FileContent.Length);
                    answer = "CHUNK," + stored.Length + "," + Md5(new MemoryStream(form.FileContent)) + "\n";
                    if (Value(form.Fields, "complete").Trim() == "1")
                    {
                        stored.Seek(0, SeekOrigin.Begin);
                        answer = "COMPLETE," + Md5(stored) + "\n";
                    }
                }
            }
            SendText(s, answer);
        }

        private void Delete(Request req, Stream s)
        {
            Dictionary<string, string> query = ParseQuery(req.Query);
            string id = Value(query, "fileid");
            bool deleted = false;
            lock (storeLock)
            {
                // The .meta entry stays, so the id is never handed out again.
                if (FindFile(id) != null && KillcodeFits(id, Value(query, "killcode")))
                {
                    Directory.Delete(Path.Combine(dataFolder, id), true);
                    deleted = true;
                }
            }
            SendPage(s, 200, "OK", deleted ? "The file has been deleted." : "Nothing deleted: unknown file or wrong killcode.", 0);
        }

        private void Download(Request req, Stream s)
        {
            string id = req.Path.Substring("/files/".Length).Split('/')[0];
            string file = FindFile(id);
            if (file == null)
            {
                SendPage(s, 200, "OK", "This file is not available.", 4);
                return;
            }

            Meta meta = ReadMeta(id);
            if (meta == null || !meta.Free)
            {
                string login, password;
                bool sent = ParseBasic(Value(req.Headers, "Authorization"), out login, out password);
                if (sent && !accounts.ContainsKey(login))
                {
                    SendPage(s, 200, "OK", "Account not found.", 1);
                    return;
                }
                if (!sent || accounts[login] != password)
                {
                    SendPage(s, 401, "Unauthorized", "Login required.", 0, "WWW-Authenticate: Basic realm=\"velsaria\"");
                    return;
                }
            }

            using (var stored = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long total = stored.Length, from, to;
                bool partial = ParseRange(Value(req.Headers, "Range"), total, out from, out to);
                string disposition = "Content-Disposition: attachment; filename=" + Path.GetFileName(file);
                if (partial)
                    WriteHead(s, 206, "Partial Content", "application/octet-stream", to - from + 1,
                        disposition, "Content-Range: bytes " + from + "-" + to + "/" + total);
                else
                    WriteHead(s, 200, "OK", "application/octet-stream", total, disposition);

                stored.Seek(from, SeekOrigin.Begin);
                byte[] buffer = new byte[65536];
                long left = to - from + 1;
                while (left > 0)
                {
                    int n = stored.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n <= 0) break;
                    s.Write(buffer, 0, n);
                    left -= n;
                }
            }
        }

        // ---- storage ----

        private class Meta
        {
            public string Killcode = "";
            public bool Free;
        }

        private static bool IsId(string id)
        {
            return Regex.IsMatch(id, "\\A[0-9]{1,9}\\z");
        }

        private string FindFile(string id)
        {
            if (!IsId(id)) return null;
            string folder = Path.Combine(dataFolder, id);
            if (!Directory.Exists(folder)) return null;
            string[] files = Directory.GetFiles(folder);
            return files.Length > 0 ? files[0] : null;
        }

        private Meta ReadMeta(string id)
        {
            string path = Path.Combine(metaFolder, id);
            if (!IsId(id) || !File.Exists(path)) return null;
            var meta = new Meta();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith("killcode=", StringComparison.Ordinal)) meta.Killcode = line.Substring(9).Trim();
                if (line.StartsWith("free=", StringComparison.Ordinal)) meta.Free = line.Substring(5).Trim() == "1";
            }
            return meta;
        }

        private void WriteMeta(string id, Meta meta)
        {
            Directory.CreateDirectory(metaFolder);
            File.WriteAllText(Path.Combine(metaFolder, id), "killcode=" + meta.Killcode + "\nfree=" + (meta.Free ? "1" : "0") + "\n");
        }

        private bool KillcodeFits(string id, string killcode)
        {
            Meta meta = ReadMeta(id);
            return meta != null && meta.Killcode != "" && meta.Killcode == killcode;
        }

        // One more than the highest id in the data folder or in .meta (deleted files keep theirs).
        private string NextId()
        {
            long highest = 0;
            var names = new List<string>(Directory.GetDirectories(dataFolder));
            if (Directory.Exists(metaFolder)) names.AddRange(Directory.GetFiles(metaFolder));
            foreach (string path in names)
            {
                string name = Path.GetFileName(path);
                if (IsId(name)) highest = Math.Max(highest, long.Parse(name));
            }
            return (highest + 1).ToString();
        }

        private static string CleanName(string name)
        {
            name = (name ?? "").Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1).Replace("\0", "").Trim();
            return name == "" || name == "." || name == ".." ? "file" : name;
        }

        // ---- parsing ----

        private class Form
        {
            public Dictionary<string, string> Fields = new Dictionary<string, string>();
            public string FileName;
            public byte[] FileContent;
        }

        // The client writes the boundary from Content-Type as the delimiter as it is, without a
        // leading "--"; the usual "--" form is accepted too. Latin-1 keeps every byte as one char.
        private static Form ParseMultipart(Request req)
        {
            Match b = Regex.Match(Value(req.Headers, "Content-Type"), "boundary=\"?([^\";]+)", RegexOptions.IgnoreCase);
            if (!b.Success) return null;
            string boundary = b.Groups[1].Value.Trim();
            string body = Latin1.GetString(req.Body);
            string delimiter = body.StartsWith("--" + boundary, StringComparison.Ordinal) ? "--" + boundary : boundary;

            int pos = body.IndexOf(delimiter, StringComparison.Ordinal);
            if (pos < 0) return null;
            pos += delimiter.Length;
            var form = new Form();
            while (string.CompareOrdinal(body, pos, "\r\n", 0, 2) == 0)
            {
                int headEnd = body.IndexOf("\r\n\r\n", pos, StringComparison.Ordinal);
                if (headEnd < 0) return null;
                string head = body.Substring(pos + 2, headEnd - pos - 2);
                int start = headEnd + 4;
                Match name = Regex.Match(head, "\\bname=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                bool isFile = name.Success && name.Groups[1].Value == "filecontent";

                // filecontent comes last: it runs to the last delimiter, whatever bytes it holds.
                int end = isFile ? body.LastIndexOf("\r\n" + delimiter, StringComparison.Ordinal)
                                 : body.IndexOf("\r\n" + delimiter, start, StringComparison.Ordinal);
                if (end < start) return null;
                string value = body.Substring(start, end - start);
                if (isFile) form.FileName = Regex.Match(head, "\\bfilename=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                if (isFile) form.FileContent = Latin1.GetBytes(value);
                else if (name.Success) form.Fields[name.Groups[1].Value] = value;
                pos = end + 2 + delimiter.Length;
            }
            return form;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in query.Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0) continue;
                string key = pair.Substring(0, equals), value = pair.Substring(equals + 1);
                result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return result;
        }

        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }

        private static bool ParseBasic(string header, out string login, out string password)
        {
            login = password = null;
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            string pair;
            try
            {
                pair = Latin1.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return false;
            }
            int colon = pair.IndexOf(':');
            if (colon < 0) return false;
            login = pair.Substring(0, colon);
            password = pair.Substring(colon + 1);
            return true;
        }

        // "bytes=a-" or "bytes=a-b"; an end below the start or a start past the file is ignored.
        private static bool ParseRange(string header, long total, out long from, out long to)
        {
            from = 0;
            to = total - 1;
            Match m = Regex.Match(header.Trim(), "^bytes=(\\d+)-(\\d*)$", RegexOptions.IgnoreCase);
            long a, b = total - 1;
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out a) || a >= total) return false;
            if (m.Groups[2].Value != "" && (!long.TryParse(m.Groups[2].Value, out b) || b < a)) return false;
            from = a;
            to = Math.Min(b, total - 1);
            return true;
        }

        // ---- answers ----

        private static void WriteHead(Stream s, int status, string reason, string type, long length, params string[] extra)
        {
            string head = "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + type + "\r\nContent-Length: " + length + "\r\n";
            foreach (string line in extra) head += line + "\r\n";
            // Requests come through the client's proxy setting, where HttpWebRequest reads Proxy-Connection.
            byte[] bytes = Encoding.UTF8.GetBytes(head + "Connection: close\r\nProxy-Connection: close\r\n\r\n");
            s.Write(bytes, 0, bytes.Length);
        }

        private static void Send(Stream s, int status, string reason, string type, string body, params string[] extra)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            WriteHead(s, status, reason, type, bytes.Length, extra);
            s.Write(bytes, 0, bytes.Length);
        }

        private static void SendText(Stream s, string body)
        {
            Send(s, 200, "OK", "text/plain", body);
        }

        // An HTML page; errorCode > 0 adds the marker "<!-- E#n -->" that Queue.getHtmlErrorCode reads.
        private static void SendPage(Stream s, int status, string reason, string message, int errorCode, params string[] extra)
        {
            string marker = errorCode > 0 ? "<!-- E#" + errorCode + " -->\n" : "";
            Send(s, status, reason, "text/html", "<html><head><title>velsaria.com</title></head><body>\n"
                + marker + "<p>" + message + "</p>\n</body></html>\n", extra);
        }

        private static string Md5(Stream data)
        {
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
