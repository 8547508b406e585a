/*
 * An exception carrying a lookup key and an optional detail. Its message is "key: detail", or just
 * the key when the detail is null.
 */
using System;
using System.Windows.Forms;

namespace AlnoRel
{
    public sealed class LauncherError : Exception
    {
        readonly string _key, _detail;
        public LauncherError(string key, string detail) : base(key + (detail != null ? ": " + detail : "")) { _key = key; _detail = detail; }
        public LauncherError(string key) : this(key, null) { }
        public string Key { get { return _key; } }
        public string Detail { get { return _detail; } }
    }
}
