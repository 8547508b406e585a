// Stand-in for the launcher's account and update service and for the game server, run on this machine under Mono.
// It serves a folder of game files (manifest + downloads), keeps accounts in memory, hands out logins and listens
// on the game port it hands out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandInService
{
    internal static class Program
    {
        private const string Usage = "usage: StandInService.exe --port P --files DIR [--game-host HOST] [--game-port N]";

        private static string _root;                 // full path of the served folder, no trailing separator
        private static string _gameHost = "localhost";
        private static int _gamePort = 29000;
        private static readonly Accounts Users = new Accounts();

        private static int Main(string[] args)
        {
            int port = 0;
            string files = null;
            // Options come in "--name value" pairs; an unknown name or a missing value is an error.
            for (int i = 0; i < args.Length; i += 2)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (v == null) return Fail("missing value for " + args[i]);
                switch (args[i].ToLowerInvariant())
                {
                    case "--port": if (!int.TryParse(v, out port) || port < 1 || port > 65535) return Fail("bad --port " + v); break;
                    case "--files": files = v; break;
                    case "--game-host": _gameHost = v; break;
                    case "--game-port": if (!int.TryParse(v, out _gamePort) || _gamePort < 1 || _gamePort > 65535) return Fail("bad --game-port " + v); break;
                    default: return Fail("unknown option " + args[i]);
                }
            }
            if (port == 0 || string.IsNullOrEmpty(files)) return Fail("--port and --files are required");
            if (!Directory.Exists(files)) return Fail("no such folder: " + files);
            if (string.IsNullOrWhiteSpace(_gameHost)) return Fail("empty --game-host");
            _root = Path.GetFullPath(files).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            StartGameStandIn();

            HttpListener http = new HttpListener();
            // Both spellings of loopback; neither needs root under Mono, and nothing listens
            // beyond this machine.
            http.Prefixes.Add("http://localhost:" + port + "/");
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { http.Start(); }
            catch (Exception ex) { return Fail("cannot listen on port " + port + ": " + ex.Message, 1); }
            // Callers wait for this line before their first request.
            Console.WriteLine("listening on http://localhost:" + port + "/");
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); }
                catch (Exception ex) { Console.Error.WriteLine("accept failed: " + ex.Message); continue; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static int Fail(string why, int code = 2)
        {
            Console.Error.WriteLine(why);
            if (code == 2) Console.Error.WriteLine(Usage);
            return code;
        }

        // The game server's plain stand-in: it takes a connection on the loopback game port and
        // closes it, which is all the status check needs. A port already taken (a real game
        // server, or another stand-in sharing it) is left to its owner.
        private static void StartGameStandIn()
        {
            TcpListener game = new TcpListener(IPAddress.Loopback, _gamePort);
            try { game.Start(); }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("game port " + _gamePort + " not taken (" + ex.Message + "); game_up reports whoever has it");
                return;
            }
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    try { game.AcceptTcpClient().Close(); }
                    catch (Exception) { Thread.Sleep(100); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        // ---------- requests ----------

        private static void Handle(HttpListenerContext ctx)
        {
            try
            {
                string method = ctx.Request.HttpMethod;
                string path = ctx.Request.Url.AbsolutePath;
                if (method == "GET" && path == "/api/status") Status(ctx);
                else if (method == "GET" && path == "/api/manifest") ManifestReply(ctx);
                else if (method == "GET" && path == "/api/file") SendFile(ctx);
                else if (method == "POST" && path == "/api/register") Register(ctx);
                else if (method == "POST" && path == "/api/login") Login(ctx);
                else Reply(ctx, 404, Error("not_found"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + ": " + ex);
                try { Reply(ctx, 500, Error("server_error")); } catch (Exception) { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        private static void Status(HttpListenerContext ctx)
        {
            Reply(ctx, 200, new Dictionary<string, object>
            {
                { "version", Version(Scan()) }, { "game_up", GameUp() }, { "register", true },
            });
        }

        private static void ManifestReply(HttpListenerContext ctx)
        {
            List<FileEntry> list = Scan();
            List<object> files = new List<object>();
            foreach (FileEntry f in list)
                files.Add(new Dictionary<string, object> { { "path", f.Path }, { "size", f.Size }, { "sha256", f.Sha256 } });
            Reply(ctx, 200, new Dictionary<string, object> { { "version", Version(list) }, { "files", files } });
        }

        private static void SendFile(HttpListenerContext ctx)
        {
            string full = Resolve(QueryValue(ctx.Request.RawUrl, "path"));
            FileStream fs = null;
            try
            {
                if (full != null && File.Exists(full))
                    fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (fs == null) { Reply(ctx, 404, Error("not_found")); return; }
            using (fs)
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = fs.Length;
                fs.CopyTo(ctx.Response.OutputStream);
            }
        }

        private static void Register(HttpListenerContext ctx)
        {
            Dictionary<string, object> b = Body(ctx);
            if (b == null) { Reply(ctx, 400, Error("bad_request")); return; }
            string user = Field(b, "username"), pw = Field(b, "password");
            // mid and iid are taken as they come: the stand-in has no rule about machines.
            string refusal = Accounts.Refusal(user, pw);
            if (refusal == null && !Users.Add(user, pw)) refusal = "user_exists";
            if (refusal != null) { Reply(ctx, refusal == "user_exists" ? 409 : 400, Error(refusal)); return; }
            Reply(ctx, 200, new Dictionary<string, object> { { "username", user } });
        }

        private static void Login(HttpListenerContext ctx)
        {
            Dictionary<string, object> b = Body(ctx);
            if (b == null) { Reply(ctx, 400, Error("bad_request")); return; }
            string stored = Users.Check(Field(b, "username"), Field(b, "password"));
            // Unknown user and wrong password give the same answer, so a login does not tell
            // which names exist.
            if (stored == null) { Reply(ctx, 401, Error("bad_credentials")); return; }
            Reply(ctx, 200, new Dictionary<string, object>
            {
                { "username", stored }, { "ticket", Accounts.NewTicket() },
                { "game_host", _gameHost }, { "game_port", _gamePort },
                { "overlay_token", Accounts.NewOverlayToken() },
            });
        }

        // ---------- game files ----------

        private sealed class FileEntry
        {
            public string Path;
            public long Size;
            public string Sha256;
        }

        // Every file under the folder, read at request time (no cache, so a changed file is seen
        // at once), sorted by path. A file that vanishes while it is read is left out.
        private static List<FileEntry> Scan()
        {
            List<FileEntry> list = new List<FileEntry>();
            foreach (string f in Directory.GetFiles(_root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (SHA256 h = SHA256.Create())
                    {
                        string rel = f.Substring(_root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                        list.Add(new FileEntry { Path = rel, Size = fs.Length, Sha256 = Hex(h.ComputeHash(fs)) });
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            list.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            return list;
        }

        // A short hash over the sorted path + sha list: it changes whenever a file is added,
        // removed, renamed or changed.
        private static string Version(List<FileEntry> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (FileEntry f in list) sb.Append(f.Path).Append('\n').Append(f.Sha256).Append('\n');
            using (SHA256 h = SHA256.Create())
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 12);
        }

        // The full path of a manifest path, or null when it is not a file name inside the folder
        // ("..", an absolute path, a backslash, a bad character).
        private static string Resolve(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.IndexOf('\\') >= 0 || rel.IndexOf('\0') >= 0) return null;
            try
            {
                string full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
                return full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
            }
            catch (Exception) { return null; }
        }

        // One query value, percent-decoded as UTF-8. '+' stays a plus: the launcher escapes with
        // Uri.EscapeDataString, which writes a space as %20.
        private static string QueryValue(string rawUrl, string name)
        {
            int q = rawUrl.IndexOf('?');
            if (q < 0) return null;
            foreach (string part in rawUrl.Substring(q + 1).Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq) == name) return Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return null;
        }

        // Whether the game host and port handed out at login take a TCP connection (1 s per
        // address).
        private static bool GameUp()
        {
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(_gameHost))
                {
                    using (Socket s = new Socket(a.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                    {
                        IAsyncResult r = s.BeginConnect(a, _gamePort, null, null);
                        if (!r.AsyncWaitHandle.WaitOne(1000)) continue;
                        try { s.EndConnect(r); return true; }
                        catch (SocketException) { }
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        // ---------- JSON ----------

        private static Dictionary<string, object> Error(string code)
        {
            return new Dictionary<string, object> { { "error", code } };
        }

        private static void Reply(HttpListenerContext ctx, int status, object body)
        {
            byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        // The request's JSON object, or null when it is missing or not an object.
        private static Dictionary<string, object> Body(HttpListenerContext ctx)
        {
            try
            {
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    return new JavaScriptSerializer().DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        // A string field; anything else (missing, a number, an object) reads as null.
        private static string Field(Dictionary<string, object> d, string key)
        {
            object o;
            return d.TryGetValue(key, out o) ? o as string : null;
        }

        internal static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
