/*
 * Starts the game client from a login reply. BuildStartInfo validates the reply, builds the
 * command line and, only when both the overlay token and URL pass their checks, sets the overlay
 * environment variables. PrepareClientExe picks the binary, which may be a hash-verified copy
 * under the renamed name. StartClient runs it, and on failure DecideStartFailure chooses to retry
 * with the original client, show antivirus help, or rethrow. A retry sets NoRename in the active
 * settings and saves it. Log appends timestamped lines to a file in the game folder and swallows
 * its own errors.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AlnoRel
{
    public static class GameLauncher
    {
        public const string LogName = "launcher_log.txt";

        public static string ClientPath
        {
            get { return Path.Combine(Settings.GameFolder, Settings.ClientExeName); }
        }

        public static string RenamedClientPath
        {
            get { return Path.Combine(Settings.GameFolder, Settings.RenamedClientExeName); }
        }

        // Which client binary to run. When renaming is enabled, copy the game to Warcry.exe and run
        // that. When disabled, delete any leftover Warcry.exe and run ClientV1.bin. Any failure
        // falls back to ClientV1.bin.
        public static string PrepareClientExe()
        {
            string src = ClientPath;
            string dst = RenamedClientPath;
            bool rename;
            {
                Settings st = Settings.Active;
                // The flags are read under the settings object's lock, the same lock StartClient
                // takes when it sets NoRename. NoRename overrides RenameClient, and no active
                // settings means no renaming.
                if (st != null) lock (st) { rename = st.RenameClient && !st.NoRename; }
                else rename = false;
            }
            if (!rename)
            {
                // The read-only attribute is cleared first because File.Delete throws on read-only
                // files. A failed delete is ignored, since the original path is returned either
                // way.
                try { if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); } }
                catch (Exception) { }
                return src;
            }
            try
            {
                // An existing copy with identical content is reused without copying again.
                if (File.Exists(dst) && SameBytes(src, dst)) return dst;
                // The copy goes to a temporary name and is hash-checked before it replaces dst, so
                // dst is never left holding a partial copy.
                string tmp = dst + ".tmp";
                File.Copy(src, tmp, true);
                if (!SameBytes(src, tmp)) { File.Delete(tmp); return src; }
                if (File.Exists(dst)) { File.SetAttributes(dst, FileAttributes.Normal); File.Delete(dst); }
                File.Move(tmp, dst);
                // A final check after the move. Any mismatch, or any exception on the way, falls
                // back to src.
                return SameBytes(src, dst) ? dst : src;
            }
            catch (Exception) { try { if (File.Exists(dst + ".tmp")) File.Delete(dst + ".tmp"); } catch (Exception) { } return src; }
        }
        public enum StartFailAction { Rethrow, RetryOriginal, ShowAvHelp }

        public static bool IsAvBlock(Exception e)
        {
            Win32Exception w = e as Win32Exception;
            if (w == null) return false;
            // Only these two native codes count as an antivirus block, and exceptions that are not
            // Win32Exception never do.
            return w.NativeErrorCode == 225 || w.NativeErrorCode == 226;
        }

        static bool IsAccessDenied(Exception e)
        {
            if (e is UnauthorizedAccessException) return true;
            Win32Exception w = e as Win32Exception;
            return w != null && w.NativeErrorCode == 5;
        }

        // What to do when starting the client fails. A virus block or access denial on a file other
        // than the original client is answered by running the original client instead. A virus
        // block on the original file itself shows the antivirus help; anything else is rethrown.
        public static StartFailAction DecideStartFailure(Exception e, string attempted, string original)
        {
            // Full paths are compared case-insensitively, so a relative and an absolute spelling
            // of the original client count as the same file. Example: an access denial on the
            // renamed copy gives RetryOriginal, while the same denial on the original gives
            // Rethrow.
            bool diff = !string.Equals(Path.GetFullPath(attempted), Path.GetFullPath(original), StringComparison.OrdinalIgnoreCase);
            if (diff && (IsAvBlock(e) || IsAccessDenied(e))) return StartFailAction.RetryOriginal;
            return (!diff && IsAvBlock(e)) ? StartFailAction.ShowAvHelp : StartFailAction.Rethrow;
        }

        public static int ErrorCode(Exception e)
        {
            Win32Exception w = e as Win32Exception;
            // Other exceptions report their HRESULT, so the logged code is always a number.
            return w != null ? w.NativeErrorCode : Marshal.GetHRForException(e);
        }

        public static void Log(string s)
        {
            try
            {
                string p = Path.Combine(Settings.GameFolder, LogName);
                // Once the log passes 256 KiB (262144 bytes) it is deleted and started over, which
                // keeps the file from growing much past that size.
                if (File.Exists(p) && new FileInfo(p).Length > 256 * 1024) File.Delete(p);
                // Written as UTF-8 without a byte-order mark. Any I/O error is swallowed so that
                // logging never throws to the caller.
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        public static Process StartClient(ProcessStartInfo psi)
        {
            try { return Process.Start(psi); }
            catch (Exception e)
            {
                string attempted = psi.FileName;
                // The comparison is against ClientPath, so a failure on the renamed copy leads to
                // a retry with the original.
                StartFailAction act = DecideStartFailure(e, attempted, ClientPath);
                Log("client start FAILED file=" + attempted + " code=" + ErrorCode(e) + " (" + e.GetType().Name + ": " + e.Message + ") -> " + act);
                if (act == StartFailAction.Rethrow) throw;
                if (act == StartFailAction.ShowAvHelp) throw new LauncherError("err_av_blocked");
                Settings st = Settings.Active;
                if (st != null)
                {
                    // Saving NoRename makes PrepareClientExe return the original path on later
                    // launches. A failed save is ignored and affects only those later runs.
                    try { lock (st) { st.NoRename = true; st.Save(); } }
                    catch (Exception) { }
                }
                // RetryOriginal is only chosen when attempted differs from ClientPath, so this
                // removes the copy that failed, never the original.
                try { if (File.Exists(attempted)) { File.SetAttributes(attempted, FileAttributes.Normal); File.Delete(attempted); } }
                catch (Exception de) { Log("could not delete " + attempted + ": " + de.Message); }
                // psi is reused, so the arguments, working directory and overlay variables carry
                // over to the retry.
                psi.FileName = ClientPath;
                try
                {
                    Process p = Process.Start(psi);
                    Log("client started from " + ClientPath + " (rename disabled from now on)");
                    return p;
                }
                catch (Exception e2)
                {
                    // Attempted and original are the same path here, so the result can only be
                    // ShowAvHelp or Rethrow.
                    StartFailAction act2 = DecideStartFailure(e2, ClientPath, ClientPath);
                    Log("client start FAILED file=" + ClientPath + " code=" + ErrorCode(e2) + " (" + e2.GetType().Name + ": " + e2.Message + ") -> " + act2);
                    if (act2 == StartFailAction.ShowAvHelp) throw new LauncherError("err_av_blocked");
                    throw;
                }
            }
        }

        static bool SameBytes(string a, string b)
        {
            // The lengths are compared first, so files of different size skip hashing.
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            using (SHA256 h = SHA256.Create())
            {
                byte[] ha;
                // These sharing flags let the hash read a file that another handle has open for
                // writing or deleting.
                using (FileStream fa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) ha = h.ComputeHash(fa);
                byte[] hb;
                using (FileStream fb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) hb = h.ComputeHash(fb);
                for (int i = 0; i < ha.Length; i++) if (ha[i] != hb[i]) return false;
                return true;
            }
        }

        public static ProcessStartInfo BuildStartInfo(LoginResult r)
        {
            // Any invalid field rejects the whole reply, so the client never starts with a
            // malformed command line.
            if (!Settings.IsValidHost(r.GameHost) || r.GamePort < 1 || r.GamePort > 65535
                || !Settings.IsValidUsername(r.Username) || r.Ticket < 1)
                throw new LauncherError("err_bad_reply");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = ClientPath;
            psi.Arguments = string.Format("{0} {1} Ferentus {2} {3}", r.GameHost, r.GamePort, r.Username, r.Ticket);
            psi.WorkingDirectory = Settings.GameFolder;
            // UseShellExecute must be false for EnvironmentVariables to reach the child process.
            psi.UseShellExecute = false;
            // Overlay variables inherited from the launcher's own environment are cleared, so the
            // client sees only values set below, or none.
            psi.EnvironmentVariables.Remove(EnvToken);
            psi.EnvironmentVariables.Remove(EnvUrl);
            psi.EnvironmentVariables.Remove(EnvPin);
            string url = Endpoint.Url;
            if (IsValidOverlayToken(r.OverlayToken) && OverlayUrlOk(url))
            {
                psi.EnvironmentVariables[EnvToken] = r.OverlayToken;
                psi.EnvironmentVariables[EnvUrl] = url;
                // A null pin is passed on as an empty string.
                psi.EnvironmentVariables[EnvPin] = Endpoint.Pin ?? "";
            }
            return psi;
        }

        public const string EnvToken = "NORTERIO_OVL_TOKEN";
        public const string EnvUrl = "NORTERIO_OVL_URL";
        public const string EnvPin = "NORTERIO_OVL_PIN";

        public static bool IsValidOverlayToken(string t)
        {
            // Example: a 32-character hex string passes, while 31 characters, or any string
            // containing '+', fails.
            if (t == null || t.Length != 32) return false;
            foreach (char c in t)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return false;
            }
            return true;
        }

        public static bool OverlayUrlOk(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            // HTTPS is accepted for any host. Plain HTTP is accepted only when the host is
            // loopback, such as localhost.
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
        }
    }
}
