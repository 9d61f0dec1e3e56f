/*
 * Sends phone commands through the relay server via Hud.Phone and Hud.Relay. The tests tell the
 * relay's own refusal (relayStatus) apart from the HUD's answer carried inside (status). They
 * cover pair-code reset, dropping an answer too large to send, and an owner's claim with grants
 * and expiring claim codes.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CodexHud.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CodexHud.Tests
{
    public class RelayTests
    {
        [Fact]
        public async Task PairedPhoneRunsOwnerCommandsUntilThePairCodeIsReset()
        {
            using (var hud = new Hud(relay: true))
            {
                string oldCode = (string)hud.Runtime.RelayInfo["pairCode"];
                var answer = await hud.Phone("GET", "/api/threads");
                Assert.Equal(200, (int)answer["status"]);
                Assert.NotNull(answer["body"]["threads"]);
                await hud.Runtime.CallAsync("resetRelayPairCode", null);
                // After the reset, the test waits for the relay to report online before the new
                // code is read and used.
                await Hud.Until(() => (string)hud.Runtime.RelayInfo["status"] == "online");
                Assert.NotEqual(oldCode, (string)hud.Runtime.RelayInfo["pairCode"]);
                // The old code is refused by the relay itself with 401, not by the HUD.
                Assert.Equal(401, (int)(await hud.Phone("GET", "/api/threads", pairCode: oldCode))["relayStatus"]);
                Assert.Equal(200, (int)(await hud.Phone("GET", "/api/state"))["status"]);
            }
        }

        [Fact]
        public async Task AnAnswerTheRelayCannotTakeIsDroppedAndCommandsGoOn()
        {
            using (var hud = new Hud(relay: true, desktop: true))
            {
                await hud.Get("/api/threads");
                // A chat whose page is 20 bytes under the 1 MB the device reads, so the result wrapping it is over what it sends.
                for (int text = 1000, size = 0, pass = 0; pass < 2; pass++, text += 1024 * 1024 - 20 - size)
                {
                    var desktop = JObject.Parse(File.ReadAllText(Hud.DesktopFile));
                    ((JArray)desktop["threads"]).Add(JObject.FromObject(new { id = "chat-big" + pass, title = "Big", kind = "chatgpt", turns = new[] { new { id = "t1", status = "completed", items = new[] { new { type = "agentMessage", id = "r1", text = new string('x', text) } } } } }));
                    File.WriteAllText(Hud.DesktopFile, desktop.ToString());
                    await hud.Post("/api/desktop-refresh", new JObject());
                    size = Encoding.UTF8.GetByteCount((await hud.Get("/api/thread?id=chat-big" + pass)).ToString(Formatting.None));
                }
                // Left unawaited because its answer is the one expected to be dropped. After a
                // second, the next command must still get 200.
                hud.Phone("GET", "/api/thread?id=chat-big1");
                await Task.Delay(1000);
                Assert.Equal(200, (int)(await hud.Phone("GET", "/api/state"))["status"]);
            }
        }

        [Fact]
        public async Task ClaimedDeviceAnswersItsOwnerAndGrantsAndClaimCodesExpire()
        {
            using (var hud = new Hud(relay: true, desktop: true))
            {
                string codexThread = (string)(await hud.Post("/api/threads", new JObject { ["mode"] = "work", ["message"] = "hello relay" }, 201))["threadId"];
                string pairCode = (string)hud.Runtime.RelayInfo["pairCode"];
                // claimRelayCode issues a code, and copyClaimCode returns that same code while it
                // is still valid.
                var code = await hud.Runtime.CallAsync("claimRelayCode", null);
                Assert.Equal((string)code["code"], (string)await hud.Runtime.CallAsync("copyClaimCode", null));
                Assert.Equal(200, (int)(await hud.Relay("claim", "alice", new JObject { ["code"] = code["code"] }))["relayStatus"]);
                await Hud.Until(() => (string)hud.Runtime.RelayInfo["ownerUserId"] == "alice");
                // Once alice owns the device, the pair code still gets through the relay, but the
                // HUD answers 403.
                Assert.Equal(403, (int)(await hud.Phone("GET", "/api/threads", pairCode: pairCode))["status"]);
                Assert.Equal(200, (int)(await hud.Phone("GET", "/api/thread?id=" + codexThread, "alice"))["status"]);

                Assert.Equal(200, (int)(await hud.Relay("grant", "alice", new JObject { ["userId"] = "bob", ["permission"] = new JObject { ["chatRead"] = true } }))["relayStatus"]);
                Assert.Equal(403, (int)(await hud.Phone("GET", "/api/thread?id=" + codexThread, "bob"))["status"]);
                var chat = await hud.Phone("GET", "/api/thread?id=chat-sample", "bob");
                Assert.Equal(200, (int)chat["status"]);
                // A chatRead grant lets bob read the desktop chat, with cwd left out. He still
                // cannot read the codex thread or send.
                Assert.Null(chat["body"]["thread"]["cwd"]);
                Assert.Equal(403, (int)(await hud.Phone("POST", "/api/send", "bob", new JObject { ["threadId"] = "chat-sample", ["message"] = "hi" }))["status"]);

                var expiring = await hud.Runtime.CallAsync("claimRelayCode", null);
                // The relay server was started with RELAY_CLAIM_TTL set to 4. After waiting 5
                // seconds, the code can no longer be copied and the relay answers 410.
                await Task.Delay(5000);
                await Assert.ThrowsAsync<HudException>(() => hud.Runtime.CallAsync("copyClaimCode", null));
                Assert.Equal(410, (int)(await hud.Relay("claim", "carol", new JObject { ["code"] = expiring["code"] }))["relayStatus"]);
            }
        }
    }
}
