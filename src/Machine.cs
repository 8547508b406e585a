/*
 * Builds two identifiers for the local Windows machine, each computed once and cached in a static
 * field for the rest of the process. Mid reads the machine GUID, the system volume serial, and
 * processor and board strings, then joins them with a fixed prefix and hashes the result with
 * SHA-256 into hex. InstallId reuses a 32-digit hex value stored under the roaming application
 * data folder, or writes a new random one there. The private helpers catch their own failures and
 * return empty strings, so a missing piece weakens the result instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AlnoRel
{
    internal static class Machine
    {
        /// <summary>
        /// Null means not yet computed; an empty string is a cached failure and is never retried.
        /// </summary>
        private static string _mid;
        private static string _iid;

        /// <summary>
        /// Only the serial output is used; null buffers with zero sizes skip the volume and
        /// file-system names.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string root, StringBuilder volName, int volNameSize,
            out uint serial, out uint maxComp, out uint flags,
            StringBuilder fsName, int fsNameSize);

        /// <summary>
        /// Stable machine fingerprint. Best effort: any piece we cannot read is hashed as
        /// an empty value. Empty string only if neither the machine GUID nor the system
        /// volume serial could be read. Deliberately does NOT use the hostname.
        /// </summary>
        public static string Mid
        {
            get
            {
                if (_mid != null) return _mid;
                try
                {
                    string guid    = Reg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
                    string vol     = VolumeSerial();
                    string cpu     = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") + "/"
                                   + Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier");
                    string board   = Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") + "/"
                                   + Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct") + "/"
                                   + Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
                    // With neither anchor value, the result stays empty rather than a hash of the
                    // CPU and board strings alone.
                    if (guid.Length == 0 && vol.Length == 0) { _mid = ""; return _mid; }
                    // The GUID is lowercased so its case doesn't change the hash. An empty piece
                    // still keeps its place between the '|' separators.
                    _mid = Sha("warcry-mid-v1|" + guid.ToLowerInvariant() + "|" + vol + "|" + cpu + "|" + board);
                }
                catch { _mid = ""; }
                return _mid;
            }
        }

        /// <summary>
        /// Per-install random id, kept in the roaming application data folder.
        /// NOT part of the MID.
        /// </summary>
        public static string InstallId
        {
            get
            {
                if (_iid != null) return _iid;
                // Set before the try, so any I/O failure leaves a cached empty id instead of
                // retrying on every access.
                _iid = "";
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Warcry");
                    string path = Path.Combine(dir, "install.id");
                    if (File.Exists(path))
                    {
                        string existing = File.ReadAllText(path).Trim().ToLowerInvariant();
                        // Content that isn't exactly 32 hex digits after trimming and lowercasing
                        // is replaced by a fresh id below.
                        if (IsHex(existing, 32)) { _iid = existing; return _iid; }
                    }

                    byte[] b = new byte[16];
                    using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
                    string val = Api.Hex(b);
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(path, val);
                    _iid = val;
                }
                catch { }
                return _iid;
            }
        }

        private static bool IsHex(string s, int len)
        {
            // Only lowercase a-f passes, which is why the caller lowercases first.
            if (s == null || s.Length != len) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        private static string Sha(string s)
        {
            using (SHA256 h = SHA256.Create())
                return Api.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        private static string Reg(string key, string name)
        {
            try
            {
                // Registry64 reads the 64-bit view even from a 32-bit process. A missing key or
                // value yields "".
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = k.OpenSubKey(key))
                {
                    object v = sub == null ? null : sub.GetValue(name);
                    return v == null ? "" : Convert.ToString(v).Trim();
                }
            }
            catch { return ""; }
        }

        private static string VolumeSerial()
        {
            try
            {
                // For example, a system directory of C:\Windows\System32 gives the root C:\.
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                uint serial, maxComp, flags;
                // "x8" zero-pads the serial to eight lowercase hex digits, so 0x1A2B becomes
                // 00001a2b.
                if (GetVolumeInformation(root, null, 0, out serial, out maxComp, out flags, null, 0))
                    return serial.ToString("x8");
            }
            catch { }
            return "";
        }
    }
}
