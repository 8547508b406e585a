// CShellLink stands in for the Windows shell's link object (a COM class Mono cannot create): a link is kept as a small text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace AlnoRel
{
    public static partial class Shortcut
    {
        // Holds what Shortcut.Write sets and Shortcut.Read asks for; Save/Load write and read it as
        // UTF-8 "key=value" lines at the link's path. Members nothing calls throw NotSupportedException.
        sealed class CShellLink : IShellLinkW, IPersistFile
        {
            const string Header = "[WarcryShortcut]";

            string _path = "", _workDir = "", _args = "", _description = "", _icon = "";
            int _iconIndex, _showCmd = 1;
            string _file;

            // ---- IShellLinkW ----
            public void GetPath(StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags) { Fill(pszFile, cch, _path); }
            /// <summary>
            /// GetIDList throws in this stub, unlike the shell's link object, which returns the
            /// item ID list. GetDescription, the hotkey members, GetShowCmd, SetRelativePath and
            /// Resolve throw here too, where the shell's object carries them out.
            /// </summary>
            public void GetIDList(out IntPtr ppidl) { throw new NotSupportedException(); }
            public void SetIDList(IntPtr pidl) { throw new NotSupportedException(); }
            public void GetDescription(StringBuilder pszName, int cch) { throw new NotSupportedException(); }
            public void SetDescription(string pszName) { _description = pszName ?? ""; }
            public void GetWorkingDirectory(StringBuilder pszDir, int cch) { Fill(pszDir, cch, _workDir); }
            public void SetWorkingDirectory(string pszDir) { _workDir = pszDir ?? ""; }
            public void GetArguments(StringBuilder pszArgs, int cch) { Fill(pszArgs, cch, _args); }
            public void SetArguments(string pszArgs) { _args = pszArgs ?? ""; }
            public void GetHotkey(out short pwHotkey) { throw new NotSupportedException(); }
            public void SetHotkey(short wHotkey) { throw new NotSupportedException(); }
            public void GetShowCmd(out int piShowCmd) { throw new NotSupportedException(); }
            public void SetShowCmd(int iShowCmd) { _showCmd = iShowCmd; }
            public void GetIconLocation(StringBuilder pszIconPath, int cch, out int piIcon)
            {
                Fill(pszIconPath, cch, _icon);
                piIcon = _iconIndex;
            }
            public void SetIconLocation(string pszIconPath, int iIcon) { _icon = pszIconPath ?? ""; _iconIndex = iIcon; }
            public void SetRelativePath(string pszPathRel, uint dwReserved) { throw new NotSupportedException(); }
            public void Resolve(IntPtr hwnd, uint fFlags) { throw new NotSupportedException(); }
            public void SetPath(string pszFile) { _path = pszFile ?? ""; }

            // ---- IPersistFile ----
            public void GetClassID(out Guid pClassID) { throw new NotSupportedException(); }
            /// <summary>
            /// IsDirty throws in this stub, unlike the shell's object, which reports whether the
            /// link changed since its last save.
            /// </summary>
            public int IsDirty() { throw new NotSupportedException(); }
            public void SaveCompleted(string pszFileName) { throw new NotSupportedException(); }
            public void GetCurFile(out string ppszFileName) { throw new NotSupportedException(); }

            // A null name saves to the file last loaded or remembered, as the shell's object does.
            public void Save(string pszFileName, bool fRemember)
            {
                string file = pszFileName ?? _file;
                if (string.IsNullOrEmpty(file)) throw new ArgumentNullException("pszFileName");
                StringBuilder sb = new StringBuilder();
                sb.Append(Header).Append('\n');
                Line(sb, "path", _path);
                Line(sb, "workdir", _workDir);
                Line(sb, "args", _args);
                Line(sb, "description", _description);
                Line(sb, "icon", _icon);
                Line(sb, "iconindex", _iconIndex.ToString(CultureInfo.InvariantCulture));
                Line(sb, "showcmd", _showCmd.ToString(CultureInfo.InvariantCulture));
                // This stub writes UTF-8 "key=value" text, unlike the shell's object, which saves
                // the binary .lnk format.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                if (fRemember) _file = file;
            }

            // A file without the header line is not one of these links: it throws, and Shortcut.Read
            // then treats it as no link.
            public void Load(string pszFileName, int dwMode)
            {
                string[] lines = File.ReadAllLines(pszFileName, new UTF8Encoding(false));
                // A genuine binary .lnk file has no such header line, so this stub throws on it,
                // where the shell's object would load it.
                if (lines.Length == 0 || lines[0].Trim() != Header) throw new InvalidDataException("not a shortcut file: " + pszFileName);
                Dictionary<string, string> v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq <= 0) continue;
                    v[lines[i].Substring(0, eq).Trim()] = Unescape(lines[i].Substring(eq + 1));
                }
                _path = Get(v, "path");
                _workDir = Get(v, "workdir");
                _args = Get(v, "args");
                _description = Get(v, "description");
                _icon = Get(v, "icon");
                int n;
                _iconIndex = int.TryParse(Get(v, "iconindex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
                _showCmd = int.TryParse(Get(v, "showcmd"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 1;
                _file = pszFileName;
            }

            // Copies at most cch - 1 characters, leaving room for the terminator the native call writes.
            static void Fill(StringBuilder sb, int cch, string value)
            {
                if (sb == null) return;
                sb.Length = 0;
                if (cch <= 1 || string.IsNullOrEmpty(value)) return;
                sb.Append(value, 0, Math.Min(value.Length, cch - 1));
            }

            static string Get(Dictionary<string, string> v, string key)
            {
                string s;
                return v.TryGetValue(key, out s) ? s : "";
            }

            // Backslashes, CR and LF are escaped so every value stays on its own line.
            static void Line(StringBuilder sb, string key, string value)
            {
                sb.Append(key).Append('=')
                  .Append((value ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"))
                  .Append('\n');
            }

            static string Unescape(string s)
            {
                if (s.IndexOf('\\') < 0) return s;
                StringBuilder sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length)
                    {
                        char e = s[++i];
                        sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
        }
    }
}
