using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AlnoRel
{
    /// <summary>Writes the window's display and graphics choices into the game folder before a
    /// start: d3d9_proxy.ini (scale mode, login music, DXVK, AF/MSAA/sharpen/LOD, loot key, FPS
    /// cap, borderless) and the Resolution of each character's user\*.dat. Both files are edited
    /// in place as Latin-1: only the values change, every other byte (line endings, spacing,
    /// comments, unknown keys) stays as it was.</summary>
    public static class DisplayMode
    {
        public const string IniName = "d3d9_proxy.ini";
        public const string Section = "d3d9_proxy";
        /// <summary>The resolution the game gives a new character.</summary>
        public const int DefaultW = 1024, DefaultH = 768;

        static readonly Encoding L1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// The game's resolution table: the classic 4:3, 5:4, 16:9 and 16:10 sizes up to
        /// 1920x1200. A desktop size not listed here is never written into a character file.
        /// </summary>
        static readonly int[,] Table =
        {
            { 800, 600 }, { 1024, 768 }, { 1152, 864 }, { 1280, 720 }, { 1280, 768 }, { 1280, 800 },
            { 1280, 960 }, { 1280, 1024 }, { 1360, 768 }, { 1366, 768 }, { 1440, 900 }, { 1600, 900 },
            { 1600, 1200 }, { 1680, 1050 }, { 1920, 1080 }, { 1920, 1200 },
        };

        /// <summary>
        /// The Resolution line: group "w" and "h" are the only bytes ever replaced.
        /// </summary>
        static readonly Regex ResLine = new Regex(
            @"^[ \t]*Resolution[ \t]*=[ \t]*\$PI\([ \t]*(?<w>\d+)[ \t]*,[ \t]*(?<h>\d+)[ \t]*\)",
            RegexOptions.CultureInvariant);

        public static bool IsSupported(int w, int h)
        {
            for (int i = 0; i < Table.GetLength(0); i++)
                if (Table[i, 0] == w && Table[i, 1] == h) return true;
            return false;
        }

        /// <summary>The primary screen's size in pixels; 0x0 without a display (a console run
        /// under Mono), which IsSupported refuses.</summary>
        public static void DesktopSize(out int w, out int h)
        {
            w = 0; h = 0;
            try { var b = Screen.PrimaryScreen.Bounds; w = b.Width; h = b.Height; }
            catch (Exception) { }
        }

        public static void Apply(string gameDir, Settings s, int desktopW, int desktopH)
        {
            try { ApplyIni(Path.Combine(gameDir, IniName), s); }
            catch (Exception ex) { GameLauncher.Log("display: " + IniName + ": " + ex.Message); }
            try { ApplyResolutions(gameDir, s, desktopW, desktopH); }
            catch (Exception ex) { GameLauncher.Log("display: user resolution: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // d3d9_proxy.ini
        // ------------------------------------------------------------------

        sealed class Entry
        {
            public string Key, Value;
            public bool Text;     // the whole rest of the line is the value (a name, not a number)
            public bool Insert;   // added under [d3d9_proxy] when the key is missing
        }

        static List<Entry> Entries(Settings s)
        {
            var list = new List<Entry>();
            Action<string, string, bool, bool> add = (k, v, text, insert) =>
                list.Add(new Entry { Key = k, Value = v, Text = text, Insert = insert });
            // Written always: these two are in the shipped file.
            add("mute_login_music", s.MuteLoginMusic ? "1" : "0", false, true);
            add("scale_mode", s.Fullscreen || s.Borderless ? "2" : "0", false, true);
            // Off / Auto: a value already there is set to off (borderless) or left (fps_cap),
            // a missing key is not added.
            add("borderless", s.Borderless ? "1" : "0", false, s.Borderless);
            if (s.FpsCap > 0 && Array.IndexOf(Settings.FpsChoices, s.FpsCap) >= 0)
                add("fps_cap", Num(s.FpsCap), false, true);
            add("real_d3d9", s.UseDxvk ? GpuOptions.DxvkDll : "", true, s.UseDxvk);
            int af = Array.IndexOf(Settings.AnisoChoices, s.GfxAniso) >= 0 ? s.GfxAniso : 0;
            add("gfx_aniso", Num(af), false, af != 0);
            int msaa = Array.IndexOf(Settings.MsaaChoices, s.GfxMsaa) >= 0 ? s.GfxMsaa : 0;
            add("gfx_msaa", Num(msaa), false, msaa != 0);
            int step = s.GfxSharpen >= 0 && s.GfxSharpen < Settings.SharpenStrength.Length ? s.GfxSharpen : 0;
            add("gfx_sharpen", step > 0 ? "1" : "0", false, step > 0);
            // With sharpening off the strength is left as the file has it.
            if (step > 0) add("gfx_sharpen_strength", Num(Settings.SharpenStrength[step]), false, true);
            int lod = s.GfxLod >= 0 && s.GfxLod < Settings.LodBias.Length ? s.GfxLod : 0;
            add("gfx_lod_bias", Num(Settings.LodBias[lod]), false, lod != 0);
            string loot = LootKey.ProxyValue(s.LootKey);
            add("v_loot_key", loot, true, loot != LootKey.Default);
            return list;
        }

        /// <summary>ASCII digits and '-' whatever the user's culture.</summary>
        static string Num(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        static void ApplyIni(string path, Settings s)
        {
            bool exists = File.Exists(path);
            string src = exists ? L1.GetString(File.ReadAllBytes(path)) : "";
            string neu = EditIni(src, Entries(s));
            if (exists && neu == src) return;
            WriteReplace(path, L1.GetBytes(neu));
        }

        /// <summary>The ini text with the entries applied. Keys are looked up in the first
        /// [d3d9_proxy] section only (case-insensitive, as Windows reads them); missing keys that
        /// must be there go, in list order, right under its header line.</summary>
        static string EditIni(string src, List<Entry> entries)
        {
            // Line starts, and the section's header line and its end.
            var starts = new List<int>();
            for (int i = 0; i < src.Length;)
            {
                starts.Add(i);
                int lineEnd = src.IndexOf('\n', i);
                i = lineEnd < 0 ? src.Length : lineEnd + 1;
            }
            int header = -1, secEnd = starts.Count;
            for (int n = 0; n < starts.Count; n++)
            {
                string t = LineText(src, starts[n]).Trim();
                if (t.StartsWith("[", StringComparison.Ordinal))
                {
                    if (header >= 0) { secEnd = n; break; }
                    if (t.Equals("[" + Section + "]", StringComparison.OrdinalIgnoreCase)) header = n;
                }
            }

            // The file's own line ending: the header's, else the first one, else CRLF.
            string eol = "\r\n";
            int nl = header >= 0 ? src.IndexOf('\n', starts[header]) : src.IndexOf('\n');
            if (nl >= 0) eol = nl > 0 && src[nl - 1] == '\r' ? "\r\n" : "\n";

            // Replace values in place, from the last line up so earlier offsets stay valid.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder(src);
            var rx = new Regex[entries.Count];
            for (int k = 0; k < rx.Length; k++) rx[k] = ValueRx(entries[k]);
            if (header >= 0)
                for (int n = secEnd - 1; n > header; n--)
                {
                    string line = LineText(src, starts[n]);
                    for (int k = 0; k < rx.Length; k++)
                    {
                        Entry e = entries[k];
                        Match m = rx[k].Match(line);
                        if (!m.Success) continue;
                        found.Add(e.Key);
                        Group v = m.Groups["v"];
                        if (v.Value != e.Value)
                            sb.Remove(starts[n] + v.Index, v.Length).Insert(starts[n] + v.Index, e.Value);
                        break;
                    }
                }

            var add = new StringBuilder();
            foreach (Entry e in entries)
                if (e.Insert && !found.Contains(e.Key)) add.Append(e.Key).Append('=').Append(e.Value).Append(eol);
            if (add.Length == 0) return sb.ToString();
            if (header < 0)
            {
                // No section yet (or no file): a new one at the end.
                if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append(eol);
                return sb.Append('[').Append(Section).Append(']').Append(eol).Append(add).ToString();
            }
            int after = header + 1 < starts.Count ? starts[header + 1] : src.Length;
            return sb.Insert(after, add.ToString()).ToString();
        }

        /// <summary>One line without its "\r\n" / "\n".</summary>
        static string LineText(string src, int start)
        {
            int nl = src.IndexOf('\n', start);
            int end = nl < 0 ? src.Length : nl;
            if (end > start && src[end - 1] == '\r') end--;
            return src.Substring(start, end - start);
        }

        /// <summary>
        /// Group "v" is what gets replaced. A number is the first word after '=', so the spacing
        /// around it and anything after it stay ("gfx_aniso = 2" becomes "gfx_aniso = 16"); a
        /// name (the DLL, the loot key) takes everything after '=', so it is written exactly as
        /// the proxy will read it ("real_d3d9 = old.dll" becomes "real_d3d9 =dxvk_d3d9.dll").
        /// </summary>
        static Regex ValueRx(Entry e)
        {
            string key = @"^[ \t]*" + Regex.Escape(e.Key) + @"[ \t]*=";
            return new Regex(e.Text ? key + "(?<v>.*)$" : key + @"[ \t]*(?<v>[^ \t]*)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // ------------------------------------------------------------------
        // user\*.dat [Game Option] Resolution
        // ------------------------------------------------------------------

        static void ApplyResolutions(string gameDir, Settings s, int desktopW, int desktopH)
        {
            string uDir = Path.Combine(gameDir, "user");
            if (!Directory.Exists(uDir)) return;
            // Without a desktop size the game can show, nothing tells a launcher-set resolution
            // from the player's own: the files and the record are left alone.
            if (!IsSupported(desktopW, desktopH)) return;
            // The game rewrites these files while it runs; never touch them under a live client.
            if (JournalHotkey.ClientRunningFrom(gameDir)) return;
            bool full = s.Fullscreen || s.Borderless;
            foreach (string f in Directory.GetFiles(uDir, "*.dat"))
            {
                if (!f.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)) continue;
                string name = Path.GetFileNameWithoutExtension(f);
                try
                {
                    int w, h;
                    if (!ReadRes(f, out w, out h)) continue;
                    bool ours = s.FullscreenChars.Contains(name);
                    bool atDefault = w == DefaultW && h == DefaultH;
                    bool atDesktop = w == desktopW && h == desktopH;
                    if (full)
                    {
                        if (atDefault && !atDesktop)
                        {
                            WriteRes(f, desktopW, desktopH);
                            s.FullscreenChars.Add(name);
                        }
                        else if (ours && !atDesktop) s.FullscreenChars.Remove(name);   // the player's own pick
                    }
                    else if (ours)
                    {
                        if (atDesktop && !atDefault) WriteRes(f, DefaultW, DefaultH);
                        s.FullscreenChars.Remove(name);
                    }
                }
                catch (Exception ex) { GameLauncher.Log("display: " + Path.GetFileName(f) + ": " + ex.Message); }
            }
        }

        /// <summary>The Resolution line of the [Game Option] section.</summary>
        static Match FindRes(string src)
        {
            bool inSection = false;
            for (int i = 0; i < src.Length;)
            {
                int nl = src.IndexOf('\n', i);
                int end = nl < 0 ? src.Length : nl;
                string line = src.Substring(i, end - i);
                string t = line.Trim();
                if (t.StartsWith("[", StringComparison.Ordinal))
                {
                    if (inSection) return null;
                    inSection = t.Equals("[Game Option]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection)
                {
                    Match m = ResLine.Match(src, i, end - i);
                    if (m.Success) return m;
                }
                i = end + 1;
            }
            return null;
        }

        static bool ReadRes(string path, out int w, out int h)
        {
            w = h = 0;
            Match m = FindRes(L1.GetString(File.ReadAllBytes(path)));
            return m != null && int.TryParse(m.Groups["w"].Value, out w) && int.TryParse(m.Groups["h"].Value, out h);
        }

        /// <summary>Sets the [Game Option] Resolution of one character file; only the two numbers
        /// change. A file without that line is left as it is.</summary>
        public static void WriteRes(string datPath, int w, int h)
        {
            string src = L1.GetString(File.ReadAllBytes(datPath));
            Match m = FindRes(src);
            if (m == null) return;
            Group gw = m.Groups["w"], gh = m.Groups["h"];
            string neu = src.Substring(0, gw.Index) + Num(w) + src.Substring(gw.Index + gw.Length, gh.Index - gw.Index - gw.Length)
                + Num(h) + src.Substring(gh.Index + gh.Length);
            if (neu == src) return;
            WriteReplace(datPath, L1.GetBytes(neu));
        }

        /// <summary>Writes path.tmp, then swaps it in; the .tmp never stays behind.</summary>
        static void WriteReplace(string path, byte[] data)
        {
            string tmp = path + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, data);
                if (!File.Exists(path)) File.Move(tmp, path);
                else
                {
                    try { File.Replace(tmp, path, null); }
                    catch (Exception) { File.Delete(path); File.Move(tmp, path); }
                }
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }
    }
}
