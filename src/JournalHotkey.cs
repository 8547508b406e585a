using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace AlnoRel
{
    /// <summary>Rebinds the Keyboard28 entry of the per-character .dat files
    /// under user\ from U to F9, keeping a one-time backup of each file. The
    /// rewrite is skipped when F9 is already bound or the client is running.</summary>
    public static class JournalHotkey
    {
        /// <summary>
        /// Group 2 is the slot number and group 3 the signed value; an optional \r keeps CRLF lines
        /// matching.
        /// </summary>
        static readonly Regex KeyLine = new Regex(
            @"^([ \t]*Keyboard(\d+)[ \t]*=[ \t]*\$I\()(-?\d+)(\)[ \t]*\r?)$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// A key's code sits in bits 16 to 31 of the value: 0x43 &lt;&lt; 16 = 4390912.
        /// </summary>
        public const long F9Value = 4390912L;       // F9 key code 0x43 << 16, no modifier
        public const long UValue = 1441792L;        // U key code 0x16 << 16
        public const int F9Dik = 0x43;              // key code of F9
        /// <summary>
        /// Changing the suffix would stop existing backups from being found, and a second backup
        /// would be made.
        /// </summary>
        public const string BakSuffix = ".bak_ukey"; // name kept for prior installs

        public static Dictionary<string, Result> Apply(string gameDir)
        {
            Dictionary<string, Result> rep = new Dictionary<string, Result>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string uDir = Path.Combine(gameDir, "user");
                if (!Directory.Exists(uDir)) return rep;  // no character made yet
                // The game can rewrite the file while running; never touch it
                // under a live client.
                if (ClientRunningFrom(gameDir)) return rep;
                foreach (string f in Directory.GetFiles(uDir, "*.dat"))
                {
                    // The extra check skips files that the short-name wildcard also matches, such
                    // as ".data".
                    if (!f.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)) continue;
                    rep[Path.GetFileName(f)] = ApplyFile(f);
                }
            }
            catch (Exception) { /* best effort */ }
            return rep;
        }

        public enum Result { Reverted, NotU, F9InUse, NoEntry, Error }  // only Reverted writes

        /// <summary>Edits Keyboard28 of one file; keeps every other byte
        /// (including CRLF) exactly as written by the game.</summary>
        public static Result ApplyFile(string path)
        {
            string tmp = path + ".tmp";
            try
            {
                Encoding enc = Encoding.GetEncoding(28591);
                string src = enc.GetString(File.ReadAllBytes(path));

                Match bind = null;       // first Keyboard28 entry
                bool f9InUse = false;
                foreach (Match m in KeyLine.Matches(src))
                {
                    int n = int.Parse(m.Groups[2].Value);
                    long v;
                    if (!long.TryParse(m.Groups[3].Value, out v)) continue;
                    // Only the first Keyboard28 is considered; a later duplicate is neither edited
                    // nor taken as an F9 binding.
                    if (n == 28) { if (bind == null) bind = m; }
                    else if (((v >> 16) & 0xFFFF) == F9Dik) f9InUse = true;
                }
                if (bind == null) return Result.NoEntry;
                // The file is changed only when it holds the exact U value; U with a modifier
                // gives NotU.
                if (long.Parse(bind.Groups[3].Value) != UValue) return Result.NotU;
                // Never create two F9 bindings.
                if (f9InUse) return Result.F9InUse;

                Group val = bind.Groups[3];
                // Only the digits are replaced, so spacing and line endings stay byte-for-byte the
                // same.
                string neu = src.Substring(0, val.Index) + F9Value + src.Substring(val.Index + val.Length);

                string bak = path + BakSuffix;
                // The first backup is kept, so it always holds the state before any rewrite.
                if (!File.Exists(bak)) File.Copy(path, bak, false);
                // Write to a temp file, then replace; fall back to delete and
                // move where Replace fails.
                File.WriteAllBytes(tmp, enc.GetBytes(neu));
                try { File.Replace(tmp, path, null); }
                catch (Exception) { File.Delete(path); File.Move(tmp, path); }
                return Result.Reverted;
            }
            catch (Exception)
            {
                // A leftover temp file is removed; the original has not been replaced at this
                // point.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                return Result.Error;
            }
        }

        /// <summary>True if a ClientV1 or Warcry process runs from gameDir, or if
        /// such a process's image path cannot be checked. Module paths, not
        /// process names, decide.</summary>
        public static bool ClientRunningFrom(string gameDir)
        {
            string[] want = new string[] {
                Path.GetFullPath(Path.Combine(gameDir, Settings.ClientExeName)),
                Path.GetFullPath(Path.Combine(gameDir, Settings.RenamedClientExeName)) };
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // The name filter is cheap and only selects candidates; the module path
                    // decides.
                    if (!p.ProcessName.StartsWith("ClientV1", StringComparison.OrdinalIgnoreCase)
                        && !p.ProcessName.Equals("Warcry", StringComparison.OrdinalIgnoreCase)) continue;
                    string img = null;
                    // Limited query access is enough to read the image path, and it works on more
                    // processes than full access.
                    IntPtr h = OpenProcess(0x1000 /*QUERY_LIMITED*/, false, p.Id);
                    if (h != IntPtr.Zero)
                    {
                        StringBuilder sb = new StringBuilder(1024);
                        int n = sb.Capacity;
                        // On success n holds the path length with no terminator.
                        if (QueryFullProcessImageName(h, 0, sb, ref n)) img = sb.ToString(0, n);
                        CloseHandle(h);
                    }
                    // If the path cannot be read, the process counts as running, so files are left
                    // alone.
                    if (img == null) return true;  // unknown: be conservative
                    foreach (string w in want)
                        if (string.Equals(Path.GetFullPath(img), w, StringComparison.OrdinalIgnoreCase))
                            return true;
                }
                catch (Exception) { return true; }
                finally { p.Dispose(); }
            }
            return false;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    }
}
