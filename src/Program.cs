using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AlnoRel
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int n);

        /// <summary>
        /// Value of a "--name value" option, or null.
        /// </summary>
        private static string Opt(string[] args, string name)
        {
            // The loop stops one short of the end so that a trailing "--name" without a value
            // returns null instead of reading past the array.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        private static bool Has(string[] args, string name)
        {
            foreach (string a in args) if (a.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Stored before anything else so that other code reading Program.Args sees the real
            // arguments.
            Args = args;
            // Overrides arrive before Settings.GameFolder is touched.
            // Precedence: explicit flag > environment variable.
            string so = Opt(args, "--service") ?? Environment.GetEnvironmentVariable("NORTERIO_SERVICE_URL");
            string sp = Opt(args, "--cert-pin") ?? Environment.GetEnvironmentVariable("NORTERIO_CERT_PIN");
            // Must run before any service call or Settings.GameFolder access, so that overrides
            // take effect from the first request.
            Endpoint.Override(so, sp);

            string gd = Opt(args, "--game-dir");
            if (!string.IsNullOrEmpty(gd)) Settings.GameFolder = Path.GetFullPath(gd).TrimEnd('\\');
            else
            {
                // Test-protocol convenience: when the exe is launched against ITS OWN SOURCE
                // TREE (<repo>/src/), use the repo root as the game folder so a bare
                // `WarcryLauncher.exe --selftest --service X` exercises the real client and
                // not a phantom "src\ClientV1.bin". Only when the heuristic is unambiguous
                // (src/Program.cs + ../ClientV1.bin both present); an explicit --game-dir
                // always wins, and an exe running from anywhere else is untouched.
                DirectoryInfo parent = Directory.GetParent(Settings.GameFolder);
                // Both files must exist; a folder that has only one of them keeps the exe's own
                // folder.
                if (File.Exists(Path.Combine(Settings.GameFolder, "src", "Program.cs")) && parent != null
                    && File.Exists(Path.Combine(parent.FullName, Settings.ClientExeName)))
                    Settings.GameFolder = parent.FullName;
            }

            // The second argument is true when the game folder or the service was set explicitly
            // on the command line or through the environment.
            ServerChoice.Init(args, !string.IsNullOrEmpty(gd) || !string.IsNullOrEmpty(so));
            // Evaluated after the game folder is final, because the source-tree redirect above can
            // change it.
            Settings.ServerFolder = File.Exists(Path.Combine(Settings.GameFolder, "ferentus_server.exe"));

            // Runs in the background so that cleaning up after a self-update never delays startup
            // and never keeps the process alive.
            if (Has(args, "--updated")) { Thread t = new Thread(Updater.CleanupOld); t.IsBackground = true; t.Start(); }

            // The test modes are checked in this order and the first match wins. Each one attaches
            // a console and returns its exit code without opening any window.
            if (Has(args, "--serverchoice-test"))
            {
                AttachParentConsole();
                return ServerChoice.SelfTestResolve();
            }
            if (Has(args, "--selftest"))
            {
                AttachParentConsole();
                return SelfTest.Run();
            }
            // Ignored unless --game-dir is also given, and in that case startup falls through to
            // the later checks.
            if (Has(args, "--journal-test") && !string.IsNullOrEmpty(gd))
            {
                AttachParentConsole();
                return SelfTest.RunJournalOnly();
            }
            if (Has(args, "--update-only"))
            {
                AttachParentConsole();
                return UpdateOnly(args);
            }

            if (Has(args, "--shortcut-test"))
            {
                AttachParentConsole();
                return Shortcut.SelfTest();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Settings s = Settings.Load();
            // A failure in the shortcut check must never stop the launcher from opening.
            try { Shortcut.StartupCheck(s); } catch { }
            Application.Run(new MainForm(s, args));
            return 0;
        }

        private static void AttachParentConsole()
        {
            // Attaches to the parent console only when no stdout handle exists, so redirected
            // output keeps going to its file or pipe.
            if (GetStdHandle(-11) == IntPtr.Zero) AttachConsole(-1);
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
        }

        // Non-interactive sync for overnight reliability runs. Same Updater.Sync path the
        // launcher uses, so this exercises download/verify/apply/self-update rather than
        // a parallel implementation. Exit 0 = in sync, 1 = failed, 3 = launcher replaced
        // itself and a fresh one was started.
        private static int UpdateOnly(string[] args)
        {
            string report = Opt(args, "--report");
            Action<string> say = s =>
            {
                Console.WriteLine(s);
                if (report != null)
                {
                    try
                    {
                        // Each report line carries a time and the process id, because after a
                        // self-update two launcher processes can append to the same file.
                        File.AppendAllText(report, DateTime.Now.ToString("HH:mm:ss.fff") + " [pid " + Process.GetCurrentProcess().Id + "] " + s + Environment.NewLine);
                    }
                    catch { }
                }
            };
            try
            {
                // The cleanup runs synchronously here, so the .old check that follows sees its
                // result.
                if (Has(args, "--updated")) { Updater.CleanupOld(); say("started after self-update; .old present: " + File.Exists(Updater.SelfPath + ".old")); }
                Manifest m = Api.GetManifest();
                SyncResult r = Updater.Sync(m, Has(args, "--full"), null, args);
                // The new launcher process carries on the sync, so this process must exit without
                // reporting success.
                if (r.RestartPending) { say("SELF-UPDATE: new launcher started, this copy exits"); return 3; }
                say(string.Format("UPDATE OK version={0} checked={1} downloaded={2} bytes={3} self_sha={4}", r.Version, r.Checked, r.Downloaded, r.BytesDownloaded, Updater.HashFile(Updater.SelfPath)));
                return 0;
            }
            catch (Exception ex)
            {
                say("UPDATE FAILED: " + Theme.Describe(ex) + " [" + ex.GetType().Name + ": " + ex.Message + "]");
                return 1;
            }
        }

        public static string[] Args = new string[0];
    }
}
