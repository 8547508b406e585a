using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AlnoRel
{
    public sealed class SyncResult
    {
        public string Version;
        public int Checked;
        public int Downloaded;
        public long BytesDownloaded;
        // A new launcher was started; this one must exit without touching the game folder again.
        public bool RestartPending;
    }

    public sealed class UpdateProgress
    {
        // st_checking (Done/Total in files), st_downloading (in bytes), st_selfupdate.
        public string Key;
        public long Done;
        public long Total;
    }

    /// <summary>
    /// Brings the game folder to the service's manifest: checks every file, downloads the bad and
    /// missing ones, and replaces the launcher itself when the manifest carries a different one.
    /// Error keys thrown: err_bad_manifest, err_download_corrupt, err_file_in_use, err_self_update.
    /// </summary>
    public static class Updater
    {
        // The exe names the launcher ships under.
        public static readonly string[] KnownLauncherNames = { "WarcryLauncher.exe", "AlnoRel.exe" };

        const string PartSuffix = ".part";
        const string CacheHeader = "warcry-cache 1";

        static readonly string[] DeviceNames = { "CON", "PRN", "AUX", "NUL" };
        static readonly object Gate = new object();
        static string _self;
        // Stopwatch time of the last successful Sync; 0 means none in this process.
        static long _lastGood;

        /// <summary>
        /// Full path of the running launcher exe. Under Mono the entry assembly is the exe, not
        /// the mono binary.
        /// </summary>
        public static string SelfPath
        {
            get
            {
                if (_self == null)
                {
                    Assembly a = Assembly.GetEntryAssembly();
                    string p = a != null ? a.Location : null;
                    if (string.IsNullOrEmpty(p)) p = Process.GetCurrentProcess().MainModule.FileName;
                    _self = Path.GetFullPath(p);
                }
                return _self;
            }
        }

        /// <summary>
        /// Full path of a manifest path under the game folder, or LauncherError
        /// "err_bad_manifest". Only plain relative names separated by '/' pass: nothing that
        /// climbs out, names a device, or collides with the launcher's own files.
        /// </summary>
        public static string ResolveSafe(string manifestPath)
        {
            // Backslashes and colons are refused outright, which also refuses drive and UNC
            // paths; a leading '/' is rooted, a trailing '/' names a folder.
            if (string.IsNullOrEmpty(manifestPath) || manifestPath.IndexOf('\\') >= 0 || manifestPath.IndexOf(':') >= 0
                || manifestPath[0] == '/' || manifestPath[manifestPath.Length - 1] == '/')
                throw new LauncherError("err_bad_manifest");
            string[] segs = manifestPath.Split('/');
            foreach (string seg in segs)
                if (!SegmentOk(seg)) throw new LauncherError("err_bad_manifest");
            string name = segs[segs.Length - 1];
            // The launcher's settings and cache are its own, never the service's.
            if (segs.Length == 1 && (name.Equals(Settings.IniName, StringComparison.OrdinalIgnoreCase)
                || name.Equals(Settings.CacheName, StringComparison.OrdinalIgnoreCase)))
                throw new LauncherError("err_bad_manifest");
            // The self-update names, at any depth, for every known launcher name and the name
            // this exe actually runs under.
            List<string> names = new List<string>(KnownLauncherNames);
            names.Add(Path.GetFileName(SelfPath));
            foreach (string n in names)
                if (name.Equals(n + ".old", StringComparison.OrdinalIgnoreCase) || name.Equals(n + ".new", StringComparison.OrdinalIgnoreCase))
                    throw new LauncherError("err_bad_manifest");

            return Path.GetFullPath(Path.Combine(Settings.GameFolder, Path.Combine(segs)));
        }

        // One path segment: not empty, not "." or "..", no trailing dot or space (Windows drops
        // them), no device name with or without an extension, and no updater temporary name
        // (*.part).
        static bool SegmentOk(string seg)
        {
            if (seg.Length == 0 || seg == "." || seg == "..") return false;
            char last = seg[seg.Length - 1];
            if (last == '.' || last == ' ') return false;
            if (seg.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase)) return false;
            // Windows reads "nul.txt" and "COM1 .log" as the device, so only the part before the
            // first dot counts, with trailing spaces removed.
            int dot = seg.IndexOf('.');
            string stem = (dot >= 0 ? seg.Substring(0, dot) : seg).TrimEnd(' ').ToUpperInvariant();
            if (Array.IndexOf(DeviceNames, stem) >= 0) return false;
            if (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9')
                return false;
            return true;
        }

        /// <summary>Lowercase SHA-256 hex of a file's bytes.</summary>
        public static string HashFile(string path)
        {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
            using (SHA256 h = SHA256.Create())
                return Api.Hex(h.ComputeHash(f));
        }

        /// <summary>
        /// True when no Sync has succeeded in this process within span.
        /// </summary>
        public static bool SyncStale(TimeSpan span)
        {
            long t = Interlocked.Read(ref _lastGood);
            if (t == 0) return true;
            return (Stopwatch.GetTimestamp() - t) / (double)Stopwatch.Frequency > span.TotalSeconds;
        }

        /// <summary>
        /// Deletes SelfPath + ".old" left by a self-update. The old process may still hold it for
        /// a moment, so this retries for about five seconds. Never throws.
        /// </summary>
        public static void CleanupOld()
        {
            try { TryDelete(SelfPath + ".old", 20); }
            catch (Exception) { }
        }

        // True when the file is gone afterwards.
        static bool TryDelete(string path, int tries)
        {
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    if (!File.Exists(path)) return true;
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return true;
                }
                catch (Exception) { }
                if (i < tries - 1) Thread.Sleep(250);
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// Checks every manifest file and downloads the bad and missing ones. When the manifest's
        /// copy of this launcher differs, only that is replaced: the new launcher is started with
        /// args plus "--updated" and the result has RestartPending set.
        /// </summary>
        public static SyncResult Sync(Manifest m, bool full, Action<UpdateProgress> progress, string[] args)
        {
            // One sync at a time: the game folder and launcher.cache are shared.
            lock (Gate)
            {
                // Every path is resolved before anything on disk is touched, so a bad manifest
                // changes nothing.
                int n = m.Files.Count;
                string[] paths = new string[n];
                int self = -1;
                for (int i = 0; i < n; i++)
                {
                    paths[i] = ResolveSafe(m.Files[i].Path);
                    if (string.Equals(paths[i], SelfPath, StringComparison.OrdinalIgnoreCase)) self = i;
                }

                SyncResult r = new SyncResult { Version = m.Version, Checked = n };
                // The launcher is checked first: a new one carries on with the rest itself.
                if (self >= 0 && !Eq(HashFile(SelfPath), m.Files[self].Sha256))
                {
                    SelfUpdate(m.Files[self], progress, args);
                    r.Checked = 1;
                    r.RestartPending = true;
                    return r;
                }

                string cachePath = Path.Combine(Settings.GameFolder, Settings.CacheName);
                Dictionary<string, CacheEntry> cache = LoadCache(cachePath);
                Dictionary<string, CacheEntry> next = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    List<int> bad = new List<int>();
                    long total = 0;
                    for (int i = 0; i < n; i++)
                    {
                        Report(progress, "st_checking", i, n);
                        if (i == self) continue;
                        ManifestFile f = m.Files[i];
                        CacheEntry e = Check(f, paths[i], full, cache);
                        if (e != null) next[f.Path] = e;
                        else { bad.Add(i); total += f.Size; }
                    }
                    Report(progress, "st_checking", n, n);

                    long done = 0;
                    foreach (int i in bad)
                    {
                        ManifestFile f = m.Files[i];
                        long got = Download(f, paths[i], progress, done, total);
                        done += got;
                        r.BytesDownloaded += got;
                        r.Downloaded++;
                        next[f.Path] = Record(paths[i], f.Sha256);
                    }
                    if (bad.Count > 0) Report(progress, "st_downloading", total, total);
                }
                finally
                {
                    // Saved on failure too, so files verified before the error are not hashed
                    // again next time.
                    SaveCache(cachePath, next);
                }
                Interlocked.Exchange(ref _lastGood, Stopwatch.GetTimestamp());
                return r;
            }
        }

        // The cache entry for a good file, or null for a bad or missing one. Quick mode trusts a
        // file whose size and last-write time are what the cache recorded with this sha.
        static CacheEntry Check(ManifestFile f, string full, bool fullCheck, Dictionary<string, CacheEntry> cache)
        {
            FileInfo fi = new FileInfo(full);
            if (!fi.Exists) return null;
            CacheEntry c;
            if (!fullCheck && cache.TryGetValue(f.Path, out c) && c.Size == fi.Length
                && c.Ticks == fi.LastWriteTimeUtc.Ticks && Eq(c.Sha, f.Sha256))
                return c;
            // A shipped file switched to another game language or pack counts as good, so an
            // update never undoes the switch.
            if (Eq(HashFile(full), f.Sha256) || GameLanguage.IsShippedVariant(f.Path, full, f.Sha256))
                return Record(full, f.Sha256);
            return null;
        }

        // Downloads one file to <file>.part, checks its hash, then moves it over the old file.
        // Returns the bytes received.
        static long Download(ManifestFile f, string full, Action<UpdateProgress> progress, long doneBefore, long total)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string part = full + PartSuffix;
            long got = Fetch(f, part, progress, "st_downloading", doneBefore, total);
            try
            {
                if (File.Exists(full)) { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); }
                File.Move(part, full);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                TryDelete(part, 1);
                throw new LauncherError("err_file_in_use", f.Path);
            }
            return got;
        }

        // Streams the service's copy of f into part and checks size and SHA-256; a bad copy is
        // deleted and reported as err_download_corrupt.
        static long Fetch(ManifestFile f, string part, Action<UpdateProgress> progress, string key, long doneBefore, long total)
        {
            long got = 0;
            bool ok = false;
            try
            {
                using (Stream s = Api.OpenFile(f.Path))
                using (FileStream o = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    byte[] buf = new byte[65536];
                    int k;
                    while ((k = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        got += k;
                        o.Write(buf, 0, k);
                        Report(progress, key, doneBefore + got, total);
                    }
                }
                if (got != f.Size || !Eq(HashFile(part), f.Sha256)) throw new LauncherError("err_download_corrupt", f.Path);
                ok = true;
                return got;
            }
            finally
            {
                if (!ok) TryDelete(part, 1);
            }
        }

        // Replaces the running exe with the manifest's copy and starts it with args plus
        // "--updated". The running exe can be renamed but not overwritten, so it moves to
        // SelfPath + ".old", which the new launcher deletes.
        static void SelfUpdate(ManifestFile f, Action<UpdateProgress> progress, string[] args)
        {
            string self = SelfPath;
            string part = self + PartSuffix;
            string old = self + ".old";
            Report(progress, "st_selfupdate", 0, f.Size);
            Fetch(f, part, progress, "st_selfupdate", 0, f.Size);
            // A .old still held by an earlier launcher blocks the swap.
            if (!TryDelete(old, 8)) { TryDelete(part, 1); throw new LauncherError("err_self_update", old); }
            try { File.Move(self, old); }
            catch (Exception ex) { TryDelete(part, 1); throw new LauncherError("err_self_update", ex.Message); }
            try
            {
                File.Move(part, self);
                List<string> a = new List<string>(args ?? new string[0]);
                if (!a.Exists(x => x.Equals("--updated", StringComparison.OrdinalIgnoreCase))) a.Add("--updated");
                ProcessStartInfo psi = new ProcessStartInfo(self, JoinArgs(a));
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(self);
                using (Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                // The old launcher goes back in place, so a failed restart leaves a working
                // install.
                try
                {
                    if (File.Exists(self)) File.Delete(self);
                    File.Move(old, self);
                }
                catch (Exception) { }
                TryDelete(part, 1);
                throw new LauncherError("err_self_update", ex.Message);
            }
            Report(progress, "st_selfupdate", f.Size, f.Size);
        }

        // A command line of these arguments; one with a space (a folder name) is quoted.
        static string JoinArgs(List<string> args)
        {
            List<string> q = args.ConvertAll(a => a.Length == 0 || a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a);
            return string.Join(" ", q);
        }

        static void Report(Action<UpdateProgress> progress, string key, long done, long total)
        {
            if (progress != null) progress(new UpdateProgress { Key = key, Done = done, Total = total });
        }

        static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // ---------- launcher.cache ----------

        // What the quick check knows of one file: size and last-write time (UTC ticks) when it
        // last matched sha. Only manifest paths and file facts; no service address.
        sealed class CacheEntry
        {
            public long Size;
            public long Ticks;
            public string Sha;
        }

        static CacheEntry Record(string full, string sha)
        {
            FileInfo fi = new FileInfo(full);
            return new CacheEntry { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Sha = sha.ToLowerInvariant() };
        }

        // One line per file: sha, size, ticks, manifest path, tab-separated (a manifest path has
        // no control characters). A missing or unreadable cache is an empty one.
        static Dictionary<string, CacheEntry> LoadCache(string path)
        {
            Dictionary<string, CacheEntry> d = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return d;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0 || lines[0] != CacheHeader) return d;
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] t = lines[i].Split('\t');
                    long size, ticks;
                    if (t.Length == 4 && long.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)
                        && long.TryParse(t[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                        d[t[3]] = new CacheEntry { Sha = t[0], Size = size, Ticks = ticks };
                }
            }
            catch (Exception) { d.Clear(); }
            return d;
        }

        // Written to a temporary name and moved into place; the cache is advisory, so a failed
        // save is ignored.
        static void SaveCache(string path, Dictionary<string, CacheEntry> d)
        {
            string tmp = path + PartSuffix;
            try
            {
                StringBuilder sb = new StringBuilder(CacheHeader + "\n");
                foreach (KeyValuePair<string, CacheEntry> kv in d)
                    sb.Append(kv.Value.Sha).Append('\t').Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(kv.Key).Append('\n');
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception) { TryDelete(tmp, 1); }
        }
    }
}
