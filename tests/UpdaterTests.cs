/*
 * Exercises the file updater against the shared service. It covers the first full download, repair
 * of altered or deleted files, the quick check that trusts timestamps, path validation of manifest
 * entries, and update-only runs of the launcher as a child. The self-update test serves a longer
 * launcher exe from its own service. It checks that a new process finishes the update and replaces
 * the running copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlnoRel.Tests
{
    [Collection("svc")]
    public class UpdaterTests
    {
        readonly Service _svc;
        public UpdaterTests(GameService g) { _svc = g.Svc; }

        /// <summary>
        /// Returns only the count of files downloaded. Null and an empty array fill Sync's other
        /// parameters.
        /// </summary>
        static int Sync(Manifest m, bool full) => Updater.Sync(m, full, null, new string[0]).Downloaded;

        /// <summary>
        /// XOR with 0x5A always changes the byte, so the hash breaks while the size stays the same.
        /// </summary>
        static void Flip(string path, int at)
        {
            byte[] b = File.ReadAllBytes(path);
            b[at] ^= 0x5A;
            File.WriteAllBytes(path, b);
        }

        [Fact]
        public void SyncDownloadsRepairsAndVerifies()
        {
            using (new Saved())
            using (var g = new Tmp())
            {
                Settings.GameFolder = g.Dir;
                Endpoint.Override(_svc.Url, null);
                Manifest m = Api.GetManifest();
                // An empty folder downloads every manifest file. A repeat sync with nothing
                // changed downloads none.
                Assert.Equal(m.Files.Count, Sync(m, false));
                Assert.All(m.Files, f => Assert.Equal(f.Sha256, Updater.HashFile(Updater.ResolveSafe(f.Path))));
                Assert.Equal(0, Sync(m, false));

                ManifestFile client = m.Files.Single(f => f.Path == "ClientV1.bin");
                string cp = Updater.ResolveSafe(client.Path);
                // The write also moves the timestamp, so even a quick sync finds the file and
                // refetches just it.
                Flip(cp, (int)client.Size / 2);
                Assert.Equal(1, Sync(m, false));
                Assert.Equal(client.Sha256, Updater.HashFile(cp));

                string conf = Updater.ResolveSafe("data/Configure.dat");
                File.Delete(conf);
                Assert.Equal(1, Sync(m, false));
                Assert.True(File.Exists(conf));

                // A new timestamp on intact content downloads nothing. Corrupting the file and
                // then restoring that same timestamp hides the change from the quick sync (0).
                // Only the full sync rehashes the file and repairs it (1).
                var t = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(cp, t);
                Assert.Equal(0, Sync(m, false));
                Flip(cp, 1);
                File.SetLastWriteTimeUtc(cp, t);
                Assert.Equal(0, Sync(m, false));
                Assert.Equal(1, Sync(m, true));
                Assert.Equal(client.Sha256, Updater.HashFile(cp));
            }
        }

        [Fact]
        public void ResolveSafeRefusesUnsafePaths()
        {
            using (new Saved())
            using (var g = new Tmp())
            {
                Settings.GameFolder = g.Dir;
                // Every entry must give err_bad_manifest. The list has parent or dot segments,
                // rooted, drive and UNC paths, backslashes, empty segments or names, and device
                // names even with an extension or trailing space. It also has the launcher's own
                // files, .part/.old/.new suffixes, trailing dots or spaces, and ':'.
                string[] bad = { "../evil.dll", "data/../../evil.dll", "/abs.dll", "C:/Windows/evil.dll", "C:evil",
                    "\\\\server\\share\\x", "data\\x.tbl", "data//x", "data/./x", ".", "CON", "data/nul.txt", "com1",
                    "LPT9.log", "aux .txt", "launcher.ini", "LAUNCHER.CACHE", "x.part", "data/y.PART", "WarcryLauncher.exe.old",
                    "data/AlnoRel.exe.new", "a/b/", "", "data/x. ", "data/x.", "file:stream" };
                foreach (string p in bad) Assert.True(Env.Code(() => Updater.ResolveSafe(p)) == "err_bad_manifest", p);

                // Accepted paths resolve under the game folder, with '/' split into OS separators.
                // Spaces, non-ASCII names, launcher.ini below the root and CONFIG.SYS all pass.
                Assert.Equal(Path.Combine(g.Dir, "ClientV1.bin"), Updater.ResolveSafe("ClientV1.bin"));
                foreach (string p in new[] { "sound/backmusic/rog emperol city.ogg", "textures/환경-01.bds", "data/launcher.ini", "CONFIG.SYS" })
                    Assert.Equal(Path.Combine(g.Dir, Path.Combine(p.Split('/'))), Updater.ResolveSafe(p));
            }
        }

        [Fact]
        public void UpdateOnlyFailsWithoutService()
        {
            using (var g = new Tmp())
            {
                // With no service reachable, the run must exit 1 and print UPDATE FAILED.
                var r = Env.Run("--update-only --game-dir \"" + g.Dir + "\" --service " + Env.DeadUrl());
                Assert.True(r.Exit == 1 && r.Out.Contains("UPDATE FAILED"), r.Out);
            }
        }

        [Fact]
        public void SelfUpdateReplacesTheRunningLauncher()
        {
            // The game folder's name contains a space.
            using (var game = new Tmp("game folder"))
            using (var served = new Tmp())
            {
                string bin = Path.GetDirectoryName(Env.Launcher);
                foreach (string f in new[] { "WarcryLauncher.exe", "WarcryLauncher.exe.config", "libwinapi.so" })
                    File.Copy(Path.Combine(bin, f), game[f]);
                // The served exe is the current launcher plus four extra bytes, so its hash
                // differs from the copy in the game folder.
                byte[] newer = File.ReadAllBytes(Env.Launcher).Concat(new byte[] { 1, 2, 3, 4 }).ToArray();
                File.WriteAllBytes(served["WarcryLauncher.exe"], newer);
                string exe = game["WarcryLauncher.exe"], report = game["report.txt"];
                int firstPid = 0;
                using (var svc = new Service(served.Dir))
                    try
                    {
                        var r = Env.Run("--update-only --service " + svc.Url + " --report \"" + report + "\"", null, exe);
                        firstPid = r.Pid;
                        // Exit code 3 with SELF-UPDATE is the run that handed over to another
                        // launcher process.
                        Assert.True(r.Exit == 3 && r.Out.Contains("SELF-UPDATE"), r.Out);
                        // Report lines are tagged with the writing process's pid. The UPDATE OK
                        // line must come from a pid other than the first run's.
                        var ok = new Regex(@"\[pid (\d+)\] UPDATE OK");
                        Assert.True(Env.Until(() => File.Exists(report) && ok.IsMatch(File.ReadAllText(report))), "no UPDATE OK");
                        Assert.NotEqual(r.Pid.ToString(), ok.Match(File.ReadAllText(report)).Groups[1].Value);
                        Assert.Equal(newer, File.ReadAllBytes(exe));
                        // The .old copy of the replaced exe must be gone within 10 s.
                        Assert.True(Env.Until(() => !File.Exists(exe + ".old"), 10000), ".old left");
                    }
                    finally
                    {
                        // Kills every process named in the report except the first run, so a
                        // relaunched launcher cannot outlive the test. Errors for processes that
                        // have already exited are ignored.
                        if (File.Exists(report))
                            foreach (Match pid in Regex.Matches(File.ReadAllText(report), @"\[pid (\d+)\]"))
                                if (pid.Groups[1].Value != firstPid.ToString())
                                    try { System.Diagnostics.Process.GetProcessById(int.Parse(pid.Groups[1].Value)).Kill(); } catch (Exception) { }
                    }
            }
        }
    }
}
