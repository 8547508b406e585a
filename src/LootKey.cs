using System;

namespace AlnoRel
{
    /// <summary>
    /// The loot login toggle's key: which key names the launcher accepts
    /// and the value used when a stored name is not accepted.
    /// </summary>
    static class LootKey
    {
        /// <summary>Shipped default.</summary>
        public const string Default = "V";

        /// <summary>
        /// Keys the launcher offers.
        /// </summary>
        public static readonly string[] Choices = new string[] {
            "V",
            "B", "H", "J", "L", "O", "X", "Z",
            "1", "2", "3", "4", "5", "6", "7", "8", "9", "0",
            "Insert", "Home", "PageUp", "PageDown",
        };

        // Names that are never accepted.
        static readonly string[] ReservedNames = new string[] {
            "SPACE", "TAB", "ENTER", "RETURN", "ESC", "ESCAPE", "DELETE", "DEL",
            "END", "UP", "DOWN", "LEFT", "RIGHT", "BACKSPACE",
            "`", "TILDE", "NUM1", "NUM2", "NUM4", "NUM6", "NUM8", "NUMMUL",
        };

        // Beyond Choices, accepted when typed.
        static readonly string[] FreeNames = new string[] {
            "INSERT", "INS", "HOME", "PAGEUP", "PGUP", "PAGEDOWN", "PGDN",
            "NUM0", "NUM3", "NUM5", "NUM7", "NUM9", "NUMADD", "NUMSUB", "NUMDIV", "NUMDEC",
        };

        // Letters used by other in-game actions.
        const string ReservedLetters = "WSADRQFICKMPTYGENU";

        /// <summary>Canonical name, or null when the value is missing, over 12
        /// characters or not an accepted key. Callers treat null as "skip the
        /// override".</summary>
        public static string Validate(string v)
        {
            if (v == null) return null;
            string t = v.Trim();
            // More than 12 characters is rejected before any name lookup.
            if (t.Length == 0 || t.Length > 12) return null;
            string u = t.ToUpperInvariant();
            // One character: letters and the number row only.
            if (u.Length == 1)
            {
                char c = u[0];
                if (c >= '0' && c <= '9') return u;
                // Letters used by other actions are turned away here even though Choices lists
                // only free letters.
                if (c >= 'A' && c <= 'Z') return ReservedLetters.IndexOf(c) >= 0 ? null : u;
                return null;
            }
            // Function keys are not accepted.
            if (u[0] == 'F' && u.Length <= 3) return null;
            // Reserved names are checked case-insensitively.
            if (Array.IndexOf(ReservedNames, u) >= 0) return null;
            foreach (string n in Choices)
                if (n.Equals(t, StringComparison.OrdinalIgnoreCase)) return n;
            // FreeNames come back upper-cased, e.g. "pgup" becomes "PGUP".
            return Array.IndexOf(FreeNames, u) >= 0 ? u : null;
        }

        /// <summary>
        /// Also true for null, empty and unknown names, not only for reserved ones.
        /// </summary>
        public static bool IsReserved(string v) { return Validate(v) == null; }

        public static string ProxyValue(string v)
        {
            string canonical = Validate(v);
            // Any value that is not accepted falls back to Default, so the result is never null.
            return canonical ?? LootKey.Default;
        }
    }
}
