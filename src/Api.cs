using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace AlnoRel
{
    // Where the account and update service is. Program sets it from --service / --cert-pin (or
    // their environment variables), ServerChoice from the TEST address.
    public static class Endpoint
    {
        private static volatile string _url;
        private static volatile string _pin = "";

        // No address is compiled in, so a run names its service with --service,
        // NORTERIO_SERVICE_URL or, in tester mode, test_service in launcher.ini.
        public static string CompiledUrl
        {
            get { return ""; }
        }

        // A null or empty (or blank) url changes nothing, so an unset flag keeps the previous choice. The
        // pin belongs to the url it came with: a new url without one clears the old pin.
        public static void Override(string url, string pin)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            _pin = (pin ?? "").Trim();
            _url = url.Trim();
        }

        public static bool Overridden
        {
            get { return _url != null; }
        }

        public static string Url
        {
            get { return _url ?? CompiledUrl; }
        }

        // Never null: callers read Pin.Length.
        public static string Pin
        {
            get { return _url != null ? _pin : ""; }
        }
    }

    // A refusal by the service: a non-2xx answer carrying {"error": code}.
    public sealed class ApiError : Exception
    {
        public ApiError(string code) : base("service refused: " + code) { Code = code; }
        public string Code { get; }
    }

    public sealed class ServiceStatus
    {
        public string Version;
        public bool GameUp;
        public bool RegisterAllowed;
    }

    public sealed class LoginResult
    {
        public string Username;
        public long Ticket;
        public string GameHost;
        public int GamePort;
        public string OverlayToken;
    }

    public sealed class Manifest
    {
        public string Version;
        public List<ManifestFile> Files;
    }

    public sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    public static class Api
    {
        private const int TimeoutMs = 15000;
        private const int FileReadTimeoutMs = 60000;

        public static ServiceStatus Status()
        {
            Dictionary<string, object> d = Call("GET", "/api/status", null);
            return new ServiceStatus { Version = Str(d, "version"), GameUp = Bool(d, "game_up"), RegisterAllowed = Bool(d, "register") };
        }

        public static Manifest GetManifest()
        {
            Dictionary<string, object> d = Call("GET", "/api/manifest", null);
            object files;
            if (!d.TryGetValue("files", out files) || !(files is object[])) throw new LauncherError("err_bad_reply", "manifest without files");
            Manifest m = new Manifest { Version = Str(d, "version"), Files = new List<ManifestFile>() };
            foreach (object o in (object[])files)
            {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                if (f == null || Str(f, "path") == null || Str(f, "sha256") == null) throw new LauncherError("err_bad_reply", "manifest entry");
                // The hash is lowercased here so that it compares directly with Updater.HashFile.
                m.Files.Add(new ManifestFile { Path = Str(f, "path"), Size = Long(f, "size"), Sha256 = Str(f, "sha256").ToLowerInvariant() });
            }
            return m;
        }

        // The response stream of one file; the caller disposes it (which also closes the
        // response). A non-2xx answer throws like every other call.
        public static Stream OpenFile(string manifestPath)
        {
            HttpWebRequest req = NewRequest("GET", "/api/file?path=" + Uri.EscapeDataString(manifestPath ?? ""));
            req.ReadWriteTimeout = FileReadTimeoutMs;
            HttpWebResponse resp = Send(req, null);
            return resp.GetResponseStream();
        }

        public static string Register(string user, string pw)
        {
            Dictionary<string, object> d = Call("POST", "/api/register", new Dictionary<string, object>
            {
                { "username", user }, { "password", pw }, { "mid", Machine.Mid }, { "iid", Machine.InstallId },
            });
            string created = Str(d, "username");
            if (created == null) throw new LauncherError("err_bad_reply", "register without username");
            return created;
        }

        public static LoginResult Login(string user, string pw)
        {
            // Runs on a worker thread: the shared settings are read only under their lock, the
            // same lock the UI handlers take. No settings loaded yet means the default, eng.
            string gl = null;
            Settings st = Settings.Active;
            if (st != null) lock (st) { gl = st.GameLanguage; }
            Dictionary<string, object> d = Call("POST", "/api/login", new Dictionary<string, object>
            {
                { "username", user }, { "password", pw }, { "mid", Machine.Mid }, { "iid", Machine.InstallId },
                { "lang", ServerLangOf(gl) },
            });
            // The fields are not judged here: GameLauncher.BuildStartInfo checks every one before
            // it goes onto a command line.
            return new LoginResult
            {
                Username = Str(d, "username"),
                Ticket = Long(d, "ticket"),
                GameHost = Str(d, "game_host"),
                GamePort = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Long(d, "game_port"))),
                OverlayToken = Str(d, "overlay_token"),
            };
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // The game server knows two languages: kor, and eng for everything else.
        public static string ServerLangOf(string code)
        {
            return string.Equals(code, "kor", StringComparison.OrdinalIgnoreCase) ? "kor" : "eng";
        }

        // ---------- HTTP ----------

        private static JavaScriptSerializer Json()
        {
            // The default limit (2M characters) is too small for the manifest of a full game.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static Dictionary<string, object> Call(string method, string path, Dictionary<string, object> body)
        {
            HttpWebRequest req = NewRequest(method, path);
            byte[] data = body == null ? null : Encoding.UTF8.GetBytes(Json().Serialize(body));
            using (HttpWebResponse resp = Send(req, data))
            {
                Dictionary<string, object> d = Parse(ReadAll(resp));
                if (d == null) throw new LauncherError("err_bad_reply", method + " " + path);
                return d;
            }
        }

        private static HttpWebRequest NewRequest(string method, string path)
        {
            string url = Endpoint.Url;
            string pin = Endpoint.Pin;
            // No address is compiled in: a run that names no service cannot reach one.
            if (url.Length == 0) throw new LauncherError("err_no_service");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + path);
            req.Method = method;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.Accept = "application/json";
            // A redirect could leave the pinned server or https; the service never sends one, so
            // a 3xx is an error like any other non-2xx answer.
            req.AllowAutoRedirect = false;
            // With a pin only that exact certificate is accepted, whatever the certificate chain
            // says (a pinned service may use a self-signed certificate). Without a pin the normal
            // validation applies.
            if (pin.Length > 0 && req.RequestUri.Scheme == Uri.UriSchemeHttps)
                req.ServerCertificateValidationCallback = (sender, cert, chain, errors) => CertMatches(cert, pin);
            return req;
        }

        private static bool CertMatches(X509Certificate cert, string pin)
        {
            if (cert == null) return false;
            using (SHA256 h = SHA256.Create())
                return string.Equals(Hex(h.ComputeHash(cert.GetRawCertData())), pin, StringComparison.OrdinalIgnoreCase);
        }

        // Sends the request and returns a 2xx response. A non-2xx answer with {"error": code}
        // becomes ApiError; without one it stays a WebException. Network failures are not caught.
        private static HttpWebResponse Send(HttpWebRequest req, byte[] data)
        {
            HttpWebResponse resp;
            try
            {
                if (data != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response is HttpWebResponse)
            {
                using (HttpWebResponse bad = (HttpWebResponse)ex.Response) ThrowRefusal(bad);
                throw;
            }
            int code = (int)resp.StatusCode;
            if (code >= 200 && code <= 299) return resp;
            // 1xx/3xx answers arrive here because redirects are not followed.
            using (resp)
            {
                WebException we = new WebException("HTTP " + code + " from the service", WebExceptionStatus.ProtocolError);
                ThrowRefusal(resp);
                throw we;
            }
        }

        private static void ThrowRefusal(HttpWebResponse resp)
        {
            string text;
            try { text = ReadAll(resp); }
            catch (Exception) { return; }
            Dictionary<string, object> d = Parse(text);
            string code = d == null ? null : Str(d, "error");
            if (!string.IsNullOrEmpty(code)) throw new ApiError(code);
        }

        private static string ReadAll(HttpWebResponse resp)
        {
            using (Stream s = resp.GetResponseStream())
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        // A JSON object, or null for anything else (not JSON, an array, a bare value).
        private static Dictionary<string, object> Parse(string text)
        {
            try { return Json().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null || o is Dictionary<string, object> || o is object[]) return null;
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object o;
            return d.TryGetValue(key, out o) && o is bool && (bool)o;
        }

        // A missing or non-numeric value reads as 0, which the callers' checks reject.
        private static long Long(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null || o is bool || o is string) return 0;
            try { return Convert.ToInt64(o, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }
    }
}
