using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoRel
{
    // Desktop and Start Menu shortcuts (Warcry.lnk) to the launcher: created on the first run,
    // healed when they point at a launcher that no longer exists, and switched on or off on request.
    public static partial class Shortcut
    {
        public const string LinkName = "Warcry.lnk";
        public const string StartFolder = "Warcry";
        public const string Description = "Warcry - launcher";

        public sealed class LinkInfo
        {
            public string Target = "", WorkDir = "", Icon = "", Args = "";
            public int IconIndex;
        }

        // Everything a start needs to look at, in one place so tests can point it elsewhere.
        public sealed class Env
        {
            /// <summary>
            /// Desktop, Programs, Exe and GameDir must be set, or the link paths below throw.
            /// </summary>
            public string Desktop;     // %USERPROFILE%\Desktop
            public string Programs;    // start menu Programs
            public string Exe;         // WarcryLauncher.exe we are running as
            public string GameDir;     // its folder
            public bool InstallerInstalled;

            public string DesktopLnk { get { return Path.Combine(Desktop, LinkName); } }
            /// <summary>
            /// The Start Menu link sits in its own Warcry subfolder under Programs.
            /// </summary>
            public string StartLnk { get { return Path.Combine(Programs, StartFolder, LinkName); } }
        }

        // Known-folder lookups follow redirected profiles and OneDrive. Guids are the documented
        // known-folder ids; Environment.SpecialFolder is the fallback.
        static readonly Guid FolderDesktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
        static readonly Guid FolderPrograms = new Guid("A77F5D77-2E2B-44C3-A6A2-ABA601054A51");

        [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        static string KnownFolder(Guid id, Environment.SpecialFolder fallback)
        {
            try
            {
                IntPtr p;
                // A zero result with a non-null pointer means success; the string is freed with
                // CoTaskMem as the shell API requires, even when it turns out empty.
                if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out p) == 0 && p != IntPtr.Zero)
                {
                    try
                    {
                        string s = Marshal.PtrToStringUni(p);
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                    finally { Marshal.FreeCoTaskMem(p); }
                }
            }
            catch (Exception) { }
            try { return Environment.GetFolderPath(fallback); }
            catch (Exception) { return null; }
        }
        public static string DesktopDir { get { return KnownFolder(FolderDesktop, Environment.SpecialFolder.DesktopDirectory); } }
        public static string ProgramsDir { get { return KnownFolder(FolderPrograms, Environment.SpecialFolder.Programs); } }

        /// <summary>
        /// Returns null when the file is missing or cannot be read as a link, so callers treat a
        /// broken link the same as no link.
        /// </summary>
        public static LinkInfo Read(string lnk)
        {
            if (!File.Exists(lnk)) return null;
            object o = null;
            try
            {
                o = new CShellLink();
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)o).Load(lnk, 0);
                IShellLinkW l = (IShellLinkW)o;
                LinkInfo r = new LinkInfo();
                StringBuilder sb = new StringBuilder(1024);
                // Each field is read into the same builder, which is cleared after each read;
                // paths longer than 1024 characters are cut off.
                l.GetPath(sb, sb.Capacity, IntPtr.Zero, 4); r.Target = sb.ToString(); sb.Length = 0;
                l.GetWorkingDirectory(sb, sb.Capacity); r.WorkDir = sb.ToString(); sb.Length = 0;
                l.GetArguments(sb, sb.Capacity); r.Args = sb.ToString(); sb.Length = 0;
                l.GetIconLocation(sb, sb.Capacity, out r.IconIndex); r.Icon = sb.ToString();
                // The target is expanded because a raw link path may hold %VAR% parts, and
                // File.Exists needs a real path to decide whether the link is stale.
                try { r.Target = Environment.ExpandEnvironmentVariables(r.Target); } catch (Exception) { }
                return r;
            }
            catch (Exception) { return null; }
            finally { if (o != null) { try { Marshal.FinalReleaseComObject(o); } catch (Exception) { } } }
        }

        // Written to a temp name first, then it replaces the old one in a single move.
        public static void Write(string lnk, string exe, string workDir)
        {
            string dir = Path.GetDirectoryName(lnk);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // A random suffix lets two launchers write at once without sharing a temp file; the
            // "Warcry.tmp" prefix is what the self test looks for.
            string tmp = Path.Combine(dir, "Warcry.tmp" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".lnk");
            object o = null;
            try
            {
                o = new CShellLink();
                IShellLinkW l = (IShellLinkW)o;
                l.SetPath(exe);
                l.SetWorkingDirectory(workDir);
                l.SetArguments("");
                l.SetDescription(Description);
                // The icon comes from the exe itself at index 0, so it follows the launcher when a
                // healed link is rewritten.
                l.SetIconLocation(exe, 0);
                // Show command 1 is the normal window.
                l.SetShowCmd(1);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)o).Save(tmp, true);
            }
            finally { if (o != null) { try { Marshal.FinalReleaseComObject(o); } catch (Exception) { } } }
            // File.Move will not overwrite, so the old link is deleted first; between the two
            // steps, for a moment there is no link at all.
            if (File.Exists(lnk)) File.Delete(lnk);
            File.Move(tmp, lnk);
        }

        static bool SamePath(string a, string b)
        {
            // Trailing backslashes are removed so that "C:\X\" and "C:\X" compare equal; a path
            // that cannot be expanded counts as different.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        // Ours if it points at any known launcher file name, or at any WarcryLauncher*.exe.
        public static bool IsOurs(LinkInfo li)
        {
            if (li == null || string.IsNullOrEmpty(li.Target)) return false;
            string name;
            try { name = Path.GetFileName(li.Target); }
            catch (Exception) { return false; }
            // A link is recognised by file name only, so a shortcut to a launcher in any folder
            // counts as ours.
            foreach (string k in Updater.KnownLauncherNames) if (name.Equals(k, StringComparison.OrdinalIgnoreCase)) return true;
            return name.StartsWith("WarcryLauncher", StringComparison.OrdinalIgnoreCase)
                   && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        // The start-up rule, testable without a UI:
        //  - stale desktop shortcut (ours, target file gone) -> healed to this running exe and
        //    folder, unless the state is "0";
        //  - stale Start Menu shortcut (ours, target file gone) -> healed;
        //  - no state yet (first run) -> missing desktop and Start Menu shortcuts are created,
        //    except the desktop one when an installer left only a Start Menu shortcut; state "1";
        //  - otherwise existing shortcuts and the state value are left untouched.
        // Returns the (possibly updated) settings state; fills log with what it did.
        public static string OnStart(Env e, string state, List<string> log)
        {
            try
            {
                // A null or empty state means first run; "0" means the user turned the desktop
                // link off, and "1" means handled.
                bool first = string.IsNullOrEmpty(state);
                LinkInfo d = Read(e.DesktopLnk), s = Read(e.StartLnk);
                // A stale desktop link is healed only if the user has not turned it off; a link
                // that still works, even one pointing at another install, is left alone.
                if (d != null && IsOurs(d) && !File.Exists(d.Target) && state != "0")
                {
                    Write(e.DesktopLnk, e.Exe, e.GameDir);
                    log.Add("desktop healed (was " + d.Target + ")");
                }
                // The Start Menu link has no on/off state, so a stale one is always healed.
                if (s != null && IsOurs(s) && !File.Exists(s.Target))
                {
                    Write(e.StartLnk, e.Exe, e.GameDir);
                    log.Add("start menu healed (was " + s.Target + ")");
                }
                if (first)
                {
                    // An installer that left a Start Menu shortcut but no desktop one means the
                    // user declined the desktop icon.
                    bool declined = e.InstallerInstalled && d == null && s != null;
                    // The File.Exists check also skips an existing link that could not be read, so
                    // it is never overwritten.
                    if (d == null && !declined && !File.Exists(e.DesktopLnk))
                    {
                        Write(e.DesktopLnk, e.Exe, e.GameDir);
                        log.Add("desktop created " + e.DesktopLnk);
                    }
                    else if (declined) log.Add("desktop skipped (installer user chose no desktop icon)");
                    if (s == null && !File.Exists(e.StartLnk))
                    {
                        Write(e.StartLnk, e.Exe, e.GameDir);
                        log.Add("start menu created " + e.StartLnk);
                    }
                    // After the first run the state is "1" even when nothing was written, so a
                    // link the player deletes later is not recreated.
                    return "1";
                }
                return state;
            }
            catch (Exception ex)
            {
                log.Add("shortcut error: " + ex.GetType().Name + ": " + ex.Message);
                // When it fails on the first run it still moves to "1", so a broken shortcut setup
                // is not retried on every start.
                return string.IsNullOrEmpty(state) ? "1" : state;
            }
        }

        // True when the desktop shortcut points at this launcher.
        public static bool DesktopIsMine(Env e)
        {
            LinkInfo d = Read(e.DesktopLnk);
            // Matched by full path, unlike IsOurs, so a link to another Warcry install does not
            // count as this one.
            return d != null && SamePath(d.Target, e.Exe);
        }

        // Creates or removes the desktop shortcut; returns the new state. Never removes a
        // shortcut that points elsewhere.
        public static string SetDesktop(Env e, bool on, List<string> log)
        {
            try
            {
                LinkInfo d = Read(e.DesktopLnk);
                if (on)
                {
                    // Turning it on rewrites a link that points elsewhere, even a foreign one with
                    // the same name; turning it off only deletes a link to this exe.
                    if (d == null || !SamePath(d.Target, e.Exe))
                    {
                        Write(e.DesktopLnk, e.Exe, e.GameDir);
                        log.Add("desktop created (checkbox) " + e.DesktopLnk);
                    }
                    return "1";
                }
                if (d != null && SamePath(d.Target, e.Exe))
                {
                    File.Delete(e.DesktopLnk);
                    log.Add("desktop removed (checkbox)");
                }
                return "0";
            }
            catch (Exception ex) { log.Add("shortcut error: " + ex.GetType().Name + ": " + ex.Message); return on ? "1" : "0"; }
        }

        // The real install only. Test, server-explorer and service runs leave the user's Desktop
        // and Start Menu alone; null means "don't touch", which also disables the healing.
        public static Env RealEnv()
        {
            try
            {
                // Each check returns null, and null means StartupCheck does nothing at all.
                if (Settings.ServerFolder || ServerChoice.IsTest) return null;
                foreach (string a in Program.Args)
                    if (a.Equals("--game-dir", StringComparison.OrdinalIgnoreCase)
                        || a.Equals("--service", StringComparison.OrdinalIgnoreCase)) return null;
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NORTERIO_SERVICE_URL"))) return null;
                string exe = Path.GetFullPath(Updater.SelfPath);
                string dir = Path.GetDirectoryName(exe).TrimEnd('\\');
                // The running exe must sit in the game folder itself; a copy run from anywhere
                // else gets no shortcuts.
                if (!SamePath(dir, Settings.GameFolder)) return null;
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\');
                // Runs from the temp folder or below it are excluded, so a launcher started from
                // an unpacked archive never puts links to a temporary path on the Desktop.
                if (dir.StartsWith(temp + "\\", StringComparison.OrdinalIgnoreCase) || SamePath(dir, temp)) return null;
                if (ServerChoice.IsTestFolder(dir)) return null;
                Env e = new Env();
                e.Desktop = DesktopDir; e.Programs = ProgramsDir; e.Exe = exe; e.GameDir = dir;
                // The presence of unins000.exe is taken to mean an installer ran, which lets
                // OnStart honour a declined desktop icon.
                e.InstallerInstalled = File.Exists(Path.Combine(dir, "unins000.exe"));
                if (string.IsNullOrEmpty(e.Desktop) || string.IsNullOrEmpty(e.Programs)) return null;
                return e;
            }
            catch (Exception) { return null; }
        }

        public static void StartupCheck(Settings st)
        {
            Env e = RealEnv();
            if (e == null) return;
            List<string> log = new List<string>();
            // The state is read and written under the settings lock, but OnStart runs outside it
            // so file I/O does not hold the lock.
            string cur; lock (st) { cur = st.ShortcutState; }
            string next = OnStart(e, cur, log);
            foreach (string m in log) GameLauncher.Log("shortcut: " + m);
            // Settings are saved only when the state changed, and a failed save is ignored, so the
            // first-run steps simply run again next time.
            if (next != cur)
            {
                lock (st) { st.ShortcutState = next; }
                try { st.Save(); }
                catch (Exception) { }
            }
        }

        // Self test: exercises the start-up rule against a scratch directory with a fake Desktop
        // and Programs\Warcry. Nothing outside the temp dir is touched.
        public static int SelfTest()
        {
            int fail = 0;
            Action<string, bool> T = delegate(string name, bool ok)
            {
                Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
                if (!ok) fail++;
            };
            // The random folder name keeps parallel or leftover test runs apart; the finally block
            // deletes it.
            string tmp = Path.Combine(Path.GetTempPath(), "warcry_sc_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Console.WriteLine("real Desktop  = " + DesktopDir);
                Console.WriteLine("real Programs = " + ProgramsDir);
                string install = Path.Combine(tmp, "Warcry Game");   // space, like a real install
                string other = Path.Combine(tmp, "Moved");
                Directory.CreateDirectory(install);
                Directory.CreateDirectory(other);
                // Copy of THIS exe so ExtractAssociatedIcon is real.
                string exe = Path.Combine(install, "WarcryLauncher.exe");
                // The self test copies the running launcher, so it needs Updater.SelfPath to point
                // at a real file.
                File.Copy(Updater.SelfPath, exe);
                Env e = new Env();
                e.Desktop = Path.Combine(tmp, "Desktop");
                e.Programs = Path.Combine(tmp, "Programs");
                e.Exe = exe; e.GameDir = install;
                // Programs is not created here, so the first-run step also checks that Write
                // creates the Start Menu subfolder.
                Directory.CreateDirectory(e.Desktop);
                List<string> log = new List<string>();

                // 1. First run: nothing -> both links created, state advances.
                string st = OnStart(e, "", log);
                LinkInfo d = Read(e.DesktopLnk), s = Read(e.StartLnk);
                T("first run -> state 1", st == "1");
                T("desktop lnk created", d != null);
                T("desktop target = exe", d != null && SamePath(d.Target, exe));
                T("desktop workdir = game folder", d != null && SamePath(d.WorkDir, install));
                T("desktop icon = exe,0", d != null && SamePath(d.Icon, exe) && d.IconIndex == 0);
                T("start menu lnk created (Programs\\Warcry\\Warcry.lnk)", s != null && SamePath(s.Target, exe));
                T("exe has an embedded icon", System.Drawing.Icon.ExtractAssociatedIcon(exe) != null && ExeIconCount(exe) > 0);

                // 2. Restart, links unchanged: nothing new, no chatter.
                log.Clear();
                st = OnStart(e, st, log);
                // The Desktop must still hold exactly one file, which also proves no temp link was
                // left behind.
                T("second run: nothing written", log.Count == 0 && Directory.GetFiles(e.Desktop).Length == 1);

                // 3. Player deletes the desktop link later: respected from now on.
                File.Delete(e.DesktopLnk);
                log.Clear();
                st = OnStart(e, st, log);
                T("deleted by player -> not recreated", !File.Exists(e.DesktopLnk) && st == "1");
                // 3b. The checkbox brings it back and removes it again.
                st = SetDesktop(e, true, log);
                T("checkbox on -> created", DesktopIsMine(e) && st == "1");
                st = SetDesktop(e, true, log);
                T("checkbox on twice -> still one link", Directory.GetFiles(e.Desktop).Length == 1);
                st = SetDesktop(e, false, log);
                T("checkbox off -> removed, state 0", !File.Exists(e.DesktopLnk) && st == "0");

                // 4. Move the folder: both links point at the old, now-missing path and heal to
                //    the launcher at its new place.
                Write(e.DesktopLnk, Path.Combine(tmp, "Gone", "WarcryLauncher.exe"), Path.Combine(tmp, "Gone"));
                Write(e.StartLnk, Path.Combine(tmp, "Gone", "WarcryLauncher.exe"), Path.Combine(tmp, "Gone"));
                string moved = Path.Combine(other, "WarcryLauncher.exe");
                File.Copy(exe, moved);
                Env e2 = new Env();
                e2.Desktop = e.Desktop; e2.Programs = e.Programs;
                e2.Exe = moved; e2.GameDir = other;
                log.Clear();
                // State "1" means not a first run, so only the healing path can write these links.
                st = OnStart(e2, "1", log);
                T("stale desktop healed", SamePath(Read(e.DesktopLnk).Target, moved) && SamePath(Read(e.DesktopLnk).WorkDir, other));
                T("stale start menu healed", SamePath(Read(e.StartLnk).Target, moved));

                // 5. Another install starting while the links point at an existing launcher leaves them alone.
                log.Clear();
                st = OnStart(e, "1", log);
                T("other existing install untouched", SamePath(Read(e.DesktopLnk).Target, moved) && log.Count == 0);

                // 6. A shortcut that points at something else (not a Warcry launcher) is never touched.
                string foreign = Path.Combine(tmp, "other.exe");
                File.WriteAllText(foreign, "x");
                Write(e.DesktopLnk, foreign, tmp);
                log.Clear();
                // An empty state takes the first-run path, yet an existing link, even a foreign
                // one, still blocks creation.
                OnStart(e, "", log);   // a fresh scan (state cleared) must still leave foreign links alone
                T("foreign Warcry.lnk untouched, no duplicate", SamePath(Read(e.DesktopLnk).Target, foreign)
                   && Directory.GetFiles(e.Desktop).Length == 1);

                // 7. Installer choices.
                File.Delete(e.DesktopLnk);
                Write(e.StartLnk, exe, install);     // installer installed: no desktop, but menu entry
                Env e4 = new Env();
                e4.Desktop = e.Desktop; e4.Programs = e.Programs;
                e4.Exe = exe; e4.GameDir = install;
                e4.InstallerInstalled = true;
                log.Clear();
                st = OnStart(e4, "", log);
                T("installer no-desktop choice respected", !File.Exists(e.DesktopLnk) && st == "1");
                // ...and the very same scenario without an installer recreates it:
                e4.InstallerInstalled = false;
                log.Clear(); OnStart(e4, "", log);
                T("zip user gets the desktop icon", DesktopIsMine(e4));

                // No shortcut temp files left behind by the atomic write.
                T("no temp leftovers", Directory.GetFiles(e.Desktop, "Warcry.tmp*").Length == 0);
            }
            catch (Exception ex) { Console.WriteLine("FAIL exception " + ex); fail++; }
            finally { try { Directory.Delete(tmp, true); } catch (Exception) { } }
            Console.WriteLine(fail == 0 ? "SHORTCUT OK" : "SHORTCUT FAILED " + fail);
            return fail == 0 ? 0 : 1;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint ExtractIconExW(string file, int index, IntPtr[] large, IntPtr[] small, uint n);
        public static int ExeIconCount(string exe)
        {
            // Index -1 with no buffers makes ExtractIconExW return how many icons the file holds.
            try { return (int)ExtractIconExW(exe, -1, null, null, 0); } catch (Exception) { return 0; }
        }

        /// <summary>
        /// Methods must stay in the COM vtable order of IShellLinkW; adding, removing or reordering
        /// any of them breaks every call after that point.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
