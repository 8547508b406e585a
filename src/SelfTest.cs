/*
 * Runs the launcher's built-in verification against a test game folder and prints each assertion
 * as a PASS or FAIL line on the console. Run drives the live sequence: compiled endpoint, manifest
 * path checks, service status and manifest, update sync, register and login, client start info and
 * on-disk settings, then the local U-key checks. RunJournalOnly runs only the local parts: U key,
 * display, language and data pack, and the start-failure fallback. Every assertion goes through
 * Check, which bumps the shared static counters, while Code turns an action's exception into a
 * comparable string. Both entry points return 2 when refused, 0 when nothing failed and 1
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlnoRel
{
    // A verification the launcher runs against a TEST folder: endpoint decoding, path-traversal
    // refusal, manifest + update into an EMPTY test folder, register/login, and the complete
    // client command-line construction. Refuses when the game folder is the launcher folder
    // itself (no --game-dir).
    internal static class SelfTest
    {
        /// <summary>
        /// Running totals shared by every check and by both entry points; nothing in this class
        /// resets them, so the printed result covers every check run so far in the process.
        /// </summary>
        private static int _pass;
        private static int _fail;

        /// <summary>
        /// Records one assertion: a true ok bumps _pass and anything else bumps _fail, and the
        /// optional detail is appended after " -- " only when it is non-empty.
        /// </summary>
        private static void Check(string name, bool ok, string detail = null)
        {
            if (ok) _pass++; else _fail++;
            Console.WriteLine((ok ? "  [PASS] " : "  [FAIL] ") + name + (string.IsNullOrEmpty(detail) ? "" : "  -- " + detail));
        }

        /// <summary>
        /// Runs an action and reduces its outcome to one string so checks can compare error
        /// identifiers: "(no error)" on success, the Code of an ApiError, the Key of a
        /// LauncherError, or else the exception type name and message for anything else.
        /// </summary>
        private static string Code(Action a)
        {
            try { a(); return "(no error)"; }
            catch (ApiError e) { return e.Code; }
            catch (LauncherError e) { return e.Key; }
            catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
        }

        /// <summary>
        /// Entry point for the full run. It refuses before touching anything when the game folder
        /// resolves to the folder holding the launcher executable, because RunAll downloads the
        /// whole manifest into the game folder. Any exception escaping RunAll counts as one failure
        /// and skips the remaining steps, but the summary is still printed.
        /// </summary>
        public static int Run()
        {
            Console.WriteLine();
            Console.WriteLine("Warcry launcher self-test");
            string self = Updater.SelfPath;
            // Both sides are trimmed of trailing backslashes and compared case-insensitively, so
            // "C:\Game\" and "c:\game" count as the same folder.
            string here = Path.GetFullPath(Settings.GameFolder).TrimEnd('\\');
            if (string.Equals(here, Path.GetDirectoryName(self).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("REFUSED: pass --game-dir <empty TEST folder> (the self-test downloads into it).");
                return 2;
            }

            try
            {
                RunAll(self);
            }
            catch (Exception ex)
            {
                _fail++;
                Console.WriteLine("  [FAIL] unexpected exception: " + ex);
            }

            Console.WriteLine();
            Console.WriteLine(string.Format("RESULT: {0} passed, {1} failed", _pass, _fail));
            // Exit code 0 only when no check failed and 1 otherwise; the refusal above returns 2.
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Executes the live steps in a fixed order, and later steps reuse earlier results. The
        /// manifest from step 3 feeds every sync in step 4, the login from step 5 feeds steps 6 and
        /// 7, and the generated user name is saved in step 7, so reordering means moving those
        /// values too. The service must be reachable, and a throw anywhere ends the sequence at
        /// that point.
        /// </summary>
        private static void RunAll(string self)
        {
            Directory.CreateDirectory(Settings.GameFolder);
            Console.WriteLine("  game dir : " + Settings.GameFolder);
            // Only the URL scheme and whether a pin is set are printed; neither the host nor the
            // pin value reaches the console.
            Console.WriteLine("  endpoint : " + (Endpoint.Overridden ? "command-line/env override" : "compiled-in")
                + ", scheme " + Endpoint.Url.Split(':')[0] + ", pin " + (Endpoint.Pin.Length > 0 ? "yes" : "no"));
            Console.WriteLine();

            Console.WriteLine("1) Compiled-in endpoint");
            string url = Endpoint.CompiledUrl;
            Check("compiled URL decodes to http(s)://...", url.StartsWith("http://") || url.StartsWith("https://"), url.Length + " chars");
            // Reads the launcher's own executable and searches it for the host as ASCII and as
            // UTF-16LE bytes, and for the full URL as UTF-16LE; any hit means the endpoint appears
            // literally in the binary.
            byte[] selfBytes = File.ReadAllBytes(self);
            string host = new Uri(url).Host;
            Check("service host is not stored in plain text in " + Path.GetFileName(self) + " (ASCII / UTF-16)",
                IndexOf(selfBytes, Encoding.ASCII.GetBytes(host)) < 0 && IndexOf(selfBytes, Encoding.Unicode.GetBytes(host)) < 0
                && IndexOf(selfBytes, Encoding.Unicode.GetBytes(url)) < 0);

            Console.WriteLine();
            Console.WriteLine("2) Manifest path validation (path traversal)");
            // Each entry must make ResolveSafe fail with err_bad_manifest. The list covers
            // parent-directory segments, rooted and drive-qualified paths, a UNC path, backslash
            // separators, empty and "." segments, device names with and without an extension, the
            // launcher's own ini and cache files, partial-download and self-update suffixes, a
            // trailing slash, the empty string and a trailing dot and space.
            string[] bad = { "../evil.dll", "data/../../evil.dll", "/abs.dll", "C:/Windows/evil.dll",
                "C:evil", "\\\\server\\share\\x", "data\\x.tbl", "data//x", "data/./x", "CON", "data/nul.txt",
                "launcher.ini", "launcher.cache", "x.part", "WarcryLauncher.exe.old", "AlnoRel.exe.new", "a/b/", "", "data/x. " };
            foreach (string bad1 in bad)
                Check("rejects '" + bad1 + "'", Code(() => Updater.ResolveSafe(bad1)) == "err_bad_manifest");
            // Accepted names include nested folders, spaces and a non-ASCII file name, and
            // ResolveSafe must return for each without throwing.
            string[] good = { "ClientV1.bin", "data/Language/GameStr.def", "sound/backmusic/rog emperol city.ogg", "textures/Environment/ײ²ֲ±ײ²ֲ¸ײ²ֲ¸ײ²ֲ§-01.bds" };
            foreach (string good1 in good)
                Check("accepts '" + good1 + "'", Code(() => Updater.ResolveSafe(good1)) == "(no error)");

            Console.WriteLine();
            Console.WriteLine("3) Service status + manifest");
            // Status and manifest both come from the live service. The manifest's version must
            // equal the status version, and its file count and summed sizes are printed as detail.
            ServiceStatus status = Api.Status();
            Check("GET /api/status", status != null && status.Version != null, "version=" + status.Version + " game_up=" + status.GameUp + " register=" + status.RegisterAllowed);
            Manifest manifest = Api.GetManifest();
            long totalBytes = 0;
            foreach (ManifestFile mf1 in manifest.Files) totalBytes += mf1.Size;
            Check("GET /api/manifest", manifest.Files.Count > 0 && manifest.Version == status.Version, manifest.Files.Count + " files, " + totalBytes + " bytes, version " + manifest.Version);

            Console.WriteLine();
            Console.WriteLine("4) Update into the empty test folder");
            // On the empty test folder the first sync must download every manifest file and must
            // not leave a restart pending.
            SyncResult first = Updater.Sync(manifest, false, null, new string[0]);
            Check("first sync downloads every file", first.Downloaded == manifest.Files.Count && !first.RestartPending, first.Downloaded + " downloaded, " + first.BytesDownloaded + " bytes");
            // Re-hashes each downloaded file through ResolveSafe and HashFile, so this check does
            // not rely on Sync's own verification.
            int hashOk = 0;
            foreach (ManifestFile mf2 in manifest.Files)
                if (Updater.HashFile(Updater.ResolveSafe(mf2.Path)) == mf2.Sha256) hashOk++;
            Check("every file on disk matches its manifest sha256", hashOk == manifest.Files.Count, hashOk + "/" + manifest.Files.Count);

            // A second identical sync must find everything current: Downloaded stays 0, and
            // Checked is reported as detail.
            SyncResult second = Updater.Sync(manifest, false, null, new string[0]);
            Check("second sync downloads nothing", second.Downloaded == 0, second.Checked + " checked");

            // corrupt one (size preserved), then delete another
            ManifestFile corruptMf = null;
            ManifestFile removeMf = null;
            // Picks the first two manifest files larger than 16 bytes; the first gets corrupted
            // and the second deleted. The manifest must hold at least two such files, otherwise
            // the lines below throw and Run records one failure.
            foreach (ManifestFile mf3 in manifest.Files)
                if (mf3.Size > 16)
                {
                    if (corruptMf == null) corruptMf = mf3;
                    else if (removeMf == null) { removeMf = mf3; break; }
                }
            string corruptPath = Updater.ResolveSafe(corruptMf.Path);
            byte[] c1 = File.ReadAllBytes(corruptPath);
            // XORs the middle byte, so the size stays the same and only the content hash differs;
            // in a 100-byte file byte 50 is altered.
            c1[c1.Length / 2] ^= 0x5A;
            File.WriteAllBytes(corruptPath, c1);
            SyncResult fix1 = Updater.Sync(manifest, false, null, new string[0]);
            // Exactly one download is expected, and afterwards the repaired file must hash to its
            // manifest value.
            Check("corrupted file (sha256 mismatch) -> re-downloaded", fix1.Downloaded == 1 && Updater.HashFile(corruptPath) == corruptMf.Sha256, corruptMf.Path);

            File.Delete(Updater.ResolveSafe(removeMf.Path));
            SyncResult fix2 = Updater.Sync(manifest, false, null, new string[0]);
            Check("deleted file -> re-downloaded", fix2.Downloaded == 1 && File.Exists(Updater.ResolveSafe(removeMf.Path)), removeMf.Path);

            // a same-size same-mtime corruption is invisible to the fast check but 'verify' hashes everything
            DateTime touch = File.GetLastWriteTimeUtc(corruptPath);
            c1 = File.ReadAllBytes(corruptPath);
            // This edit alters byte 1, and SetLastWriteTimeUtc then puts back the saved time, so
            // size and write time both match the earlier state. Only the sync called with true as
            // its second argument is expected to re-download the file.
            c1[1] ^= 0x33;
            File.WriteAllBytes(corruptPath, c1);
            File.SetLastWriteTimeUtc(corruptPath, touch);
            SyncResult slow = Updater.Sync(manifest, true, null, new string[0]);
            Check("'Verify files' (full re-hash) catches corruption that kept size + mtime", slow.Downloaded == 1 && Updater.HashFile(corruptPath) == corruptMf.Sha256, null);

            Console.WriteLine();
            Console.WriteLine("5) Register + login via the service");
            // The tick count is masked to 27 bits, at most seven hex digits, so "lt_" plus the
            // digits is at most 10 characters and the 15-character cut below leaves it unchanged.
            string user = "lt" + "_" + (Environment.TickCount & 0x7ffffff).ToString("x");
            if (user.Length > 15) user = user.Substring(0, 15);
            string reg = null;
            // reg is assigned inside the lambda so the name the service returns can be compared
            // with the requested one after Code returns.
            string codeReg = Code(() => reg = Api.Register(user, "selftest-pw-123"));
            Check("register '" + user + "'", codeReg == "(no error)" && reg == user, codeReg);
            // Registering the upper-cased form of the same name must fail as user_exists, so name
            // uniqueness is expected to ignore case.
            Check("duplicate (other case) -> user_exists", Code(() => Api.Register(user.ToUpperInvariant(), "selftest-pw-123")) == "user_exists");
            Check("invalid name -> user_invalid", Code(() => Api.Register("bad name!", "selftest-pw-123")) == "user_invalid");
            // Appending "x" keeps the name valid and unused, which leaves the 5-character password
            // as the only reason for rejection.
            Check("short password -> pw_short", Code(() => Api.Register(user + "x", "12345")) == "pw_short");

            LoginResult login = null;
            // Logs in with the upper-cased name. The reply must carry a positive ticket and the
            // name exactly as registered, so the login is expected to canonicalize case.
            string codeLogin = Code(() => login = Api.Login(user.ToUpperInvariant(), "selftest-pw-123"));
            Check("login (upper-case name) -> ticket", codeLogin == "(no error)" && login != null && login.Ticket > 0 && login.Username == user,
                login == null ? codeLogin : "ticket issued, canonical user " + login.Username);
            // The returned game host must pass Settings.IsValidHost and the port must be positive,
            // because step 6 builds the client arguments from them.
            Check("reply carries game host/port", login != null && Settings.IsValidHost(login.GameHost) && login.GamePort > 0);
            Check("wrong password -> bad_credentials", Code(() => Api.Login(user, "selftest-pw-123x")) == "bad_credentials");
            // An unknown name must produce the same bad_credentials code as a wrong password, so
            // the reply does not reveal whether a name exists.
            Check("unknown user -> bad_credentials (no user oracle)", Code(() => Api.Login("nosuchuser_zz9", "selftest-pw-123")) == "bad_credentials");

            Console.WriteLine();
            Console.WriteLine("6) Client command line (NOT started in self-test)");
            // Step 6 runs only when the login succeeded. BuildStartInfo is only inspected here; no
            // process is started.
            if (login != null)
            {
                ProcessStartInfo si = GameLauncher.BuildStartInfo(login);
                // Arguments are split on single spaces, so a space inside any value would add
                // tokens and break the five-token check.
                string[] toks = si.Arguments.Split(' ');
                Console.WriteLine("  FileName  : " + si.FileName + (File.Exists(si.FileName) ? "   (exists)" : "   (NOT FOUND)"));
                // Host and ticket are masked in the console output; only the port, the fixed third
                // token and the user name are printed.
                Console.WriteLine("  Arguments : <host> " + toks[1] + " " + toks[2] + " " + toks[3] + " <ticket>");
                // Expected layout: host, port, a fixed literal third token, user name and ticket,
                // with each value compared to the login reply as a string.
                Check("exactly 5 tokens: <host> <port> Ferentus <username> <ticket>",
                    toks.Length == 5 && toks[1] == login.GamePort.ToString() && toks[2] == "Ferentus" && toks[3] == login.Username && toks[4] == login.Ticket.ToString());
                Check("UseShellExecute=false, WorkingDirectory = game folder, ClientV1.bin present",
                    !si.UseShellExecute && si.WorkingDirectory == Settings.GameFolder && File.Exists(si.FileName));
                // a malicious service that returns host text with spaces must NOT be able to inject client args
                LoginResult evil = new LoginResult { Username = login.Username, Ticket = login.Ticket, GameHost = "1.2.3.4 -launcher x", GamePort = 29000 };
                Check("a malicious game_host with spaces is refused", Code(() => GameLauncher.BuildStartInfo(evil)) == "err_bad_reply");

                // the overlay token travels ONLY through the child environment
                Console.WriteLine("  overlay token from /api/login: " + (login.OverlayToken != null ? "present (32 chars)" : "none (service/game server without the overlay tables)"));
                // Whether the service URL passes the overlay URL policy decides which outcome the
                // next check expects: all three variables set to token, URL and pin, or no token
                // variable at all.
                bool urlOk = GameLauncher.OverlayUrlOk(Endpoint.Url);
                if (login.OverlayToken != null)
                {
                    Check("overlay token -> child environment NORTERIO_OVL_TOKEN / NORTERIO_OVL_URL / NORTERIO_OVL_PIN (" + (urlOk ? "url ok" : "url refused") + ")",
                        urlOk ? si.EnvironmentVariables["NORTERIO_OVL_TOKEN"] == login.OverlayToken
                                && si.EnvironmentVariables["NORTERIO_OVL_URL"] == Endpoint.Url
                                && si.EnvironmentVariables["NORTERIO_OVL_PIN"] == Endpoint.Pin
                              : si.EnvironmentVariables["NORTERIO_OVL_TOKEN"] == null);
                    // An ordinal search confirms that the token text appears nowhere in Arguments.
                    Check("the token is not on the command line", si.Arguments.IndexOf(login.OverlayToken, StringComparison.Ordinal) < 0);
                }
                // Plants a token variable in the launcher's own environment, then builds start
                // info for a login without a token; the child environment must drop the variable
                // instead of inheriting it. The variable is removed again right after, because a
                // null value deletes it.
                Environment.SetEnvironmentVariable("NORTERIO_OVL_TOKEN", "INHERITED_FROM_LAUNCHER_ENVIRONMENT_x");
                LoginResult noTok = new LoginResult { Username = login.Username, Ticket = login.Ticket, GameHost = login.GameHost, GamePort = login.GamePort };
                ProcessStartInfo si2 = GameLauncher.BuildStartInfo(noTok);
                Check("no token -> no NORTERIO_OVL_* in the child (an inherited value is removed)", si2.EnvironmentVariables["NORTERIO_OVL_TOKEN"] == null && si2.EnvironmentVariables["NORTERIO_OVL_URL"] == null);
                Environment.SetEnvironmentVariable("NORTERIO_OVL_TOKEN", null);
                // A token containing a space is malformed and must be left out of the child
                // environment.
                LoginResult badTok = new LoginResult { Username = login.Username, Ticket = login.Ticket, GameHost = login.GameHost, GamePort = login.GamePort, OverlayToken = "a b" };
                Check("malformed token -> not passed", GameLauncher.BuildStartInfo(badTok).EnvironmentVariables["NORTERIO_OVL_TOKEN"] == null);
                // Policy cases: https to a public host passes and http passes only for the
                // loopback address, which formats as 127.0.0.1. Plain http to a public host,
                // another scheme and the empty string must all fail.
                Check("overlay URL policy: https ok, http only to loopback",
                    GameLauncher.OverlayUrlOk("https://warcry.example.net:29100")
                    && GameLauncher.OverlayUrlOk("http://" + IPAddress.Loopback + ":29199")
                    && !GameLauncher.OverlayUrlOk("http://warcry.example.net:29100")
                    && !GameLauncher.OverlayUrlOk("ftp://" + IPAddress.Loopback) && !GameLauncher.OverlayUrlOk(""));
            }

            Console.WriteLine();
            Console.WriteLine("7) Nothing about the server stored on disk");
            // Saves settings with the test user name, so launcher.ini exists and has real content
            // before it is searched.
            var s = Settings.Load();
            s.LastUsername = user;
            s.Save();
            string ini = File.ReadAllText(Settings.IniPath);
            string cache = File.Exists(Path.Combine(Settings.GameFolder, "launcher.cache")) ? File.ReadAllText(Path.Combine(Settings.GameFolder, "launcher.cache")) : "";
            // Without a login the game-host needle is a NUL character and not an empty string,
            // because IndexOf with an empty string returns 0 and would make both checks fail.
            string gh = login != null ? login.GameHost : "\0";
            Check("launcher.ini has no service URL / host / game host", ini.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0 && ini.IndexOf(Endpoint.Url, StringComparison.OrdinalIgnoreCase) < 0 && ini.IndexOf(gh, StringComparison.OrdinalIgnoreCase) < 0);
            Check("launcher.cache has no host", cache.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0 && cache.IndexOf(gh, StringComparison.OrdinalIgnoreCase) < 0);
            // The freshly saved ini must contain u_journal=1 even though this run never set it.
            Check("launcher.ini has u_journal=1 by default", ini.Contains("u_journal=1"));
            JournalChecks();
        }

        // Only the local checks (U key, display, language, AV fallback); no service needed.
        public static int RunJournalOnly()
        {
            Console.WriteLine();
            Console.WriteLine("Warcry launcher journal-hotkey test");
            // Refuses when the folder holds a server executable, when its path contains a specific
            // marker folder name, or when it is the launcher's own folder, because these checks
            // delete and rewrite user\, the proxy ini and the language files.
            if (File.Exists(Path.Combine(Settings.GameFolder, "ferentus_server.exe"))
                || Settings.GameFolder.IndexOf("NORTERIO_V3TEST", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(Path.GetFullPath(Settings.GameFolder).TrimEnd('\\'), Path.GetDirectoryName(Updater.SelfPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("REFUSED: pass --game-dir <TEST folder>");
                return 2;
            }

            // Each part runs inside its own try block, so a part that throws counts one failure
            // and the remaining parts still run, unlike RunAll, where a throw ends the sequence.
            foreach (Action part in new Action[] { JournalChecks, DisplayChecks, LanguageChecks, AvFallbackChecks })
            {
                try
                {
                    part();
                }
                catch (Exception ex)
                {
                    _fail++;
                    Console.WriteLine("  [FAIL] unexpected exception: " + ex);
                }
            }

            Console.WriteLine();
            Console.WriteLine(string.Format("RESULT: {0} passed, {1} failed", _pass, _fail));
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Checks how DecideStartFailure maps a start exception plus the attempted path to an
        /// action, then how PrepareClientExe picks the executable under the rename settings.
        /// </summary>
        private static void AvFallbackChecks()
        {
            Console.WriteLine();
            Console.WriteLine("AV fallback (Win32 225/226)");
            string original = GameLauncher.ClientPath;
            string renamed = GameLauncher.RenamedClientPath;
            // Win32 error codes are wrapped in Win32Exception, the exception type the checks below
            // feed to DecideStartFailure.
            Func<int, Exception> win32 = code => new Win32Exception(code);
            // Decision table for the renamed path: codes 225, 226 and 5 and an
            // UnauthorizedAccessException give RetryOriginal, and code 2 gives Rethrow. For the
            // original path, 225 and 226 give ShowAvHelp and 5 gives Rethrow.
            Check("renamed + 225 -> RetryOriginal", GameLauncher.DecideStartFailure(win32(225), renamed, original) == GameLauncher.StartFailAction.RetryOriginal);
            Check("renamed + 226 -> RetryOriginal", GameLauncher.DecideStartFailure(win32(226), renamed, original) == GameLauncher.StartFailAction.RetryOriginal);
            Check("renamed + access denied (5 / UnauthorizedAccess) -> RetryOriginal",
                GameLauncher.DecideStartFailure(win32(5), renamed, original) == GameLauncher.StartFailAction.RetryOriginal
                && GameLauncher.DecideStartFailure(new UnauthorizedAccessException(), renamed, original) == GameLauncher.StartFailAction.RetryOriginal);
            Check("renamed + other error (2) -> Rethrow", GameLauncher.DecideStartFailure(win32(2), renamed, original) == GameLauncher.StartFailAction.Rethrow);
            // The upper-cased attempted path must still count as the original path, so the path
            // comparison is expected to ignore case.
            Check("ClientV1.bin + 225/226 -> ShowAvHelp",
                GameLauncher.DecideStartFailure(win32(225), original, original) == GameLauncher.StartFailAction.ShowAvHelp
                && GameLauncher.DecideStartFailure(win32(226), original.ToUpperInvariant(), original) == GameLauncher.StartFailAction.ShowAvHelp);
            Check("ClientV1.bin + access denied -> Rethrow", GameLauncher.DecideStartFailure(win32(5), original, original) == GameLauncher.StartFailAction.Rethrow);
            // The English err_av_blocked text must contain the phrase that points the player to
            // the blocked-file history.
            Check("help text exists (en)", Strings.T("err_av_blocked").Contains("Protection history"));

            Directory.CreateDirectory(Settings.GameFolder);
            // A placeholder client is written only when none exists, and the finally block deletes
            // only that placeholder.
            bool hadClient = File.Exists(original);
            if (!hadClient) File.WriteAllBytes(original, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            // Settings.Active is swapped for a fresh Settings so that PrepareClientExe reads the
            // flags set here; the finally block restores the previous instance even if a check
            // throws.
            Settings savedActive = Settings.Active;
            try
            {
                var st = new Settings();
                Settings.Active = st;
                if (File.Exists(renamed)) File.Delete(renamed);
                // A stale renamed file is planted to show that, with renaming off,
                // PrepareClientExe deletes it and returns the original path.
                File.WriteAllBytes(renamed, new byte[] { 0x4D, 0x5A });
                Check("default: rename OFF -> ClientV1.bin + stale Warcry.exe removed",
                    string.Equals(GameLauncher.PrepareClientExe(), original, StringComparison.OrdinalIgnoreCase) && !File.Exists(renamed));
                st.RenameClient = true;
                Check("rename_client=1 -> Warcry.exe", string.Equals(GameLauncher.PrepareClientExe(), renamed, StringComparison.OrdinalIgnoreCase));
                st.Save();
                Check("rename_client=1 persisted + reloaded", Settings.Load().RenameClient);
                // With NoRename and RenameClient both true, the original path is expected, so
                // NoRename takes precedence.
                st.NoRename = true;
                Check("no_rename: PrepareClientExe -> ClientV1.bin", string.Equals(GameLauncher.PrepareClientExe(), original, StringComparison.OrdinalIgnoreCase));
                st.Save();
                Check("no_rename=1 persisted + reloaded", Settings.Load().NoRename);
                // Both flags are turned off and saved, and the last check expects neither key name
                // to appear in the ini at all, not even with a value of 0.
                st.NoRename = false;
                st.Save();
                st.RenameClient = false;
                st.Save();
                Check("no_rename / rename_client absent by default",
                    !Settings.Load().NoRename && !Settings.Load().RenameClient
                    && File.ReadAllText(Settings.IniPath).IndexOf("no_rename", StringComparison.Ordinal) < 0
                    && File.ReadAllText(Settings.IniPath).IndexOf("rename_client", StringComparison.Ordinal) < 0);
            }
            finally
            {
                Settings.Active = savedActive;
                try
                {
                    if (File.Exists(renamed)) File.Delete(renamed);
                    if (!hadClient) File.Delete(original);
                }
                catch { }
            }
        }

        // The U-key fix: synthetic character dats in the test folder's user\, plus a real
        // sample if one exists on this PC.
        private static void JournalChecks()
        {
            Console.WriteLine();
            Console.WriteLine("8) U key: SelectMe U -> F9 revert (user\\*.dat)");
            // The user folder is deleted and recreated, so any character files already in it are
            // lost; that is why both entry points refuse the launcher's own folder.
            string userDir = Path.Combine(Settings.GameFolder, "user");
            if (Directory.Exists(userDir)) Directory.Delete(userDir, true);
            Directory.CreateDirectory(userDir);
            // Code page 28591 (ISO-8859-1) maps each byte 0-255 to the character with the same
            // value, so reading and writing through it keeps every byte exactly, including the
            // non-ASCII ones.
            var l1 = Encoding.GetEncoding(28591);

            // synthetic OptionData.dat with a [Keyboard option] block
            Func<string, string, byte[]> synth = (k28, extra) => l1.GetBytes(
                "[Option version]\n\tver\t=\t$I(2)\n[Chat macro]\n\tCmd:1,1_name\t=\t$S(" + l1.GetString(new byte[] { 0xC7, 0xD1, 0xB1, 0xDB }) + ")\n"
                + "[Keyboard option]\n\tKeyboard1\t=\t$I(1114112)\n\tKeyboard19\t=\t$I(5767168)\n" + extra
                + (k28 == null ? "" : "\tKeyboard28\t=\t$I(" + k28 + ")\n")
                + "\tKeyboard39\t=\t$I(3014656)\n");

            // a real sample, if one exists on this PC (the test works on a copy)
            string real = null;
            // Looks in two fixed local folders for a real character file and takes the first .dat
            // whose text contains Keyboard28; that file is only read and never written.
            foreach (string dir in new[] { @"C:\Users\User\Downloads\NORTERIO_V3TEST\user", @"C:\Users\User\Downloads\NORTERIO OLD1\user" })
                if (Directory.Exists(dir))
                {
                    foreach (string f in Directory.GetFiles(dir, "*.dat"))
                        if (File.ReadAllText(f, l1).Contains("Keyboard28")) { real = f; break; }
                    if (real != null) break;
                }

            // Five synthetic files, one per expected outcome: Reverted, NotU for the existing F9
            // value and for a custom value, F9InUse when another KeyboardN already holds the F9
            // value, and NoEntry when Keyboard28 is absent.
            File.WriteAllBytes(Path.Combine(userDir, "Mig.dat"), synth("1441792", ""));          // SelectMe U
            File.WriteAllBytes(Path.Combine(userDir, "Def.dat"), synth("4390912", ""));          // already F9
            File.WriteAllBytes(Path.Combine(userDir, "Custom.dat"), synth("4390913", ""));       // player's own binding
            File.WriteAllBytes(Path.Combine(userDir, "F9Busy.dat"), synth("1441792", "\tKeyboard5\t=\t$I(4390913)\n")); // F9 already in use
            File.WriteAllBytes(Path.Combine(userDir, "NoK28.dat"), synth(null, ""));              // no K28 line at all

            byte[] realBefore = null;
            if (real != null)
            {
                // The copy has its Keyboard28 F9 value replaced by the U value, so the real layout
                // goes through the revert path. If the real file holds neither value the copy is
                // unchanged, and the later check then expects it untouched.
                string txt = l1.GetString(File.ReadAllBytes(real)).Replace("Keyboard28\t=\t$I(4390912)", "Keyboard28\t=\t$I(1441792)");
                realBefore = l1.GetBytes(txt);
                File.WriteAllBytes(Path.Combine(userDir, "Real.dat"), realBefore);
                Console.WriteLine("  real sample: " + real + " (" + realBefore.Length + " bytes)");
            }
            else Console.WriteLine("  real sample: none found (synthetic files only)");

            byte[] migBefore = File.ReadAllBytes(Path.Combine(userDir, "Mig.dat"));
            // Apply returns one result per file name, and the lookup treats a missing name as
            // Error, so a file that Apply skipped without reporting fails its check.
            Dictionary<string, JournalHotkey.Result> res = JournalHotkey.Apply(Settings.GameFolder);
            Func<string, JournalHotkey.Result> r = name => { JournalHotkey.Result x; return res.TryGetValue(name, out x) ? x : JournalHotkey.Result.Error; };
            byte[] migAfter = File.ReadAllBytes(Path.Combine(userDir, "Mig.dat"));
            string migTxt = l1.GetString(migAfter);
            Check("U -> F9 (reverted)", r("Mig.dat") == JournalHotkey.Result.Reverted && migTxt.Contains("\tKeyboard28\t=\t$I(4390912)\n"), r("Mig.dat").ToString());
            // The expected text is the original with the U value replaced by the F9 value. The
            // four high bytes must survive, and no CR byte (13) may appear, so line endings stay
            // LF.
            Check("only Keyboard28 changed, CP949 bytes + LF kept, no CR", l1.GetString(migBefore).Replace("$I(1441792)", "$I(4390912)") == migTxt && IndexOf(migAfter, new byte[] { 0xC7, 0xD1, 0xB1, 0xDB }) >= 0 && Array.IndexOf(migAfter, (byte)13) < 0);
            // The .bak_ukey copy must equal the file as it was before the revert, and no .tmp file
            // may be left in user\.
            Check(".bak_ukey = original, no .tmp left", File.Exists(Path.Combine(userDir, "Mig.dat.bak_ukey")) && Same(File.ReadAllBytes(Path.Combine(userDir, "Mig.dat.bak_ukey")), migBefore) && Directory.GetFiles(userDir, "*.tmp").Length == 0);

            Check("default F9 untouched, no backup", r("Def.dat") == JournalHotkey.Result.NotU && !File.Exists(Path.Combine(userDir, "Def.dat.bak_ukey")), r("Def.dat").ToString());
            Check("custom binding untouched", r("Custom.dat") == JournalHotkey.Result.NotU && l1.GetString(File.ReadAllBytes(Path.Combine(userDir, "Custom.dat"))).Contains("$I(4390913)"), r("Custom.dat").ToString());
            Check("F9 already used by another KeyboardN -> untouched", r("F9Busy.dat") == JournalHotkey.Result.F9InUse && l1.GetString(File.ReadAllBytes(Path.Combine(userDir, "F9Busy.dat"))).Contains("Keyboard28\t=\t$I(1441792)"), r("F9Busy.dat").ToString());
            Check("no Keyboard28 -> untouched", r("NoK28.dat") == JournalHotkey.Result.NoEntry, r("NoK28.dat").ToString());
            if (real != null)
            {
                byte[] realAfter = File.ReadAllBytes(Path.Combine(userDir, "Real.dat"));
                string realTxt = l1.GetString(realBefore);
                // If the real copy was prepared as U and got reverted, its bytes must equal the
                // copy with only that value swapped, at the same length since both numbers have
                // seven digits; otherwise the file must be unchanged.
                if (realTxt.Contains("Keyboard28\t=\t$I(1441792)") && r("Real.dat") == JournalHotkey.Result.Reverted)
                    Check("real file: byte-exact except the one value (same length)",
                        l1.GetString(realAfter) == realTxt.Replace("Keyboard28\t=\t$I(1441792)", "Keyboard28\t=\t$I(4390912)")
                        && realAfter.Length == realBefore.Length);
                else
                    Check("real file: unchanged (" + r("Real.dat") + ")", Same(realAfter, realBefore));
            }

            // idempotency + backup-once + locked file
            Dictionary<string, JournalHotkey.Result> res2 = JournalHotkey.Apply(Settings.GameFolder);
            // After one Apply every U file already holds F9, so a second run must report no
            // Reverted result.
            Check("idempotent: second run changes nothing", !res2.ContainsValue(JournalHotkey.Result.Reverted));
            // Mig.dat is rewritten as U with different content. After Apply the backup must still
            // match the first original, which shows a backup is written only when none exists.
            File.WriteAllBytes(Path.Combine(userDir, "Mig.dat"), synth("1441792", "\tKeyboard2\t=\t$I(2031616)\n"));
            JournalHotkey.Apply(Settings.GameFolder);
            Check(".bak_ukey written once (not overwritten on later runs)", Same(File.ReadAllBytes(Path.Combine(userDir, "Mig.dat.bak_ukey")), migBefore));

            File.WriteAllBytes(Path.Combine(userDir, "Lock.dat"), synth("1441792", ""));
            File.WriteAllBytes(Path.Combine(userDir, "Mig2.dat"), synth("1441792", ""));
            Dictionary<string, JournalHotkey.Result> res3;
            // Holding Lock.dat open with FileShare.None keeps Apply out of it for the whole call.
            // That file must come back as Error while Mig2.dat is still reverted, and Apply must
            // not throw.
            using (var hold = new FileStream(Path.Combine(userDir, "Lock.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                res3 = JournalHotkey.Apply(Settings.GameFolder);
            JournalHotkey.Result lk, mg2;
            res3.TryGetValue("Lock.dat", out lk); res3.TryGetValue("Mig2.dat", out mg2);
            Check("locked file -> skipped (Error), other files still reverted, no throw", lk == JournalHotkey.Result.Error && mg2 == JournalHotkey.Result.Reverted, lk + "/" + mg2);
            Check("no ClientV1 from the test folder is running", !JournalHotkey.ClientRunningFrom(Settings.GameFolder));
            // A game folder that does not exist must yield an empty result dictionary instead of
            // an exception.
            Check("missing game folder -> no throw", JournalHotkey.Apply(Path.Combine(Settings.GameFolder, "nope")).Count == 0);
        }

        /// <summary>
        /// Drives DisplayMode.Apply against a test d3d9_proxy.ini and user\*.dat files through a
        /// series of Settings changes, comparing exact file text after each step. Most checks
        /// depend on the state earlier steps left, so the steps cannot be reordered freely. It also
        /// round-trips the related settings keys through launcher.ini and exercises the GPU
        /// preference code in a temporary registry key.
        /// </summary>
        private static void DisplayChecks()
        {
            Console.WriteLine();
            Console.WriteLine("9) Full Screen / Window Mode (d3d9_proxy.ini + user\\*.dat Resolution)");
            string game = Settings.GameFolder;
            string userDir = Path.Combine(game, "user");
            string iniPath = Path.Combine(game, "d3d9_proxy.ini");
            var l1 = Encoding.GetEncoding(28591);
            if (Directory.Exists(userDir)) Directory.Delete(userDir, true);
            Directory.CreateDirectory(userDir);
            // Baseline ini with CRLF lines. Many checks compare the whole file against this string
            // with single values replaced.
            string shipped = "; shipped\r\n[d3d9_proxy]\r\nfps_cap=60\r\nscale_mode=0\r\nres_table=1\r\nmute_login_music=0\r\n";
            File.WriteAllText(iniPath, shipped, l1);
            // Each generated .dat has a decoy Resolution under [800*600] before the real one under
            // [Game Option], so the checks can show that only the [Game Option] value is edited.
            Func<string, string> dat = res => "[800*600]\n\tResolution\t=\t$PI(9,9)\n[Game Option]\n\tResolution\t=\t$PI(" + res
                + ")\n\tBit depth\t=\t$I(16)\n[Keyboard option]\n\tKeyboard28\t=\t$I(4390912)\n";
            File.WriteAllText(Path.Combine(userDir, "Def.dat"), dat("1024,768"), l1);
            File.WriteAllText(Path.Combine(userDir, "Own.dat"), dat("1600,900"), l1);
            File.WriteAllText(Path.Combine(userDir, "NoRes.dat"), "[Game Option]\n\tBit depth\t=\t$I(16)\n", l1);
            string defBefore = dat("1024,768");
            Func<string, string> read = name => File.ReadAllText(Path.Combine(userDir, name), l1);
            Func<string> ini = () => File.ReadAllText(iniPath, l1);

            var st = new Settings();
            // A new Settings defaults to full screen, and every Apply here passes a 1920x1080
            // desktop unless stated otherwise.
            Check("default = Full Screen", st.Fullscreen);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("full: ini scale_mode=2, rest kept", ini() == shipped.Replace("scale_mode=0", "scale_mode=2"), ini());
            // The file the launcher changed is recorded in FullscreenChars by its name without
            // extension, and window mode later uses that record to restore only files the launcher
            // changed.
            Check("full: default 1024x768 -> 1920x1080, only [Game Option] value changed", read("Def.dat") == defBefore.Replace("$PI(1024,768)", "$PI(1920,1080)") && st.FullscreenChars.Contains("Def"), read("Def.dat"));
            Check("full: player's own 1600x900 kept", read("Own.dat") == dat("1600,900") && !st.FullscreenChars.Contains("Own"));
            Check("full: no Resolution line -> untouched", read("NoRes.dat") == "[Game Option]\n\tBit depth\t=\t$I(16)\n");
            JournalHotkey.Apply(game);
            Check("U revert leaves F9 + the new resolution alone on the same file", read("Def.dat").Contains("Keyboard28\t=\t$I(4390912)") && read("Def.dat").Contains("$PI(1920,1080)"));
            File.WriteAllText(iniPath, shipped, l1);
            // Switching to window mode sets scale_mode back to 0, returns Def.dat to 1024x768 and
            // removes it from FullscreenChars, while Own.dat keeps the player's value.
            st.Fullscreen = false;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("window: ini scale_mode=0", ini() == shipped);
            Check("window: launcher-set 1920x1080 -> back to 1024x768", read("Def.dat").Contains("\tResolution\t=\t$PI(1024,768)\n") && !st.FullscreenChars.Contains("Def"));
            Check("window: own 1600x900 kept", read("Own.dat").Contains("[Game Option]\n\tResolution\t=\t$PI(1600,900)\n"));
            st.Fullscreen = true;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("full again: re-migrated", read("Def.dat").Contains("$PI(1920,1080)"));
            // WriteRes stands for the player picking 1280x720 after migration. Since that no
            // longer matches the launcher-set value, full-screen Apply keeps it, and window mode
            // forgets the file without restoring it.
            DisplayMode.WriteRes(Path.Combine(userDir, "Def.dat"), 1280, 720);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("full: player's later pick 1280x720 kept", read("Def.dat").Contains("$PI(1280,720)"));
            st.Fullscreen = false;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("window: player's pick kept + forgotten", read("Def.dat").Contains("$PI(1280,720)") && !st.FullscreenChars.Contains("Def"));
            File.WriteAllText(Path.Combine(userDir, "Odd.dat"), dat("1024,768"), l1);
            st.Fullscreen = true;
            // With a 2560x1440 desktop the file's resolution is left alone, but scale_mode is
            // still set to 2.
            DisplayMode.Apply(game, st, 2560, 1440);
            Check("unsupported desktop 2560x1440: resolution left, scale_mode=2", read("Odd.dat") == dat("1024,768") && ini().Contains("scale_mode=2"));
            File.Delete(iniPath);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("missing ini -> created with scale_mode=2", ini().Contains("[d3d9_proxy]") && ini().Contains("scale_mode=2"));
            File.WriteAllText(iniPath, "[d3d9_proxy]\r\nfps_cap=60\r\n", l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            // The expected text shows missing keys inserted directly under the section header,
            // mute_login_music (from the still-false mute flag) before scale_mode, ahead of the
            // existing fps_cap line.
            Check("ini without scale_mode -> inserted", ini() == "[d3d9_proxy]\r\nmute_login_music=0\r\nscale_mode=2\r\nfps_cap=60\r\n", ini());

            // login music
            Check("default = music on", !new Settings().MuteLoginMusic);
            File.WriteAllText(iniPath, shipped, l1);
            st.MuteLoginMusic = true;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("mute: ini mute_login_music=1, only that value (+scale_mode) changed", ini() == shipped.Replace("scale_mode=0", "scale_mode=2").Replace("mute_login_music=0", "mute_login_music=1"), ini());
            File.WriteAllText(iniPath, "[d3d9_proxy]\r\nfps_cap=60\r\n", l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("mute: key inserted into an ini without it", ini().Contains("\r\nmute_login_music=1\r\n") && ini().Contains("fps_cap=60"), ini());
            st.MuteLoginMusic = false;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("unmute: back to mute_login_music=0", ini().Contains("\r\nmute_login_music=0\r\n") && !ini().Contains("mute_login_music=1"), ini());
            // Mute stays on after this block, which is why the later launcher.ini check expects
            // mute_login_music to be saved as on.
            st.MuteLoginMusic = true;

            // DXVK
            Check("default = DXVK off, high-perf GPU off", !new Settings().UseDxvk && !new Settings().HighPerfGpu);
            File.WriteAllText(iniPath, shipped, l1);
            // With UseDxvk off and no real_d3d9 line nothing is added; turning it on inserts the
            // key directly under the header.
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("dxvk off + ini without real_d3d9 -> no key added", !ini().Contains("real_d3d9"), ini());
            st.UseDxvk = true;
            DisplayMode.Apply(game, st, 1920, 1080);
            string dxvkIni = ini();
            Check("dxvk on: real_d3d9=dxvk_d3d9.dll inserted under [d3d9_proxy], rest kept", dxvkIni.Contains("[d3d9_proxy]\r\nreal_d3d9=dxvk_d3d9.dll\r\n") && dxvkIni.Contains("fps_cap=") && dxvkIni.Contains("res_table=1"), dxvkIni);
            // An existing empty real_d3d9= line is filled in place rather than duplicated, and
            // repeating Apply leaves the file identical.
            File.WriteAllText(iniPath, shipped + "real_d3d9=\r\n", l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("dxvk on: shipped empty real_d3d9= -> filled again", ini().EndsWith("\r\nreal_d3d9=dxvk_d3d9.dll\r\n"), ini());
            string dxvkOnce = ini();
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("dxvk on: second apply = no change", ini() == dxvkOnce);
            // Turning UseDxvk off empties the value but keeps the line.
            st.UseDxvk = false;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("dxvk off: real_d3d9 emptied (system d3d9), line kept", ini().EndsWith("\r\nreal_d3d9=\r\n") && !ini().Contains("dxvk"), ini());
            // In an LF-only file with a space before "=", only the text after "=" is replaced. The
            // result reads "real_d3d9 =" followed by the DLL name, and no CR is added.
            File.WriteAllText(iniPath, "[d3d9_proxy]\nreal_d3d9 = old.dll\nfps_cap=60\n", l1);
            st.UseDxvk = true;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("dxvk on: LF ini, spaced key -> value replaced, LF kept", ini().Contains("\nreal_d3d9 =dxvk_d3d9.dll\nfps_cap=60\n") && !ini().Contains("\r"), ini());
            st.UseDxvk = false;

            // graphics options
            Check("default = all graphics options Off", new Settings().GfxAniso == 0 && new Settings().GfxSharpen == 0 && new Settings().GfxMsaa == 0);
            File.WriteAllText(iniPath, shipped, l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            // The all-off text becomes the baseline, so the later expectations do not depend on
            // the mute and scale values that earlier steps left.
            string gfxOff = ini();
            Check("all Off + ini without gfx keys -> nothing added", !gfxOff.Contains("gfx_"), gfxOff);
            st.GfxAniso = 8;
            DisplayMode.Apply(game, st, 1920, 1080);
            string gfxAf = ini();
            // AF on its own must add exactly one line under the header and change nothing else.
            Check("AF 8x only: gfx_aniso=8 added, msaa/sharpen not added, rest byte-identical", gfxAf == gfxOff.Replace("[d3d9_proxy]\r\n", "[d3d9_proxy]\r\ngfx_aniso=8\r\n"), gfxAf);
            st.GfxSharpen = 4;
            st.GfxMsaa = 2;
            DisplayMode.Apply(game, st, 1920, 1080);
            string gfxAll = ini();
            // Sharpen step 4 writes gfx_sharpen=1 plus gfx_sharpen_strength=8, and MSAA 2 writes
            // gfx_msaa=2.
            Check("sharpen 4 + MSAA 2x: gfx_sharpen=1, gfx_sharpen_strength=8, gfx_msaa=2 added",
                gfxAll.Contains("\r\ngfx_sharpen=1\r\n") && gfxAll.Contains("\r\ngfx_sharpen_strength=8\r\n") && gfxAll.Contains("\r\ngfx_msaa=2\r\n") && gfxAll.Contains("\r\ngfx_aniso=8\r\n"), gfxAll);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("second apply = no change", ini() == gfxAll);
            st.GfxAniso = 0;
            st.GfxSharpen = 0;
            st.GfxMsaa = 0;
            DisplayMode.Apply(game, st, 1920, 1080);
            // Turning everything off rewrites the three values to 0 in place and leaves
            // gfx_sharpen_strength as it was.
            Check("all Off again: values -> 0 in place, strength kept, rest identical",
                ini() == gfxAll.Replace("gfx_aniso=8", "gfx_aniso=0").Replace("gfx_sharpen=1", "gfx_sharpen=0").Replace("gfx_msaa=2", "gfx_msaa=0"), ini());
            File.WriteAllText(iniPath, "[d3d9_proxy]\r\nhd_textures=0\r\ngfx_aniso=0\r\ngfx_msaa=0\r\ngfx_sharpen=0\r\ngfx_sharpen_strength=35\r\nlog=1\r\n", l1);
            st.GfxAniso = 16;
            st.GfxSharpen = 1;
            st.GfxMsaa = 4;
            DisplayMode.Apply(game, st, 1920, 1080);
            string gfxShipped = ini();
            // In a file that already has the keys, values are replaced in place and CRLF is kept;
            // sharpen step 1 writes strength 2 over the existing 35.
            Check("shipped zeros -> 16/4/1 in place, sharpen 1 overrides shipped strength 35 -> 2, CRLF kept",
                gfxShipped.Contains("\r\nhd_textures=0\r\ngfx_aniso=16\r\ngfx_msaa=4\r\ngfx_sharpen=1\r\ngfx_sharpen_strength=2\r\nlog=1\r\n"), gfxShipped);
            // Strength for each sharpen step, indexed by step number; the loop never uses index 0.
            // Step 4 gives 8, matching the check above, and step 6 gives 14.
            int[] strength = { 0, 2, 4, 6, 8, 11, 14 };
            bool stepsOk = true;
            for (int step = 1; step <= 6; step++)
            {
                st.GfxSharpen = step;
                DisplayMode.Apply(game, st, 1920, 1080);
                if (!ini().Contains("\r\ngfx_sharpen=1\r\ngfx_sharpen_strength=" + strength[step] + "\r\n")) stepsOk = false;
            }
            Check("sharpen 1..6 -> strength 2/4/6/8/11/14 in place", stepsOk, ini());
            st.GfxSharpen = 0;
            DisplayMode.Apply(game, st, 1920, 1080);
            // With sharpen off, the strength keeps the value from the last step, 14.
            Check("sharpen Off -> gfx_sharpen=0, strength left untouched (14)", ini().Contains("\r\ngfx_sharpen=0\r\ngfx_sharpen_strength=14\r\n"), ini());
            st.GfxAniso = 2;
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("AF 2x -> gfx_aniso=2", ini().Contains("\r\ngfx_aniso=2\r\n"), ini());
            st.GfxAniso = 16;
            st.GfxSharpen = 1;
            // In an LF file with a spaced key, the value is replaced and "gfx_aniso = " is kept,
            // and the missing gfx_msaa=4 line is inserted with LF only.
            File.WriteAllText(iniPath, "[d3d9_proxy]\ngfx_aniso = 2\nfps_cap=60\n", l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            string lfIni = ini();
            Check("LF ini, spaced key -> value replaced, LF kept", lfIni.Contains("\ngfx_aniso = 16\nfps_cap=60\n") && lfIni.Contains("\ngfx_msaa=4\n") && !lfIni.Contains("\r"), lfIni);
            File.WriteAllText(iniPath, shipped, l1);
            // Saving with AF 16, sharpen step 1 and MSAA 4 must round-trip through launcher.ini.
            st.Save();
            Settings loaded = Settings.Load();
            Check("launcher.ini keeps gfx_aniso=16 / sharpen step 1 / gfx_msaa=4", loaded.GfxAniso == 16 && loaded.GfxSharpen == 1 && loaded.GfxMsaa == 4, File.ReadAllText(Settings.IniPath));
            st.GfxAniso = 2;
            st.Save();
            Check("launcher.ini keeps gfx_aniso=2", Settings.Load().GfxAniso == 2);
            st.GfxAniso = 0;
            st.GfxSharpen = 0;
            st.GfxMsaa = 0;
            st.Save();

            // launcher.ini migration of older keys
            Func<string, Settings> loadIni = body =>
            {
                // Replaces launcher.ini wholesale with the given body, which has no section
                // header, and loads it, discarding whatever the test saved before.
                File.WriteAllText(Settings.IniPath, body);
                return Settings.Load();
            };
            // The older on/off gfx_sharpen=1 maps to step 4, and gfx_sharpen_level n maps to step
            // 2n, so level 3 becomes step 6.
            Check("migration: on/off gfx_sharpen=1 -> step 4, =0 -> Off", loadIni("gfx_sharpen=1\r\n").GfxSharpen == 4 && loadIni("gfx_sharpen=0\r\n").GfxSharpen == 0);
            Check("migration: gfx_sharpen_level 0/1/2/3 -> step 0/2/4/6",
                loadIni("gfx_sharpen_level=0\r\n").GfxSharpen == 0 && loadIni("gfx_sharpen_level=1\r\n").GfxSharpen == 2
                && loadIni("gfx_sharpen_level=2\r\n").GfxSharpen == 4 && loadIni("gfx_sharpen_level=3\r\n").GfxSharpen == 6);
            // gfx_sharpen_step wins over gfx_sharpen_level, which wins over gfx_sharpen, whichever
            // line comes first.
            Check("precedence: step > level > on/off, any line order",
                loadIni("gfx_sharpen_step=5\r\ngfx_sharpen_level=1\r\ngfx_sharpen=1\r\n").GfxSharpen == 5
                && loadIni("gfx_sharpen=1\r\ngfx_sharpen_level=1\r\n").GfxSharpen == 2
                && loadIni("gfx_sharpen_level=3\r\ngfx_sharpen_step=1\r\n").GfxSharpen == 1);
            // gfx_lod_bias maps 0 to level 0, -5 to 4 and -10 to 5, and gfx_lod_level overrides it
            // in either line order.
            Check("migration: gfx_lod_bias 0/-5/-10 -> level 0/4/5",
                loadIni("gfx_lod_bias=0\r\n").GfxLod == 0 && loadIni("gfx_lod_bias=-5\r\n").GfxLod == 4 && loadIni("gfx_lod_bias=-10\r\n").GfxLod == 5);
            Check("precedence: gfx_lod_level wins over gfx_lod_bias",
                loadIni("gfx_lod_level=2\r\ngfx_lod_bias=-10\r\n").GfxLod == 2 && loadIni("gfx_lod_bias=-10\r\ngfx_lod_level=1\r\n").GfxLod == 1);
            Settings migrated = loadIni("gfx_sharpen_level=2\r\ngfx_lod_bias=-10\r\n");
            migrated.Save();
            string savedIni = File.ReadAllText(Settings.IniPath);
            // The multiline regex matches an old key only at the start of a line and directly
            // followed by "=", so gfx_sharpen_step=4 does not match the gfx_sharpen alternative.
            Check("migrated ini saves gfx_sharpen_step=4 + gfx_lod_level=5, no old keys",
                savedIni.Contains("gfx_sharpen_step=4") && savedIni.Contains("gfx_lod_level=5") && !Regex.IsMatch(savedIni, "(?m)^(gfx_sharpen|gfx_sharpen_level|gfx_lod_bias)="), savedIni);
            // Re-saves the test's own settings over the migration bodies written above.
            st.Save();
            loaded = Settings.Load();

            // LOD bias
            Check("default LOD = Off (0)", new Settings().GfxLod == 0);
            File.WriteAllText(iniPath, shipped, l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            string lodOff = ini();
            Check("LOD Off + ini without key -> nothing added", !lodOff.Contains("gfx_lod_bias"), lodOff);
            st.GfxLod = 5;
            DisplayMode.Apply(game, st, 1920, 1080);
            string lod5 = ini();
            // LOD level 5 inserts gfx_lod_bias=-8 under the header and changes nothing else.
            Check("LOD 5: gfx_lod_bias=-8 added, rest byte-identical", lod5 == lodOff.Replace("[d3d9_proxy]\r\n", "[d3d9_proxy]\r\ngfx_lod_bias=-8\r\n"), lod5);
            // Bias for each LOD level. The loop walks levels 4 down to 0 and compares with the
            // level-5 text where -8 is replaced; level 4 expects -5, so a leftover "-8" or a
            // second line fails. At level 0 the line stays with value 0.
            int[] bias = { 0, -1, -2, -3, -5, -8 };
            bool lodOk = true;
            for (int level = 4; level >= 0; level--)
            {
                st.GfxLod = level;
                DisplayMode.Apply(game, st, 1920, 1080);
                if (ini() != lod5.Replace("gfx_lod_bias=-8", "gfx_lod_bias=" + bias[level])) lodOk = false;
            }
            Check("LOD 4..0 -> -5/-3/-2/-1/0 in place (negative value replaced, no duplicate)", lodOk, ini());
            st.GfxLod = 3;
            st.Save();
            Check("launcher.ini keeps gfx_lod_level=3", Settings.Load().GfxLod == 3);
            st.GfxLod = 0;
            st.Save();
            File.WriteAllText(iniPath, shipped, l1);
            loaded = Settings.Load();
            Check("launcher.ini all Off survives reload", loaded.GfxAniso == 0 && loaded.GfxSharpen == 0 && loaded.GfxMsaa == 0);

            // loot key
            Check("loot key default = V", new Settings().LootKey == "V");
            File.WriteAllText(iniPath, shipped, l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("loot key default V + ini without the key -> nothing added", !ini().Contains("v_loot_key"), ini());
            st.LootKey = "B";
            DisplayMode.Apply(game, st, 1920, 1080);
            string lootIni = ini();
            Check("loot key B: v_loot_key=B, rest kept", lootIni.Contains("\r\nv_loot_key=B\r\n") && !lootIni.Contains("v_loot_key=V") && lootIni.Contains("res_table=1") && lootIni.Contains("fps_cap="), lootIni);
            // A restored ini that carries v_loot_key=V is set back to B in place, and a second
            // Apply changes nothing.
            File.WriteAllText(iniPath, shipped + "v_loot_key=V\r\n", l1);
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("loot key B: shipped ini restore -> B again", ini().EndsWith("\r\nv_loot_key=B\r\n"), ini());
            string lootOnce = ini();
            DisplayMode.Apply(game, st, 1920, 1080);
            Check("loot key: second apply = no change", ini() == lootOnce);
            bool reservedOk = true;
            // IsReserved must return true for every entry: game keys in upper or lower case, named
            // keys, function keys, a backtick, the empty string and an unknown name.
            foreach (string key in new[] { "W", "a", "S", "D", "Q", "E", "N", "U", "I", "K", "M", "R", "F", "T", "Y", "G", "C", "P", "Space", "Tab", "Enter", "Esc", "Delete", "End", "Up", "Down", "Left", "Right", "F1", "F5", "F10", "F12", "`", "", "Banana" })
                if (!LootKey.IsReserved(key))
                {
                    reservedOk = false;
                    Console.WriteLine("    not refused: '" + key + "'");
                }
            Check("loot key: reserved / unknown keys refused", reservedOk);
            bool choicesOk = true;
            foreach (string choice in LootKey.Choices)
                if (LootKey.Validate(choice) != choice)
                {
                    choicesOk = false;
                    Console.WriteLine("    choice refused: " + choice);
                }
            // Validate must return every dropdown choice unchanged and must normalize input,
            // turning " b " into B and "pageup" into PageUp.
            Check("loot key: every dropdown choice valid", choicesOk && LootKey.Validate(" b ") == "B" && LootKey.Validate("pageup") == "PageUp");
            st.LootKey = "Q";
            DisplayMode.Apply(game, st, 1920, 1080);
            // A reserved key in Settings makes Apply write the default V instead.
            Check("loot key Q (reserved) -> v_loot_key=V", ini().Contains("\r\nv_loot_key=V\r\n"), ini());
            st.LootKey = "H";
            st.Save();
            Check("launcher.ini keeps loot_key=H", Settings.Load().LootKey == "H" && File.ReadAllText(Settings.IniPath).Contains("loot_key=H"), File.ReadAllText(Settings.IniPath));
            // The ini now holds loot_key=H followed by an appended loot_key=E, and loading is
            // expected to give V, not H.
            File.AppendAllText(Settings.IniPath, "loot_key=E\r\n");
            Check("launcher.ini loot_key=E (reserved) -> loaded as V", Settings.Load().LootKey == "V");
            st.LootKey = "V";
            st.Save();

            // high-performance GPU preference, in a throw-away registry key
            string gpuKey = "Software\\WarcryLauncherSelfTest\\UserGpuPreferences";
            string clientPath = Path.Combine(game, "ClientV1.bin");
            string renamedPath = Path.Combine(game, "Warcry.exe");
            string minePath = Path.Combine(game, "Mine.exe");
            try
            {
                // Seeds the temporary key with values for the renamed path and for another
                // executable, values the launcher did not write.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(gpuKey))
                {
                    k.SetValue(renamedPath, "GpuPreference=1;");
                    k.SetValue(minePath, "GpuPreference=2;");
                }
                var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The first call must set the client path to GpuPreference=2; and record it in
                // ours, leaving the existing renamed-path value alone; the second call must leave
                // ours at one entry.
                GpuOptions.ApplyHighPerf(true, new[] { clientPath, renamedPath }, ours, gpuKey);
                GpuOptions.ApplyHighPerf(true, new[] { clientPath, renamedPath }, ours, gpuKey);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(gpuKey))
                {
                    Check("gpu on: ClientV1.bin = GpuPreference=2;", k.GetValue(clientPath) as string == "GpuPreference=2;" && ours.Count == 1 && ours.Contains(clientPath));
                    Check("gpu on: player's own Warcry.exe value untouched", k.GetValue(renamedPath) as string == "GpuPreference=1;");
                }
                st.GpuPrefPaths = ours;
                st.HighPerfGpu = true;
                st.Save();
                Settings gpuLoaded = Settings.Load();
                Check("launcher.ini keeps high_perf_gpu + gpu_pref_paths", gpuLoaded.HighPerfGpu && gpuLoaded.GpuPrefPaths.Contains(clientPath) && gpuLoaded.GpuPrefPaths.Count == 1, File.ReadAllText(Settings.IniPath));
                // Mine.exe is added to ours, but its registry value is changed to 0 first. Turning
                // GPU preference off must remove the client value and keep the changed one, and
                // ours must end up empty.
                ours.Add(minePath);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(gpuKey))
                    k.SetValue(minePath, "GpuPreference=0;");
                GpuOptions.ApplyHighPerf(false, new[] { clientPath, renamedPath }, ours, gpuKey);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(gpuKey))
                {
                    Check("gpu off: our value removed", k.GetValue(clientPath) == null && ours.Count == 0);
                    Check("gpu off: changed / foreign values kept", k.GetValue(renamedPath) as string == "GpuPreference=1;" && k.GetValue(minePath) as string == "GpuPreference=0;");
                }
                st.HighPerfGpu = false;
                st.GpuPrefPaths.Clear();
            }
            finally
            {
                // Deletes the whole temporary tree. Passing false stops an error when the key is
                // already gone, and the empty catch ignores any other failure.
                try { Registry.CurrentUser.DeleteSubKeyTree("Software\\WarcryLauncherSelfTest", false); }
                catch { }
            }

            st.UseDxvk = true;
            st.Save();
            Check("launcher.ini keeps use_dxvk=1", Settings.Load().UseDxvk, File.ReadAllText(Settings.IniPath));
            st.UseDxvk = false;
            st.Save();
            Check("launcher.ini keeps use_dxvk=0", !Settings.Load().UseDxvk);
            Console.WriteLine("  Vulkan (x64 loader + vkCreateInstance) on this PC: " + GpuOptions.VulkanSupported());
            st.Fullscreen = false;
            st.FullscreenChars.Clear();
            st.FullscreenChars.Add("Abc");
            st.FullscreenChars.Add("Xyz");
            st.Save();
            Settings displayLoaded = Settings.Load();
            // Contains("xyz") for a saved "Xyz" passes only if the reloaded set compares
            // case-insensitively or stores the names lower-cased.
            Check("launcher.ini keeps display + fs_chars", !displayLoaded.Fullscreen && displayLoaded.FullscreenChars.Count == 2 && displayLoaded.FullscreenChars.Contains("xyz"), File.ReadAllText(Settings.IniPath));
            // Mute was left on at the end of the music block, so the saved value is expected to be
            // on.
            Check("launcher.ini keeps mute_login_music", displayLoaded.MuteLoginMusic, File.ReadAllText(Settings.IniPath));
            st.MuteLoginMusic = false;
            st.Save();
            Check("launcher.ini keeps mute_login_music=0", !Settings.Load().MuteLoginMusic);
            // Neither user\ nor the proxy ini may be left with a .tmp file.
            Check("no .tmp left", Directory.GetFiles(userDir, "*.tmp").Length == 0 && !File.Exists(iniPath + ".tmp"));
            int deskW, deskH;
            DisplayMode.DesktopSize(out deskW, out deskH);
            Console.WriteLine("  desktop (physical): " + deskW + "x" + deskH + (DisplayMode.IsSupported(deskW, deskH) ? " (supported)" : " (not a table size)"));
        }

        private static void LanguageChecks()
        {
            Console.WriteLine();
            Console.WriteLine("10) Game language (data\\Configure.dat lang)");
            string game = Settings.GameFolder;
            string dataDir = Path.Combine(game, "data");
            string conf = Path.Combine(dataDir, "Configure.dat");
            Directory.CreateDirectory(dataDir);
            // ServerLangOf gives kor only for kor in any case; every other input, including null
            // and a code with a space, gives eng.
            Check("server lang: kor -> kor, eng/vit/null/junk -> eng",
                Api.ServerLangOf("kor") == "kor" && Api.ServerLangOf("KOR") == "kor" && Api.ServerLangOf("eng") == "eng"
                && Api.ServerLangOf("vit") == "eng" && Api.ServerLangOf(null) == "eng" && Api.ServerLangOf("ko r") == "eng");
            // The shipped Configure.dat comes from the environment variable when it is set,
            // otherwise from data\Configure.dat one level above the launcher's folder.
            string shippedPath = Environment.GetEnvironmentVariable("NORTERIO_CONFIGURE_DAT");
            if (string.IsNullOrEmpty(shippedPath))
                shippedPath = Path.Combine(Path.GetDirectoryName(Updater.SelfPath), "..", "data", "Configure.dat");
            // Without that file this records one failure and returns, which also skips the pack
            // checks, because KoreanPackChecks is called at the end of this method.
            if (!File.Exists(shippedPath))
            {
                Check("shipped Configure.dat found (" + shippedPath + ")", false);
                return;
            }
            byte[] shipped = File.ReadAllBytes(shippedPath);
            // The shipped file's hash serves as the manifest value that IsShippedVariant is given
            // in every check below.
            string shippedSha = ShaHex(shipped);
            File.WriteAllBytes(conf, shipped);
            Check("shipped file reads as eng", GameLanguage.Current(game) == "eng", GameLanguage.Current(game));
            Check("eng on the shipped file -> unchanged", GameLanguage.Apply(game, "eng") == "unchanged" && Same(File.ReadAllBytes(conf), shipped));
            Check("shipped file = shipped variant", GameLanguage.IsShippedVariant("data/Configure.dat", conf, shippedSha));

            var l1 = Encoding.GetEncoding(28591);
            foreach (string lang in new[] { "kor", "vit" })
            {
                File.WriteAllBytes(conf, shipped);
                string result = GameLanguage.Apply(game, lang);
                string text = l1.GetString(File.ReadAllBytes(conf));
                Check(lang + ": written", result == "written:" + lang, result);
                // The header is everything up to and including the first NUL byte, and it must be
                // kept byte-exact.
                Check(lang + ": header kept byte-exact", text.StartsWith(l1.GetString(shipped, 0, Array.IndexOf(shipped, (byte)0) + 1), StringComparison.Ordinal));
                Check(lang + ": reads back as " + lang, GameLanguage.Current(game) == lang, GameLanguage.Current(game));
                // After the NUL the file holds base64 text with line breaks and trailing NULs.
                // Dropping the last two characters before decoding means the text is an unpadded
                // encoding followed by a literal "=="; a 300-byte body encodes to 400 characters,
                // so the file carries 402.
                int nul = text.IndexOf('\0');
                string b64 = text.Substring(nul + 1).Replace("\n", "").TrimEnd('\0');
                string body = l1.GetString(Convert.FromBase64String(b64.Substring(0, b64.Length - 2)));
                Check(lang + ": <client><" + lang + "> + <client><eng> blocks, text length % 3 == 0, '==' layout",
                    body.Contains("<" + lang + ">") && body.Contains("<eng>") && body.Length % 3 == 0 && b64.EndsWith("=="));
                // A language-switched Configure.dat must still count as the shipped variant, but
                // only for that path, so the updater does not download it again.
                Check(lang + ": updater sees the shipped variant (no re-download)", GameLanguage.IsShippedVariant("data/Configure.dat", conf, shippedSha));
                Check(lang + ": not for other paths", !GameLanguage.IsShippedVariant("data/other.dat", conf, shippedSha));
                Check(lang + ": apply again -> unchanged", GameLanguage.Apply(game, lang) == "unchanged");
                string other = lang == "kor" ? "vit" : "kor";
                GameLanguage.Apply(game, other);
                Check(lang + " -> " + other + ": reads back, still a shipped variant", GameLanguage.Current(game) == other && GameLanguage.IsShippedVariant("data/Configure.dat", conf, shippedSha));
                // Switching back to eng must report written:eng and reproduce the shipped bytes
                // exactly.
                Check(lang + ": back to eng -> byte-identical to the shipped file", GameLanguage.Apply(game, "eng") == "written:eng" && Same(File.ReadAllBytes(conf), shipped));
            }
            File.WriteAllBytes(conf, shipped);
            // An unknown code is treated as eng, so on the shipped file Apply reports unchanged.
            Check("invalid code -> eng (unchanged)", GameLanguage.Apply(game, "ger") == "unchanged" && Same(File.ReadAllBytes(conf), shipped));
            byte[] damaged = (byte[])shipped.Clone();
            // Flipping one bit ten bytes from the end must make the file fail the shipped-variant
            // test.
            damaged[damaged.Length - 10] ^= 1;
            File.WriteAllBytes(conf, damaged);
            Check("a corrupted file is not a shipped variant", !GameLanguage.IsShippedVariant("data/Configure.dat", conf, shippedSha));
            // A plain-text Configure.dat without the NUL header must also be rewritten, with the
            // new lang value and a <kor> block.
            File.WriteAllText(conf, "<language>\r\n{\r\n\tlang\t=\t\"eng\"\r\n}\r\n<client>\r\n{\r\n\t<eng>\r\n\t{\r\n\t\tdetecthack\t=\t\"on\"\r\n\t}\r\n}", l1);
            Check("plain-text Configure.dat -> kor", GameLanguage.Apply(game, "kor") == "written:kor" && File.ReadAllText(conf, l1).Contains("\"kor\"") && File.ReadAllText(conf, l1).Contains("<kor>"), File.ReadAllText(conf, l1));
            File.Delete(conf);
            Check("missing file -> no throw", GameLanguage.Apply(game, "kor") == "missing");
            Check("no .tmp left", !File.Exists(conf + ".tmp"));
            var st = new Settings();
            Check("default game_language = eng", st.GameLanguage == "eng");
            st.GameLanguage = "kor";
            st.Save();
            Check("launcher.ini keeps game_language", Settings.Load().GameLanguage == "kor");
            // Overwrites launcher.ini to show that an invalid game_language falls back to eng.
            File.WriteAllText(Settings.IniPath, "[launcher]\ngame_language=xyz\n");
            Check("launcher.ini invalid game_language -> eng", Settings.Load().GameLanguage == "eng");
            KoreanPackChecks();
        }

        /// <summary>
        /// Returns the SHA-256 as 64 lower-case hex characters, the form used in the pack.json
        /// entries and passed to IsShippedVariant here.
        /// </summary>
        private static string ShaHex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte x in sha.ComputeHash(data)) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a throw-away game tree under korpack_test with four English files, their pack
        /// copies and a pack.json, plus a quests entry that installs a new file next to its English
        /// base. It drives ApplyPack through install, repeat, restore, stale-base,
        /// updater-replaced, damaged-pack and broken-json cases, reading each outcome from the
        /// result string and the file bytes. It then checks the UI string tables and the language
        /// settings.
        /// </summary>
        private static void KoreanPackChecks()
        {
            Console.WriteLine();
            Console.WriteLine("10b) Korean data pack (data\\lang\\kor\\pack.json)");
            string root = Path.Combine(Settings.GameFolder, "korpack_test");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var utf8 = new UTF8Encoding(false);
            // Maps a forward-slash manifest path to a Windows path under the sandbox root.
            Func<string, string> full = rel => Path.Combine(root, rel.Replace('/', '\\'));
            Action<string, byte[]> put = (rel, bytes) =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full(rel)));
                File.WriteAllBytes(full(rel), bytes);
            };

            string[] files = { "data/item.tbl", "data/npc.tbl", "data/Language/gamestr_kor.lng", "data/Language/cs_string_kor.lng" };
            var eng = new Dictionary<string, byte[]>();
            var kor = new Dictionary<string, byte[]>();
            for (int i = 0; i < files.Length; i++)
            {
                eng[files[i]] = utf8.GetBytes("ENGLISH " + files[i] + " " + new string('e', 100 + i));
                // The fourth file's pack copy equals its English bytes, which is why installs
                // report one "already".
                kor[files[i]] = i == 3 ? eng[files[i]] : utf8.GetBytes("ם•\u009Cךµ\u00ADל–´ " + files[i] + " " + new string('k', 300 + i));
                put(files[i], eng[files[i]]);
            }
            byte[] questsEng = utf8.GetBytes("ENGLISH QUESTS");
            byte[] questsKor = utf8.GetBytes("ם€¸ל\u008A₪ם\u008A¸ QUESTS KOR");
            put("data/qo/quests.bin", questsEng);
            var json = new StringBuilder("{\"version\":1,\"lang\":\"kor\",\"files\":[");
            for (int i = 0; i < files.Length; i++)
            {
                // Substring(5) strips "data/", so data/item.tbl has its pack copy at
                // data/lang/kor/item.tbl.
                string pack = "data/lang/kor/" + files[i].Substring(5);
                put(pack, kor[files[i]]);
                json.Append("{\"path\":\"" + files[i] + "\",\"pack\":\"" + pack + "\",\"pack_sha256\":\"" + ShaHex(kor[files[i]]) + "\",\"base_sha256\":\"" + ShaHex(eng[files[i]]) + "\"},");
            }
            put("data/lang/kor/qo/quests_kor.bin", questsKor);
            // The quests entry names a new live file and a separate base path. The base hash is
            // compared against quests.bin, which is never overwritten.
            json.Append("{\"path\":\"data/qo/quests_kor.bin\",\"pack\":\"data/lang/kor/qo/quests_kor.bin\",\"pack_sha256\":\"" + ShaHex(questsKor)
                + "\",\"base_sha256\":\"" + ShaHex(questsEng) + "\",\"base\":\"data/qo/quests.bin\"}]}");
            put("data/lang/kor/pack.json", utf8.GetBytes(json.ToString()));

            Check("eng without anything installed -> nothing to restore", GameLanguage.ApplyPack(root, "eng").StartsWith("eng:restored=0"));
            string res = GameLanguage.ApplyPack(root, "kor");
            // installed=4 counts the three differing files plus the new quests_kor.bin, and
            // already=1 is the file whose pack copy equals its base.
            Check("install kor: 4 installed, 1 already (pack == base), 0 skipped", res == "kor:installed=4,already=1,skipped=0", res);
            bool liveOk = true;
            foreach (string f in files) liveOk &= Same(File.ReadAllBytes(full(f)), kor[f]);
            Check("live files hash = pack_sha256", liveOk && Same(File.ReadAllBytes(full("data/qo/quests_kor.bin")), questsKor));
            Check("English quests.bin untouched", Same(File.ReadAllBytes(full("data/qo/quests.bin")), questsEng));
            // Backups go to data\lang\eng only for files that were actually overwritten; the
            // identical file and the newly created quests file get none.
            Check("English backups in data\\lang\\eng (overwritten files only)",
                Same(File.ReadAllBytes(full("data/lang/eng/data/item.tbl")), eng["data/item.tbl"])
                && File.Exists(full("data/lang/eng/data/Language/gamestr_kor.lng"))
                && !File.Exists(full("data/lang/eng/data/Language/cs_string_kor.lng"))
                && !File.Exists(full("data/lang/eng/data/qo/quests_kor.bin")));
            res = GameLanguage.ApplyPack(root, "kor");
            Check("install kor again -> all already", res == "kor:installed=0,already=5,skipped=0", res);
            bool variantsOk = true;
            // With the manifest expecting the English hash, swapped live files still count as
            // shipped variants, so the updater keeps them.
            foreach (string f in files) variantsOk &= GameLanguage.IsShippedVariant(f, full(f), ShaHex(eng[f]));
            Check("updater: swapped files count as valid (manifest expects base_sha256)", variantsOk);
            Check("updater: swapped file vs a NEWER manifest sha -> re-download", !GameLanguage.IsShippedVariant("data/item.tbl", full("data/item.tbl"), ShaHex(utf8.GetBytes("new english"))));
            Check("updater: Configure.dat rule unaffected by the pack", !GameLanguage.IsShippedVariant("data/Configure.dat", full("data/item.tbl"), ShaHex(eng["data/item.tbl"])));
            Check("no .tmp left (kor)", Directory.GetFiles(root, "*.tmp", SearchOption.AllDirectories).Length == 0);

            // Restoring eng must bring back the English bytes and delete the added quests file,
            // and vit is handled the same way as eng.
            res = GameLanguage.ApplyPack(root, "eng");
            bool restoredOk = true;
            foreach (string f in files) restoredOk &= Same(File.ReadAllBytes(full(f)), eng[f]);
            Check("eng restore: byte-identical English files", restoredOk, res);
            Check("eng restore: quests_kor.bin deleted, quests.bin kept", !File.Exists(full("data/qo/quests_kor.bin")) && Same(File.ReadAllBytes(full("data/qo/quests.bin")), questsEng));
            Check("eng again -> nothing changes", GameLanguage.ApplyPack(root, "eng").StartsWith("eng:restored=0,"));
            Check("vit -> English data too", GameLanguage.ApplyPack(root, "vit").StartsWith("eng:restored=0,") && Same(File.ReadAllBytes(full("data/item.tbl")), eng["data/item.tbl"]));

            // newer English files than the pack was built against
            byte[] itemV2 = utf8.GetBytes("ENGLISH item.tbl v2");
            byte[] questsV2 = utf8.GetBytes("ENGLISH QUESTS v2");
            // The newer English item.tbl and quests.bin no longer match their base hashes, so
            // those entries are skipped as stale-base. The result is installed=2 (npc.tbl and
            // gamestr_kor.lng), already=1, skipped=2.
            put("data/item.tbl", itemV2);
            put("data/qo/quests.bin", questsV2);
            res = GameLanguage.ApplyPack(root, "kor");
            Check("stale base: item.tbl + quests skipped, others installed",
                res.StartsWith("kor:installed=2,already=1,skipped=2") && res.Contains("data/item.tbl:stale-base") && res.Contains("quests_kor.bin:stale-base"), res);
            Check("stale base: item.tbl stays the new English, no quests_kor.bin, stale backup dropped",
                Same(File.ReadAllBytes(full("data/item.tbl")), itemV2) && !File.Exists(full("data/qo/quests_kor.bin")) && !File.Exists(full("data/lang/eng/data/item.tbl")));
            res = GameLanguage.ApplyPack(root, "eng");
            Check("stale base: eng restore keeps the new English item.tbl",
                Same(File.ReadAllBytes(full("data/item.tbl")), itemV2) && Same(File.ReadAllBytes(full("data/npc.tbl")), eng["data/npc.tbl"]), res);
            // Installs kor on the original bases, then overwrites item.tbl with newer English, as
            // an update would. The restore must keep the newer file and report not-pack-copy
            // rather than restoring the old backup.
            put("data/item.tbl", eng["data/item.tbl"]);
            put("data/qo/quests.bin", questsEng);
            GameLanguage.ApplyPack(root, "kor");
            put("data/item.tbl", itemV2);
            res = GameLanguage.ApplyPack(root, "eng");
            Check("updater-replaced file: old backup not restored over the newer English",
                Same(File.ReadAllBytes(full("data/item.tbl")), itemV2) && res.Contains("item.tbl:not-pack-copy"), res);
            put("data/item.tbl", eng["data/item.tbl"]);

            // One flipped bit in the npc.tbl pack copy must fail its pack_sha256 check, which
            // leaves the live file English.
            byte[] badPack = (byte[])kor["data/npc.tbl"].Clone();
            badPack[3] ^= 1;
            put("data/lang/kor/npc.tbl", badPack);
            res = GameLanguage.ApplyPack(root, "kor");
            Check("damaged pack file -> skipped, live stays English",
                res.Contains("data/npc.tbl:pack-mismatch") && Same(File.ReadAllBytes(full("data/npc.tbl")), eng["data/npc.tbl"]), res);
            GameLanguage.ApplyPack(root, "eng");

            // Apply reports "missing" because the sandbox has no Configure.dat, yet it still runs
            // the pack step, whose outcome is read from LastPackResult.
            string applied = GameLanguage.Apply(root, "kor");
            Check("Apply(kor) without Configure.dat -> 'missing' + pack installed", applied == "missing" && GameLanguage.LastPackResult.StartsWith("kor:installed="), GameLanguage.LastPackResult);
            GameLanguage.Apply(root, "eng");
            Check("Apply(eng) -> pack removed", GameLanguage.LastPackResult.StartsWith("eng:restored=") && !File.Exists(full("data/qo/quests_kor.bin")), GameLanguage.LastPackResult);
            // An unparsable pack.json must give pack-unreadable without throwing or installing
            // anything, and a missing one gives no-pack.
            File.WriteAllText(full("data/lang/kor/pack.json"), "{not json");
            Check("corrupt pack.json -> no throw, no install",
                GameLanguage.ApplyPack(root, "kor").StartsWith("pack-unreadable") && !GameLanguage.IsShippedVariant("data/npc.tbl", full("data/npc.tbl"), ShaHex(eng["data/npc.tbl"])));
            File.Delete(full("data/lang/kor/pack.json"));
            Check("no pack.json -> no-pack", GameLanguage.ApplyPack(root, "kor") == "no-pack");
            Check("no .tmp left", Directory.GetFiles(root, "*.tmp", SearchOption.AllDirectories).Length == 0);

            // Both UI translations must cover every key, and any missing keys are listed as
            // detail.
            Check("Korean UI strings: every key translated", Strings.MissingKeys("ko").Count == 0, string.Join(",", Strings.MissingKeys("ko").ToArray()));
            Check("Hebrew UI strings: every key translated", Strings.MissingKeys("he").Count == 0, string.Join(",", Strings.MissingKeys("he").ToArray()));
            // The UI language is switched to ko only for this check and restored right after,
            // since Strings.Lang affects every later T call.
            string uiLang = Strings.Lang;
            Strings.Lang = "ko";
            Check("ko: T(login) is Korean, brand kept", Strings.T("login") == "로그인" && Strings.T("err_av_blocked").Contains("Warcry") && !Strings.IsRtl, Strings.T("login"));
            Strings.Lang = uiLang;

            var st = new Settings();
            Check("default UI language = en", st.Language == "en");
            st.Language = "ko";
            st.Save();
            Check("launcher.ini keeps language=ko", Settings.Load().Language == "ko");
            File.WriteAllText(Settings.IniPath, "[launcher]\nlanguage=xx\n");
            Check("launcher.ini invalid language -> en", Settings.Load().Language == "en");
            // Best-effort cleanup of the sandbox; any failure is ignored.
            try { Directory.Delete(root, true); }
            catch { }
        }

        /// <summary>
        /// Byte-wise equality; arrays of different lengths are unequal without comparing their
        /// content.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Naive search that returns the first offset of needle in hay, or -1. An empty needle
        /// returns -1, and a needle longer than hay skips the loop. For a 10-byte hay and a 3-byte
        /// needle, start offsets 0 to 7 are tried.
        /// </summary>
        private static int IndexOf(byte[] hay, byte[] needle)
        {
            if (needle.Length == 0) return -1;
            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                for (; j < needle.Length && hay[i + j] == needle[j]; j++) { }
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
