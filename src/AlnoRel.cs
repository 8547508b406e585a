/*
 * Picks which game server and game folder a launch uses, and stores the launcher's preferences in
 * a key=value ini file. ServerChoice.Init reads tester keys from the live folder's ini and works
 * out the live and TEST folders. When TEST is requested, it prepares that folder, redirects the
 * endpoint and points Settings.GameFolder at it. Settings builds its ini path from GameFolder each
 * time, so the folder Init settles on decides which ini Load and Save read and write. Settings
 * keeps the tester keys verbatim, so a save does not drop them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoRel
{
    /// <summary>
    /// Static state shared by one launch. Init fills the fields once, Switch later relaunches using
    /// LiveFolder, and a failed TEST start leaves IsTest false with Error set.
    /// </summary>
    internal static class ServerChoice
    {
        /// <summary>
        /// Port used only when no usable test_service URL is configured: it replaces the port of
        /// the compiled login URL.
        /// </summary>
        public const int TestPort = 29101;
        /// <summary>
        /// Its presence in the live folder turns tester mode on even without a tester= key.
        /// </summary>
        public const string MarkerFile = "warcry_tester.txt";
        /// <summary>
        /// Written into a TEST folder. Its first line holds the live folder path, which lets a TEST
        /// folder without the " TEST" suffix find its live sibling.
        /// </summary>
        public const string TestFolderMarker = "warcry_test_folder.txt";
        private const string Suffix = " TEST";

        /// <summary>
        /// Starts as Settings.GameFolder and is then replaced by the live folder that Resolve
        /// finds. This can be a parent of where the launcher started when it started inside a TEST
        /// folder.
        /// </summary>
        public static string LiveFolder;
        public static bool Enabled;            // tester mode switched on
        public static bool IsTest;             // the launch that will play TEST
        public static string TestUrl;          // scheme://host:port of the TEST service
        public static string TestDir;          // TEST game folder, "<live> TEST" by default
        public static string Error;            // set when TEST was asked but could not start

        // One raw key= line from launcher.ini (null when missing).
        private static string Raw(string ini, string key)
        {
            try
            {
                if (!File.Exists(ini)) return null;
                string value = null;
                foreach (string line in File.ReadAllLines(ini, Encoding.UTF8))
                {
                    string t = line.Trim();
                    int eq = t.IndexOf('=');
                    if (eq > 0 && t[0] != ';' && t[0] != '#'
                        && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        value = t.Substring(eq + 1).Trim();
                }
                return value;
            }
            catch (Exception) { return null; }
        }

        // explicitOverride: an explicit server override was already applied; never redirect it.
        // `--server test` on the command line plays the TEST server.
        public static void Init(string[] args, bool explicitOverride)
        {
            LiveFolder = Settings.GameFolder;
            // An earlier explicit override wins. Enabled and IsTest stay false and no folder is
            // resolved.
            if (explicitOverride) return;

            string ini = Path.Combine(LiveFolder, Settings.IniName);
            string t = Raw(ini, "tester");
            // Only "1" or "true" (any case) in the ini count. Any other value still enables tester
            // mode if the marker file is present.
            Enabled = t == "1" || "true".Equals(t, StringComparison.OrdinalIgnoreCase)
                      || File.Exists(Path.Combine(LiveFolder, MarkerFile));
            if (!Enabled) return;

            TestUrl = Raw(ini, "test_service");
            // A value without an http or https scheme is treated as absent rather than rejected,
            // so it falls through to the derived URL.
            if (string.IsNullOrEmpty(TestUrl)
                || !(TestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                     || TestUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // Fall back to the compiled login host on the TEST port.
                    TestUrl = new UriBuilder(Endpoint.CompiledUrl)
                    { Port = TestPort, Path = "" }.Uri.GetLeftPart(UriPartial.Authority);
                }
                catch (Exception) { TestUrl = null; }
            }
            // The starting folder is saved before Resolve overwrites LiveFolder, so the two can be
            // compared afterwards.
            string gameDir = LiveFolder;
            Resolve(gameDir, Raw(ini, "test_game_dir"),
                    IsTestFolder(gameDir), ReadMarkerLive(gameDir),
                    out LiveFolder, out TestDir);

            bool asked = false;
            // The loop stops one short of the end because "--server" must be followed by "test". A
            // lone trailing "--server" is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i].Equals("--server", StringComparison.OrdinalIgnoreCase) &&
                    args[i + 1].Equals("test", StringComparison.OrdinalIgnoreCase)) asked = true;
            // Live play: the game folder changes only when the launcher started inside a TEST
            // folder whose live sibling was found.
            if (!asked || TestUrl == null)
            {
                if (!string.Equals(LiveFolder, gameDir, StringComparison.OrdinalIgnoreCase))
                    Settings.GameFolder = LiveFolder;
                return;
            }

            // If the folder under the resolved path fails, one fixed per-user fallback is tried. A
            // second failure sets Error and leaves the endpoint and GameFolder untouched.
            if (!PrepareTestDir())
            {
                // The default folder could not be created; fall back to a per-user folder.
                TestDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Warcry TEST");
                if (!PrepareTestDir())
                {
                    Error = "Cannot create the TEST folder: " + TestDir;
                    return;
                }
            }
            // These three steps run only after a usable folder exists, so no partly switched state
            // is left behind.
            IsTest = true;
            Endpoint.Override(TestUrl, null);
            Settings.GameFolder = TestDir;
        }

        // Normalized folder path; null on anything unusable.
        private static string Full(string p)
        {
            // Example: "C:\Games\Client\" gives "C:\Games\Client". Trailing backslashes are
            // trimmed so that the suffix tests and case-insensitive comparisons in Resolve match.
            try { return Path.GetFullPath(p).TrimEnd('\\'); }
            catch (Exception) { return null; }
        }

        // A TEST folder: the "<live>" + Suffix convention, or the marker file in it.
        public static bool IsTestFolder(string dir)
        {
            // The suffix test is done on the name alone and needs no disk access. Only the marker
            // check touches the file system, and an error there counts as not a TEST folder.
            if (string.IsNullOrEmpty(dir)) return false;
            if (dir.TrimEnd('\\').EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) return true;
            try { return File.Exists(Path.Combine(dir, TestFolderMarker)); }
            catch (Exception) { return false; }
        }

        // The live folder recorded in the marker's first non-empty line, or null.
        private static string ReadMarkerLive(string dir)
        {
            // Whitespace-only lines are skipped. A missing or unreadable marker gives null, which
            // leaves Resolve relying on the suffix alone.
            try
            {
                string marker = Path.Combine(dir, TestFolderMarker);
                if (!File.Exists(marker)) return null;
                foreach (string line in File.ReadAllLines(marker, Encoding.UTF8))
                {
                    string t = line.Trim();
                    if (t.Length > 0) return t;
                }
            }
            catch (Exception) { }
            return null;
        }

        // The two server folders of one setup, live first, from the folder the launcher started in.
        public static void Resolve(string cur, string iniTestDir, bool curIsTest,
                                   string markerLive, out string live, out string test)
        {
            // A path that cannot be normalized is used as given.
            cur = Full(cur) ?? cur;
            live = cur;
            // TEST start. The live folder is the name with " TEST" stripped, if that folder
            // exists. Otherwise it is the marker's folder. If neither exists, live stays equal to
            // cur. Example: "C:\G\Client TEST" gives live "C:\G\Client" when that folder exists.
            if (curIsTest)
            {
                string baseDir = null;
                if (cur.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
                    baseDir = cur.Substring(0, cur.Length - Suffix.Length).TrimEnd();
                if (baseDir == null || !Directory.Exists(baseDir))
                    if (!string.IsNullOrEmpty(markerLive)) baseDir = Full(markerLive);
                if (baseDir != null && baseDir.Length > 0 && Directory.Exists(baseDir)
                    && !string.Equals(baseDir, cur, StringComparison.OrdinalIgnoreCase))
                    live = baseDir;
                test = cur;
                // An ini test_game_dir is followed from inside a TEST folder only when a separate
                // live folder was found and the override does not point back at live.
                string fromIni = string.IsNullOrEmpty(iniTestDir) ? null : Full(iniTestDir);
                if (fromIni != null
                    && !string.Equals(fromIni, live, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(live, cur, StringComparison.OrdinalIgnoreCase))
                    test = fromIni;
                return;
            }
            // Live start. The ini test_game_dir wins, otherwise the folder is "<cur> TEST".
            // Example: "C:\G\Client" gives "C:\G\Client TEST".
            test = string.IsNullOrEmpty(iniTestDir) ? null : Full(iniTestDir);
            if (test == null) test = cur + Suffix;
            // The TEST folder is never the live folder itself.
            if (string.Equals(test, cur, StringComparison.OrdinalIgnoreCase))
                test = cur + Suffix;
        }

        // Checks Resolve against several folder layouts in a throwaway temp tree.
        public static int SelfTestResolve()
        {
            // A fresh GUID-named root keeps repeated runs apart. It holds a live folder, its
            // suffixed TEST sibling and a suffix-less folder whose marker names the live folder.
            string tmp = Path.Combine(Path.GetTempPath(), "wc_sc_test_" + Guid.NewGuid().ToString("N"));
            string live = Path.Combine(tmp, "FerentusClient");
            string test = live + Suffix;
            string mtest = Path.Combine(tmp, "MyTest");
            int fail = 0;
            try
            {
                Directory.CreateDirectory(live); Directory.CreateDirectory(test);
                Directory.CreateDirectory(mtest);
                File.WriteAllText(Path.Combine(mtest, TestFolderMarker), live + "\r\n");
                string gl, gt;
                // Prints one PASS or FAIL line per case and counts the failures.
                Action<string, bool, string, string> ck = delegate(string name, bool ok, string a, string b)
                {
                    Console.WriteLine((ok ? "PASS " : "FAIL ") + name + "  live=" + a + "  test=" + b);
                    if (!ok) fail++;
                };
                Resolve(live, null, IsTestFolder(live), null, out gl, out gt);
                ck("from live", gl == live && gt == test, gl, gt);
                Resolve(test, null, IsTestFolder(test), null, out gl, out gt);
                ck("from TEST (no double suffix)", gl == live && gt == test, gl, gt);
                // Upper-cases the whole path and lowercases only the suffix, with curIsTest forced
                // true, to check that stripping ignores case and does not add a second suffix.
                Resolve(test.ToUpper().Replace(Suffix, " test"), null, true, null, out gl, out gt);
                ck("case-insensitive", gt.EndsWith(" test") && !gt.ToUpper().EndsWith("TEST TEST"), gl, gt);
                Resolve(mtest, null, IsTestFolder(mtest), ReadMarkerLive(mtest), out gl, out gt);
                ck("marker folder", gl == live && gt == mtest, gl, gt);
                Resolve(live, mtest, false, null, out gl, out gt);
                ck("ini override", gl == live && gt == mtest, gl, gt);
                Resolve(live, live, false, null, out gl, out gt);
                ck("override=live refused", gt == test, gl, gt);
                Resolve(test, test, true, null, out gl, out gt);
                ck("TEST ini override=self", gl == live && gt == test, gl, gt);
                string lone = Path.Combine(tmp, "Lone TEST");
                Directory.CreateDirectory(lone);
                // A TEST-named folder with no live sibling and no marker resolves to itself for
                // both live and test.
                Resolve(lone, null, true, null, out gl, out gt);
                ck("TEST without sibling", gl == lone && gt == lone, gl, gt);
            }
            finally { try { Directory.Delete(tmp, true); } catch (Exception) { } }
            Console.WriteLine(fail == 0 ? "SERVERCHOICE OK" : ("SERVERCHOICE FAILED: " + fail));
            // Returns 0 when all eight cases pass and 1 otherwise, in the form of a process exit
            // code.
            return fail == 0 ? 0 : 1;
        }

        // Creates the TEST folder with its marker and empty error logs, and seeds its
        // launcher.ini from the live one. Returns false when the folder could not be created.
        private static bool PrepareTestDir()
        {
            try
            {
                // Any exception in this outer block returns false, including failures to create
                // the logs or copy the ini. Only the marker write is allowed to fail quietly.
                Directory.CreateDirectory(TestDir);
                try
                {
                    string marker = Path.Combine(TestDir, TestFolderMarker);
                    // The marker is never written into the live folder, so the live folder cannot
                    // later be taken for a TEST folder.
                    if (!File.Exists(marker)
                        && !string.Equals(TestDir, LiveFolder, StringComparison.OrdinalIgnoreCase))
                        File.WriteAllText(marker, LiveFolder + "\r\n", Encoding.UTF8);
                }
                catch (Exception) { }   // marker write is advisory; folder still usable
                foreach (string log in new string[] { "FerentusError.txt", "HerrcotError.txt" })
                {
                    string p = Path.Combine(TestDir, log);
                    if (!File.Exists(p)) File.WriteAllBytes(p, new byte[0]);
                }
                string testIni = Path.Combine(TestDir, Settings.IniName);
                string liveIni = Path.Combine(LiveFolder, Settings.IniName);
                // The live ini is copied only when the TEST folder has none. After the first
                // launch, the TEST folder keeps its own preferences.
                if (!File.Exists(testIni) && File.Exists(liveIni))
                    File.Copy(liveIni, testIni);
                return true;
            }
            catch (Exception) { return false; }
        }

        // Restarts this exe for the other server ("--server test" for TEST, no arguments for live).
        // Returns false when the relaunch could not start.
        public static bool Switch(bool test)
        {
            try
            {
                // The working directory is always the live folder, so the new process starts from
                // live whichever server it will play. This method only starts the new process and
                // does not end the current one.
                var psi = new ProcessStartInfo(Updater.SelfPath, test ? "--server test" : "");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = LiveFolder;
                Process.Start(psi);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// One instance holds the preferences read from a single ini. The static members hold the
    /// shared folder, the option tables and the validation and protection helpers.
    /// </summary>
    public sealed class Settings
    {
        public const string ClientExeName = "ClientV1.bin";
        public const string RenamedClientExeName = "Warcry.exe";
        public const string IniName = "launcher.ini";
        public const string CacheName = "launcher.cache";

        public bool RememberUsername = true;
        public string LastUsername = "";
        /// <summary>
        /// Save writes this field only when it is non-empty and RememberUsername is on.
        /// </summary>
        public string SavedPasswordEnc = "";   // DPAPI(CurrentUser) blob, base64; optional
        public string Language = "en";         // UI culture: "en" | "ko" | "he"
        public bool BindUJournal = true;
        public bool Fullscreen = true;
        public bool Borderless;
        public string LootKey = "V";
        public bool MuteLoginMusic;
        public int FpsCap;                       // 0=Off | 30 | 60 | 120 | 144 | 240
        /// <summary>
        /// Indexed by GfxSharpen, so GfxSharpen stores a step from 0 to 6, not a strength. Example:
        /// step 4 means strength 8.
        /// </summary>
        public static readonly int[] SharpenStrength = { 0, 2, 4, 6, 8, 11, 14 }; // 0=Off..6=Maximum
        // Migration of pre-0.79 levels: 0=Off 1=Subtle 2=Light 3=Strong.
        private static readonly int[] SharpenFromOldLevel = { 0, 2, 4, 6 };
        public bool UseDxvk;
        public int GfxAniso;                     // 0 | 2 | 4 | 8 | 16 anisotropic filtering override
        public int GfxSharpen;                   // 0..6 sharpening strength (SharpenStrength)
        /// <summary>
        /// Lets the newest sharpening key win whatever its line position. gfx_sharpen_step always
        /// applies. The level key applies only over nothing or the toggle, and the toggle only over
        /// nothing.
        /// </summary>
        private int _sharpPrio;                  // 0 none, 1 legacy toggle, 2 legacy level, 3 step
        public int GfxMsaa;                      // 0 | 2 | 4 MSAA
        public int GfxLod;                       // 0..5 index into LodBias
        /// <summary>
        /// Same scheme for LOD: gfx_lod_level always applies, and gfx_lod_bias only if no level was
        /// read first.
        /// </summary>
        private int _lodPrio;                    // migration helper
        public bool HighPerfGpu;
        public bool HidePerfCheck;
        public static volatile bool JournalHotkeyEnabled = true;
        public HashSet<string> GpuPrefPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool NoRename;
        public bool RenameClient;
        public string GameLanguage = "eng";
        public string ShortcutState = "";            // "1" accepted, "0" declined, "" not asked
        /// <summary>
        /// Each entry is a full "key=value" line with the key lowercased. Save writes them back
        /// unchanged so the tester keys survive.
        /// </summary>
        public List<string> ServerChoiceKeys = new List<string>(); // tester/test_* preserved verbatim
        public HashSet<string> FullscreenChars = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        public static readonly int[] AnisoChoices = { 0, 2, 4, 8, 16 };
        public static readonly int[] MsaaChoices = { 0, 2, 4 };
        public static readonly int[] LodBias = { 0, -1, -2, -3, -5, -8 };
        public static readonly int[] FpsChoices = { 0, 30, 60, 120, 144, 240 };

        /// <summary>
        /// Trailing separators are trimmed so that ServerChoice's suffix and equality checks see a
        /// bare path. Init may reassign this value.
        /// </summary>
        public static string GameFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        public static Settings Active;   // latest loaded settings
        // Set when the game folder also holds the game server (ferentus_server.exe).
        public static bool ServerFolder;

        // DPAPI for the current user; empty string on failure.
        public static string ProtectPw(string pw)
        {
            try
            {
                // The blob can be decrypted only by the same Windows user on this machine, and
                // only with the same entropy string that UnprotectPw uses. Failure gives "", which
                // makes Save leave out the pw line.
                return Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(pw), Encoding.UTF8.GetBytes("Warcry.launcher.pw"),
                    DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }
        }

        public static string UnprotectPw(string enc)
        {
            // Bad base64, another user's blob or a changed entropy all give "", the same as no
            // saved password.
            if (string.IsNullOrEmpty(enc)) return "";
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(enc), Encoding.UTF8.GetBytes("Warcry.launcher.pw"),
                    DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }
        }

        public static int NearestLod(int bias)
        {
            // Any bias of -10 or below maps straight to the last level. Otherwise the nearest
            // table entry wins, and a tie keeps the lower index because the comparison is strict.
            // Example: -4 is 1 from both -3 and -5 and gives 3. -7 gives 5, and +3 gives 0.
            if (bias <= -10) return 5;
            int best = 0;
            for (int i = 1; i < LodBias.Length; i++)
                if (Math.Abs(LodBias[i] - bias) < Math.Abs(LodBias[best] - bias)) best = i;
            return best;
        }

        public static string IniPath
        {
            get { return Path.Combine(GameFolder, IniName); }
        }

        // 1 to 15 characters from [A-Za-z0-9_].
        public static bool IsValidUsername(string u)
        {
            return u != null && UserRx.IsMatch(u);
        }

        // Host names only: letters, digits, dots and hyphens, at most 253 characters.
        public static bool IsValidHost(string h)
        {
            // Plain ASCII host names only. Ports, underscores, colons and non-ASCII names are
            // rejected.
            if (string.IsNullOrEmpty(h) || h.Length > 253) return false;
            foreach (char c in h)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-'))
                    return false;
            return true;
        }

        static readonly Regex UserRx = new Regex(@"^[A-Za-z0-9_]{1,15}$", RegexOptions.CultureInvariant);

        public static Settings Load()
        {
            Settings s = new Settings();
            // With no file, every field keeps its initializer default.
            if (!File.Exists(IniPath)) return s;
            try
            {
                // Section headers and comment lines are skipped and keys are matched
                // case-insensitively. A read error stops parsing but keeps the values read so far.
                foreach (string raw in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                    int eq = line.IndexOf('=');
                    if (eq < 1) continue;
                    string k = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string v = line.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        case "remember_username": s.RememberUsername = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "username": s.LastUsername = IsValidUsername(v) ? v : ""; break;
                        // A value longer than 4096 characters is dropped rather than handed to
                        // UnprotectPw later.
                        case "pw": s.SavedPasswordEnc = v.Length <= 4096 ? v : ""; break;
                        // On by default. Only "0" or "false" turn it off, and any other value
                        // counts as on.
                        case "u_journal": s.BindUJournal = !(v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)); break;
                        case "mute_login_music": s.MuteLoginMusic = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        // Values not in AnisoChoices reset to 0. By contrast, an invalid fps_cap
                        // leaves the earlier value.
                        case "gfx_aniso": s.GfxAniso = int.TryParse(v, out var a) && Array.IndexOf(AnisoChoices, a) >= 0 ? a : 0; break;
                        case "gfx_sharpen":                               // pre-0.79 toggle
                            // A toggle that is on maps to step 4.
                            if (s._sharpPrio < 1) { s.GfxSharpen = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) ? 4 : 0; s._sharpPrio = 1; }
                            break;
                        case "gfx_sharpen_level":                         // pre-0.79 Subtle/Light/Strong
                            if (s._sharpPrio < 2) { s.GfxSharpen = int.TryParse(v, out var sl) && sl >= 0 && sl <= 3 ? SharpenFromOldLevel[sl] : 0; s._sharpPrio = 2; }
                            break;
                        case "gfx_sharpen_step":
                            s.GfxSharpen = int.TryParse(v, out var st) && st >= 0 && st <= 6 ? st : 0; s._sharpPrio = 3; break;
                        case "gfx_lod_bias":                              // pre-0.79 bias value
                            if (s._lodPrio < 1) { s.GfxLod = int.TryParse(v, out var lb) ? NearestLod(lb) : 0; s._lodPrio = 1; }
                            break;
                        case "gfx_lod_level": s.GfxLod = int.TryParse(v, out var ll) && ll >= 0 && ll <= 5 ? ll : 0; s._lodPrio = 2; break;
                        case "gfx_msaa": s.GfxMsaa = int.TryParse(v, out var m) && Array.IndexOf(MsaaChoices, m) >= 0 ? m : 0; break;
                        case "use_dxvk": s.UseDxvk = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "loot_key": s.LootKey = AlnoRel.LootKey.ProxyValue(v); break;
                        case "hide_perf_check": s.HidePerfCheck = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "high_perf_gpu": s.HighPerfGpu = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "gpu_pref_paths":
                            // Paths are pipe-separated. An entry is kept only if it has 4 to 1023
                            // characters, and the set drops repeats whatever their case.
                            foreach (string pp in v.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string p = pp.Trim();
                                if (p.Length > 3 && p.Length < 1024) s.GpuPrefPaths.Add(p);
                            }
                            break;
                        case "fps_cap":
                            if (int.TryParse(v, out var cap) && Array.IndexOf(FpsChoices, cap) >= 0) s.FpsCap = cap;
                            break;
                        // Any value other than "window" means fullscreen, and borderless is on
                        // only for an exact "1".
                        case "display": s.Fullscreen = !v.Equals("window", StringComparison.OrdinalIgnoreCase); break;
                        case "borderless": s.Borderless = v == "1"; break;
                        case "fs_chars":
                            foreach (string name in v.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string n = name.Trim();
                                // A character name needs 1 to 32 characters and no character that
                                // is invalid in a file name.
                                if (n.Length > 0 && n.Length <= 32 && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                                    s.FullscreenChars.Add(n);
                            }
                            break;
                        case "tester":
                        case "test_service":
                        case "test_game_dir":
                            if (v.Length <= 1024) s.ServerChoiceKeys.Add(k + "=" + v);
                            break;
                        case "shortcut": s.ShortcutState = v == "1" ? "1" : (v == "0" ? "0" : ""); break;
                        case "rename_client": s.RenameClient = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "no_rename": s.NoRename = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                        case "game_language":
                            if (AlnoRel.GameLanguage.IsValid(v)) s.GameLanguage = v.ToLowerInvariant();
                            break;
                        case "language": s.Language = v.Equals("ko", StringComparison.OrdinalIgnoreCase) ? "ko"
                            : (v.Equals("he", StringComparison.OrdinalIgnoreCase) ? "he" : "en"); break;
                    }
                }
            }
            catch (Exception) { }
            return s;
        }

        public void Save()
        {
            // Locking the instance keeps two saves of the same Settings from interleaving their
            // writes.
            lock (this)
            {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("; Warcry launcher preferences");
            sb.AppendLine("[launcher]");
            sb.AppendLine("remember_username=" + (RememberUsername ? "1" : "0"));
            // A blank username is written when remembering is off, so turning it off clears the
            // stored name on the next save.
            sb.AppendLine("username=" + (RememberUsername ? LastUsername : ""));
            if (RememberUsername && SavedPasswordEnc.Length > 0)
                sb.AppendLine("pw=" + SavedPasswordEnc);
            sb.AppendLine("language=" + Language);
            sb.AppendLine("u_journal=" + (BindUJournal ? "1" : "0"));
            // Borderless is written as fullscreen, so on reload Fullscreen becomes true whenever
            // Borderless was set.
            sb.AppendLine("display=" + (Fullscreen || Borderless ? "fullscreen" : "window"));
            sb.AppendLine("borderless=" + (Borderless ? "1" : "0"));
            sb.AppendLine("mute_login_music=" + (MuteLoginMusic ? "1" : "0"));
            sb.AppendLine("fps_cap=" + FpsCap);
            sb.AppendLine("use_dxvk=" + (UseDxvk ? "1" : "0"));
            sb.AppendLine("gfx_aniso=" + GfxAniso);
            // Only the step and level keys are written. Once saved, the older sharpening and LOD
            // keys are gone, and the priority rules in Load no longer come into play.
            sb.AppendLine("gfx_sharpen_step=" + GfxSharpen);
            sb.AppendLine("gfx_msaa=" + GfxMsaa);
            sb.AppendLine("gfx_lod_level=" + GfxLod);
            sb.AppendLine("loot_key=" + AlnoRel.LootKey.ProxyValue(LootKey));
            sb.AppendLine("high_perf_gpu=" + (HighPerfGpu ? "1" : "0"));
            if (HidePerfCheck) sb.AppendLine("hide_perf_check=1");
            if (GpuPrefPaths.Count > 0)
                sb.AppendLine("gpu_pref_paths=" + String.Join("|", GpuPrefPaths));
            sb.AppendLine("game_language=" + GameLanguage);
            if (NoRename) sb.AppendLine("no_rename=1");
            if (RenameClient) sb.AppendLine("rename_client=1");
            if (ShortcutState.Length > 0) sb.AppendLine("shortcut=" + ShortcutState);
            sb.AppendLine("fs_chars=" + String.Join(",", FullscreenChars));
            foreach (string k in ServerChoiceKeys) sb.AppendLine(k);
            // The path follows the current GameFolder, so in TEST mode the TEST folder's ini is
            // written. The encoding has no byte-order mark.
            File.WriteAllText(IniPath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
