/*
 * Connects the HUD to a Codex app-server child process and to desktop chat threads. CallAsync
 * routes each client method either to AppToolsService, when the thread id is a desktop chat, or to
 * JSON-RPC requests over ProcessRpc, and starts the process on demand through EnsureAsync.
 * Incoming notifications go through OnMessage into Handle, which updates per-thread bookkeeping
 * (running turns, queued messages, replies, pending server requests) and rewrites the one shared
 * state object for the thread of the latest event. Approval and question requests from the server
 * become Pending entries that RespondAction answers and that Resolve, turn completion, a restart
 * or a disconnect clear. One lock guards the state and every collection, and each state change
 * goes through Update, which raises StateChanged with a copy only when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace CodexHud.Native
{
// The Codex connection: drives `codex app-server` (JSONL over stdio) through ProcessRpc, follows the thread of the latest
// turn event for the HUD state, keeps the app-server's approvals and questions for the phone, and joins the Codex desktop
// app's chat threads (AppToolsService) into the same thread list.
internal sealed class CodexService : ICodexService
{
    /// <summary>
    /// One outstanding server request. RpcId is the app-server's JSON-RPC id used to reply;
    /// RequestId is the generation-prefixed id given to clients; Choices maps both the displayed
    /// label and the decision name of each option to the result payload sent back; Answered is set
    /// once, under the lock, just before replying.
    /// </summary>
    sealed class Pending { public long RpcId; public string RequestId, Method, ThreadId, TurnId; public JObject Action; public bool Answered; public Dictionary<string, JToken> Choices = new Dictionary<string, JToken>(); }
    private readonly RuntimeDiscovery discovery = new RuntimeDiscovery();
    private readonly ProcessRpc rpc = new ProcessRpc();
    private readonly AppToolsService appTools;
    /// <summary>
    /// Serializes StartAsync so concurrent EnsureAsync callers launch at most one process; a caller
    /// that waits here then finds the connection up and returns.
    /// </summary>
    private readonly SemaphoreSlim startup = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Cancelled by Dispose; its token goes to the startup wait, every RPC request and every
    /// desktop list call.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Guards state and every dictionary and set below; notification handlers and CallAsync callers
    /// touch them from different threads.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Shared object given by the caller; CreateThreadAsync writes a thread's mode into it and
    /// ListThreadsAsync and ReadConversationAsync read it back per thread id.
    /// </summary>
    private readonly JObject threadModes;
    /// <summary>
    /// Held with one trailing separator so the prefix test in InputAsync matches only paths inside
    /// the folder, for example "C:\att" becomes "C:\att\", so "C:\attx\f.png" does not match.
    /// </summary>
    private readonly string attachmentsDirectory;
    /// <summary>
    /// Keyed by Pending.RequestId; emptied whenever a process starts or disconnects, and per turn
    /// on turn/completed.
    /// </summary>
    private readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
    /// <summary>
    /// Thread id to the id of its running turn, set on turn/started and removed on turn/completed
    /// only when the ids match; interrupt and steer need an entry here.
    /// </summary>
    private readonly Dictionary<string, string> activeTurns = new Dictionary<string, string>();
    /// <summary>
    /// Cache of cwd, model and effort per thread id, filled by Remember and read by Follow,
    /// InfoAsync and the HUD project and model fields.
    /// </summary>
    private readonly Dictionary<string, JObject> threads = new Dictionary<string, JObject>();
    /// <summary>
    /// Keyed by clientUserMessageId; each value holds threadId, queueId and clientUserMessageId so
    /// item/started, cancel and failure can report the matching queue entry.
    /// </summary>
    private readonly Dictionary<string, JObject> queued = new Dictionary<string, JObject>();
    /// <summary>
    /// loaded holds threads this process has started or resumed, so ResumeAsync can skip them;
    /// replied holds turn ids whose agent message completed with non-blank text.
    /// </summary>
    private readonly HashSet<string> loaded = new HashSet<string>(), replied = new HashSet<string>();
    /// <summary>
    /// The single HUD state object; it is changed only inside Update under the lock, and callers
    /// get deep copies.
    /// </summary>
    private JObject state;
    /// <summary>
    /// accountKey is the lowercase hex SHA-256 of the account's user id or email and is attached to
    /// quota snapshots; defaultModel comes from config/read.
    /// </summary>
    private string accountKey, defaultModel;
    /// <summary>
    /// True from a successful start until the first disconnect, so OnDisconnected clears state once
    /// per connection.
    /// </summary>
    private bool online;
    /// <summary>
    /// Incremented on each successful start and used as the prefix of request ids, so ids from an
    /// older process never match a new one.
    /// </summary>
    private int generation;
    /// <summary>
    /// CodexMapping.Now at the end of the last desktop list, used by RefreshAsync to time its next
    /// list.
    /// </summary>
    private long desktopListedAt;

    public event Action<JObject> StateChanged;
    public event Action<string> QueueChanged;
    public event Action<JObject> Notification;
    public event Action<string, string> ThreadModeChanged;
    /// <summary>
    /// Returns a deep copy taken under the lock, so readers never see a half-applied update or
    /// change the live object.
    /// </summary>
    public JObject State { get { lock (gate) { return (JObject)state.DeepClone(); } } }

    /// <summary>
    /// Wires ProcessRpc events before any process exists, so the first message of a started process
    /// is already handled.
    /// </summary>
    public CodexService(JObject threadModes, string attachmentsDirectory)
    {
        this.threadModes = threadModes ?? new JObject();
        this.attachmentsDirectory = Path.GetFullPath(attachmentsDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        appTools = new AppToolsService(discovery);
        // Starting state is offline with an unknown account until StartAsync and ReadAccountAsync
        // fill it in.
        state = new JObject { ["connected"] = false, ["mode"] = "live", ["status"] = "OFFLINE", ["statusDetail"] = "Codex 未连接", ["accountStatus"] = "unknown" };
        rpc.Notification += OnMessage;
        rpc.Disconnected += OnDisconnected;
    }

    /// <summary>
    /// Passes the desktop context to AppToolsService; if it names a thread the HUD follows that
    /// thread, otherwise Update(null) still refreshes the desktop fields that Update writes on
    /// every call.
    /// </summary>
    public void SetDesktopContext(JObject context)
    {
        if (context == null) { return; }
        appTools.SetContext(context);
        string thread = (string)context["threadId"];
        if (!string.IsNullOrEmpty(thread)) { Follow(thread, null); } else { Update(null); }
    }

    /// <summary>
    /// Launches and initializes the app-server, resets per-process bookkeeping, rebuilds the state
    /// and reads the account; failures surface as a HudException with status 503 after the state
    /// shows OFFLINE.
    /// </summary>
    public async Task StartAsync()
    {
        await startup.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            // A caller that waited on the semaphore while another start succeeded returns here
            // without starting a second process.
            if (rpc.IsConnected) { return; }
            string path = discovery.CodexPath;
            try
            {
                if (string.IsNullOrEmpty(path)) { throw new HudException("未找到 Codex，请安装 Codex CLI 或打开 Codex 桌面应用", 503); }
                await rpc.StartAsync(path, "app-server", lifetime.Token).ConfigureAwait(false);
                // The handshake is initialize (20 s timeout) followed by the initialized
                // notification; other requests are sent only after both.
                await rpc.RequestAsync("initialize", new JObject { ["clientInfo"] = new JObject { ["name"] = "codex-hud", ["title"] = "Codex HUD", ["version"] = "0.7.0" }, ["capabilities"] = new JObject { ["experimentalApi"] = true } }, 20000, lifetime.Token).ConfigureAwait(false);
                rpc.Notify("initialized", null);
            }
            catch (Exception error)
            {
                // Any failure, including a missing path, closes the process and is reported as a
                // 503 HudException whose message is also written into statusDetail before it is
                // rethrown.
                rpc.Close(); var failure = error as HudException ?? new HudException("Codex app-server 启动失败：" + error.Message, 503);
                Update(s => { s["codexPath"] = path; s["connected"] = false; s["status"] = "OFFLINE"; s["statusDetail"] = failure.Message; });
                throw failure;
            }
            // Turn ids, request ids and loaded threads belong to the previous process, so they are
            // dropped and the generation moves on before any new server request can be stored.
            lock (gate) { online = true; generation++; pending.Clear(); activeTurns.Clear(); loaded.Clear(); }
            // Best effort: if config/read fails the assignment is skipped and defaultModel keeps
            // its previous value.
            try { defaultModel = (string)(await Request("config/read", new JObject()).ConfigureAwait(false))["config"]?["model"]; } catch { }
            Update(s =>
            {
                // Builds a fresh READY state for the same followed thread, copies over the
                // account, quota, project, usage and notification fields, then replaces the
                // contents of s in place so the existing state object is kept.
                var fresh = CodexMapping.State("READY", "Codex 已连接", (string)s["threadId"]);
                foreach (var field in new[] { "accountStatus", "accountType", "primary", "secondary", "project", "usage", "notificationOutcome", "notificationTurnId" }) { fresh[field] = s[field]; }
                fresh["codexPath"] = path; fresh["model"] = s["model"] ?? defaultModel;
                s.RemoveAll(); foreach (var field in fresh.Properties().ToList()) { s[field.Name] = field.Value; }
            });
            Emit("connection_state", new JObject { ["connected"] = true });
            // Account and rate limits are read after the connection event; ReadAccountAsync
            // swallows its own errors.
            await ReadAccountAsync().ConfigureAwait(false);
            string followed; lock (gate) { followed = (string)state["threadId"]; }
            // Re-reads the followed thread's cwd and model from the new process without awaiting;
            // RememberAsync ignores failures.
            if (!string.IsNullOrEmpty(followed)) { RememberAsync(followed); }
        }
        finally { startup.Release(); }
    }

    public async Task<JToken> CallAsync(string method, JObject arguments)
    {
        // threadId from the arguments is the target for every thread method; a missing value gives
        // a null id.
        var args = arguments ?? new JObject(); string id = (string)args["threadId"]; var token = lifetime.Token;
        switch (method)
        {
            case "refresh": return await RefreshAsync().ConfigureAwait(false);
            case "listThreads": return await ListThreadsAsync((string)args["cursor"]).ConfigureAwait(false);
            case "readConversation":
                // Desktop chats are read through AppToolsService with an empty cursor sent as
                // null, and the returned thread is marked with kind "chatgpt".
                if (await IsChatAsync(id).ConfigureAwait(false)) { var chat = await appTools.ReadAsync(id, string.IsNullOrEmpty((string)args["cursor"]) ? null : (string)args["cursor"], token).ConfigureAwait(false); chat["thread"]["kind"] = "chatgpt"; return chat; }
                return await ReadConversationAsync(id, (string)args["cursor"]).ConfigureAwait(false);
            case "readChatImages": await appTools.LoadChatImagesAsync(args["history"] as JObject, token).ConfigureAwait(false); return new JObject { ["ok"] = true };
            case "returnAfterImages": await appTools.ReturnAfterImagesAsync(id, token).ConfigureAwait(false); return new JObject { ["ok"] = true };
            case "createThread": return await CreateThreadAsync(args).ConfigureAwait(false);
            case "sendMessage":
                if (await IsChatAsync(id).ConfigureAwait(false))
                {
                    // Desktop chats accept only non-blank text without attachments or skills, both
                    // answered with status 400; sendMode "steer" steers, any other mode sends.
                    if ((args["attachments"] as JArray)?.Count > 0 || (args["skillNames"] as JArray)?.Count > 0) { throw new HudException("桌面聊天仅支持纯文本发送", 400); }
                    if (string.IsNullOrWhiteSpace((string)args["message"])) { throw new HudException("消息不能为空", 400); }
                    return (string)args["sendMode"] == "steer" ? await appTools.SteerAsync(id, (string)args["message"], token).ConfigureAwait(false) : await appTools.SendAsync(id, (string)args["message"], token).ConfigureAwait(false);
                }
                // Codex threads need a running app-server, so EnsureAsync starts one if the
                // connection is down.
                await EnsureAsync().ConfigureAwait(false);
                return await SendAsync(id, args).ConfigureAwait(false);
            case "interrupt":
            {
                if (await IsChatAsync(id).ConfigureAwait(false)) { throw new HudException("桌面聊天暂不支持停止任务，请在电脑上操作", 409); }
                await EnsureAsync().ConfigureAwait(false);
                // The turn must be in activeTurns, which only holds turns whose turn/started this
                // process saw; otherwise status 409.
                string turn = ActiveTurn(id); if (turn == null) { throw new HudException("当前没有正在执行的任务", 409); }
                await Request("turn/interrupt", new JObject { ["threadId"] = id, ["turnId"] = turn }).ConfigureAwait(false);
                return new JObject { ["interrupted"] = true, ["turnId"] = turn };
            }
            case "readOptions": return await ReadOptionsAsync(id).ConfigureAwait(false);
            case "readAccountProjects":
            {
                await EnsureAsync().ConfigureAwait(false);
                var list = await Request("project/list", new JObject { ["limit"] = 100 }).ConfigureAwait(false);
                // Each project is reduced to id, name and the path of its first root as cwd,
                // limited to 100 projects.
                return new JObject { ["projects"] = new JArray((list["data"] as JArray ?? new JArray()).OfType<JObject>().Select(p => new JObject { ["id"] = p["id"], ["name"] = p["name"], ["cwd"] = p["roots"]?.FirstOrDefault()?["path"] })) };
            }
            // Answers from local Pending data only, so no connection check is made.
            case "respondAction": return RespondAction(id, (string)args["requestId"], args["answer"]);
            case "readQueuedMessages":
            {
                await EnsureAsync().ConfigureAwait(false);
                var list = await Request("thread/queue/list", new JObject { ["threadId"] = id, ["limit"] = 50 }).ConfigureAwait(false);
                var rows = (list["data"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                // Records every listed row in queued so a later item/started can emit
                // queue_started; rows without clientUserMessageId all share the key "".
                lock (gate) { foreach (var row in rows) { queued[(string)row["clientUserMessageId"] ?? ""] = new JObject { ["threadId"] = id, ["queueId"] = row["id"], ["clientUserMessageId"] = row["clientUserMessageId"] }; } }
                // queueHasMore is true only when nextCursor is present and not JSON null.
                return new JObject { ["queuedMessages"] = new JArray(rows.Select(CodexMapping.Queue)), ["queueAvailable"] = true, ["queueHasMore"] = list["nextCursor"] != null && list["nextCursor"].Type != JTokenType.Null };
            }
            case "steerQueuedMessage": await EnsureAsync().ConfigureAwait(false); return await SteerQueuedAsync(id, (string)args["queuedSubmissionId"]).ConfigureAwait(false);
            case "cancelQueuedMessage":
            {
                await EnsureAsync().ConfigureAwait(false);
                string queueId = (string)args["queuedSubmissionId"];
                var deleted = await Request("thread/queue/delete", new JObject { ["threadId"] = id, ["queuedSubmissionId"] = queueId }).ConfigureAwait(false);
                // A delete that does not report true means the message already started or was
                // cancelled, answered as 409.
                if ((bool?)deleted["deleted"] != true) { throw new HudException("排队消息已开始或已取消", 409); }
                // The local entry is looked up by queue id; if it was never recorded the event
                // carries a null clientUserMessageId.
                JObject entry; lock (gate) { entry = queued.Values.FirstOrDefault(q => (string)q["queueId"] == queueId); if (entry != null) { queued.Remove((string)entry["clientUserMessageId"] ?? ""); } }
                Emit("queue_cancelled", new JObject { ["threadId"] = id, ["queueId"] = queueId, ["clientUserMessageId"] = entry?["clientUserMessageId"] });
                return new JObject { ["deleted"] = true };
            }
            default: throw new HudException("不支持的 Codex 操作：" + method, 400);
        }
    }

    /// <summary>
    /// Connection and account errors are written into the state instead of thrown, so a refresh
    /// always returns a state.
    /// </summary>
    private async Task<JObject> RefreshAsync()
    {
        try { await EnsureAsync().ConfigureAwait(false); await ReadAccountAsync().ConfigureAwait(false); }
        catch (Exception error) { Update(s => { s["connected"] = false; s["status"] = "OFFLINE"; s["statusDetail"] = error.Message; }); }
        if (appTools.IsAvailable)
        {
            // For example, a list finished at 10000 and now 11000 gives 10000 + 2100 - 11000 =
            // 1100 ms of waiting, which ends 100 ms past that 2 s window.
            long wait = desktopListedAt + 2100 - CodexMapping.Now; // AppToolsService answers its last list for 2 s
            if (wait > 0) { await Task.Delay((int)wait).ConfigureAwait(false); }
            await DesktopListAsync().ConfigureAwait(false);
        }
        // always = true raises StateChanged even when nothing changed, so the caller gets a fresh
        // push.
        Update(null, true);
        return State;
    }

    /// <summary>
    /// Lists one page of 50 app-server threads sorted by update time, plus desktop chats on the
    /// first page only.
    /// </summary>
    private async Task<JObject> ListThreadsAsync(string cursor)
    {
        await EnsureAsync().ConfigureAwait(false);
        // Clean drops the null cursor, so the first page request carries no cursor field at all.
        var list = await Request("thread/list", Clean(new JObject { ["cursor"] = string.IsNullOrEmpty(cursor) ? null : cursor, ["limit"] = 50, ["sortKey"] = "updated_at" })).ConfigureAwait(false);
        var rows = new JArray();
        foreach (JObject thread in (list["data"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // Each listed thread is cached through Remember, and a thread with a pending server
            // request shows "NEED ACTION" instead of its own status.
            string id = (string)thread["id"]; Remember(thread);
            rows.Add(new JObject { ["id"] = id, ["title"] = Title(thread), ["cwd"] = thread["cwd"], ["source"] = "codex", ["kind"] = "codex", ["mode"] = threadModes[id], ["status"] = PendingFor(id) != null ? "NEED ACTION" : CodexMapping.NormalizeStatus(thread["status"]), ["updatedAt"] = thread["updatedAt"] });
        }
        // Only the first page (no cursor) adds desktop rows, so paging through Codex threads never
        // repeats them.
        if (string.IsNullOrEmpty(cursor) && appTools.IsAvailable)
        {
            foreach (JObject row in (await DesktopListAsync().ConfigureAwait(false) ?? new JArray()).OfType<JObject>().Where(r => (string)r["kind"] == "chatgpt"))
            {
                // Title falls back from title to name to preview to a fixed label; mode is always
                // "chatgpt" for these rows.
                rows.Add(new JObject { ["id"] = row["id"], ["title"] = row["title"] ?? row["name"] ?? row["preview"] ?? "聊天", ["cwd"] = row["cwd"], ["source"] = "chatgpt", ["kind"] = "chatgpt", ["mode"] = "chatgpt", ["status"] = CodexMapping.NormalizeStatus(row["status"]), ["updatedAt"] = row["updatedAt"] });
            }
            Update(null);
        }
        // nextCursor comes from the app-server alone; desktop rows are not paged.
        return new JObject { ["data"] = rows, ["nextCursor"] = list["nextCursor"], ["desktopNotice"] = appTools.Notice };
    }

    private async Task<JObject> ReadConversationAsync(string id, string cursor)
    {
        await EnsureAsync().ConfigureAwait(false);
        JObject thread;
        try { thread = (JObject)(await Request("thread/read", new JObject { ["threadId"] = id }).ConfigureAwait(false))["thread"]; }
        catch (HudException error) when (error.StatusCode == 400) { lock (gate) { if (!loaded.Contains(id)) { throw new HudException("会话不存在", 404); } } thread = new JObject { ["id"] = id }; } // just started, not yet readable
        Remember(thread);
        JObject page;
        try { page = await Request("thread/turns/list", Clean(new JObject { ["threadId"] = id, ["cursor"] = string.IsNullOrEmpty(cursor) ? null : cursor, ["limit"] = 20, ["sortDirection"] = "desc", ["itemsView"] = "full" })).ConfigureAwait(false); }
        catch (HudException error) when (error.StatusCode == 400 && string.IsNullOrEmpty(cursor)) { page = new JObject(); } // no turns before the first user message is written
        var turns = page["data"] as JArray ?? new JArray();
        // The page arrives newest first, which is passed to History as order "newest_first" with
        // the next cursor.
        var history = CodexMapping.History(new JObject { ["thread"] = thread, ["turns"] = turns, ["page"] = new JObject { ["order"] = "newest_first", ["nextCursor"] = page["nextCursor"] } }, id);
        var messages = new JArray();
        // Turns are walked in reversed page order; each turn's items, also reversed and tagged
        // with the turn id, become messages, followed by one "turn" marker carrying status and
        // duration.
        foreach (JObject turn in turns.OfType<JObject>().Reverse())
        {
            string turnId = (string)turn["id"];
            foreach (var message in CodexMapping.ItemMessages(new JArray((turn["items"] as JArray ?? new JArray()).Reverse().Select(item => new JObject { ["item"] = item, ["turnId"] = turnId })))) { messages.Add(message); }
            long? duration = (long?)turn["durationMs"]; long? started = (long?)turn["startedAt"];
            // A running turn without durationMs gets an elapsed time computed with startedAt in
            // seconds and Now in milliseconds, for example startedAt 1000 and Now 1005000 give
            // 5000 ms; it is never negative.
            if (duration == null && (string)turn["status"] == "inProgress" && started > 0) { duration = Math.Max(0, CodexMapping.Now - started.Value * 1000); }
            messages.Add(new JObject { ["id"] = turnId, ["kind"] = "turn", ["status"] = turn["status"], ["durationMs"] = duration });
        }
        history["messages"] = messages;
        // The thread row is marked kind "codex" with its stored mode and computed title.
        var row = (JObject)history["thread"]; row["kind"] = "codex"; row["mode"] = threadModes[id]; row["title"] = Title(thread);
        var action = PendingFor(id);
        // A waiting server request sets NEED ACTION and attaches a copy of its action for the
        // client to answer.
        if (action != null) { row["status"] = "NEED ACTION"; row["pendingAction"] = action.Action.DeepClone(); }
        return history;
    }

    private async Task<JObject> CreateThreadAsync(JObject args)
    {
        await EnsureAsync().ConfigureAwait(false);
        // Mode defaults to "work"; without cwd, the cwd of baseThreadId is used when that thread
        // is known.
        string mode = (string)args["mode"] ?? "work", baseId = (string)args["baseThreadId"], cwd = (string)args["cwd"];
        if (string.IsNullOrEmpty(cwd) && !string.IsNullOrEmpty(baseId)) { cwd = (string)(await InfoAsync(baseId).ConfigureAwait(false))?["cwd"]; }
        var started = await Request("thread/start", Clean(new JObject { ["cwd"] = cwd, ["projectId"] = args["projectId"], ["model"] = args["model"] }), 30000).ConfigureAwait(false);
        string id = (string)started["thread"]?["id"];
        Remember(started);
        // Marking the thread as loaded skips a resume in SendAsync and lets ReadConversationAsync
        // accept a 400 for it before it is readable.
        lock (gate) { loaded.Add(id); threadModes[id] = mode; }
        ThreadModeChanged?.Invoke(id, mode);
        // sendMode "start" forces turn/start even if a turn event for this thread arrived
        // meanwhile.
        var sent = await SendAsync(id, new JObject { ["sendMode"] = "start", ["message"] = args["message"], ["attachments"] = args["attachments"], ["model"] = args["model"], ["effort"] = args["effort"], ["collaborationMode"] = args["collaborationMode"], ["skillNames"] = args["skillNames"] }).ConfigureAwait(false);
        return new JObject { ["threadId"] = id, ["turnId"] = sent["turnId"] };
    }

    /// <summary>
    /// Chooses one of three deliveries: steer the running turn, queue behind it, or resume the
    /// thread and start a new turn.
    /// </summary>
    private async Task<JObject> SendAsync(string id, JObject args)
    {
        // The running turn is read before the input is built, so the delivery is decided on that
        // snapshot.
        string sendMode = (string)args["sendMode"], turn = ActiveTurn(id);
        var input = await InputAsync(id, args).ConfigureAwait(false);
        if (sendMode == "steer")
        {
            // Steering needs a running turn; without one the request fails with 409.
            if (turn == null) { throw new HudException("当前没有正在执行的任务，请普通发送或排队", 409); }
            var steered = await Request("turn/steer", new JObject { ["threadId"] = id, ["expectedTurnId"] = turn, ["input"] = input }).ConfigureAwait(false);
            return new JObject { ["turnId"] = steered["turnId"], ["delivery"] = "steer" };
        }
        if (sendMode != "start" && turn != null) // "queue", or no mode: queue while a turn runs, start otherwise
        {
            // A 32-hex-digit client id is kept in queued so item/started can report the queue
            // entry when this message begins.
            string clientId = Guid.NewGuid().ToString("N");
            var added = await Request("thread/queue/add", new JObject { ["threadId"] = id, ["clientUserMessageId"] = clientId, ["input"] = input }).ConfigureAwait(false);
            string queueId = (string)added["queuedSubmission"]?["id"];
            lock (gate) { queued[clientId] = new JObject { ["threadId"] = id, ["queueId"] = queueId, ["clientUserMessageId"] = clientId }; }
            return new JObject { ["queued"] = true, ["queuedSubmissionId"] = queueId, ["clientUserMessageId"] = clientId, ["delivery"] = "queue" };
        }
        // Resumes the thread first when this process has not loaded it.
        await ResumeAsync(id).ConfigureAwait(false);
        var start = new JObject { ["threadId"] = id, ["input"] = input, ["model"] = args["model"], ["effort"] = args["effort"] };
        // A string collaborationMode becomes an object whose settings model comes from the
        // arguments, else the thread's cached model, else defaultModel, with the requested effort.
        if (args["collaborationMode"] != null && args["collaborationMode"].Type == JTokenType.String)
        {
            string model = (string)args["model"] ?? (string)(await InfoAsync(id).ConfigureAwait(false))?["model"] ?? defaultModel;
            start["collaborationMode"] = new JObject { ["mode"] = args["collaborationMode"], ["settings"] = new JObject { ["model"] = model, ["reasoning_effort"] = args["effort"] } };
        }
        // Clean removes a null model or effort so they are not sent at all.
        var result = await Request("turn/start", Clean(start), 30000).ConfigureAwait(false);
        return new JObject { ["turnId"] = result["turn"]?["id"], ["delivery"] = "start" };
    }

    /// <summary>
    /// Builds the turn input: one text entry (if non-blank), then local images, then named skills;
    /// an empty result is a 400.
    /// </summary>
    private async Task<JArray> InputAsync(string id, JObject args)
    {
        string text = (string)args["message"] ?? ""; var images = new JArray();
        foreach (JObject file in (args["attachments"] as JArray ?? new JArray()).OfType<JObject>())
        {
            string path = (string)file["path"];
            // Each attachment path must resolve inside the attachments folder, compared without
            // case; anything else is rejected with 400.
            if (string.IsNullOrEmpty(path) || !Path.GetFullPath(path).StartsWith(attachmentsDirectory, StringComparison.OrdinalIgnoreCase)) { throw new HudException("附件路径无效", 400); }
            // Images become localImage entries; other files are appended to the text as a line
            // with their path, for example "hi" plus a PDF gives "hi" then a new line naming that
            // file's path.
            if (((string)file["mime"] ?? "").StartsWith("image/")) { images.Add(new JObject { ["type"] = "localImage", ["path"] = path }); }
            else { text += (text.Length > 0 ? "\n" : "") + "[附件文件路径] " + path; }
        }
        var input = new JArray();
        if (text.Trim().Length > 0) { input.Add(new JObject { ["type"] = "text", ["text"] = text }); }
        foreach (var image in images) { input.Add(image); }
        var names = (args["skillNames"] as JArray ?? new JArray()).Select(n => (string)n).ToList();
        if (names.Count > 0)
        {
            // Skills are resolved against the thread's cwd; any name not among the enabled skills
            // fails with 400.
            var skills = await SkillsAsync((string)(await InfoAsync(id).ConfigureAwait(false))?["cwd"]).ConfigureAwait(false);
            foreach (string name in names)
            {
                var skill = skills.FirstOrDefault(s => (string)s["name"] == name); if (skill == null) { throw new HudException("技能不存在：" + name, 400); }
                input.Add(new JObject { ["type"] = "skill", ["name"] = name, ["path"] = skill["path"] });
            }
        }
        if (input.Count == 0) { throw new HudException("消息或附件不能为空", 400); }
        return input;
    }

    /// <summary>
    /// Promotes a queued message now: starts it as a new turn when idle, or removes it from the
    /// queue and steers it into the running turn.
    /// </summary>
    private async Task<JObject> SteerQueuedAsync(string id, string queueId)
    {
        string turn = ActiveTurn(id);
        try
        {
            if (turn == null)
            {
                // With no running turn the thread is resumed if needed and the app-server starts
                // the queued entry itself.
                await ResumeAsync(id).ConfigureAwait(false);
                var started = await Request("thread/queue/start", new JObject { ["threadId"] = id, ["queuedSubmissionId"] = queueId }).ConfigureAwait(false);
                return new JObject { ["turnId"] = started["turn"]?["id"], ["delivery"] = "start" };
            }
            // The app-server starts a queued message only between turns, so a running turn takes it as a steer.
            var list = await Request("thread/queue/list", new JObject { ["threadId"] = id, ["limit"] = 100 }).ConfigureAwait(false);
            // The row must still be listed and its delete must succeed; otherwise it already
            // started or was cancelled, reported as 409.
            var row = (list["data"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(q => (string)q["id"] == queueId);
            if (row == null || (bool?)(await Request("thread/queue/delete", new JObject { ["threadId"] = id, ["queuedSubmissionId"] = queueId }).ConfigureAwait(false))["deleted"] != true) { throw new HudException("排队消息已开始或已取消", 409); }
            // Re-recording the entry and passing its clientUserMessageId to turn/steer lets
            // item/started match it and emit queue_started.
            lock (gate) { queued[(string)row["clientUserMessageId"] ?? ""] = new JObject { ["threadId"] = id, ["queueId"] = queueId, ["clientUserMessageId"] = row["clientUserMessageId"] }; }
            var steered = await Request("turn/steer", new JObject { ["threadId"] = id, ["expectedTurnId"] = turn, ["input"] = row["input"], ["clientUserMessageId"] = row["clientUserMessageId"] }).ConfigureAwait(false);
            return new JObject { ["turnId"] = steered["turnId"], ["delivery"] = "steer" };
        }
        catch (HudException error) when (error.StatusCode != 409)
        {
            JObject entry; lock (gate) { entry = queued.Values.FirstOrDefault(q => (string)q["queueId"] == queueId); }
            Emit("queue_failed", new JObject { ["threadId"] = id, ["queueId"] = queueId, ["clientUserMessageId"] = entry?["clientUserMessageId"] });
            throw;
        }
    }

    private async Task<JObject> ReadOptionsAsync(string id)
    {
        // Desktop chats get empty option lists and empty current and capability objects.
        if (await IsChatAsync(id).ConfigureAwait(false)) { return new JObject { ["models"] = new JArray(), ["skills"] = new JArray(), ["collaborationModes"] = new JArray(), ["current"] = new JObject(), ["capabilities"] = new JObject() }; }
        await EnsureAsync().ConfigureAwait(false);
        var info = await InfoAsync(id).ConfigureAwait(false) ?? new JObject();
        var models = new JArray(); var modes = new JArray(); var skills = new JArray();
        // Each list request is wrapped on its own, so a failure leaves only that list empty;
        // hidden models are skipped and efforts are flattened to their reasoningEffort values.
        try { foreach (JObject m in ((await Request("model/list", new JObject()).ConfigureAwait(false))["data"] as JArray ?? new JArray()).OfType<JObject>().Where(m => (bool?)m["hidden"] != true)) { models.Add(new JObject { ["id"] = m["id"], ["model"] = m["model"], ["displayName"] = m["displayName"], ["description"] = m["description"], ["isDefault"] = m["isDefault"], ["defaultEffort"] = m["defaultReasoningEffort"], ["supportedReasoningEfforts"] = new JArray((m["supportedReasoningEfforts"] as JArray ?? new JArray()).Select(e => e["reasoningEffort"])) }); } } catch { }
        try { foreach (JObject m in ((await Request("collaborationMode/list", new JObject()).ConfigureAwait(false))["data"] as JArray ?? new JArray()).OfType<JObject>()) { modes.Add(new JObject { ["name"] = m["name"], ["mode"] = m["mode"] }); } } catch { }
        // A skill's description comes from interface.shortDescription, then shortDescription, then
        // description.
        try { foreach (var s in await SkillsAsync((string)info["cwd"]).ConfigureAwait(false)) { skills.Add(new JObject { ["name"] = s["name"], ["description"] = (s["interface"] as JObject)?["shortDescription"] ?? s["shortDescription"] ?? s["description"] }); } } catch { }
        // Current model comes from the thread, then defaultModel, then the model marked default;
        // collaborationMode is always reported as "default".
        var current = new JObject { ["model"] = info["model"] ?? defaultModel ?? models.FirstOrDefault(m => (bool?)m["isDefault"] == true)?["model"], ["effort"] = info["effort"], ["collaborationMode"] = "default" };
        return new JObject { ["models"] = models, ["skills"] = skills, ["collaborationModes"] = modes, ["current"] = current, ["capabilities"] = new JObject() };
    }

    /// <summary>
    /// Turns a client's answer into the JSON-RPC result for a pending server request and replies to
    /// the app-server.
    /// </summary>
    private JObject RespondAction(string threadId, string requestId, JToken answer)
    {
        Pending request;
        // An unknown request id, or one belonging to another thread, is answered with 409.
        lock (gate) { if (requestId == null || !pending.TryGetValue(requestId, out request) || request.ThreadId != threadId) { throw new HudException("请求已处理或已过期", 409); } }
        // A non-object answer is keyed by the first question id, for example "decline" for an
        // approval becomes {"decision": "decline"}.
        var values = answer as JObject ?? new JObject { [(string)request.Action["questions"][0]["id"]] = answer };
        JToken result;
        // Input requests need a non-blank answer for every question, each sent as {"answers":
        // [value]}.
        if (request.Method == "item/tool/requestUserInput")
        {
            var answers = new JObject();
            foreach (JObject question in ((JArray)request.Action["questions"]).OfType<JObject>())
            {
                string value = (string)values[(string)question["id"]]; if (string.IsNullOrWhiteSpace(value)) { throw new HudException("请回答全部问题", 400); }
                answers[(string)question["id"]] = new JObject { ["answers"] = new JArray(value) };
            }
            result = new JObject { ["answers"] = answers };
        }
        else if (!request.Choices.TryGetValue((string)(values["decision"] ?? values.Properties().FirstOrDefault()?.Value) ?? "", out result)) { throw new HudException("请选择问题提供的选项", 400); }
        // Answered is checked and set under the lock, so of two racing answers only the first
        // reaches rpc.Respond and the other gets 409.
        lock (gate) { if (request.Answered) { throw new HudException("请求已处理或已过期", 409); } request.Answered = true; }
        // After replying, the request is resolved locally, so a later serverRequest/resolved for
        // the same id finds nothing to remove.
        rpc.Respond(request.RpcId, result);
        Resolve(request.RpcId);
        return new JObject { ["ok"] = true };
    }

    /// <summary>
    /// Any exception from Handle is discarded here and never reaches ProcessRpc's Notification
    /// invoker.
    /// </summary>
    private void OnMessage(JObject message)
    {
        try { Handle(message); } catch { }
    }

    private void Handle(JObject message)
    {
        string method = (string)message["method"]; var p = message["params"] as JObject ?? new JObject();
        // turnId comes from params.turnId or else params.turn.id.
        string thread = (string)p["threadId"], turnId = (string)p["turnId"] ?? (string)p["turn"]?["id"];
        // A message with a non-null id is a server request that needs a reply, not a notification.
        if (message["id"] != null && message["id"].Type != JTokenType.Null) { OnServerRequest(message, method, p); return; }
        switch (method)
        {
            case "turn/started":
                // Records the running turn and makes the HUD follow this thread; a waiting server
                // request keeps NEED ACTION.
                lock (gate) { activeTurns[thread] = turnId; }
                Follow(thread, s => { s["status"] = PendingFor(thread) != null ? "NEED ACTION" : "WORKING"; s["statusDetail"] = "Codex 正在处理"; s["activeTurnId"] = turnId; s["lastActivityAt"] = CodexMapping.Now; });
                break;
            case "item/started":
            {
                var item = p["item"] as JObject ?? new JObject(); string type = (string)item["type"], clientId = (string)item["clientId"];
                // A user message whose client id is in queued means a queued message has begun, so
                // it leaves queued and queue_started is emitted.
                if (type == "userMessage" && !string.IsNullOrEmpty(clientId))
                {
                    JObject entry; lock (gate) { if (queued.TryGetValue(clientId, out entry)) { queued.Remove(clientId); } }
                    if (entry != null) { Emit("queue_started", new JObject { ["threadId"] = thread, ["queueId"] = entry["queueId"], ["clientUserMessageId"] = clientId }); }
                }
                string status = null, detail = null;
                // Item types map to HUD statuses; any other type leaves status and detail
                // unchanged.
                switch (type)
                {
                    case "agentMessage": status = "RESPONDING"; detail = "Codex 正在回复"; break;
                    case "reasoning": status = "THINKING"; detail = "Codex 正在思考"; break;
                    case "commandExecution": status = "RUNNING"; detail = "正在运行命令"; break;
                    case "fileChange": status = "EDITING"; detail = "正在修改文件"; break;
                    case "plan": status = "PLANNING"; detail = "正在制定计划"; break;
                    case "mcpToolCall": case "dynamicToolCall": case "webSearch": case "collabAgentToolCall": status = "TOOL"; detail = "正在调用工具"; break;
                }
                // The status is not overwritten while the thread waits on a server request, but
                // the active turn and activity time still update.
                Follow(thread, s => { if (status != null && PendingFor(thread) == null) { s["status"] = status; s["statusDetail"] = detail; } s["activeTurnId"] = turnId; s["lastActivityAt"] = CodexMapping.Now; });
                break;
            }
            case "item/completed":
                // Remembers turns that streamed a non-blank agent reply for the new_reply check at
                // turn completion.
                if ((string)p["item"]?["type"] == "agentMessage" && !string.IsNullOrWhiteSpace((string)p["item"]?["text"])) { lock (gate) { replied.Add(turnId); } }
                break;
            case "turn/completed":
            {
                // A turn without status counts as completed.
                var turn = p["turn"] as JObject ?? new JObject(); string outcome = (string)turn["status"] ?? "completed"; bool reply;
                lock (gate)
                {
                    // The entry is removed only when it holds this same turn id, so a late
                    // completion of an older turn leaves a newer running turn in place.
                    if (activeTurns.TryGetValue(thread, out string active) && active == turnId) { activeTurns.Remove(thread); }
                    // The single | evaluates both sides, so replied.Remove always clears this
                    // turn's entry even when the turn items also hold a reply.
                    reply = replied.Remove(turnId) | (turn["items"] as JArray ?? new JArray()).Any(i => (string)i["type"] == "agentMessage" && !string.IsNullOrWhiteSpace((string)i["text"]));
                    // Server requests tied to this turn are dropped, since they can no longer be
                    // answered.
                    foreach (var key in pending.Values.Where(r => r.TurnId == turnId).Select(r => r.RequestId).ToList()) { pending.Remove(key); }
                }
                string error = (string)(turn["error"] as JObject)?["message"];
                Follow(thread, s =>
                {
                    // completed maps to DONE, failed to ERROR with the error message, and every
                    // other status to STOPPED.
                    s["status"] = outcome == "completed" ? "DONE" : outcome == "failed" ? "ERROR" : "STOPPED";
                    s["statusDetail"] = outcome == "completed" ? "任务已完成" : outcome == "failed" ? "任务失败" + (string.IsNullOrEmpty(error) ? "" : "：" + error) : "任务已停止";
                    s["activeTurnId"] = null; s["needAction"] = null; s["notificationOutcome"] = outcome; s["notificationTurnId"] = turnId; s["lastActivityAt"] = CodexMapping.Now;
                });
                // new_reply is emitted only when the turn produced a non-blank agent message.
                if (reply) { Emit("new_reply", new JObject { ["threadId"] = thread, ["turnId"] = turnId }); }
                break;
            }
            case "thread/tokenUsage/updated":
            {
                // Usage is a copy of the total with the context window added, applied only if this
                // thread is the one being followed.
                var usage = (p["tokenUsage"]?["total"] as JObject)?.DeepClone() as JObject; if (usage == null) { break; }
                usage["modelContextWindow"] = p["tokenUsage"]["modelContextWindow"];
                Update(s => { if ((string)s["threadId"] == thread) { s["usage"] = usage; } });
                break;
            }
            case "account/rateLimits/updated": ApplyRateLimits(p["rateLimits"]); break;
            // Only integer request ids are resolved; other id types are ignored.
            case "serverRequest/resolved": if (p["requestId"]?.Type == JTokenType.Integer) { Resolve((long)p["requestId"]); } break;
            case "thread/queue/changed": QueueChanged?.Invoke(thread); break;
            case "thread/started": Remember(p["thread"] as JObject); break;
            // Dropping the thread from loaded makes the next send resume it again.
            case "thread/closed": lock (gate) { loaded.Remove(thread); } break;
            case "thread/status/changed": if ((string)p["status"]?["type"] == "notLoaded") { lock (gate) { loaded.Remove(thread); } } break;
        }
    }

    /// <summary>
    /// Stores an app-server request as Pending with a client-facing action, then shows NEED ACTION
    /// for its thread; unsupported methods are ignored.
    /// </summary>
    private void OnServerRequest(JObject message, string method, JObject p)
    {
        // Requests whose id is not a whole number are ignored and get no reply.
        long rpcId; if (!long.TryParse(message["id"].ToString(), out rpcId)) { return; }
        // For example generation 3 and RPC id 17 give request id "3-17".
        string thread = (string)p["threadId"], requestId = generation + "-" + rpcId; // app-server ids restart with each process
        var request = new Pending { RpcId = rpcId, RequestId = requestId, Method = method, ThreadId = thread, TurnId = (string)p["turnId"] };
        string type, detail, header, question; var options = new JArray();
        // choice adds one displayed option and maps its label, and its decision name when given,
        // to the result payload.
        Action<string, string, JToken> choice = (label, name, result) => { options.Add(new JObject { ["label"] = label }); request.Choices[label] = result; if (name != null) { request.Choices[name] = result; } };
        switch (method)
        {
            case "item/commandExecution/requestApproval":
                type = "command"; header = "命令审批"; question = "允许 Codex 运行此命令？";
                detail = string.Join("\n", new[] { (string)p["command"], string.IsNullOrEmpty((string)p["cwd"]) ? null : "目录：" + p["cwd"], (string)p["reason"] }.Where(x => !string.IsNullOrEmpty(x)));
                // Without availableDecisions the four standard decisions are offered.
                var decisions = p["availableDecisions"] as JArray ?? new JArray("accept", "acceptForSession", "decline", "cancel");
                // The insertion index is the number of entries other than "cancel", so ["accept",
                // "cancel"] becomes ["accept", "decline", "cancel"].
                if (!decisions.Any(d => (string)(d as JValue) == "decline")) { decisions.Insert(decisions.Count(d => (string)(d as JValue) != "cancel"), "decline"); } // the app-server takes "decline" even when it does not list it
                foreach (var decision in decisions)
                {
                    // String decisions get fixed labels, with unknown names shown as they are;
                    // object decisions offer an exec policy or network policy amendment sent back
                    // as a copy.
                    if (decision.Type == JTokenType.String) { string name = (string)decision; choice(name == "accept" ? "允许" : name == "acceptForSession" ? "本会话内允许" : name == "decline" ? "拒绝" : name == "cancel" ? "拒绝并停止" : name, name, new JObject { ["decision"] = name }); }
                    else if (decision["acceptWithExecpolicyAmendment"] != null) { choice("总是允许此类命令", null, new JObject { ["decision"] = decision.DeepClone() }); }
                    else if (decision["applyNetworkPolicyAmendment"] != null) { var rule = decision["applyNetworkPolicyAmendment"]?["network_policy_amendment"] as JObject; choice(((string)rule?["action"] == "deny" ? "总是禁止访问 " : "总是允许访问 ") + rule?["host"], null, new JObject { ["decision"] = decision.DeepClone() }); }
                }
                break;
            case "item/fileChange/requestApproval":
                type = "fileChange"; header = "文件修改审批"; question = "允许 Codex 修改文件？";
                detail = string.Join("\n", new[] { (string)p["reason"] ?? "Codex 请求修改文件", string.IsNullOrEmpty((string)p["grantRoot"]) ? null : "目录：" + p["grantRoot"] }.Where(x => !string.IsNullOrEmpty(x)));
                // File changes always offer the same four decisions.
                foreach (var name in new[] { "accept", "acceptForSession", "decline", "cancel" }) { choice(name == "accept" ? "允许" : name == "acceptForSession" ? "本会话内允许" : name == "decline" ? "拒绝" : "拒绝并停止", name, new JObject { ["decision"] = name }); }
                break;
            case "item/permissions/requestApproval":
                type = "permissions"; header = "权限申请"; question = "允许 Codex 获得这些权限？";
                detail = string.Join("\n", new[] { (string)p["reason"], p["permissions"]?.ToString(Newtonsoft.Json.Formatting.Indented) }.Where(x => !string.IsNullOrEmpty(x)));
                // Accepting grants the requested permissions for the turn or the session;
                // declining sends an empty permissions object.
                choice("允许本轮", "accept", new JObject { ["permissions"] = p["permissions"]?.DeepClone() ?? new JObject(), ["scope"] = "turn" });
                choice("本会话内允许", "acceptForSession", new JObject { ["permissions"] = p["permissions"]?.DeepClone() ?? new JObject(), ["scope"] = "session" });
                choice("拒绝", "decline", new JObject { ["permissions"] = new JObject() });
                break;
            case "item/tool/requestUserInput":
            {
                // Each question keeps its own options; Action is set here, so the generic
                // single-question action below is skipped.
                var questions = new JArray((p["questions"] as JArray ?? new JArray()).OfType<JObject>().Select(q => new JObject { ["id"] = q["id"], ["header"] = q["header"], ["question"] = q["question"], ["options"] = new JArray((q["options"] as JArray ?? new JArray()).Select(o => new JObject { ["label"] = o["label"], ["description"] = o["description"] })) }));
                request.Action = new JObject { ["id"] = requestId, ["requestId"] = requestId, ["threadId"] = thread, ["type"] = "input", ["source"] = "codex", ["detail"] = string.Join("\n", questions.Select(q => (string)q["question"])), ["questions"] = questions };
                type = null; header = question = detail = null;
                break;
            }
            // Unsupported methods return before anything is stored, so no reply is ever sent for
            // them.
            default: return;
        }
        // Approvals become one question with id "decision", matching the key RespondAction looks
        // for.
        if (request.Action == null) { request.Action = new JObject { ["id"] = requestId, ["requestId"] = requestId, ["threadId"] = thread, ["type"] = type, ["source"] = "codex", ["detail"] = detail, ["questions"] = new JArray(new JObject { ["id"] = "decision", ["header"] = header, ["question"] = question, ["options"] = options }) }; }
        lock (gate) { pending[requestId] = request; }
        // The HUD follows the request's thread and shows its header and summary as NEED ACTION.
        Follow(thread, s => { s["status"] = "NEED ACTION"; s["statusDetail"] = "等待确认：" + request.Action["questions"][0]["header"]; s["needAction"] = NeedAction(request); s["lastActivityAt"] = CodexMapping.Now; });
    }

    /// <summary>
    /// Removes the request with this RPC id and, if the followed thread is still in NEED ACTION,
    /// shows its next waiting request or returns it to WORKING.
    /// </summary>
    private void Resolve(long rpcId)
    {
        Pending done, next;
        lock (gate)
        {
            done = pending.Values.FirstOrDefault(r => r.RpcId == rpcId); if (done == null) { return; }
            pending.Remove(done.RequestId); next = pending.Values.FirstOrDefault(r => r.ThreadId == done.ThreadId);
        }
        Update(s =>
        {
            if ((string)s["threadId"] != done.ThreadId || (string)s["status"] != "NEED ACTION") { return; }
            s["needAction"] = next == null ? null : NeedAction(next); s["status"] = next == null ? "WORKING" : "NEED ACTION"; s["statusDetail"] = next == null ? "Codex 正在处理" : "等待确认";
        });
    }

    private void OnDisconnected(Exception error)
    {
        // Runs only once per connection; process-bound turns, requests and loaded threads are
        // cleared.
        lock (gate) { if (!online) { return; } online = false; pending.Clear(); activeTurns.Clear(); loaded.Clear(); }
        Update(s => { s["connected"] = false; s["status"] = "OFFLINE"; s["statusDetail"] = error?.Message ?? "Codex app-server 已断开"; s["activeTurnId"] = null; s["needAction"] = null; });
        Emit("connection_state", new JObject { ["connected"] = false });
    }

    /// <summary>
    /// Reads the account, then the rate limits; each step fails on its own without throwing.
    /// </summary>
    private async Task ReadAccountAsync()
    {
        try
        {
            var result = await Request("account/read", new JObject { ["refreshToken"] = false }).ConfigureAwait(false);
            var account = result["account"] as JObject; string type = (string)account?["type"], plan = (string)account?["planType"];
            string identity = (string)result["userId"] ?? (string)account?["email"];
            // Hashes the user id, or else the email, to 64 lowercase hex digits; with neither,
            // accountKey keeps its previous value.
            if (!string.IsNullOrEmpty(identity)) { using (var sha = SHA256.Create()) { accountKey = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "").ToLowerInvariant(); } }
            Update(s =>
            {
                // Authenticated when an account is returned or no OpenAI auth is required; a plan
                // is capitalized, for example "plus" becomes "Plus".
                s["accountStatus"] = account != null || (bool?)result["requiresOpenaiAuth"] == false ? "authenticated" : "unauthenticated";
                s["accountType"] = type == "chatgpt" ? (string.IsNullOrEmpty(plan) || plan == "unknown" ? "ChatGPT" : char.ToUpperInvariant(plan[0]) + plan.Substring(1)) : type == "apiKey" ? "API Key" : type == "amazonBedrock" ? "Amazon Bedrock" : type == "gcp" ? "Google Cloud" : null;
            });
        }
        catch { Update(s => s["accountStatus"] = "unknown"); }
        try { ApplyRateLimits((await Request("account/rateLimits/read", null).ConfigureAwait(false))["rateLimits"]); } catch { }
    }

    /// <summary>
    /// Maps both windows through CodexMapping.Window, stores them in the state and emits
    /// quota_snapshot; when both come back null nothing changes.
    /// </summary>
    private void ApplyRateLimits(JToken limits)
    {
        var primary = CodexMapping.Window(limits?["primary"]); var secondary = CodexMapping.Window(limits?["secondary"]);
        if (primary == null && secondary == null) { return; }
        Update(s => { s["primary"] = primary; s["secondary"] = secondary; });
        var note = new JObject { ["quota"] = new JObject { ["primary"] = primary, ["secondary"] = secondary } };
        if (accountKey != null) { note["accountKey"] = accountKey; }
        Emit("quota_snapshot", note);
    }

    // The HUD follows the thread of the latest turn event; its project and model come from what the app-server told about it.
    private void Follow(string thread, Action<JObject> change)
    {
        if (string.IsNullOrEmpty(thread)) { return; }
        JObject info; bool unknown;
        // A thread missing from the cache is fetched only while connected, after the state update
        // below.
        lock (gate) { threads.TryGetValue(thread, out info); unknown = info == null && online; }
        Update(s =>
        {
            // Switching threads clears usage, pending action and notification fields and takes the
            // new thread's running turn from activeTurns.
            if ((string)s["threadId"] != thread) { s["threadId"] = thread; s["usage"] = null; s["activeTurnId"] = ActiveTurn(thread); s["needAction"] = null; s["notificationOutcome"] = null; s["notificationTurnId"] = null; }
            if (info != null) { s["project"] = Project((string)info["cwd"]); s["model"] = info["model"] ?? defaultModel; }
            change?.Invoke(s);
        });
        // The fetch is not awaited; RememberAsync ignores its own failures.
        if (unknown) { RememberAsync(thread); }
    }

    private async Task RememberAsync(string thread)
    {
        // Reads a thread and caches its info; errors are swallowed so the fire-and-forget callers
        // never see them.
        try { Remember((JObject)(await Request("thread/read", new JObject { ["threadId"] = thread }).ConfigureAwait(false))["thread"]); } catch { }
    }

    /// <summary>
    /// Accepts either a result wrapping "thread", as from thread/start or thread/resume, or a bare
    /// thread; cwd, model and reasoningEffort at the top level win over those inside the thread.
    /// </summary>
    private void Remember(JObject source)
    {
        var thread = source?["thread"] as JObject ?? source; string id = (string)thread?["id"]; if (id == null) { return; }
        var info = new JObject { ["cwd"] = source["cwd"] ?? thread["cwd"], ["model"] = source["model"] ?? thread["model"], ["effort"] = source["reasoningEffort"] ?? thread["reasoningEffort"] };
        bool followed;
        // Null fields keep the previously cached values, so a partial response never erases known
        // cwd or model.
        lock (gate) { if (threads.TryGetValue(id, out JObject old)) { foreach (var field in info.Properties().Where(f => f.Value.Type == JTokenType.Null).ToList()) { info[field.Name] = old[field.Name]; } } threads[id] = info; followed = (string)state["threadId"] == id; }
        // When this is the followed thread, its project and model are pushed into the state at
        // once.
        if (followed) { Update(s => { s["project"] = Project((string)info["cwd"]); s["model"] = info["model"] ?? defaultModel; }); }
    }

    /// <summary>
    /// Returns cached info or reads the thread; a 400 gives null and other errors propagate.
    /// </summary>
    private async Task<JObject> InfoAsync(string thread)
    {
        lock (gate) { if (threads.TryGetValue(thread ?? "", out JObject info)) { return info; } }
        try { Remember((JObject)(await Request("thread/read", new JObject { ["threadId"] = thread }).ConfigureAwait(false))["thread"]); } catch (HudException error) when (error.StatusCode == 400) { return null; }
        lock (gate) { threads.TryGetValue(thread, out JObject info); return info; }
    }

    /// <summary>
    /// Loads a thread into this process once, without its turns and with a 30 s timeout, then marks
    /// it loaded.
    /// </summary>
    private async Task ResumeAsync(string thread)
    {
        lock (gate) { if (loaded.Contains(thread)) { return; } }
        Remember(await Request("thread/resume", new JObject { ["threadId"] = thread, ["excludeTurns"] = true }, 30000).ConfigureAwait(false));
        lock (gate) { loaded.Add(thread); }
    }

    private async Task<List<JObject>> SkillsAsync(string cwd)
    {
        // Limits the list to the given cwd when there is one; skills marked enabled false are
        // dropped, those without the flag are kept.
        var result = await Request("skills/list", string.IsNullOrEmpty(cwd) ? new JObject() : new JObject { ["cwds"] = new JArray(cwd) }).ConfigureAwait(false);
        return (result["data"] as JArray ?? new JArray()).SelectMany(e => e["skills"] as JArray ?? new JArray()).OfType<JObject>().Where(s => (bool?)s["enabled"] != false).ToList();
    }

    /// <summary>
    /// Decides whether an id is a desktop chat, listing desktop rows first if none were loaded yet.
    /// </summary>
    private async Task<bool> IsChatAsync(string thread)
    {
        if (!appTools.IsAvailable || string.IsNullOrEmpty(thread)) { return false; }
        if (appTools.Rows == null) { await DesktopListAsync().ConfigureAwait(false); Update(null); }
        return appTools.IsChat(thread);
    }

    /// <summary>
    /// Records the finish time for RefreshAsync's spacing of list calls.
    /// </summary>
    private async Task<JArray> DesktopListAsync() { var rows = await appTools.ListAsync(lifetime.Token).ConfigureAwait(false); desktopListedAt = CodexMapping.Now; return rows; }
    private async Task EnsureAsync() { if (!rpc.IsConnected) { await StartAsync().ConfigureAwait(false); } }
    /// <summary>
    /// Every request uses the lifetime token and a 15 s default timeout.
    /// </summary>
    private Task<JObject> Request(string method, JObject parameters, int timeoutMs = 15000) { return rpc.RequestAsync(method, parameters, timeoutMs, lifetime.Token); }
    private string ActiveTurn(string thread) { lock (gate) { return thread != null && activeTurns.TryGetValue(thread, out string turn) ? turn : null; } }
    private Pending PendingFor(string thread) { lock (gate) { return pending.Values.FirstOrDefault(r => r.ThreadId == thread); } }
    /// <summary>
    /// Short form of a pending request shown in the state: ids, thread, type and detail.
    /// </summary>
    private static JObject NeedAction(Pending request) { return new JObject { ["id"] = request.RequestId, ["requestId"] = request.RequestId, ["threadId"] = request.ThreadId, ["type"] = request.Action["type"], ["detail"] = request.Action["detail"] }; }
    /// <summary>
    /// Uses the name, else the first line of the trimmed preview, for example "  fix bug\nmore"
    /// gives "fix bug", else a fixed default.
    /// </summary>
    private static string Title(JObject thread) { string title = (string)thread["name"]; if (string.IsNullOrWhiteSpace(title)) { title = ((string)thread["preview"] ?? "").Trim().Split('\n')[0]; } return string.IsNullOrWhiteSpace(title) ? "新会话" : title; }
    /// <summary>
    /// The last folder name of cwd, for example "C:\src\app\" gives "app"; empty cwd gives null.
    /// </summary>
    private static string Project(string cwd) { return string.IsNullOrEmpty(cwd) ? null : Path.GetFileName(cwd.TrimEnd('\\', '/')); }
    /// <summary>
    /// Removes null-valued properties in place and returns the same object.
    /// </summary>
    private static JObject Clean(JObject value) { foreach (var field in value.Properties().Where(f => f.Value.Type == JTokenType.Null).ToList()) { field.Remove(); } return value; }
    /// <summary>
    /// Writes type and a new event id into the given object itself before raising Notification.
    /// </summary>
    private void Emit(string type, JObject fields) { fields["type"] = type; fields["eventId"] = Guid.NewGuid().ToString("N"); Notification?.Invoke(fields); }

    /// <summary>
    /// Applies a change under the lock, always refreshes the desktop fields, and raises
    /// StateChanged with a copy outside the lock only when the state differs or always is true.
    /// </summary>
    private void Update(Action<JObject> change, bool always = false)
    {
        JObject copy;
        lock (gate)
        {
            var before = (JObject)state.DeepClone();
            change?.Invoke(state);
            state["appToolsInstalled"] = appTools.Installed; state["desktopConnected"] = appTools.Connected; state["desktopNotice"] = appTools.Notice;
            if (!always && JToken.DeepEquals(before, state)) { return; }
            copy = (JObject)state.DeepClone();
        }
        StateChanged?.Invoke(copy);
    }

    /// <summary>
    /// Cancels the lifetime token first, then disposes the process connection and AppToolsService.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        rpc.Dispose();
        appTools.Dispose();
    }
}
}
