using System;
using System.IO;
using System.Linq;

namespace CodexHud.Native
{
    internal sealed class RuntimeDiscovery
    {
        public string NodePath => Find("node");
        public string CodexPath => Find("codex");

        private static string Find(string name)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            string[] names = windows ? new[] { name + ".exe", name + ".cmd" } : new[] { name };
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(d => d.Length > 0)
                .SelectMany(d => names.Select(n => Path.Combine(d.Trim('"'), n))).FirstOrDefault(File.Exists);
        }
    }
}
