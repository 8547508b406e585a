/*
 * Provides shared test plumbing. Env finds the repository and runs the launcher under Mono, and
 * Tmp gives a throwaway folder. Service starts a service process on a free port, GameService
 * shares one such process across the "svc" collection, and Saved snapshots and restores the
 * launcher's statics. Parallel runs are off for the whole assembly; tests change process-wide
 * statics, the registry and environment variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlnoRel.Tests
{
    static class Env
    {
        public static readonly string Repo = FindRepo();
        public static string Launcher => Path.Combine(Repo, "bin", "launcher", "WarcryLauncher.exe");

        static string FindRepo()
        {
            // Walks up from the test assembly's folder to the first one holding
            // WarcryLauncher.sln. Passing the root leaves d null, which throws.
            string d = Path.GetDirectoryName(new Uri(typeof(Env).Assembly.CodeBase).LocalPath);
            while (d != null && !File.Exists(Path.Combine(d, "WarcryLauncher.sln"))) d = Path.GetDirectoryName(d);
            return d ?? throw new DirectoryNotFoundException("WarcryLauncher.sln");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port. The listener stops at once, so the
            // port is only likely still free when used.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string DeadUrl() => "http://127.0.0.1:" + FreePort();

        /// <summary>
        /// Polls every 100 ms and returns false once more than ms (30 s by default) has passed with
        /// ok still false. A true that arrives after a sleep still counts.
        /// </summary>
        public static bool Until(Func<bool> ok, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!ok()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        /// <summary>
        /// Returns "ok" on success, otherwise the ApiError code or the LauncherError key. Any other
        /// exception propagates.
        /// </summary>
        public static string Code(Action a)
        {
            try { a(); return "ok"; }
            catch (ApiError e) { return e.Code; }
            catch (LauncherError e) { return e.Key; }
        }

        // Runs the launcher exe under Mono; returns the exit code and stdout.
        public static (int Exit, string Out, int Pid) Run(string args, Dictionary<string, string> env = null, string exe = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Launcher) + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // MONO_IOMAP=all has Mono resolve paths without regard to case or slash direction.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Removes values inherited from the runner's environment. Entries in env, applied
            // next, can still set them.
            psi.EnvironmentVariables.Remove("NORTERIO_SERVICE_URL");
            psi.EnvironmentVariables.Remove("NORTERIO_CERT_PIN");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // stall the child.
                var o = p.StandardOutput.ReadToEndAsync();
                var e = p.StandardError.ReadToEndAsync();
                // After 2 minutes the process is killed and TimeoutException is thrown. Kill
                // errors are ignored because the process may already be gone.
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch (Exception) { } throw new TimeoutException(args); }
                o.Wait(30000); e.Wait(1000);
                // Stdout comes first, then stderr. A stream that has not finished within its wait
                // adds nothing.
                return (p.ExitCode, (o.IsCompleted ? o.Result : "") + (e.IsCompleted ? e.Result : ""), p.Id);
            }
        }
    }

    /// <summary>
    /// Each instance has its own wlt_ root under the temp folder. Dir is that root or a named child
    /// of it, with a trailing '/' trimmed. Dispose deletes the whole root and ignores failures.
    /// </summary>
    sealed class Tmp : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "wlt_" + Guid.NewGuid().ToString("N"));
        public readonly string Dir;
        public Tmp(string name = "") { Dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName.TrimEnd('/'); }
        public string this[string rel] => Path.Combine(Dir, rel);
        public void Dispose() { try { Directory.Delete(_root, true); } catch (Exception) { } }
    }

    sealed class Service : IDisposable
    {
        public readonly int GamePort = Env.FreePort();
        public readonly string Url;
        readonly Process _p;

        public Service(string files)
        {
            int port = Env.FreePort();
            Url = "http://localhost:" + port;
            var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --files \"{2}\" --game-port {3}",
                Path.Combine(Env.Repo, "bin", "service", "StandInService.exe"), port, files, GamePort))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _p = Process.Start(psi);
            var line = _p.StandardOutput.ReadLineAsync();
            // The first stdout line must start with "listening" within 20 s. Otherwise the process
            // is killed and the constructor throws.
            if (!line.Wait(20000) || line.Result == null || !line.Result.StartsWith("listening"))
            {
                Dispose();
                throw new InvalidOperationException("stand-in service did not start");
            }
        }

        public void Dispose()
        {
            // Errors are swallowed, so this can also run from the failing constructor.
            try { if (!_p.HasExited) { _p.Kill(); _p.WaitForExit(5000); } } catch (Exception) { }
            _p.Dispose();
        }
    }

    public sealed class GameService : IDisposable
    {
        /// <summary>
        /// Serves bin/game. xUnit builds one instance for the whole collection and disposes it
        /// after the last test.
        /// </summary>
        internal readonly Service Svc = new Service(Path.Combine(Env.Repo, "bin", "game"));
        public void Dispose() => Svc.Dispose();
    }

    [CollectionDefinition("svc")]
    public class SvcCollection : ICollectionFixture<GameService> { }

    // Puts back the launcher's static state a test changes.
    sealed class Saved : IDisposable
    {
        /// <summary>
        /// Reads Endpoint's private static fields by reflection. If a field is renamed, GetField
        /// gives null and Saved fails.
        /// </summary>
        static readonly FieldInfo UrlF = typeof(Endpoint).GetField("_url", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo PinF = typeof(Endpoint).GetField("_pin", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// The snapshot is taken in the constructor, so Saved must be created before the test
        /// changes any state.
        /// </summary>
        readonly string _folder = Settings.GameFolder, _lang = Strings.Lang;
        readonly Settings _active = Settings.Active;
        readonly bool _journal = Settings.JournalHotkeyEnabled;
        readonly object _url = UrlF.GetValue(null), _pin = PinF.GetValue(null);

        public void Dispose()
        {
            Settings.GameFolder = _folder; Settings.Active = _active; Settings.JournalHotkeyEnabled = _journal;
            Strings.Lang = _lang; UrlF.SetValue(null, _url); PinF.SetValue(null, _pin);
        }
    }
}
