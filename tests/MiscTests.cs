/*
 * Covers launcher checks that need no service: two built-in self-test modes run as child
 * processes, PerfCheck's findings from the registry and the OneDrive variable, and the text
 * Theme.Describe gives for each error type. The PerfCheck test changes the current user's registry
 * and this process's environment. Its finally block restores both and deletes a key only if the
 * test created it.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Xunit;

namespace AlnoRel.Tests
{
    public class MiscTests
    {
        [Fact]
        public void ShortcutAndServerChoiceModesPass()
        {
            // Each mode must both exit 0 and print its OK marker.
            var s = Env.Run("--shortcut-test");
            Assert.True(s.Exit == 0 && s.Out.Contains("SHORTCUT OK"), s.Out);
            var c = Env.Run("--serverchoice-test");
            Assert.True(c.Exit == 0 && c.Out.Contains("SERVERCHOICE OK"), c.Out);
        }

        [Fact]
        public void PerfCheckFindsGameBarAndOneDrive()
        {
            string oneDrive = Environment.GetEnvironmentVariable("OneDrive");
            string created = null;
            // Notes a key that is missing beforehand so cleanup deletes only what this test
            // created. If both keys are missing, created ends as "System".
            foreach (string path in new[] { PerfCheck.GameConfigKey, "System" })
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path)) if (k == null) created = path;
            RegistryKey key = Registry.CurrentUser.CreateSubKey(PerfCheck.GameConfigKey);
            // Null means no prior value, and in that case the finally block deletes the value
            // instead of restoring it.
            object old = key.GetValue(PerfCheck.GameDvrValue);
            using (new Saved())
            using (var g = new Tmp())
                try
                {
                    Settings.GameFolder = g.Dir;
                    // With the variable cleared, only the GameDvr setting can produce a finding.
                    Environment.SetEnvironmentVariable("OneDrive", null);
                    key.SetValue(PerfCheck.GameDvrValue, 1, RegistryValueKind.DWord);
                    Assert.Contains(PerfCheck.Run(), f => f.Contains("Game Bar"));
                    Assert.DoesNotContain(PerfCheck.Run(), f => f.Contains("OneDrive"));
                    key.SetValue(PerfCheck.GameDvrValue, 0, RegistryValueKind.DWord);
                    Assert.DoesNotContain(PerfCheck.Run(), f => f.Contains("Game Bar"));

                    // The game folder itself, written with a trailing slash, counts as being under
                    // the folder.
                    Environment.SetEnvironmentVariable("OneDrive", g.Dir + "/");
                    Assert.Contains(PerfCheck.Run(), f => f.Contains("OneDrive"));
                    // Dropping the last character gives a string prefix that is not a parent, e.g.
                    // ".../wlt_ab" for ".../wlt_abc", and it must not match.
                    Environment.SetEnvironmentVariable("OneDrive", g.Dir.Substring(0, g.Dir.Length - 1));
                    Assert.DoesNotContain(PerfCheck.Run(), f => f.Contains("OneDrive"));
                    // The real parent folder must match.
                    Environment.SetEnvironmentVariable("OneDrive", System.IO.Path.GetDirectoryName(g.Dir));
                    Assert.Contains(PerfCheck.Run(), f => f.Contains("OneDrive"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("OneDrive", oneDrive);
                    // Passing false to DeleteValue avoids an exception when the value is absent.
                    if (old != null) key.SetValue(PerfCheck.GameDvrValue, old);
                    else key.DeleteValue(PerfCheck.GameDvrValue, false);
                    key.Dispose();
                    if (created != null) Registry.CurrentUser.DeleteSubKeyTree(created, false);
                }
        }

        [Fact]
        public void DescribeWordsEveryKindOfError()
        {
            using (new Saved())
            {
                // Pins English so both sides of each comparison use the same text table.
                Strings.Lang = "en";
                Assert.Equal(Strings.T("err_bad_manifest"), Theme.Describe(new LauncherError("err_bad_manifest", "x")));
                Assert.Equal(Strings.T("err_user_exists"), Theme.Describe(new ApiError("user_exists")));
                // An unknown code is wrapped in err_service with the code as its argument, so the
                // code shows in the text.
                Assert.Equal(Strings.T("err_service", "odd_code"), Theme.Describe(new ApiError("odd_code")));
                Assert.Contains("odd_code", Theme.Describe(new ApiError("odd_code")));
                Assert.Equal(Strings.T("err_network"), Theme.Describe(new WebException("refused", WebExceptionStatus.ConnectFailure)));
                // The AggregateException is unwrapped to the inner LauncherError's key.
                Assert.Equal(Strings.T("err_file_in_use"), Theme.Describe(new AggregateException(new LauncherError("err_file_in_use"))));
                // Any other exception passes its message through unchanged.
                Assert.Equal("boom", Theme.Describe(new InvalidOperationException("boom")));
            }
        }
    }
}
