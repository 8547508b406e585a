// Stands in for the game client (ClientV1.bin), a host program that is not rebuilt: it only records how it was started.
using System;
using System.IO;
using System.Text;

namespace ClientStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string dir = Environment.CurrentDirectory;
            var sb = new StringBuilder();
            sb.Append("args=").Append(string.Join(" ", args)).Append('\n');
            sb.Append("cwd=").Append(dir).Append('\n');
            foreach (string name in new[] { "NORTERIO_OVL_TOKEN", "NORTERIO_OVL_URL", "NORTERIO_OVL_PIN" })
                sb.Append(name).Append('=').Append(Environment.GetEnvironmentVariable(name) ?? "").Append('\n');
            File.AppendAllText(Path.Combine(dir, "client_run.txt"), sb.ToString(), new UTF8Encoding(false));
            return 0;
        }
    }
}
