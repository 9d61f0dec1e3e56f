using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
namespace CodexHud.Native
{
// Images that thread messages refer to, imported as chat images of those messages. Codex threads: image files inside
// the thread's cwd, named by a Markdown image/link or a bare path. Chat threads: bodies in the Codex desktop app's
// Chromium simple cache (one "<16 hex>_0" file per entry) whose URL contains the referenced URL, sandbox path or id.
public sealed class DesktopImageCache
{
    const ulong HeadMagic = 0xfcfb6d1ba7725c30, EofMagic = 0xf4fa6f45970d41d8; const int RecordSize = 24; const long MaxSource = 20L * 1024 * 1024;
    static readonly Regex Link = new Regex(@"(!?)\[[^\]\n]*\]\(\s*(?:<([^>\n]+)>|([^)\s]+))"), Sandbox = new Regex(@"sandbox:[^\s)\]<>""'`]+");
    static readonly Regex Url = new Regex(@"\b[a-z][a-z0-9+.-]*://\S+", RegexOptions.IgnoreCase), BarePath = new Regex(@"(?:[A-Za-z]:)?[\w.~/\\-]*\w\.(?:png|jpe?g|webp)\b", RegexOptions.IgnoreCase);
    readonly string directory; readonly Func<byte[], byte[]> preview; readonly object gate = new object(), importing = new object();
    readonly HashSet<string> done = new HashSet<string>(), missing = new HashSet<string>(), loaded = new HashSet<string>();
    public DesktopImageCache(string cacheDirectory, Func<byte[], byte[]> preview) { directory = cacheDirectory; this.preview = preview; }

    public static bool IsSupportedImageBytes(byte[] bytes, string name)
    {
        string kind = Kind(bytes), ext = Path.GetExtension(name ?? "").TrimStart('.').ToLowerInvariant();
        return kind != null && (kind == ext || kind == "jpg" && ext == "jpeg");
    }
    static string Kind(byte[] b)
    {
        // Code page 28591 maps each byte to one char, so the magic bytes compare directly as a
        // string.
        string head = b == null ? "" : Encoding.GetEncoding(28591).GetString(b, 0, Math.Min(12, b.Length));
        // WebP needs all 12 bytes: "RIFF" at offset 0 and "WEBP" at offset 8.
        return head.StartsWith("\x89PNG\r\n\x1a\n") ? "png" : head.StartsWith("\xff\xd8\xff") ? "jpg" : head.Length == 12 && head.StartsWith("RIFF") && head.EndsWith("WEBP") ? "webp" : null;
    }

    public string SyncCodexImages(AttachmentStore attachments, JObject response, string cwd)
    {
        string thread = (string)response?["thread"]?["id"], root = null; int failed = 0;
        try { if (!string.IsNullOrEmpty(cwd)) { root = Path.GetFullPath(cwd).TrimEnd('/', '\\') + Path.DirectorySeparatorChar; } } catch { }
        foreach (var m in Messages(response))
        {
            var targets = new List<string>();
            // Links with a URL scheme are kept only if they use file:, and only if they are "!"
            // images or have an image extension.
            foreach (Match link in Link.Matches(m.Text)) { string t = Target(link); if ((!Url.IsMatch(t) || t.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) && (link.Groups[1].Value == "!" || IsImageName(t))) { targets.Add(t); } }
            // Links and URLs are blanked first so their paths are not counted a second time as
            // bare paths.
            foreach (Match path in BarePath.Matches(Url.Replace(Link.Replace(m.Text, " "), " "))) { targets.Add(path.Value); }
            foreach (string full in targets.Select(t => Resolve(root, t)).Distinct())
            {
                if (full == null || !File.Exists(full) || new FileInfo(full).Length > MaxSource) { failed++; continue; }
                if (!Import(attachments, thread, m, "file:" + full, Path.GetFileName(full), () => File.ReadAllBytes(full))) { failed++; }
            }
        }
        return failed > 0 ? "有 " + failed + " 张图片无法显示（文件不存在、不在项目目录内或格式不支持）" : null;
    }

    public string Sync(AttachmentStore attachments, JObject response)
    {
        string thread = (string)response?["thread"]?["id"]; int failed = 0; List<Entry> index = null;
        foreach (var m in Messages(response))
        {
            var targets = Link.Matches(m.Text).Cast<Match>().Where(l => l.Groups[1].Value == "!" || IsImageName(Target(l))).Select(Target).ToList();
            targets.AddRange(Sandbox.Matches(Link.Replace(m.Text, " ")).Cast<Match>().Select(s => s.Value).Where(IsImageName));
            foreach (string target in targets.Distinct())
            {
                // A needle of only slashes would be contained in almost every cache URL.
                string needle = Needle(target); if (needle.Trim('/').Length == 0) { continue; }
                // The cache index is built at most once per Sync call. The newest matching entry
                // whose body starts with a known image header wins.
                if (!Import(attachments, thread, m, target, FileName(needle), () => { index = index ?? Index(); return index.Where(e => e.Url.Contains(needle)).OrderByDescending(e => e.Time).Select(Body).FirstOrDefault(b => Kind(b) != null); })) { failed++; }
            }
        }
        // A null thread id is tracked under "".
        lock (gate) { if (failed > 0) { missing.Add(thread ?? ""); } else { missing.Remove(thread ?? ""); } }
        return failed > 0 ? "有 " + failed + " 张图片尚未在电脑端缓存" : null;
    }

    /// <summary>
    /// Returns true only once per thread while it stays missing, until ClearChecked resets the
    /// record.
    /// </summary>
    public bool NeedsLoad(string threadId) { lock (gate) { return missing.Contains(threadId ?? "") && loaded.Add(threadId ?? ""); } }
    public bool ImagesReady(string threadId) { lock (gate) { return loaded.Contains(threadId ?? "") && !missing.Contains(threadId ?? ""); } }
    public void ClearChecked() { lock (gate) { loaded.Clear(); } }

    public byte[] ReadFile(JObject conversation, string path)
    {
        string needle = Needle(path ?? "");
        // Only serves a path that appears verbatim as a sandbox: reference in one of the
        // conversation's messages.
        if (needle.Trim('/').Length == 0 || !Messages(conversation).Any(m => Sandbox.Matches(m.Text).Cast<Match>().Any(s => s.Value == path))) { throw new HudException("文件不存在", 404); }
        var body = Index().Where(e => e.Url.Contains(needle)).OrderByDescending(e => e.Time).Select(Body).FirstOrDefault(b => b != null);
        if (body == null) { throw new HudException("电脑端尚未下载此文件，请先在电脑上打开该会话", 404); }
        return body;
    }

    // The preview (JPEG ≤ 512 KB) is uploaded once under an id fixed by (thread, message, source), then registered on the message.
    bool Import(AttachmentStore attachments, string thread, Msg m, string source, string name, Func<byte[]> read)
    {
        // The id is the first 32 hex digits of SHA-256 over thread, message and source, so
        // re-syncing the same image always reuses the same upload id.
        string id; using (var sha = SHA256.Create()) { id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(thread + "\n" + m.Id + "\n" + source))).Replace("-", "").Substring(0, 32).ToLowerInvariant(); }
        lock (gate) { if (done.Contains(id)) { return true; } }
        // The name is made file-safe, cut to 100 characters and given ".jpg", because the stored
        // preview is a JPEG.
        name = Regex.Replace(Path.GetFileNameWithoutExtension(name), @"[\x00-\x1f<>:""/\\|?*]", "_"); name = (name.Length == 0 ? "image" : name.Substring(0, Math.Min(100, name.Length))) + ".jpg";
        lock (importing)
        {
            try
            {
                if (!attachments.HasComplete(id, thread, name))
                {
                    byte[] bytes = read(), jpeg = Kind(bytes) == null ? null : preview(bytes); if (jpeg == null || jpeg.Length == 0 || jpeg.Length > 512 * 1024) { return false; }
                    // Clears any partial upload under this id before re-sending it from offset 0.
                    // A failed delete is ignored.
                    try { attachments.Upload(new JObject { ["threadId"] = thread, ["operation"] = "delete", ["uploadId"] = id }); } catch { }
                    // Only the last chunk is sent with final = true, which is when offset + count
                    // reaches the JPEG length.
                    for (int offset = 0, count; offset < jpeg.Length; offset += count) { count = Math.Min(AttachmentStore.ChunkSize, jpeg.Length - offset); attachments.Upload(new JObject { ["threadId"] = thread, ["uploadId"] = id, ["name"] = name, ["size"] = jpeg.Length, ["offset"] = offset, ["final"] = offset + count == jpeg.Length, ["base64"] = Convert.ToBase64String(jpeg, offset, count) }); }
                }
                attachments.RegisterChatImage(thread, m.Id, m.After, id);
            }
            catch { return false; }
        }
        lock (gate) { done.Add(id); } return true;
    }

    sealed class Msg { public string Id, After, Text; }
    static List<Msg> Messages(JObject response)
    {
        var list = new List<Msg>(); string after = "";
        foreach (JObject m in (response?["messages"] as JArray ?? new JArray()).OfType<JObject>())
        {
            string id = (string)m["id"], role = (string)m["role"];
            // After is the id of the nearest earlier message that has an id, of any role. It is
            // the position used when registering the image.
            if (!string.IsNullOrEmpty(id) && (role == "user" || role == "assistant") && !string.IsNullOrEmpty((string)m["text"])) { list.Add(new Msg { Id = id, After = after, Text = (string)m["text"] }); }
            if (!string.IsNullOrEmpty(id)) { after = id; }
        }
        return list;
    }
    static string Target(Match link) { return link.Groups[2].Success ? link.Groups[2].Value.Trim() : link.Groups[3].Value; }
    static string Unescape(string value) { try { return Uri.UnescapeDataString(value); } catch { return value; } }
    static bool IsImageName(string target) { return Regex.IsMatch(Unescape(target).Split('?', '#')[0], @"\.(png|jpe?g|webp)$", RegexOptions.IgnoreCase); }
    static string Needle(string target) { return Regex.Replace(Unescape(target), @"^(?!https?:)[a-z][a-z0-9+.-]*:(//)?", "", RegexOptions.IgnoreCase); }
    static string FileName(string needle) { string path = needle.Split('?', '#')[0].TrimEnd('/'); return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1); }
    static string Resolve(string root, string target)
    {
        if (root == null) { return null; }
        try
        {
            string path = target.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(target).LocalPath : Unescape(target);
            string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(root, path));
            // Root ends with a separator, so a sibling like "C:\proj2" never passes as inside
            // "C:\proj\". Matching ignores case on Windows.
            return full.StartsWith(root, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) ? full : null;
        }
        catch { return null; }
    }

    // Simple cache entry file: header (magic, version, key length, key hash; 24 bytes), key, stream 1 (the body),
    // EOF record, stream 0 (headers), optional key SHA-256, EOF record whose stream_size is stream 0's length.
    sealed class Entry { public string File, Url; public DateTime Time; public long Start; }
    List<Entry> Index()
    {
        var list = new List<Entry>();
        if (!Directory.Exists(directory)) { return list; }
        foreach (string file in Directory.GetFiles(directory, "*_0").Where(f => Regex.IsMatch(Path.GetFileName(f), "^[0-9a-f]{16}_0$")))
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    if (reader.ReadUInt64() != HeadMagic) { continue; }
                    reader.ReadUInt32(); uint keyLength = reader.ReadUInt32(); reader.BaseStream.Position = RecordSize;
                    // RecordSize * 3 is the header plus the two EOF records, so a key that leaves
                    // no room for them is rejected before it is read.
                    if (keyLength == 0 || keyLength > 65536 || RecordSize * 3 + keyLength > reader.BaseStream.Length) { continue; }
                    string key = Encoding.UTF8.GetString(reader.ReadBytes((int)keyLength));
                    // The URL is the text after the key's last space, and the body starts right
                    // after the 24-byte header and the key.
                    list.Add(new Entry { File = file, Time = File.GetLastWriteTimeUtc(file), Url = Unescape(key.Substring(key.LastIndexOf(' ') + 1)), Start = RecordSize + keyLength });
                }
            }
            catch { }
        }
        return list;
    }
    static byte[] Body(Entry entry)
    {
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(entry.File)))
            {
                long length = reader.BaseStream.Length; reader.BaseStream.Position = length - RecordSize;
                if (reader.ReadUInt64() != EofMagic) { return null; }
                uint flags = reader.ReadUInt32(); reader.ReadUInt32(); long stream0 = reader.ReadUInt32();
                // Walks back from the end of the file: the final EOF record, the 32-byte key
                // SHA-256 when flag bit 2 is set, stream 0, then stream 1's EOF record. For
                // example, a 10000-byte file with flags 0 and a 400-byte stream 0 gives end =
                // 10000 - 24 - 400 - 24 = 9552, so the body is bytes Start..9552.
                long end = length - RecordSize - ((flags & 2) != 0 ? 32 : 0) - stream0 - RecordSize;
                if (end < entry.Start || end - entry.Start > MaxSource) { return null; }
                reader.BaseStream.Position = end; if (reader.ReadUInt64() != EofMagic) { return null; }
                reader.BaseStream.Position = entry.Start; return reader.ReadBytes((int)(end - entry.Start));
            }
        }
        catch { return null; }
    }
}
}
