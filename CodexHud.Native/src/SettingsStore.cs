using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    public sealed class SettingsStore
    {
        private static readonly string DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodexHud");
        private string SettingsFile => Path.Combine(DirectoryPath, "settings.json");
        private string CredentialsFile => Path.Combine(DirectoryPath, "credentials.dat");
        private string ContextFile => Path.Combine(DirectoryPath, "desktop-context.json");

        public string DirectoryPath { get; }
        public bool IsDefaultDirectory { get; }
        public JObject Settings { get; }
        public JObject Credentials { get; private set; }
        public JObject DesktopContext { get; private set; }

        public SettingsStore(string directory = null, bool migrate = true, string legacyDirectory = null)
        {
            IsDefaultDirectory = directory == null;
            DirectoryPath = Path.GetFullPath(directory ?? DefaultDirectory);
            Directory.CreateDirectory(DirectoryPath);
            if (migrate && !File.Exists(SettingsFile)) Migrate(legacyDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "codex-hud"));
            Settings = File.Exists(SettingsFile) ? JObject.Parse(File.ReadAllText(SettingsFile, Encoding.UTF8)) : new JObject();
            Credentials = File.Exists(CredentialsFile) ? NativeCrypto.UnprotectJson(CredentialsFile) : new JObject();
            DesktopContext = File.Exists(ContextFile) ? JObject.Parse(File.ReadAllText(ContextFile, Encoding.UTF8)) : null;
        }

        public void Save() { Write(SettingsFile, Settings.ToString()); }

        public void SaveCredentials(JObject credentials)
        {
            NativeCrypto.ProtectJson(credentials, CredentialsFile);
            Credentials = (JObject)credentials.DeepClone();
        }

        public void SaveDesktopContext(JObject context)
        {
            Write(ContextFile, context.ToString());
            DesktopContext = (JObject)context.DeepClone();
        }

        public static void WriteMobileConfig(JObject config)
        {
            Directory.CreateDirectory(DefaultDirectory);
            Write(Path.Combine(DefaultDirectory, "mobile-confirm.json"), config.ToString());
        }

        private void Migrate(string legacy)
        {
            string legacySettings = Path.Combine(legacy, "settings.json");
            if (!File.Exists(legacySettings)) return;
            var settings = JObject.Parse(File.ReadAllText(legacySettings, Encoding.UTF8));
            string encrypted = (string)settings["relayCredentialsEncrypted"];
            settings.Remove("relayCredentialsEncrypted");
            if (!string.IsNullOrEmpty(encrypted)) SaveCredentials(NativeCrypto.DecryptElectronSafeStorage(encrypted, Path.Combine(legacy, "Local State")));
            string attachments = Path.Combine(legacy, "attachments");
            if (Directory.Exists(attachments))
            {
                string target = Path.Combine(DirectoryPath, "attachments");
                Directory.CreateDirectory(target);
                foreach (string file in Directory.GetFiles(attachments)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            Write(SettingsFile, settings.ToString());
        }

        private static void Write(string path, string value)
        {
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, value, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
