/*
 * Tests two extra content sources. The first is the desktop chat connection, whose context
 * Hud(desktop: true) points at desktop.json. The second is images and files that replies name by
 * path. Desktop chats are added by editing desktop.json and posting /api/desktop-refresh. Cached
 * downloads are written to disk by CacheEntry before the Hud is built.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CodexHud.Native;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CodexHud.Tests
{
    public class DesktopTests
    {
        [Fact]
        public async Task DesktopChatsAreListedReadAndAnswered()
        {
            using (var hud = new Hud(desktop: true))
            {
                var checks = (await hud.Runtime.CallAsync("checkEnvironment", null))["checks"];
                Assert.True((bool)checks.First(c => (string)c["name"] == "桌面聊天工具")["ok"]);
                Assert.True((bool)checks.First(c => (string)c["name"] == "桌面聊天连接")["ok"]);
                var threads = (JArray)(await hud.Get("/api/threads"))["threads"];
                // Assert.Single makes a duplicate listing of the sample chat fail as well as a
                // missing one.
                Assert.Single(threads, t => (string)t["id"] == "chat-sample" && (string)t["source"] == "chatgpt");
                Assert.Contains("echo: hello", Hud.Texts(await hud.Get("/api/thread?id=chat-sample")));
                await hud.Post("/api/send", new JObject { ["threadId"] = "chat-sample", ["message"] = "desk hi" });
                await hud.WaitThread("chat-sample", t => Hud.Texts(t).Contains("echo: desk hi"), 30);
                // The send above has already been echoed, so no turn is running and the interrupt
                // must answer 409.
                await hud.Post("/api/interrupt", new JObject { ["threadId"] = "chat-sample" }, 409);
            }
        }

        [Fact]
        public async Task ImagesNamedByACodexReplyAreShownOnThePhone()
        {
            using (var hud = new Hud())
            {
                string id = (string)(await hud.Post("/api/threads", new JObject { ["mode"] = "work", ["message"] = "hello image" }, 201))["threadId"];
                // The image goes into the thread's working directory, which the reply's relative
                // markdown path names. It is deleted in finally because it lies outside the
                // per-test directory.
                string cwd = (string)(await hud.WaitThread(id, t => Hud.Texts(t).Contains("echo: hello image")))["thread"]["cwd"];
                string name = "shot-" + Guid.NewGuid().ToString("N") + ".png";
                using (var bitmap = new Bitmap(40, 30)) { bitmap.SetPixel(3, 3, Color.Red); bitmap.Save(Path.Combine(cwd, name), ImageFormat.Png); }
                try
                {
                    await hud.Post("/api/send", new JObject { ["threadId"] = id, ["message"] = "![shot](" + name + ")" });
                    var thread = await hud.WaitThread(id, t => t["messages"].Any(m => (string)m["role"] == "assistant" && m["images"] != null));
                    Assert.Null((string)thread["imageCacheNotice"]);
                    var image = thread["messages"].Last(m => m["images"] != null)["images"][0];
                    var served = await hud.Get("/api/chat-images?id=" + id + "&imageId=" + image["id"]);
                    Assert.Equal("image/jpeg", (string)served["mime"]);
                    // The PNG comes back as JPEG. JPEG data starts with the byte 0xFF, so the
                    // first decoded byte shows that the image was re-encoded rather than passed
                    // through.
                    Assert.Equal(0xff, Convert.FromBase64String((string)served["data"])[0]);
                }
                finally { File.Delete(Path.Combine(cwd, name)); }
            }
        }

        [Fact]
        public async Task ChatImagesAndSandboxFilesComeFromTheDesktopCache()
        {
            // This path sits under the XDG_CONFIG_HOME that Hud's static constructor sets to
            // Home/config, and the entries are written before the Hud is built.
            string cache = Path.Combine(Hud.Home, "config", "Codex", "web", "Codex", "Default", "Cache", "Cache_Data");
            Directory.CreateDirectory(cache);
            byte[] png; using (var bitmap = new Bitmap(20, 20)) using (var stream = new MemoryStream()) { bitmap.Save(stream, ImageFormat.Png); png = stream.ToArray(); }
            // Each entry is keyed by a download URL whose sandbox_path query names a sandbox file.
            // The reply below refers to the same files as sandbox:/mnt/data/....
            CacheEntry(Path.Combine(cache, "0000000000000001_0"), "https://chatgpt.com/backend-api/files/download?sandbox_path=%2Fmnt%2Fdata%2Fchart.png", png);
            CacheEntry(Path.Combine(cache, "0000000000000002_0"), "https://chatgpt.com/backend-api/files/download?sandbox_path=%2Fmnt%2Fdata%2Freport.csv", Encoding.UTF8.GetBytes("a,b\n1,2\n"));
            using (var hud = new Hud(desktop: true))
            {
                await hud.Get("/api/threads");
                var desktop = JObject.Parse(File.ReadAllText(Hud.DesktopFile));
                ((JArray)desktop["threads"]).Add(JObject.FromObject(new { id = "chat-images", title = "Images", kind = "chatgpt", turns = new[] { new { id = "t1", status = "completed", items = new object[] {
                    new { type = "userMessage", id = "q1", content = new[] { new { type = "text", text = "draw it" } } },
                    new { type = "agentMessage", id = "r1", text = "![chart](sandbox:/mnt/data/chart.png) [report](sandbox:/mnt/data/report.csv)" } } } } }));
                File.WriteAllText(Hud.DesktopFile, desktop.ToString());
                await hud.Post("/api/desktop-refresh", new JObject());
                var thread = await hud.Get("/api/thread?id=chat-images");
                Assert.Null((string)thread["imageCacheNotice"]);
                Assert.NotNull(thread["messages"].First(m => (string)m["id"] == "r1")["images"]);
                var file = await hud.Get("/api/file?id=chat-images&path=" + Uri.EscapeDataString("sandbox:/mnt/data/report.csv"));
                Assert.Equal("a,b\n1,2\n", Encoding.UTF8.GetString(Convert.FromBase64String((string)file["data"])));
                await hud.Get("/api/file?id=chat-images&path=" + Uri.EscapeDataString("sandbox:/mnt/data/missing.csv"), 404);
                // sandbox:/mnt/data/r is a prefix of report.csv's path, so this 404 shows that the
                // lookup needs the whole path and not a prefix match.
                await hud.Get("/api/file?id=chat-images&path=" + Uri.EscapeDataString("sandbox:/mnt/data/r"), 404);

                byte[] jpeg; using (var bitmap = new Bitmap(8, 8)) using (var stream = new MemoryStream()) { bitmap.Save(stream, ImageFormat.Jpeg); jpeg = stream.ToArray(); }
                var upload = new JObject { ["threadId"] = "chat-images", ["name"] = "fake.png", ["size"] = jpeg.Length, ["offset"] = 0, ["final"] = true, ["base64"] = Convert.ToBase64String(jpeg) };
                // JPEG bytes sent under a .png name are refused with the format-and-content
                // mismatch error.
                Assert.Equal("图片格式与内容不一致", (string)(await hud.Post("/api/attachments", upload, 400))["error"]);
                var text = new byte[AttachmentStore.ChunkSize + 1];
                // A text upload one byte over ChunkSize needs two chunks. The first chunk has an
                // empty uploadId and takes the id from the answer. The second sends the last byte
                // at offset ChunkSize with final set, and only that answer reports complete.
                var part = new JObject { ["threadId"] = "chat-images", ["uploadId"] = "", ["name"] = "notes.txt", ["size"] = text.Length, ["offset"] = 0, ["final"] = false, ["base64"] = Convert.ToBase64String(text, 0, AttachmentStore.ChunkSize) };
                part["uploadId"] = (await hud.Post("/api/attachments", part))["uploadId"];
                part["offset"] = AttachmentStore.ChunkSize; part["final"] = true; part["base64"] = Convert.ToBase64String(text, AttachmentStore.ChunkSize, 1);
                Assert.True((bool)(await hud.Post("/api/attachments", part))["complete"]);
            }
        }

        // One entry of a Chromium simple cache: header, key, body, end record, header stream, end record.
        static void CacheEntry(string path, string url, byte[] body)
        {
            // The key embeds the download URL after two site fields, and the body and then the
            // header text follow it in the file.
            byte[] key = Encoding.ASCII.GetBytes("1/0/_dk_https://chatgpt.com https://chatgpt.com " + url), headers = Encoding.ASCII.GetBytes("HTTP/1.1 200");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // BinaryWriter writes little-endian, four bytes per int and eight per ulong. The
                // header records the key's byte length ahead of the key itself.
                writer.Write(0xfcfb6d1ba7725c30UL); writer.Write(5); writer.Write(key.Length); writer.Write(0); writer.Write(0); writer.Write(key);
                writer.Write(body); writer.Write(0xf4fa6f45970d41d8UL); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
                // The header stream's end record carries headers.Length in its third field, where
                // the body's end record has 0.
                writer.Write(headers); writer.Write(0xf4fa6f45970d41d8UL); writer.Write(0); writer.Write(0); writer.Write(headers.Length); writer.Write(0);
            }
        }
    }
}
