/*
 * Switches the in-game text language by rewriting the language tag in data\Configure.dat and by
 * installing or rolling back a file-level translation pack under data\lang. Decode and Encode
 * convert between the stored bytes and Latin-1 text, and Normalize and Transform edit that text.
 * Transform calls Normalize first, so the text is brought back to its eng form before a new copy
 * is inserted. Apply runs the Configure.dat rewrite and then ApplyPack, and stores the pack
 * outcome in the shared static LastPackResult. Pack files are listed in data\lang\kor\pack.json
 * and are checked by SHA-256 before any copy or delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace AlnoRel
{
    /// <summary>In-game text language. eng is the client baseline; kor and vit are
    /// translations. The language tag lives in data\Configure.dat: a header up to
    /// the first NUL, then line-folded base64 of the Latin-1 text, then a NUL.
    /// The translation pack under data\lang is installed or retired alongside.</summary>
    public static class GameLanguage
    {
        /// <summary>
        /// Names is index-aligned with Codes, so Names[i] is the display text for Codes[i].
        /// </summary>
        public static readonly string[] Codes =
            { "eng", "kor", "vit" };

        public static readonly string[] Names =
            { "English", "\uD55C\uAD6D\uC5B4 (Korean)", "Ti\u1EBFng Vi\u1EC7t (Vietnamese)" };

        /// <summary>
        /// Returns false for null; "KOR" is valid because the lookup lower-cases its input.
        /// </summary>
        public static bool IsValid(string v)
        {
            // Case-insensitive on purpose; callers lower-case the code afterwards before comparing
            // it to "eng" or PackLang.
            return v != null && Array.IndexOf(Codes, v.ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Backslash form, used for file access under the game directory.
        /// </summary>
        public const string RelPath = @"data\Configure.dat";
        /// <summary>
        /// Slash form, which IsShippedVariant compares manifest paths against to pick the
        /// Configure.dat check.
        /// </summary>
        public const string ManifestPath = "data/Configure.dat";
        /// <summary>
        /// The only code with a translation pack; ApplyPack restores the English files for every
        /// other code.
        /// </summary>
        public const string PackLang = "kor";

        /// <summary>
        /// Code page 28591 maps each byte to exactly one char and back, so a decode and re-encode
        /// keeps every byte.
        /// </summary>
        static readonly Encoding L1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Group 1 is everything up to the opening quote, group 2 the code and group 3 the closing
        /// quote, so "${1}code${3}" swaps only the code; for &lt;language&gt; { lang = "kor" group
        /// 2 is kor.
        /// </summary>
        static readonly Regex LangRx = new Regex(
            @"(<language>\s*\{\s*lang\s*=\s*"")([^""]*)("")",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// A null Header marks a file that was plain text; Encode then writes Text back without
        /// base64.
        /// </summary>
        class Doc
        {
            public string Header;   // "@WIN32#"
            public string Text;
        }

        static Doc Decode(byte[] b)
        {
            Doc d = new Doc();
            string s = L1.GetString(b);
            if (!s.StartsWith("@WIN32#", StringComparison.Ordinal))
            {
                d.Text = s; // already plain text
                return d;
            }
            // The first NUL ends the header; a marked file without one yields null, which
            // ApplyConfigure reports as "unreadable".
            int z = s.IndexOf('\0');
            if (z < 0) return null;
            d.Header = s.Substring(0, z);
            string body = s.Substring(z + 1);

            // Strip the line folding and the NUL terminator, then restore the
            // base64 padding.
            body = body.Replace("\n", "").Replace("\r", "");
            // The trailing NUL and any '=' are dropped and padding is rebuilt from the length, so
            // files ending in "==" after Encode still decode.
            string core = body.TrimEnd('\0').TrimEnd('=');
            // Example: a 10-char core gets pad 2 and an 8-char core gets 0; a length of 4k+1 gives
            // pad 3, which base64 cannot represent.
            int pad = (4 - core.Length % 4) % 4;
            if (pad == 3) return null; // no valid base64 of this length
            d.Text = L1.GetString(Convert.FromBase64String(core + new string('=', pad)));
            return d;
        }

        /// <summary>
        /// Output is header, NUL, base64 folded into lines of at most 72 chars each ending in '\n',
        /// then a final NUL.
        /// </summary>
        static byte[] Encode(Doc d)
        {
            if (d.Header == null) return L1.GetBytes(d.Text);
            byte[] raw = L1.GetBytes(d.Text);
            string b64 = Convert.ToBase64String(raw);
            // A byte count divisible by three gives base64 without padding, and two '=' are
            // appended anyway; Decode strips trailing '=' before re-padding.
            if (raw.Length % 3 == 0)
                b64 += "==";
            // Capacity estimate: header, base64, one '\n' per 72-char line, plus slack for the
            // NULs.
            StringBuilder sb = new StringBuilder(d.Header.Length + b64.Length + b64.Length / 72 + 4);
            sb.Append(d.Header).Append('\0');
            for (int i = 0; i < b64.Length; i += 72)
            {
                sb.Append(b64, i, Math.Min(72, b64.Length - i));
                sb.Append('\n');
            }
            sb.Append('\0'); // terminator
            return L1.GetBytes(sb.ToString());
        }

        /// <summary>Text of the &lt;eng&gt; block that follows &lt;client&gt;, from
        /// the tag up to and including its closing brace, if nothing stands between
        /// tag and opening brace and the braces hold no nested brace. endIdx is the
        /// index after the closing brace.</summary>
        static string EngBody(string t, out int endIdx)
        {
            endIdx = -1;
            // Only an <eng> tag after the first <client> counts.
            int ch = t.IndexOf("<client>", StringComparison.Ordinal);
            if (ch < 0) return null;
            int tag = t.IndexOf("<eng>", ch, StringComparison.Ordinal);
            if (tag < 0) return null;
            int b = t.IndexOf('{', tag), e = b < 0 ? -1 : t.IndexOf('}', b);
            // A '{' between the opening and closing brace means a nested block, which this scan
            // cannot bound, so it gives up.
            if (b < 0 || e < 0 || t.IndexOf('{', b + 1, e - b - 1) >= 0) return null;
            // tag + 5 is just past the five characters of "<eng>"; only whitespace may separate
            // the tag from '{'.
            if (t.Substring(tag + 5, b - tag - 5).Trim().Length != 0) return null;
            endIdx = e + 1;
            // The returned body starts just after "<eng>" and ends with the closing brace; for
            // "<eng> {a}" it is " {a}".
            return t.Substring(tag + 5, endIdx - tag - 5);
        }

        /// <summary>Removes a locale copy of the eng block placed directly after it
        /// by <see cref="Transform"/>, and sets the language tag to eng.</summary>
        static string Normalize(string t)
        {
            int end;
            string body = EngBody(t, out end);
            // Without a readable eng block, only the tag is reset.
            if (body != null)
            {
                foreach (string c in Codes)
                {
                    if (c == "eng") continue;
                    // Pattern: CRLF, up to two tabs, the code's tag, then the exact eng body,
                    // which is the shape Transform inserts.
                    Regex rx = new Regex("\\r\\n\\t{0,2}<" + c + ">" + Regex.Escape(body),
                        RegexOptions.CultureInvariant);
                    Match m = rx.Match(t, end);
                    // The copy is removed only when it begins exactly at the end of the eng block,
                    // not anywhere later in the text.
                    if (m.Success && m.Index == end)
                        t = t.Remove(m.Index, m.Length);
                }
            }
            // Tag last, and unconditionally.
            return LangRx.Replace(t, "${1}" + "eng" + "${3}", 1);
        }

        /// <summary>Rewrites the resource for the given code: the language tag
        /// names the code and a copy of the eng block is inserted after it under
        /// the code's own tag. Returns null when there is no language tag.</summary>
        static string Transform(string t, string code)
        {
            // Normalizing first removes an earlier inserted copy, so switching kor to vit leaves a
            // single vit block.
            t = Normalize(t);
            // Checked after Normalize, which leaves a text without a tag unchanged.
            if (!LangRx.IsMatch(t)) return null;
            if (code == "eng") return t;
            t = LangRx.Replace(t, "${1}" + code + "${3}", 1);
            int end;
            string body = EngBody(t, out end);
            // Without an eng block, only the tag is changed.
            if (body == null) return t; // eng-only source
            string block = "<" + code + ">" + body;
            // after is the text length once CRLF and the block are added, before any tabs.
            int after = t.Length + 2 + block.Length;
            // The tabs round the new length up to a multiple of three; for after = 100 two tabs
            // make it 102, so Encode takes its byte-count-divisible-by-three path.
            int tabs = (3 - after % 3) % 3;
            return t.Insert(end, "\r\n" + new string('\t', tabs) + block);
        }

        /// <summary>Configure.dat relink for the code, then the translation pack
        /// (LastPackResult holds the pack outcome). Returns "written:", "unchanged",
        /// "missing", "error:" and the like.</summary>
        public static string Apply(string gameDir, string code)
        {
            // The pack step runs whatever ApplyConfigure returned; an invalid code is applied as
            // eng.
            string r = ApplyConfigure(gameDir, code);
            try
            {
                // ApplyPack compares with PackLang ordinally, so the code is lower-cased here.
                LastPackResult = ApplyPack(gameDir, IsValid(code) ? code.ToLowerInvariant() : "eng");
            }
            catch (Exception ex)
            {
                LastPackResult = "error:" + ex.GetType().Name;
            }
            return r;
        }

        static string ApplyConfigure(string gameDir, string code)
        {
            try
            {
                if (!IsValid(code)) code = "eng";  // unknown code -> eng
                code = code.ToLowerInvariant();
                string path = Path.Combine(gameDir, RelPath);
                if (!File.Exists(path)) return "missing";
                byte[] old = File.ReadAllBytes(path);
                Doc d = Decode(old);
                if (d == null) return "unreadable";
                string t = Transform(d.Text, code);
                if (t == null) return "no-language-node";
                d.Text = t;
                byte[] neu = Encode(d);
                // Checked before the running-client test, so a no-op is still reported as
                // "unchanged" while the client runs.
                if (BytesEqual(neu, old)) return "unchanged";
                if (JournalHotkey.ClientRunningFrom(gameDir)) return "client-running";
                // The new bytes go to a .tmp file first, which is then copied over the original
                // and deleted.
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, neu);
                File.Copy(tmp, path, true);
                File.Delete(tmp);
                return "written:" + code;
            }
            catch (Exception e) { return "error:" + e.GetType().Name; }
        }

        /// <summary>The language tag of the local resource, or null if unreadable.</summary>
        public static string Current(string gameDir)
        {
            // Returns the tag exactly as stored, not lower-cased; a missing file, a failed read or
            // a missing tag gives null.
            try
            {
                Doc d = Decode(File.ReadAllBytes(Path.Combine(gameDir, RelPath)));
                Match m = d == null ? null : LangRx.Match(d.Text);
                return m != null && m.Success ? m.Groups[2].Value : null;
            }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------
        // Translation pack
        // ---------------------------------------------------------------

        public sealed class PackEntry
        {
            public string Path;      // game-relative, '/'-separated
            public string Pack;      // pack-relative
            public string PackSha;   // pack translation bytes
            public string BaseSha;   // base bytes
            public string Base;      // base target
        }

        /// <summary>
        /// Rejects empty paths and any containing "..", ':' or a leading slash by throwing
        /// InvalidDataException; "data/x.txt" becomes gameDir\data\x.txt.
        /// </summary>
        static string Full(string gameDir, string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                rel.IndexOf(':') >= 0 || rel.StartsWith("/") || rel.StartsWith("\\"))
                throw new InvalidDataException("bad path " + rel);
            return Path.Combine(gameDir, rel.Replace('/', '\\'));
        }

        /// <summary>null when the pack manifest is missing or has no file list.</summary>
        public static List<PackEntry> ReadPack(string gameDir, string code)
        {
            // JSON that fails to parse throws out of this method; only a missing file or an absent
            // "files" array returns null.
            string mp = Path.Combine(gameDir, @"data\lang\" + code + @"\pack.json");
            if (!File.Exists(mp)) return null;
            JavaScriptSerializer j = new JavaScriptSerializer();
            Dictionary<string, object> o = j.DeserializeObject(File.ReadAllText(mp, Encoding.UTF8))
                as Dictionary<string, object>;
            if (o == null || !o.ContainsKey("files") || !(o["files"] is object[])) return null;
            List<PackEntry> list = new List<PackEntry>();
            foreach (object item in (object[])o["files"])
            {
                var d = item as Dictionary<string, object>;
                if (d == null) continue;
                PackEntry e = new PackEntry
                {
                    Path = S(d, "path"), Pack = S(d, "pack"),
                    PackSha = S(d, "pack_sha256"), BaseSha = S(d, "base_sha256"), Base = S(d, "base"),
                };
                // Entries lacking path, pack or either hash are dropped silently; base is
                // optional.
                if (e.Path == null || e.Pack == null || e.PackSha == null || e.BaseSha == null) continue;
                // A missing base makes the entry inline: its English original lives at the same
                // path.
                if (e.Base == null) e.Base = e.Path;
                list.Add(e);
            }
            return list;
        }

        static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) ? v as string : null;
        }

        /// <summary>
        /// Lowercase hex SHA-256, or null when the file is absent; the share flags let the hash run
        /// while another process holds the file open for writing or deleting.
        /// </summary>
        static string Sha(string path)
        {
            if (!File.Exists(path)) return null;
            using (SHA256 h = SHA256.Create())
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete, 65536))
            {
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h.ComputeHash(f))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A null hash never matches, so a missing file never counts as a given version.
        /// </summary>
        static bool Eq(string a, string b)
        {
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies to dest.tmp first, then replaces dest, or moves into place when dest does not
        /// exist yet.
        /// </summary>
        static void CopyReplace(string src, string dest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string tmp = dest + ".tmp";
            File.Copy(src, tmp, true);
            if (File.Exists(dest)) File.Replace(tmp, dest, null);
            else File.Move(tmp, dest);
        }

        /// <summary>Install the translation pack for the pack language, or restore
        /// the English files from data\lang\eng for any other code.</summary>
        public static string ApplyPack(string gameDir, string code)
        {
            List<PackEntry> entries = null;
            // A pack read error is ignored when restoring English, since restore works from
            // data\lang\eng alone.
            try { entries = ReadPack(gameDir, PackLang); }
            catch (Exception ex) { if (code == PackLang) return "pack-unreadable:" + ex.GetType().Name; }
            string basePack = Path.Combine(gameDir, @"data\lang\eng");
            if (code == PackLang && entries == null) return "no-pack";
            // Returns "none" only when there is neither a pack list nor an English backup folder
            // to restore from.
            if (code != PackLang && entries == null && !Directory.Exists(basePack)) return "none";
            // Checked after the early exits, so "no-pack" and "none" are reported even while the
            // client runs.
            if (JournalHotkey.ClientRunningFrom(gameDir)) return "client-running";
            int installed = 0, already = 0, skipped = 0;
            StringBuilder reason = new StringBuilder();

            if (code == PackLang)
            {
                foreach (PackEntry e in entries)
                {
                    try
                    {
                        // dest is the live game file, src the translated copy, basef the English
                        // backup under data\lang\eng.
                        string dest = Full(gameDir, e.Path), src = Full(gameDir, e.Pack), basef = Full(basePack, e.Path);
                        // Inline packs: Base == Path; the English original is kept
                        // under data\lang\eng.
                        if (!Eq(Sha(src), e.PackSha)) { skipped++; reason.Append(';').Append(e.Path).Append(":pack-mismatch"); continue; }

                        // Hash of the live file, or null when it is absent.
                        string dc = Sha(dest);
                        // Overlay entry: Base differs from Path, so dest is an extra file read
                        // alongside an untouched base.
                        if (!string.Equals(e.Base, e.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            // Overlay pack: base lives at its own path.
                            if (!Eq(Sha(Full(gameDir, e.Base)), e.BaseSha)) { if (File.Exists(dest)) File.Delete(dest); skipped++; reason.Append(';').Append(e.Path).Append(":stale-base"); continue; }
                            // The installed overlay copy already matches the pack, so nothing is
                            // copied.
                            if (Eq(dc, e.PackSha)) { already++; continue; }
                            CopyReplace(src, dest);
                            installed++;
                        }
                        else
                        {
                            // Inline entry already translated: this counts as done only if the
                            // English original can be restored, either because pack and base are
                            // identical or because a backup matching BaseSha exists.
                            if (Eq(dc, e.PackSha)) // already installed: needs the English backup
                            {
                                if (Eq(e.PackSha, e.BaseSha) || Eq(Sha(basef), e.BaseSha)) { already++; continue; }
                                skipped++; reason.Append(';').Append(e.Path).Append(":no-english-backup"); continue;
                            }
                            // The live file is neither the pack nor the expected base, so the
                            // English backup is deleted and the entry skipped.
                            if (!Eq(dc, e.BaseSha)) { if (File.Exists(basef)) File.Delete(basef); skipped++; reason.Append(';').Append(e.Path).Append(":stale-base"); continue; }
                            // The English original is backed up before it is overwritten, and only
                            // when no matching backup exists yet.
                            if (!Eq(Sha(basef), e.BaseSha)) CopyReplace(dest, basef);
                            CopyReplace(src, dest);
                            installed++;
                        }
                    }
                    catch (Exception ex) { skipped++; reason.Append(';').Append(e.Path).Append(":error-").Append(ex.GetType().Name); }
                }
                // Example result: "kor:installed=2,already=1,skipped=1;data/a.txt:pack-mismatch".
                return "kor:installed=" + installed + ",already=" + already + ",skipped=" + skipped + reason;
            }
            // Any other code: restore from data\lang\eng; remove overlay copies
            var ov = new Dictionary<string, PackEntry>(StringComparer.OrdinalIgnoreCase);
            // Overlay copies are deleted outright, and each deletion counts as restored.
            if (entries != null)
                foreach (PackEntry e in entries)
                {
                    // Keys use backslashes so they match rel, which comes from the directory scan
                    // below.
                    ov[e.Path.Replace('/', '\\')] = e;
                    if (!string.Equals(e.Base, e.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string p = Full(gameDir, e.Path);
                            if (File.Exists(p)) { File.Delete(p); installed++; }
                        }
                        catch (Exception ex) { skipped++; reason.Append(';').Append(e.Path).Append(":error-").Append(ex.GetType().Name); }
                    }
                }
            if (Directory.Exists(basePack))
                foreach (string f in Directory.GetFiles(basePack, "*", SearchOption.AllDirectories))
                {
                    // Path relative to data\lang\eng, for example "data\x.txt", which is then
                    // mapped into the game directory.
                    string rel = f.Substring(basePack.Length).Replace('/', '\\').TrimStart('\\');
                    try
                    {
                        if (rel.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) { File.Delete(f); continue; } // interrupted-write remnant
                        // dc is the live file's hash and bc the backup's.
                        string dest = Full(gameDir, rel), dc = Sha(dest), bc = Sha(f);
                        if (Eq(dc, bc)) { already++; continue; }
                        PackEntry re;
                        // A live file listed in the pack whose content is not the pack copy is
                        // left alone; unlisted files, or a missing live file, are always restored.
                        if (dc != null && ov.TryGetValue(rel, out re) && !Eq(dc, re.PackSha))
                        { skipped++; reason.Append(';').Append(rel).Append(":not-pack-copy"); continue; } // user-owned
                        CopyReplace(f, dest);
                        installed++;
                    }
                    catch (Exception ex) { skipped++; reason.Append(';').Append(rel).Append(":error-").Append(ex.GetType().Name); }
                }
            // Example result: "eng:restored=3,already=0,skipped=0".
            return "eng:restored=" + installed + ",already=" + already + ",skipped=" + skipped + reason;
        }
        /// <summary>Last ApplyPack outcome.</summary>
        public static string LastPackResult = "";

        public static bool IsShippedVariant(string manifestPath, string full, string sha256)
        {
            try
            {
                // Paths other than Configure.dat are checked as translation-pack copies.
                if (!string.Equals(manifestPath, ManifestPath, StringComparison.OrdinalIgnoreCase))
                    return IsPackVariant(manifestPath, full, sha256);
                if (!File.Exists(full)) return false;
                Doc d = Decode(File.ReadAllBytes(full));
                if (d == null) return false;
                // Normalizing before hashing lets a file switched to any language match the hash
                // of its eng form.
                string t = Normalize(d.Text);
                byte[] b;
                // Re-encoding with the original header reproduces the stored byte layout, so the
                // hash is over file bytes, not bare text.
                using (SHA256 h = SHA256.Create()) b = h.ComputeHash(Encode(new Doc { Header = d.Header, Text = t }));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return string.Equals(sb.ToString(), sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>True when the file is the pack copy of an entry whose base
        /// hash is the expected one.</summary>
        static bool IsPackVariant(string manifestPath, string full, string sha256)
        {
            if (manifestPath == null || full == null || !File.Exists(full)) return false;
            string rel = manifestPath.Replace('/', '\\');
            // The game directory is recovered by removing the relative path from the absolute one;
            // C:\G\data\x.bin with data/x.bin gives C:\G.
            string abs = Path.GetFullPath(full).Replace('/', '\\');
            if (!abs.EndsWith("\\" + rel, StringComparison.OrdinalIgnoreCase)) return false;
            string gameDir = abs.Substring(0, abs.Length - rel.Length - 1);
            List<PackEntry> entries = ReadPack(gameDir, PackLang);
            if (entries == null) return false;
            foreach (PackEntry e in entries)
            {
                // The first entry with this path and expected base hash decides the result.
                if (string.Equals(e.Path, manifestPath, StringComparison.OrdinalIgnoreCase) && Eq(e.BaseSha, sha256))
                    return Eq(Sha(full), e.PackSha);
            }
            return false;
        }

        static bool BytesEqual(byte[] a, byte[] b)
        {
            // Different lengths fail without a byte scan.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
