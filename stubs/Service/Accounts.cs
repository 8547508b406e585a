using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace StandInService
{
    // Accounts in memory (gone when the process ends). Names are unique ignoring case and keep
    // the spelling they were created with; passwords are kept only as a salted PBKDF2 hash.
    internal sealed class Accounts
    {
        private const int Iterations = 10000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        // \z and not $: $ also matches before a final newline.
        private static readonly Regex NameRx = new Regex(@"^[A-Za-z0-9_]{1,15}\z", RegexOptions.CultureInvariant);
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private readonly Dictionary<string, Account> _byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        private sealed class Account
        {
            public string Name;
            public byte[] Salt;
            public string Hash;
        }

        // The register refusal for a name and password, or null when both are acceptable.
        public static string Refusal(string user, string pw)
        {
            if (user == null || !NameRx.IsMatch(user)) return "user_invalid";
            if (pw == null || pw.Length < 6) return "pw_short";
            return null;
        }

        // False when the name exists in any case.
        public bool Add(string user, string pw)
        {
            // The slow hash runs outside the lock.
            Account a = new Account { Name = user, Salt = Random(SaltBytes) };
            a.Hash = Derive(pw, a.Salt);
            lock (_byName)
            {
                if (_byName.ContainsKey(user)) return false;
                _byName.Add(user, a);
                return true;
            }
        }

        // The stored spelling of the name when the password is right, else null.
        public string Check(string user, string pw)
        {
            Account a = null;
            if (user != null) lock (_byName) { _byName.TryGetValue(user, out a); }
            return a != null && Derive(pw ?? "", a.Salt) == a.Hash ? a.Name : null;
        }

        // A fresh positive ticket.
        public static long NewTicket()
        {
            while (true)
            {
                long t = BitConverter.ToInt64(Random(8), 0) & long.MaxValue;
                if (t > 0) return t;
            }
        }

        // 32 characters of [A-Za-z0-9_-]: 24 random bytes in URL-safe base64 (no padding).
        public static string NewOverlayToken()
        {
            return Convert.ToBase64String(Random(24)).Replace('+', '-').Replace('/', '_');
        }

        private static string Derive(string pw, byte[] salt)
        {
            using (Rfc2898DeriveBytes k = new Rfc2898DeriveBytes(pw, salt, Iterations, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(k.GetBytes(HashBytes));
        }

        private static byte[] Random(int n)
        {
            byte[] b = new byte[n];
            lock (Rng) Rng.GetBytes(b);
            return b;
        }
    }
}
