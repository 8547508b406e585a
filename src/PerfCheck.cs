using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlnoRel
{
    /// <summary>
    /// Read-only look at settings of this PC that lower the game's frame rate. Nothing is changed;
    /// MainForm lists the findings in its "Performance tips" panel, which is English only.
    /// </summary>
    public static class PerfCheck
    {
        public const string GameConfigKey = @"System\GameConfigStore";
        public const string GameDvrValue = "GameDVR_Enabled";
        static readonly string[] OneDriveVars = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };

        /// <summary>
        /// One English sentence per finding; an empty list when none holds. Each check has its own
        /// try, so one that cannot be read does not stop the others.
        /// </summary>
        public static List<string> Run()
        {
            List<string> found = new List<string>();

            try
            {
                // Offline means no charger; Unknown (desktops, or no battery information) is not
                // reported.
                if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline)
                    found.Add("This PC is running on battery. Windows slows the processor and graphics card down to save power - plug in the charger while you play.");
            }
            catch (Exception) { }

            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(GameConfigKey))
                {
                    object v = k == null ? null : k.GetValue(GameDvrValue);
                    if (v != null && Convert.ToInt64(v, CultureInfo.InvariantCulture) == 1)
                        found.Add("Xbox Game Bar background recording is on. It records the game while you play - turn it off in Windows Settings > Gaming > Captures.");
                }
            }
            catch (Exception) { }

            try
            {
                if (InOneDrive(Settings.GameFolder))
                    found.Add("The game folder is inside OneDrive. Syncing game files while you play can cause stutter - move the game to a folder outside OneDrive.");
            }
            catch (Exception) { }

            return found;
        }

        // True when the folder is a OneDrive folder named by the environment or lies below one.
        static bool InOneDrive(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            string dir = Trim(Path.GetFullPath(folder));
            foreach (string name in OneDriveVars)
            {
                string root = Environment.GetEnvironmentVariable(name);
                if (string.IsNullOrEmpty(root)) continue;
                try
                {
                    root = Trim(Path.GetFullPath(root));
                    if (root.Length == 0) continue;
                    // The separator after the root keeps "C:\OneDriveX" from counting as inside
                    // "C:\OneDrive".
                    if (dir.Equals(root, StringComparison.OrdinalIgnoreCase)
                        || dir.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
                        || dir.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        static string Trim(string p)
        {
            return p.TrimEnd('\\', '/');
        }
    }
}
