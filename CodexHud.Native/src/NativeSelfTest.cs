/*
 * Runs three self-checks of SettingsStore and returns a process exit code: 0 when the check
 * passes, 1 when a value differs or any exception is thrown, and 2 from the legacy check when
 * there is no legacy data to test. Each check writes through one store, then reads back through a
 * second store or the files it produced, so a pass means the data survived a trip through disk.
 * Scratch folders get a random GUID suffix, and each folder a check creates itself is deleted in a
 * finally block, with delete errors ignored.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    internal static class NativeSelfTest
    {
        public static int Run(string requestedDirectory)
        {
            // With no requested directory, a fresh temp folder is used and removed afterwards. A
            // requested directory is left in place for inspection.
            string directory = requestedDirectory ?? Path.Combine(Path.GetTempPath(), "codex-hud-native-self-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                var store = new SettingsStore(directory, false);
                store.Settings["selfTest"] = true;
                store.Save();
                store.SaveCredentials(new JObject { ["deviceId"] = "self-test-device", ["deviceToken"] = "self-test-secret" });
                store.SaveDesktopContext(new JObject { ["threadId"] = "self-test-thread", ["appToolsPipePath"] = "self-test-pipe" });

                // A second store reads the same directory, so the check sees what was persisted
                // and not the first instance's in-memory objects.
                var loaded = new SettingsStore(directory, false);
                return loaded.Settings.Value<bool?>("selfTest") == true
                    && loaded.Credentials.Value<string>("deviceId") == "self-test-device"
                    && loaded.DesktopContext.Value<string>("threadId") == "self-test-thread" ? 0 : 1;
            }
            catch
            {
                return 1;
            }
            finally
            {
                if (requestedDirectory == null)
                {
                    try { Directory.Delete(directory, true); } catch { }
                }
            }
        }

        public static int RunLegacyMigrationCheck()
        {
            // The user's real legacy files are only read. All writes go to copies under a temp
            // root.
            string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "codex-hud");
            string root = Path.Combine(Path.GetTempPath(), "codex-hud-native-migration-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, "legacy");
            string nativeDirectory = Path.Combine(root, "native");
            try
            {
                string settingsFile = Path.Combine(legacy, "settings.json");
                string localState = Path.Combine(legacy, "Local State");
                // Exit code 2 separates "nothing to migrate" from a failed migration.
                if (!File.Exists(settingsFile) || !File.Exists(localState)) return 2;
                Directory.CreateDirectory(target);
                File.Copy(settingsFile, Path.Combine(target, "settings.json"));
                File.Copy(localState, Path.Combine(target, "Local State"));
                // The reference credentials are decrypted straight from relayCredentialsEncrypted
                // with the copied Local State file, independent of SettingsStore.
                JObject expected = NativeCrypto.DecryptElectronSafeStorage(JObject.Parse(File.ReadAllText(settingsFile)).Value<string>("relayCredentialsEncrypted"), Path.Combine(target, "Local State"));
                var store = new SettingsStore(nativeDirectory, true, target);
                // The check passes only when the store built over the copied legacy folder reports
                // the same deviceId, compared ordinally.
                return string.Equals(expected.Value<string>("deviceId"), store.Credentials.Value<string>("deviceId"), StringComparison.Ordinal)
                    ? 0
                    : 1;
            }
            catch
            {
                return 1;
            }
            finally
            {
                try { Directory.Delete(root, true); } catch { }
            }
        }

        public static int RunAttachmentMigrationFixture()
        {
            // Builds a synthetic legacy folder holding an empty settings.json and one attachment
            // pair, metadata JSON plus a .txt blob with the same id, so no real user data is
            // needed.
            string root = Path.Combine(Path.GetTempPath(), "codex-hud-native-attachments-" + Guid.NewGuid().ToString("N"));
            string legacy = Path.Combine(root, "legacy");
            string native = Path.Combine(root, "native");
            try
            {
                string attachments = Path.Combine(legacy, "attachments");
                Directory.CreateDirectory(attachments);
                File.WriteAllText(Path.Combine(legacy, "settings.json"), new JObject().ToString());
                string id = "0123456789abcdef0123456789abcdef";
                var metadata = new JObject
                {
                    ["id"] = id,
                    ["threadId"] = "fixture-thread",
                    ["name"] = "fixture.txt",
                    ["size"] = 7,
                    ["extension"] = "txt",
                    ["mime"] = "text/plain",
                    ["complete"] = true,
                    ["referenced"] = true,
                    ["chatMessageId"] = "message-1",
                    ["chatAfterId"] = "",
                    ["chatImportedOrder"] = 3
                };
                File.WriteAllText(Path.Combine(attachments, id + ".json"), metadata.ToString());
                File.WriteAllText(Path.Combine(attachments, id + ".txt"), "fixture");
                var store = new SettingsStore(native, true, legacy);
                // The expected paths are built from the store's DirectoryPath rather than the
                // native variable.
                string migrated = Path.Combine(store.DirectoryPath, "attachments", id + ".json");
                string blob = Path.Combine(store.DirectoryPath, "attachments", id + ".txt");
                if (!File.Exists(migrated) || !File.Exists(blob)) return 1;
                var loaded = JObject.Parse(File.ReadAllText(migrated));
                // The check passes only if both files exist, the metadata keeps its thread and
                // message ids, and the blob still holds its seven bytes.
                return loaded.Value<string>("threadId") == "fixture-thread"
                    && loaded.Value<string>("chatMessageId") == "message-1"
                    && File.ReadAllText(blob) == "fixture" ? 0 : 1;
            }
            catch
            {
                return 1;
            }
            finally
            {
                try { Directory.Delete(root, true); } catch { }
            }
        }
    }
}
