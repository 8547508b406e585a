/*
 * Runs full login-and-launch flows against the shared service of the "svc" collection, and runs
 * the launcher's journal test mode as a child process. The launch test first syncs the game files
 * into a temp folder and registers a fresh account. It then launches twice. The first launch has
 * the journal hotkey off and checks the client's run record and that the user .dat file is left
 * byte for byte. The second has the hotkey on and checks that the .dat binding is rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AlnoRel.Tests
{
    [Collection("svc")]
    public class LaunchTests
    {
        readonly Service _svc;
        public LaunchTests(GameService g) { _svc = g.Svc; }

        /// <summary>
        /// Splits each line at the first '=' only, so values may contain '='. It is read only after
        /// the first start, because after the second start the file holds two args= lines, and
        /// ToDictionary would throw on the duplicate key.
        /// </summary>
        static Dictionary<string, string> Record(string path) => File.ReadAllLines(path)
            .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);

        [Fact]
        public void LoginAndLaunchStartsTheClientWithTheChoices()
        {
            using (new Saved())
            using (var g = new Tmp())
            {
                Settings.GameFolder = g.Dir;
                Endpoint.Override(_svc.Url, null);
                // The sync puts the served game files into the folder before anything is launched.
                Updater.Sync(Api.GetManifest(), false, null, new string[0]);
                // The random suffix keeps the name clear of accounts other tests left on the
                // shared service.
                string name = Api.Register("Play_" + new Random().Next(100000, 999999), "secret1");
                Settings.Active = new Settings { GameLanguage = "kor", FpsCap = 60, Fullscreen = true };
                Directory.CreateDirectory(g["user"]);
                string dat = Path.Combine(g["user"], "X.dat"), run = g["client_run.txt"];
                File.WriteAllText(dat, "[Key]\nKeyboard27 = $I(1048576)\nKeyboard28 = $I(1441792)\n");
                byte[] before = File.ReadAllBytes(dat);

                Settings.JournalHotkeyEnabled = false;
                // Login is given the upper-cased name and must return the name as registered.
                Assert.Equal(name, MainForm.LoginAndLaunch(name.ToUpperInvariant(), "secret1"));
                // Polls for up to 30 s, the Env.Until default, until the record holds the overlay
                // pin line before parsing it.
                Assert.True(Env.Until(() => File.Exists(run) && File.ReadAllText(run).Contains("NORTERIO_OVL_PIN=")), "client not started");
                var rec = Record(run);
                string[] a = rec["args"].Split(' ');
                // The record must hold the host, the service's game port, the literal "Ferentus"
                // and the account name, followed by one positive number as the fifth and last
                // argument.
                Assert.Equal(new[] { "localhost", _svc.GamePort.ToString(), "Ferentus", name }, a.Take(4));
                Assert.True(a.Length == 5 && long.Parse(a[4]) > 0, rec["args"]);
                Assert.Equal(g.Dir, rec["cwd"].TrimEnd('/'));
                Assert.Equal(32, rec["NORTERIO_OVL_TOKEN"].Length);
                Assert.Equal(_svc.Url, rec["NORTERIO_OVL_URL"]);
                // Spaces are removed, so any spacing around '=' in the ini passes.
                Assert.Contains("fps_cap=60", File.ReadAllLines(g["d3d9_proxy.ini"]).Select(l => l.Replace(" ", "")));
                Assert.Equal("kor", GameLanguage.Current(g.Dir));
                // With the hotkey off, the launch must not touch the key bindings file.
                Assert.Equal(before, File.ReadAllBytes(dat));

                // The second launch waits until the first client has exited.
                Assert.True(Env.Until(() => !JournalHotkey.ClientRunningFrom(g.Dir)), "client still running");
                Settings.JournalHotkeyEnabled = true;
                MainForm.LoginAndLaunch(name, "secret1");
                Assert.Contains("Keyboard28 = $I(4390912)", File.ReadAllText(dat));
                // The record file gains a second args= line on the second start.
                Assert.True(Env.Until(() => File.ReadAllLines(run).Count(l => l.StartsWith("args=")) == 2), "second start");
                Assert.True(Env.Until(() => !JournalHotkey.ClientRunningFrom(g.Dir)), "client still running");
            }
        }

        [Fact]
        public void JournalTestModePasses()
        {
            using (var g = new Tmp())
            {
                // The first run points NORTERIO_CONFIGURE_DAT at the repository's Configure.dat
                // and must exit 0.
                var r = Env.Run("--journal-test --game-dir \"" + g.Dir + "\"", new Dictionary<string, string>
                    { { "NORTERIO_CONFIGURE_DAT", Path.Combine(Env.Repo, "stubs", "game", "data", "Configure.dat") } });
                Assert.True(r.Exit == 0, r.Out);
            }
            using (var g = new Tmp())
            {
                // The second run uses a copy of the whole launcher folder inside the temp folder.
                // Its Player.dat holds only an empty [Game Option] section, and the run must exit
                // 2, keep Player.dat and write no launcher.ini.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Env.Launcher))) File.Copy(f, g[Path.GetFileName(f)]);
                Directory.CreateDirectory(g["user"]);
                File.WriteAllText(g["user/Player.dat"], "[Game Option]\n");
                var r = Env.Run("--journal-test --game-dir \"" + g.Dir + "\"", exe: g["WarcryLauncher.exe"]);
                Assert.True(r.Exit == 2 && File.Exists(g["user/Player.dat"]) && !File.Exists(g["launcher.ini"]), r.Out);
            }
        }
    }
}
