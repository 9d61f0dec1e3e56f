/*
 * Integration tests that drive a live HUD runtime through its local HTTP API. The model server
 * script answers a plain message with "echo: " plus its text, keeps a turn running for a "wait:"
 * message, and asks for command approval on a "run:" message. Each test builds its own Hud in a
 * using block, so the runtime it starts is disposed when the test ends. Most steps poll with
 * WaitThread because turns finish asynchronously. One test instead talks to an inline node script
 * through ProcessRpc.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CodexHud.Native;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CodexHud.Tests
{
    public class CodexTests
    {
        /// <summary>
        /// True once at least count messages are turns in the given status. For example, Turns(t,
        /// "completed", 2) holds only after both the approved and the rejected command turns have
        /// ended. A response with no messages array makes Count throw, since the cast yields null.
        /// </summary>
        static bool Turns(JObject thread, string status, int count = 1) => (thread["messages"] as JArray).Count(m => (string)m["kind"] == "turn" && (string)m["status"] == status) >= count;

        [Fact]
        public async Task ThreadIsCreatedAnsweredListedAndInterrupted()
        {
            using (var hud = new Hud())
            {
                var state = (await hud.Get("/api/state"))["state"];
                Assert.True((bool)state["connected"]);
                Assert.Equal("authenticated", (string)state["accountStatus"]);
                string id = (string)(await hud.Post("/api/threads", new JObject { ["mode"] = "work", ["message"] = "hello codex" }, 201))["threadId"];
                var thread = await hud.WaitThread(id, t => Hud.Texts(t).Contains("echo: hello codex"));
                Assert.Equal("user", (string)thread["messages"][0]["role"]);
                Assert.Contains((await hud.Get("/api/threads"))["threads"], t => (string)t["id"] == id && (string)t["source"] == "codex");
                state = (await hud.Get("/api/state"))["state"];
                Assert.InRange((double)state["primary"]["remainingPercent"], 0, 100);
                Assert.Equal(300, (int)state["primary"]["windowMinutes"]);
                Assert.Equal(id, (string)state["threadId"]);
                Assert.Equal("completed", (string)state["notificationOutcome"]);
                Assert.NotEmpty((await hud.Get("/api/options?id=" + id))["models"]);
                Assert.NotNull((await hud.Get("/api/account-projects"))["projects"]);

                // Second half: a slow turn is started and the test waits until it is reported
                // inProgress, so there is a running turn to interrupt before the interrupt is
                // posted.
                await hud.Post("/api/send", new JObject { ["threadId"] = id, ["message"] = "wait: 30 slow" });
                await hud.WaitThread(id, t => Turns(t, "inProgress"));
                await hud.Post("/api/interrupt", new JObject { ["threadId"] = id });
                thread = await hud.WaitThread(id, t => Turns(t, "interrupted"));
                Assert.DoesNotContain("echo: slow", Hud.Texts(thread));
                // A second interrupt finds no running turn and must answer 409, and an unknown
                // thread id answers 404.
                await hud.Post("/api/interrupt", new JObject { ["threadId"] = id }, 409);
                await hud.Get("/api/thread?id=no-such-thread", 404);
            }
        }

        [Fact]
        public async Task AnErrorWithTextDataFailsOnlyItsRequest()
        {
            using (var rpc = new ProcessRpc())
            {
                // The node script reads one JSON request per line and prints one reply per line.
                // Method "fail" gets an error whose data is a plain string rather than an object,
                // and any other method gets { ok: true }.
                await rpc.StartAsync("node", "-e \"require('readline').createInterface({ input: process.stdin }).on('line', l => { const m = JSON.parse(l); console.log(JSON.stringify(m.method === 'fail' ? { id: m.id, error: { code: -32000, message: 'no', data: 'text' } } : { id: m.id, result: { ok: true } })); })\"", CancellationToken.None);
                // The error's message must surface as the HudException message. The following ping
                // must still succeed, which shows that the failed reply ended only its own request
                // and left the process connection usable.
                Assert.Equal("no", (await Assert.ThrowsAsync<HudException>(() => rpc.RequestAsync("fail", null, 5000, CancellationToken.None))).Message);
                Assert.True((bool)(await rpc.RequestAsync("ping", null, 5000, CancellationToken.None))["ok"]);
            }
        }

        [Fact]
        public async Task CommandApprovalIsAskedAndAnsweredFromThePhone()
        {
            using (var hud = new Hud())
            {
                // A "run:" message makes the turn stop for approval, which appears as
                // pendingAction on the thread and as NEED ACTION on both the thread and the
                // runtime state.
                string id = (string)(await hud.Post("/api/threads", new JObject { ["mode"] = "work", ["message"] = "run: echo approved-output" }, 201))["threadId"];
                var action = (await hud.WaitThread(id, t => t["thread"]["pendingAction"] != null))["thread"];
                Assert.Equal("NEED ACTION", (string)action["status"]);
                Assert.Equal("NEED ACTION", (string)hud.Runtime.State["status"]);
                Assert.Equal("command", (string)action["pendingAction"]["type"]);
                Assert.Contains(action["pendingAction"]["questions"][0]["options"], o => (string)o["label"] == "允许");
                // The request id ties the answer to this approval. The same answer is posted
                // twice, and the second post must get 409 because the request is already answered.
                string requestId = (string)action["pendingAction"]["requestId"];
                await hud.Post("/api/action", new JObject { ["threadId"] = id, ["requestId"] = requestId, ["answer"] = new JObject { ["decision"] = "允许" } });
                await hud.Post("/api/action", new JObject { ["threadId"] = id, ["requestId"] = requestId, ["answer"] = new JObject { ["decision"] = "允许" } }, 409);
                Assert.Contains("ran: approved-output", Hud.Texts(await hud.WaitThread(id, t => Hud.Texts(t).Contains("ran:"))));

                // The second command is refused with 拒绝. Waiting for two completed turns covers
                // the approved turn and this one, and the refused command's output must be absent.
                await hud.Post("/api/send", new JObject { ["threadId"] = id, ["message"] = "run: echo never-printed" });
                action = (await hud.WaitThread(id, t => t["thread"]["pendingAction"] != null))["thread"];
                await hud.Post("/api/action", new JObject { ["threadId"] = id, ["requestId"] = action["pendingAction"]["requestId"], ["answer"] = new JObject { ["decision"] = "拒绝" } });
                var thread = await hud.WaitThread(id, t => Turns(t, "completed", 2));
                Assert.Contains("rejected", Hud.Texts(thread));
                Assert.DoesNotContain("ran: never-printed", Hud.Texts(thread));
            }
        }

        [Fact]
        public async Task QueuedMessagesAreListedCancelledAndSteered()
        {
            using (var hud = new Hud())
            {
                // A "wait:" message keeps the first turn busy, so later sends queue behind it
                // instead of starting at once.
                string id = (string)(await hud.Post("/api/threads", new JObject { ["mode"] = "work", ["message"] = "wait: 40 busy" }, 201))["threadId"];
                await hud.WaitThread(id, t => Turns(t, "inProgress"));
                await hud.Post("/api/send", new JObject { ["threadId"] = id, ["message"] = "queued first", ["sendMode"] = "queue" });
                var queued = (await hud.WaitThread(id, t => (t["queuedMessages"] as JArray)?.Count == 1))["queuedMessages"][0];
                Assert.Equal("queued first", (string)queued["content"]);
                await hud.Post("/api/queue/cancel", new JObject { ["threadId"] = id, ["queuedSubmissionId"] = queued["id"] });
                await hud.WaitThread(id, t => (t["queuedMessages"] as JArray)?.Count == 0);

                await hud.Post("/api/send", new JObject { ["threadId"] = id, ["message"] = "queued second", ["sendMode"] = "queue" });
                queued = (await hud.WaitThread(id, t => (t["queuedMessages"] as JArray)?.Count == 1))["queuedMessages"][0];
                // Steering names the queued entry by id and carries no message text. The queued
                // text is what gets echoed, and the wait allows 50 seconds for that echo and for
                // no turn to remain in progress.
                await hud.Post("/api/send", new JObject { ["threadId"] = id, ["queuedSubmissionId"] = queued["id"], ["sendMode"] = "steer" });
                var thread = await hud.WaitThread(id, t => Hud.Texts(t).Contains("echo: queued second") && !Turns(t, "inProgress"), 50);
                Assert.DoesNotContain("queued first", Hud.Texts(thread));
                Assert.Empty(thread["queuedMessages"]);
            }
        }

        [Fact]
        public async Task RelayHearsRepliesAndQuotaAndTheAskOnPhoneAnswerReturns()
        {
            using (var hud = new Hud(relay: true))
            {
                string id = (string)(await hud.Post("/api/threads", new JObject { ["mode"] = "work", ["message"] = "notify me" }, 201))["threadId"];
                await hud.WaitThread(id, t => Hud.Texts(t).Contains("echo: notify me"));
                JArray events = null;
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("X-Hud-Pair", (string)hud.Runtime.RelayInfo["pairCode"]);
                    // Polls the relay's notifications with the pair code, as a phone would. The
                    // lambda stores each fetched list in events, so after the wait events holds
                    // the list that contained new_reply.
                    await Hud.Until(() => (events = (JArray)JObject.Parse(client.GetStringAsync("http://127.0.0.1:8787/relay.php?action=notifications").Result)["events"]).Any(e => (string)e["type"] == "new_reply"));
                }
                Assert.Contains(events, e => (string)e["type"] == "new_reply" && (string)e["threadId"] == id);
                Assert.Contains(events, e => (string)e["type"] == "quota_snapshot" && e["quota"]["primary"]["usedPercent"] != null);

                var config = JObject.Parse(File.ReadAllText(Path.Combine(hud.Directory, "mobile-confirm.json")));
                var ask = new HttpClient();
                ask.DefaultRequestHeaders.Add("X-Hud-Mobile-Confirm-Token", (string)config["token"]);
                // Not awaited: this request stays open until the question is answered from the
                // phone side, and its task is awaited only after that answer is posted below.
                var asked = ask.PostAsync((string)config["url"] + "/api/mobile-confirm", new StringContent(new JObject { ["threadId"] = id, ["question"] = "继续吗？", ["options"] = new JArray("继续", "停止"), ["timeoutMs"] = 60000 }.ToString()));
                var pending = (await hud.WaitThread(id, t => t["thread"]["pendingAction"] != null))["thread"]["pendingAction"];
                Assert.Equal("继续吗？", (string)pending["detail"]);
                // An answer outside the offered options is refused with 400 and leaves the request
                // pending, so the valid answer posted next still resolves it.
                await hud.Post("/api/action", new JObject { ["threadId"] = id, ["requestId"] = pending["requestId"], ["answer"] = new JObject { ["choice"] = "不在选项里" } }, 400);
                await hud.Post("/api/action", new JObject { ["threadId"] = id, ["requestId"] = pending["requestId"], ["answer"] = new JObject { ["choice"] = "停止" } });
                Assert.Equal("停止", (string)JObject.Parse(await (await asked).Content.ReadAsStringAsync())["answer"]["choice"]);
                Assert.Null((await hud.Get("/api/thread?id=" + id))["thread"]["pendingAction"]);
            }
        }
    }
}
