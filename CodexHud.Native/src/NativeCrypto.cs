/*
 * Migrates an Electron safeStorage "v10" secret and keeps JSON in files protected with per-user
 * DPAPI. The migration reads os_crypt.encrypted_key from the Local State file, strips its "DPAPI"
 * prefix and unprotects it for the current Windows user to get the AES key. It then splits the
 * base64 payload into nonce, ciphertext and tag and decrypts it with AES-GCM through direct BCrypt
 * calls. Expected failures turn into InvalidOperationException messages that say the source data
 * was left untouched. ProtectJson and UnprotectJson round-trip a JObject through a
 * "dpapi1:"-prefixed base64 file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native {
  internal static class NativeCrypto {
    const string Bcrypt = "BCrypt.dll";
    const int BcryptSuccess = 0;
    const string BcryptObjectLength = "ObjectLength";
    const string BcryptBlockLength = "BlockLength";
    const string BcryptChainingMode = "ChainingMode";
    /// <summary>
    /// The GCM authentication tag is 16 bytes and is read from the end of the encrypted blob.
    /// </summary>
    const int BcryptGcmTagLength = 16;

    [DllImport(Bcrypt, CharSet = CharSet.Unicode)]
    static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string id, string implementation, int flags);

    [DllImport(Bcrypt)]
    static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

    [DllImport(Bcrypt, CharSet = CharSet.Unicode)]
    static extern int BCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, int flags);

    [DllImport(Bcrypt, CharSet = CharSet.Unicode)]
    static extern int BCryptGetProperty(IntPtr handle, string property, byte[] output, int outputLength, out int resultLength, int flags);

    [DllImport(Bcrypt)]
    static extern int BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] secret, int secretLength, int flags);

    [DllImport(Bcrypt)]
    static extern int BCryptDestroyKey(IntPtr key);

    [DllImport(Bcrypt)]
    static extern int BCryptDecrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int resultLength, int flags);

    /// <summary>
    /// The sequential layout and field types must match the native authenticated-cipher info
    /// structure that BCryptDecrypt reads through the padding-info pointer, or the native side will
    /// misread it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BcryptAuthInfo {
      public int cbSize;
      public int dwInfoVersion;
      public IntPtr pbNonce;
      public int cbNonce;
      public IntPtr pbAuthData;
      public int cbAuthData;
      public IntPtr pbTag;
      public int cbTag;
      public IntPtr pbMacContext;
      public int cbMacContext;
      public int cbAAD;
      public ulong cbData;
      public int dwFlags;

      /// <summary>
      /// Copies the nonce and the tag into unmanaged memory that the caller must free; DecryptGcm
      /// frees both in its finally block.
      /// </summary>
      public BcryptAuthInfo(byte[] nonce, byte[] tag) {
        cbSize = Marshal.SizeOf(typeof(BcryptAuthInfo)); dwInfoVersion = 1;
        pbNonce = Marshal.AllocHGlobal(nonce.Length); Marshal.Copy(nonce, 0, pbNonce, nonce.Length); cbNonce = nonce.Length;
        pbAuthData = IntPtr.Zero; cbAuthData = 0;
        pbTag = Marshal.AllocHGlobal(tag.Length); Marshal.Copy(tag, 0, pbTag, tag.Length); cbTag = tag.Length;
        pbMacContext = IntPtr.Zero; cbMacContext = 0; cbAAD = 0; cbData = 0; dwFlags = 0;
      }
    }

    public static JObject DecryptElectronSafeStorage(string base64, string localStatePath) {
      if (string.IsNullOrWhiteSpace(base64)) throw new InvalidOperationException("旧版安全数据为空，无法迁移。");
      JObject state = JObject.Parse(File.ReadAllText(localStatePath, Encoding.UTF8));
      string encodedKey = (string)state.SelectToken("os_crypt.encrypted_key");
      if (string.IsNullOrWhiteSpace(encodedKey)) throw new InvalidOperationException("未找到旧版安全存储密钥，已保留原数据，请在旧版 HUD 中检查设置。");
      byte[] protectedKey = Convert.FromBase64String(encodedKey);
      byte[] dpapi = Encoding.ASCII.GetBytes("DPAPI");
      // The blob must be longer than the 5-byte prefix, so at least one protected byte remains for
      // Unprotect.
      if (protectedKey.Length <= dpapi.Length || !StartsWith(protectedKey, dpapi)) throw new InvalidOperationException("旧版安全存储格式无法识别，已保留原数据。");
      byte[] key;
      // CurrentUser scope means only the Windows account that protected the key can recover it.
      try { key = ProtectedData.Unprotect(Copy(protectedKey, dpapi.Length, protectedKey.Length - dpapi.Length), null, DataProtectionScope.CurrentUser); }
      catch (CryptographicException ex) { throw new InvalidOperationException("无法解密旧版设备数据，已保留原数据；请使用同一 Windows 用户运行迁移。", ex); }
      try {
        byte[] encrypted = Convert.FromBase64String(base64);
        // The layout is a 3-byte "v10" marker, a 12-byte nonce at offset 3, the ciphertext from
        // offset 15 and a 16-byte tag at the end, so the minimum is 3+12+16=31 bytes with an empty
        // ciphertext. A 50-byte blob gives 50-15-16=19 ciphertext bytes at offsets 15 to 33 and
        // the tag at offsets 34 to 49.
        if (encrypted.Length < 31 || Encoding.ASCII.GetString(encrypted, 0, 3) != "v10") throw new InvalidOperationException("旧版安全数据不是 Electron v10 格式。");
        byte[] nonce = Copy(encrypted, 3, 12);
        byte[] tag = Copy(encrypted, encrypted.Length - BcryptGcmTagLength, BcryptGcmTagLength);
        byte[] payload = Copy(encrypted, 15, encrypted.Length - 15 - BcryptGcmTagLength);
        byte[] plain = DecryptGcm(key, nonce, payload, tag);
        return JObject.Parse(Encoding.UTF8.GetString(plain));
      } catch (FormatException ex) { throw new InvalidOperationException("旧版安全数据编码无效，已保留原数据。", ex); }
      catch (JsonException ex) { throw new InvalidOperationException("旧版安全数据解密后内容无效，已保留原数据。", ex); }
    }

    public static void ProtectJson(JObject value, string path) {
      // A null value is stored as an empty object, and the JSON is written compact before
      // encryption.
      byte[] plain = Encoding.UTF8.GetBytes((value ?? new JObject()).ToString(Formatting.None));
      byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
      AtomicWrite(path, "dpapi1:" + Convert.ToBase64String(protectedBytes));
    }

    public static JObject UnprotectJson(string path) {
      string raw = File.ReadAllText(path, Encoding.UTF8);
      // The 7 characters skipped by Substring(7) are exactly the "dpapi1:" prefix that ProtectJson
      // writes.
      if (!raw.StartsWith("dpapi1:", StringComparison.Ordinal)) throw new InvalidOperationException("原生凭据文件格式无法识别，已保留原数据。");
      try {
        byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(raw.Substring(7)), null, DataProtectionScope.CurrentUser);
        return JObject.Parse(Encoding.UTF8.GetString(plain));
      } catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is JsonException) {
        throw new InvalidOperationException("无法解密原生凭据，已保留原数据；请使用同一 Windows 用户运行。", ex);
      }
    }

    /// <summary>
    /// The steps must run in order: open the AES provider, switch it to GCM, size and allocate the
    /// key object, then build the key from the raw bytes before decrypting. The nonce and tag go
    /// through the auth-info structure, so the IV argument is null. A bad tag gives a nonzero
    /// status that Check turns into a Win32Exception.
    /// </summary>
    static byte[] DecryptGcm(byte[] keyBytes, byte[] nonce, byte[] ciphertext, byte[] tag) {
      IntPtr algorithm = IntPtr.Zero, key = IntPtr.Zero, keyObject = IntPtr.Zero;
      try {
        Check(BCryptOpenAlgorithmProvider(out algorithm, "AES", null, 0), "打开 AES");
        // BCrypt expects a null-terminated UTF-16 mode name, so the byte count includes the
        // terminator.
        byte[] mode = Encoding.Unicode.GetBytes("ChainingModeGCM\0");
        Check(BCryptSetProperty(algorithm, BcryptChainingMode, mode, Encoding.Unicode.GetByteCount("ChainingModeGCM\0"), 0), "设置 AES-GCM");
        int objectLength = GetProperty(algorithm, BcryptObjectLength);
        GetProperty(algorithm, BcryptBlockLength);
        // The key object buffer is unmanaged and owned here; it must outlive the key handle that
        // uses it.
        keyObject = Marshal.AllocHGlobal(objectLength);
        Check(BCryptGenerateSymmetricKey(algorithm, out key, keyObject, objectLength, keyBytes, keyBytes.Length, 0), "创建 AES 密钥");
        // GCM adds no padding, so the output buffer is sized to the ciphertext and then trimmed to
        // the length BCrypt reports.
        byte[] plain = new byte[ciphertext.Length];
        BcryptAuthInfo auth = new BcryptAuthInfo(nonce, tag);
        IntPtr authPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BcryptAuthInfo)));
        try {
          Marshal.StructureToPtr(auth, authPtr, false);
          int resultLength;
          Check(BCryptDecrypt(key, ciphertext, ciphertext.Length, authPtr, null, 0, plain, plain.Length, out resultLength, 0), "解密 Electron 安全数据");
          Array.Resize(ref plain, resultLength); return plain;
        } finally { Marshal.FreeHGlobal(authPtr); Marshal.FreeHGlobal(auth.pbNonce); Marshal.FreeHGlobal(auth.pbTag); }
      } finally {
        // Cleanup runs in reverse order: the key is destroyed before its object memory is freed
        // and before the provider is closed.
        if (key != IntPtr.Zero) BCryptDestroyKey(key);
        if (keyObject != IntPtr.Zero) Marshal.FreeHGlobal(keyObject);
        if (algorithm != IntPtr.Zero) BCryptCloseAlgorithmProvider(algorithm, 0);
      }
    }

    /// <summary>
    /// Reads a 4-byte DWORD property and decodes it with BitConverter in machine byte order.
    /// </summary>
    static int GetProperty(IntPtr algorithm, string property) {
      byte[] buffer = new byte[4]; int resultLength;
      Check(BCryptGetProperty(algorithm, property, buffer, 4, out resultLength, 0), "读取 AES 属性"); return BitConverter.ToInt32(buffer, 0);
    }

    static void Check(int code, string action) { if (code != BcryptSuccess) throw new Win32Exception(code, action + "失败。"); }
    /// <summary>
    /// Indexes value up to prefix.Length, so callers must check that value is at least that long.
    /// </summary>
    static bool StartsWith(byte[] value, byte[] prefix) { for (int index = 0; index < prefix.Length; index++) if (value[index] != prefix[index]) return false; return true; }
    static byte[] Copy(byte[] source, int offset, int count) { byte[] target = new byte[count]; Buffer.BlockCopy(source, offset, target, 0, count); return target; }
    /// <summary>
    /// Writes to a uniquely named temp file next to the target and then replaces or moves it into
    /// place, so the target path holds either the old or the new file in full and never a partial
    /// write.
    /// </summary>
    static void AtomicWrite(string path, string value) {
      string temp = path + ".tmp-" + Guid.NewGuid().ToString("N"); File.WriteAllText(temp, value, Encoding.UTF8);
      if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
  }
}
