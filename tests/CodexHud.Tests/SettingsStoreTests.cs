/*
 * Checks that SettingsStore passes its native self-tests and imports legacy encrypted credentials.
 * The legacy test writes a Local State file holding a wrapped AES key, encrypts credentials with
 * that key through a Python helper, and then checks that the store reads both the credentials and
 * the other settings. A second run with tampered ciphertext must throw, write no new settings file
 * and leave the legacy file in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CodexHud.Native;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CodexHud.Tests
{
    public class SettingsStoreTests
    {
        [Fact]
        public void SelfTestsPass()
        {
            Assert.Equal(0, NativeSelfTest.Run(null));
            Assert.Equal(0, NativeSelfTest.RunAttachmentMigrationFixture());
        }

        [Fact]
        public void LegacyCredentialsMigrateAndWrongKeyLeavesLegacyData()
        {
            string root = Path.Combine(Path.GetTempPath(), "hud-legacy-" + Guid.NewGuid().ToString("N")), legacy = Path.Combine(root, "legacy");
            Directory.CreateDirectory(legacy);
            // A fixed seed of 7 gives the same 32-byte key on every run, so failures can be
            // reproduced.
            byte[] key = new byte[32]; new Random(7).NextBytes(key);
            // The encrypted_key value is base64 of ASCII "DPAPI" followed by the key protected for
            // the current user.
            File.WriteAllText(Path.Combine(legacy, "Local State"), new JObject { ["os_crypt"] = new JObject { ["encrypted_key"] = Convert.ToBase64String(Concat(Encoding.ASCII.GetBytes("DPAPI"), ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser))) } }.ToString());
            string blob = Encrypt(key, "{\"deviceId\":\"legacy-device\"}");
            File.WriteAllText(Path.Combine(legacy, "settings.json"), new JObject { ["opacity"] = 0.7, ["relayCredentialsEncrypted"] = blob }.ToString());
            var store = new SettingsStore(Path.Combine(root, "native"), true, legacy);
            Assert.Equal("legacy-device", (string)store.Credentials["deviceId"]);
            Assert.Equal(0.7, (double)store.Settings["opacity"]);

            // Flipping the low bit of the last byte changes the AES-GCM tag, so decryption fails
            // authentication.
            byte[] tampered = Convert.FromBase64String(blob); tampered[tampered.Length - 1] ^= 1;
            File.WriteAllText(Path.Combine(legacy, "settings.json"), new JObject { ["relayCredentialsEncrypted"] = Convert.ToBase64String(tampered) }.ToString());
            Assert.ThrowsAny<Exception>(() => new SettingsStore(Path.Combine(root, "second"), true, legacy));
            // A failed import must not leave a partly written store in the target folder.
            Assert.False(File.Exists(Path.Combine(root, "second", "settings.json")));
            Assert.True(File.Exists(Path.Combine(legacy, "settings.json")));
        }

        static byte[] Concat(byte[] a, byte[] b) { var r = new byte[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }

        static string Encrypt(byte[] key, string plain)
        {
            // The output blob is base64 of "v10", a random 12-byte nonce, then ciphertext plus
            // tag. The key is passed as hex, and quotes in the plaintext are escaped so the JSON
            // survives argument parsing.
            var info = new ProcessStartInfo("python3", "-c \"import sys,os,base64;from cryptography.hazmat.primitives.ciphers.aead import AESGCM;k=bytes.fromhex(sys.argv[1]);n=os.urandom(12);print(base64.b64encode(b'v10'+n+AESGCM(k).encrypt(n,sys.argv[2].encode(),None)).decode())\" " + BitConverter.ToString(key).Replace("-", "") + " " + plain.Replace("\"", "\\\""))
            { UseShellExecute = false, RedirectStandardOutput = true };
            // Standard output is read to the end before WaitForExit so a full pipe cannot stall
            // the child process.
            using (var process = Process.Start(info)) { string output = process.StandardOutput.ReadToEnd().Trim(); process.WaitForExit(); return output; }
        }
    }
}
