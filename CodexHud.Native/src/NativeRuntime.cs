/*
 * Acts as the hub between a local codex service, a web client served over HTTP, and a relay
 * service. The constructor builds the settings, attachment and image stores and subscribes to
 * codex, thread-mode and mobile-confirmation events. StartAsync must run before the HTTP API or
 * relay exist: it creates the access token if needed, starts the HTTP server, writes the
 * mobile-confirm config, starts the relay, and then starts the codex service. HandleHttpAsync
 * authorizes each request as either the owner or a relay-forwarded user carrying a permission
 * object, and routes it to codex calls or local stores. State changes and notifications are queued
 * and drained to the relay by single-flight flush loops that retry every three seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace CodexHud.Native
{
/// <summary>
/// Implements both the HUD host interface, through CallAsync, Message and the info properties, and
/// the HTTP request handler that NativeHttpServer calls.
/// </summary>
public sealed class NativeRuntime : IHudRuntime, IDisposable
{
    private readonly SettingsStore store;
    private readonly ICodexService codex;
    private NativeHttpServer http;
    private RelayService relay;
    private readonly AttachmentStore attachments;
    private readonly DesktopImageCache images;
    private bool disposed;
    private JObject startupFailure;
    /// <summary>
    /// Pending relay notifications in arrival order. QueueNotification caps the queue at 256, and
    /// FlushNotificationsAsync dequeues an entry only after the relay accepts it.
    /// </summary>
    private readonly ConcurrentQueue<JObject> notifications = new ConcurrentQueue<JObject>();
    /// <summary>
    /// Lets only one flush loop run at a time. A second caller's WaitAsync(0) fails at once and
    /// that caller returns.
    /// </summary>
    private readonly SemaphoreSlim notificationGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Event ids already accepted, used to drop duplicates. notificationIdOrder records insertion
    /// order so the oldest ids can be evicted once the set passes 512.
    /// </summary>
    private readonly HashSet<string> notificationIds = new HashSet<string>();
    private readonly Queue<string> notificationIdOrder = new Queue<string>();
    /// <summary>
    /// Rebuilds an allow-listed copy of a codex notification, keeping only validated fields, then
    /// queues it. Any field or type that fails its check is dropped silently.
    /// </summary>
    private void QueueNotification(JObject source)
    {
        // Only these six event types are forwarded. Anything else returns before any work is done.
        string type = (string)source["type"]; if (new[] { "quota_snapshot", "connection_state", "new_reply", "queue_started", "queue_failed", "queue_cancelled" }.All(item => item != type)) { return; }
        // When eventId is missing or malformed it is replaced by 32 random hex characters, so
        // repeats of such an event cannot be detected as duplicates.
        string id = (string)source["eventId"]; if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,200}$")) { id = RandomHex(16); }
        JObject note = new JObject { ["type"] = type, ["eventId"] = id };
        // accountKey is copied only when it is exactly 64 lowercase hex characters, the length of
        // a SHA-256 hex digest.
        if (Regex.IsMatch((string)source["accountKey"] ?? "", "^[a-f0-9]{64}$")) { note["accountKey"] = source["accountKey"]; }
        // Each id field is copied only when it matches the same 1–200 character pattern. An
        // invalid value is left out without rejecting the whole event.
        foreach (string field in new[] { "threadId", "turnId", "queueId", "clientUserMessageId" }) { string value=(string)source[field]; if(Regex.IsMatch(value??"","^[A-Za-z0-9_-]{1,200}$")){ note[field]=value; } }
        // A connection_state event without a real boolean connected value is dropped.
        if (type == "connection_state") { if (!(source["connected"]?.Type == JTokenType.Boolean)) { return; } note["connected"] = source["connected"]; }
        // Reads each quota window from either camelCase or snake_case keys. A window is kept only
        // when usedPercent is between 0 and 100 and resetsAt and windowMinutes are positive.
        // Example: primary {used_percent:42, resets_at:5000, windowDurationMins:300} becomes
        // {usedPercent:42, resetsAt:5000, windowMinutes:300}, while a secondary with usedPercent
        // 120 is skipped. If neither window survives, the event is dropped.
        if (type == "quota_snapshot") { var quota=new JObject(); foreach(string key in new[]{"primary","secondary"}){ var q=source["quota"]?[key]; double? used=(double?)(q?["usedPercent"]??q?["used_percent"]); long? resets=(long?)(q?["resetsAt"]??q?["resets_at"]); int? minutes=(int?)(q?["windowMinutes"]??q?["windowDurationMins"]??q?["window_duration_mins"]); if(used>=0&&used<=100&&resets>0&&minutes>0){ quota[key]=new JObject{["usedPercent"]=used,["resetsAt"]=resets,["windowMinutes"]=minutes}; } } if(!quota.HasValues){return;} note["quota"]=quota; }
        // Thread-scoped events are useless without a valid threadId, so they are discarded.
        if (new[] { "new_reply", "queue_started", "queue_failed", "queue_cancelled" }.Contains(type) && note["threadId"] == null) { return; }
        // Queue events also need at least one of queueId or clientUserMessageId to identify the
        // queued item.
        if (type.StartsWith("queue_") && note["queueId"] == null && note["clientUserMessageId"] == null) { return; }
        // The duplicate check, the id bookkeeping and the enqueue happen under one lock, so two
        // concurrent callers cannot both accept the same id.
        lock (notificationIds)
        {
            // When 256 notifications are already waiting, the new one is dropped rather than an
            // old one.
            if (notifications.Count >= 256 || notificationIds.Contains(id)) { return; }
            notificationIds.Add(id); notificationIdOrder.Enqueue(id);
            // Evicts the oldest remembered ids past 512. An id seen long enough ago can therefore
            // be accepted again.
            while (notificationIdOrder.Count > 512) { notificationIds.Remove(notificationIdOrder.Dequeue()); }
            notifications.Enqueue(note);
        }
        // Starts a drain without awaiting it. It returns immediately if a drain is already running
        // or the relay is absent.
        FlushNotificationsAsync();
    }
    /// <summary>
    /// Drains the queue strictly in order. It peeks, sends a one-element array, and dequeues only
    /// on success; a failure waits three seconds and retries the same entry. With no relay the
    /// items stay queued until the relay reports online. After releasing the gate, the finally
    /// block restarts the drain if items arrived while the loop was ending.
    /// </summary>
    private async Task FlushNotificationsAsync()
    {
        if (relay == null || !await notificationGate.WaitAsync(0).ConfigureAwait(false)) { return; }
        try
        {
            while (!disposed && notifications.TryPeek(out JObject note))
            {
                try
                {
                    // Sends a deep clone so the relay never holds the object that stays at the
                    // head of the queue.
                    await relay.SignalNotificationsAsync(new JArray(note.DeepClone())).ConfigureAwait(false);
                    // Removed only after a successful send, so a thrown send leaves the
                    // notification at the head for the retry.
                    notifications.TryDequeue(out _);
                }
                catch { await Task.Delay(3000).ConfigureAwait(false); }
            }
        }
        finally { notificationGate.Release(); if (!disposed && !notifications.IsEmpty) { FlushNotificationsAsync(); } }
    }
    /// <summary>
    /// Returns the live settings object from the store. Changes to it persist only when store.Save
    /// runs.
    /// </summary>
    public JObject Settings { get { return store.Settings; } }
    /// <summary>
    /// A recorded startup failure hides the codex state until StartAsync clears it.
    /// </summary>
    public JObject State { get { return startupFailure ?? codex.State; } }
    public JObject RemoteInfo { get { return remote; } }
    public JObject RelayInfo { get { return relayInfo; } }
    /// <summary>
    /// Optional image-to-preview converter. The image cache's delegate reads it on each call and
    /// falls back to CreatePreview when it is null.
    /// </summary>
    public Func<byte[], byte[]> PreviewEncoder { get; set; }
    /// <summary>
    /// Raised with a channel name and payload, such as codex-state, hud-environment,
    /// hud-remote-info and hud-relay-info.
    /// </summary>
    public event Action<string, JToken> Message;

    /// <summary>
    /// Static assets, /health and the loopback mobile-confirm endpoint are handled before
    /// Authorize. Every other path needs the owner token or relay credentials. Failures are raised
    /// as HudException carrying an HTTP status.
    /// </summary>
    private async Task<NativeResponse> HandleHttpAsync(NativeRequest request)
    {
        if (request.Method == "GET" && (request.Path == "/" || request.Path.StartsWith("/remote/")))
        {
            // Substring(8) strips the eight-character "/remote/" prefix, so "/remote/app.js"
            // becomes "app.js".
            string name = request.Path == "/" ? "index.html" : request.Path.Substring(8);
            // Only these exact names are served, so a name containing separators or ".." never
            // reaches Path.Combine.
            if (!new[] { "index.html", "style.css", "app.js", "transport.js", "pairing.js", "markdown.js", "markdown-it.min.js" }.Contains(name)) { throw new HudException("not found", 404); }
            // The content type is picked from the extension. The Content-Security-Policy limits
            // the page to its own scripts, styles and connections.
            return new NativeResponse { Bytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "remote", name)), ContentType = name.EndsWith(".html") ? "text/html; charset=utf-8" : name.EndsWith(".css") ? "text/css; charset=utf-8" : "text/javascript; charset=utf-8", ContentSecurityPolicy = "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' blob:; connect-src 'self'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'" };
        }
        if (request.Path == "/health") { return NativeResponse.Json(new JObject { ["ok"] = true }); }
        if (request.Path == "/api/mobile-confirm" && request.Method == "POST")
        {
            // Accepted only from loopback and only with mobileToken, the random value StartAsync
            // writes to the mobile-confirm config file.
            if (!request.Loopback || !SecureEqual(Header(request, "X-Hud-Mobile-Confirm-Token"), mobileToken)) { throw new HudException("unauthorized", 401); }
            // With an owner permission this only validates the threadId and checks that the thread
            // exists, returning 404 otherwise.
            await EnsureReadAsync(new JObject { ["owner"] = true }, (string)request.Body["threadId"]).ConfigureAwait(false);
            // Passes request.Disconnected so Begin can react to the caller going away.
            return NativeResponse.Json(await mobile.Begin(request.Body, request.Disconnected).ConfigureAwait(false));
        }
        // Returns {owner:true} for the owner token, or otherwise the decoded permission object of
        // a relay-forwarded user.
        var permission = Authorize(request);
        bool owner = (bool?)permission["owner"] == true;
        var body = request.Body;
        // The thread id is taken from the id query first, then the threadId query, then the body's
        // threadId.
        string id = request.Query("id") ?? request.Query("threadId") ?? (string)body["threadId"];
        switch (request.Path)
        {
            case "/api/attachments": RequireMethod(request, "POST"); RequireOwner(owner); return NativeResponse.Json(attachments.Upload(body));
            case "/api/chat-images":
                if (request.Method == "POST")
                {
                    // Registering images needs the owner, a loopback caller and a valid thread.
                    RequireOwner(owner);
                    if (!request.Loopback) { throw new HudException("图片同步仅允许从本机操作", 403); }
                    ValidateId(id);
                    var history = await codex.CallAsync("readConversation", new JObject { ["threadId"] = id }).ConfigureAwait(false);
                    // Rejects with 409 unless the conversation holds a message whose id equals the
                    // given messageId or afterId, so an image is tied to an existing point in the
                    // history.
                    if (!((history["messages"] as JArray ?? new JArray()).Any(m => (string)m["id"] == (string)body["messageId"] || (string)m["id"] == (string)body["afterId"]))) { throw new HudException("无法关联图片消息", 409); }
                    return NativeResponse.Json(attachments.RegisterChatImage(id, (string)body["messageId"], (string)body["afterId"], (string)body["attachmentId"]));
                }
                RequireMethod(request, "GET"); await EnsureReadAsync(permission, id).ConfigureAwait(false);
                // Non-owners can read images only after passing the thread read check and holding
                // fileDownload.
                if (!owner && !((bool?)permission["fileDownload"] == true)) { throw new HudException("forbidden", 403); }
                long offset; if (!long.TryParse(request.Query("offset") ?? "0", out offset)) { throw new HudException("读取位置无效", 400); }
                return NativeResponse.Json(attachments.ReadChatImage(id, request.Query("imageId"), offset));
            // Non-owners get only connected and status from the codex state and only the port of
            // the remote info. The owner gets full deep copies.
            case "/api/state": RequireMethod(request, "GET"); return NativeResponse.Json(new JObject { ["state"] = owner ? State.DeepClone() : new JObject { ["connected"] = State["connected"], ["status"] = State["status"] }, ["remote"] = owner ? remote.DeepClone() : new JObject { ["enabled"] = true, ["port"] = remote["port"] } });
            case "/api/threads":
                if (request.Method == "POST")
                {
                    RequireOwner(owner);
                    // A new thread needs mode "work" or "chat", valid options, and either
                    // non-blank text or at least one attachment.
                    if (!new[] { "work", "chat" }.Contains((string)body["mode"])) { throw new HudException("mode 无效", 400); }
                    ValidateMessageOptions(body);
                    if (string.IsNullOrWhiteSpace((string)body["message"]) && !((body["attachments"] as JArray ?? new JArray()).Any())) { throw new HudException("消息或附件不能为空", 400); }
                    // Attachments are resolved against baseThreadId because the thread does not
                    // exist yet.
                    ResolveAttachments(body, (string)body["baseThreadId"]);
                    return NativeResponse.Json(await codex.CallAsync("createThread", body).ConfigureAwait(false), 201);
                }
                RequireMethod(request, "GET"); var listing = await codex.CallAsync("listThreads", new JObject { ["cursor"] = request.Query("cursor") }).ConfigureAwait(false);
                // Accepts the thread array under either "data" or "threads".
                var threadRows = listing["data"] as JArray ?? listing["threads"] as JArray ?? new JArray();
                // Fills in projectId and projectName in place first, because CanRead compares them
                // for non-owners.
                foreach (JObject row in threadRows.OfType<JObject>()) { FillProject(row); }
                // Filters by read permission and works on clones, so removing cwd and
                // desktopNotice for non-owners leaves the codex listing untouched.
                var visibleThreads = new JArray(threadRows.OfType<JObject>().Where(t => CanRead(permission, t)).Select(t => { var copy = (JObject)t.DeepClone(); if (!owner) { copy.Remove("cwd"); copy.Remove("desktopNotice"); } return copy; }));
                return NativeResponse.Json(new JObject { ["threads"] = visibleThreads, ["nextCursor"] = listing["nextCursor"], ["desktopNotice"] = owner ? listing["desktopNotice"] : null });
            case "/api/thread":
                // Cursors longer than 2048 characters are rejected before any codex call.
                RequireMethod(request, "GET"); ValidateId(id); string messageCursor = request.Query("cursor") ?? ""; if (messageCursor.Length > 2048) { throw new HudException("cursor 无效", 400); }
                var response = (JObject)await codex.CallAsync("readConversation", new JObject { ["threadId"] = id, ["cursor"] = request.Query("cursor") }).ConfigureAwait(false);
                FillProject(response["thread"] as JObject);
                // The permission check runs after FillProject, so project-based permissions can
                // match this thread.
                if (!CanRead(permission, response["thread"] as JObject)) { throw new HudException("forbidden", 403); }
                // Queued messages are fetched only for the owner, only on the first page, and not
                // for "chatgpt" threads. A failure marks queueAvailable false instead of failing
                // the request.
                if (owner && string.IsNullOrEmpty(request.Query("cursor")) && (string)response["thread"]?["source"] != "chatgpt")
                {
                    try { var queued = await codex.CallAsync("readQueuedMessages", new JObject { ["threadId"] = id }).ConfigureAwait(false); response.Merge(queued); } catch { response["queueAvailable"] = false; }
                }
                // A pending mobile confirmation sets status to NEED ACTION for every reader. Only
                // the owner also gets the action details.
                var pendingAction = mobile.ForThread(id);
                if (pendingAction != null)
                {
                    if (owner) { response["thread"]["pendingAction"] = pendingAction.DeepClone(); }
                    response["thread"]["status"] = "NEED ACTION";
                }
                // Image syncing differs by thread source. The resulting notice is returned to the
                // client.
                if ((string)response["thread"]?["source"] == "codex") { response["imageCacheNotice"] = images.SyncCodexImages(attachments, response, (string)response["thread"]?["cwd"]); }
                else if ((string)response["thread"]?["source"] == "chatgpt") { response["imageCacheNotice"] = images.Sync(attachments, response); }
                if (owner && string.IsNullOrEmpty(request.Query("cursor")))
                {
                    if ((string)response["thread"]?["source"] == "chatgpt")
                    {
                        // Both loads can start in one request and are not awaited.
                        // LoadDesktopImagesAsync swallows their errors, so they never affect this
                        // response.
                        if (images.NeedsLoad(id)) { LoadDesktopImagesAsync(id, response, false); }
                        if (images.ImagesReady(id)) { LoadDesktopImagesAsync(id, response, true); }
                    }
                }
                // Adds registered chat images to the message with the matching id. If that message
                // is absent, an empty assistant message is inserted right after the afterId
                // message. An image matching neither is skipped.
                foreach (JObject image in attachments.ChatImages(id).OfType<JObject>())
                {
                    JArray messages = response["messages"] as JArray; JObject target = messages?.OfType<JObject>().FirstOrDefault(m => (string)m["id"] == (string)image["messageId"]);
                    if (target == null && messages != null) { JObject after = messages.OfType<JObject>().FirstOrDefault(m => (string)m["id"] == (string)image["afterId"]); if (after != null) { target = new JObject { ["id"] = image["messageId"], ["role"] = "assistant", ["text"] = "" }; messages.Insert(messages.IndexOf(after) + 1, target); } }
                    if (target != null) { if (!(target["images"] is JArray)) { target["images"] = new JArray(); } ((JArray)target["images"]).Add(new JObject { ["id"] = image["id"], ["name"] = image["name"] }); }
                }
                response.Remove("cacheRefreshAt");
                var messagesList = response["messages"] as JArray;
                if (messagesList != null)
                {
                    var compacted = new JArray();
                    foreach (JObject message in messagesList.OfType<JObject>())
                    {
                        JObject previous = compacted.Last as JObject;
                        if ((string)message["role"] == "assistant" && string.IsNullOrEmpty((string)message["text"]))
                        {
                            if ((message["images"] as JArray)?.Count > 0)
                            {
                                if ((string)previous?["role"] == "assistant" && string.IsNullOrEmpty((string)previous?["text"]))
                                {
                                    if ((previous?["images"] as JArray)?.Count > 0) { foreach (var image in (JArray)message["images"]) { ((JArray)previous["images"]).Add(image.DeepClone()); } continue; }
                                }
                            }
                        }
                        compacted.Add(message.DeepClone());
                    }
                    response["messages"] = compacted;
                }
                // For non-owners, strips the thread down to these eight display fields, removing
                // cwd and any pending-action details.
                if (!owner && response["thread"] is JObject thread) { foreach (var property in thread.Properties().ToArray()) { if (!new[] { "id", "title", "source", "kind", "mode", "status", "projectId", "projectName" }.Contains(property.Name)) { property.Remove(); } } }
                // The revision is the SHA-256 hex of the response without queue fields,
                // cacheRefreshAt and the old revision, and with turn durationMs nulled. Ticking
                // durations and queue changes therefore do not change it.
                var revisionResponse = (JObject)response.DeepClone();
                foreach (string key in new[] { "queuedMessages", "queueAvailable", "queueHasMore", "cacheRefreshAt", "revision" }) { revisionResponse.Remove(key); }
                foreach (var message in (revisionResponse["messages"] as JArray ?? new JArray()).OfType<JObject>().Where(m => (string)m["kind"] == "turn")) { message["durationMs"] = null; }
                string revision;
                using (var hash = SHA256.Create()) { revision = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(revisionResponse.ToString(Formatting.None)))).Replace("-", "").ToLowerInvariant(); }
                response["revision"] = revision;
                // When the client already holds this revision on the first page, only the small
                // volatile parts are returned. These are the thread, the queue fields, the image
                // notice and per-turn timings, so durations still update without resending
                // messages.
                if (request.Query("revision") == revision && string.IsNullOrEmpty(request.Query("cursor"))) { return NativeResponse.Json(new JObject { ["unchanged"] = true, ["revision"] = revision, ["thread"] = response["thread"], ["queuedMessages"] = response["queuedMessages"], ["queueAvailable"] = response["queueAvailable"], ["queueHasMore"] = response["queueHasMore"], ["imageCacheNotice"] = response["imageCacheNotice"], ["timings"] = new JArray((response["messages"] as JArray ?? new JArray()).OfType<JObject>().Where(m => (string)m["kind"] == "turn").Select(m => new JObject { ["id"] = m["id"], ["durationMs"] = m["durationMs"] })) }); }
                return NativeResponse.Json(response);
            // Non-owners must still pass the read check but receive empty option sets. Only the
            // owner gets real models and modes.
            case "/api/options": RequireMethod(request, "GET"); ValidateId(id); if (!owner) { await EnsureReadAsync(permission, id).ConfigureAwait(false); return NativeResponse.Json(new JObject { ["models"] = new JArray(), ["skills"] = new JArray(), ["collaborationModes"] = new JArray(), ["current"] = new JObject(), ["capabilities"] = new JObject() }); } return NativeResponse.Json(await codex.CallAsync("readOptions", new JObject { ["threadId"] = id }).ConfigureAwait(false));
            case "/api/account-projects":
                RequireMethod(request, "GET"); RequireOwner(owner); var catalog = await codex.CallAsync("readAccountProjects", new JObject()).ConfigureAwait(false);
                // Rebuilds the project catalog from local projects only, meaning those with hostId
                // absent or "local". It takes id, name and cwd from alternative keys and drops
                // entries lacking id or cwd. Until this endpoint runs, the catalog is empty and
                // FillProject adds nothing.
                projectCatalog = new JArray((catalog["projects"] as JArray ?? catalog["data"] as JArray ?? new JArray()).OfType<JObject>().Where(p => p["hostId"] == null || (string)p["hostId"] == "local").Select(p => new JObject { ["id"] = p["id"] ?? p["projectId"], ["name"] = p["label"] ?? p["name"] ?? p["title"] ?? "", ["cwd"] = p["cwd"] ?? p["path"] ?? p["rootPath"] }).Where(p => !string.IsNullOrEmpty((string)p["id"]) && !string.IsNullOrEmpty((string)p["cwd"])));
                return NativeResponse.Json(new JObject { ["projects"] = projectCatalog.DeepClone() });
            // Clears the image cache's checked marks before asking codex to refresh, so images are
            // re-examined afterwards.
            case "/api/desktop-refresh": RequireMethod(request, "POST"); RequireOwner(owner); images.ClearChecked(); await codex.CallAsync("refresh", new JObject()).ConfigureAwait(false); return NativeResponse.Json(new JObject { ["connected"] = State["desktopConnected"], ["notice"] = State["desktopNotice"] });
            case "/api/send":
                RequireMethod(request, "POST"); ValidateId(id); if (((string)body["message"] ?? "").Length > 12000) { throw new HudException("消息过长", 400); } ValidateMessageOptions(body);
                // Steering a queued submission is owner-only. It needs sendMode "steer" and a
                // non-blank id that does not start with "local-".
                if (body["queuedSubmissionId"] != null) { RequireOwner(owner); if ((string)body["sendMode"] != "steer" || string.IsNullOrWhiteSpace((string)body["queuedSubmissionId"]) || ((string)body["queuedSubmissionId"]).StartsWith("local-")) { throw new HudException("队列引导参数无效", 400); } }
                // A non-owner may only send plain text to a "chatgpt" thread with chatSend.
                // Besides threadId and message, only empty attachments or skillNames arrays are
                // allowed, so {threadId, message, skillNames: []} passes and adding model fails.
                if (!owner) { var target = await EnsureReadAsync(permission, id).ConfigureAwait(false); if ((string)target["source"] != "chatgpt" || !((bool?)permission["chatSend"] == true) || body.Properties().Any(p => p.Name != "threadId" && p.Name != "message" && !(new[] { "attachments", "skillNames" }.Contains(p.Name) && p.Value is JArray array && array.Count == 0))) { throw new HudException("共享聊天仅支持纯文本发送", 403); } }
                else { ResolveAttachments(body, id); }
                // Overwrites threadId with the validated id. The operation is chosen by whether a
                // queued submission is being steered.
                body["threadId"] = id; var commandOperation = body["queuedSubmissionId"] != null ? "steerQueuedMessage" : "sendMessage";
                return NativeResponse.Json(new JObject { ["ok"] = true, ["result"] = await codex.CallAsync(commandOperation, body).ConfigureAwait(false) });
            case "/api/interrupt":
                // Non-owners may interrupt only under the same conditions as sending: a "chatgpt"
                // thread and chatSend.
                RequireMethod(request, "POST"); ValidateId(id); if (!owner) { var target = await EnsureReadAsync(permission, id).ConfigureAwait(false); if ((string)target["source"] != "chatgpt" || !((bool?)permission["chatSend"] == true)) { throw new HudException("forbidden", 403); } }
                body["threadId"] = id; return NativeResponse.Json(new JObject { ["ok"] = true, ["result"] = await codex.CallAsync("interrupt", body).ConfigureAwait(false) });
            case "/api/queue/cancel": RequireMethod(request, "POST"); RequireOwner(owner); ValidateId(id); return NativeResponse.Json(new JObject { ["ok"] = true, ["result"] = await codex.CallAsync("cancelQueuedMessage", body).ConfigureAwait(false) });
            case "/api/action":
                RequireMethod(request, "POST"); RequireOwner(owner); ValidateId(id); string requestId = (string)body["requestId"];
                // Request ids starting with "mobile-" belong to local mobile confirmations and are
                // answered here. All others go to codex.
                if (requestId?.StartsWith("mobile-") == true) { return NativeResponse.Json(mobile.Answer(id, requestId, body["answer"] as JObject)); }
                return NativeResponse.Json(await codex.CallAsync("respondAction", body).ConfigureAwait(false));
            case "/api/file":
                // EnsureReadAsync runs first and returns the thread context whose cwd bounds
                // ReadProjectFile.
                RequireMethod(request, "GET"); var fileContext=await EnsureReadAsync(permission,id).ConfigureAwait(false); if(!owner&&!((bool?)permission["fileDownload"]==true)){throw new HudException("forbidden",403);} string path=request.Query("path");
                // Owner-only "sandbox:" paths are read through the image cache from the
                // conversation and returned one chunk at a time. The offset must be between 0 and
                // the length. Example: with 10 bytes and offset 10, the chunk is 0 bytes, the data
                // is empty and done is true.
                if(path?.StartsWith("sandbox:")??false){RequireOwner(owner);var conversation=(JObject)await codex.CallAsync("readConversation",new JObject{["threadId"]=id}).ConfigureAwait(false);var bytes=images.ReadFile(conversation,path);int fileOffset;if(!int.TryParse(request.Query("offset")??"0",out fileOffset)||fileOffset<0||fileOffset>bytes.Length){throw new HudException("附件读取位置无效",400);}int fileChunk=Math.Min(AttachmentStore.ChunkSize,bytes.Length-fileOffset);return NativeResponse.Json(new JObject{["name"]=(Path.GetFileName(path)),["mime"]="application/octet-stream",["size"]=bytes.Length,["offset"]=fileOffset,["data"]=Convert.ToBase64String(bytes,fileOffset,fileChunk),["nextOffset"]=fileOffset+fileChunk,["done"]=fileOffset+fileChunk==bytes.Length});}
                return NativeResponse.Json(ReadProjectFile(request, fileContext));
        }
        // Any path not matched above is answered with 404.
        throw new HudException("not found", 404);
    }
    /// <summary>
    /// Fire-and-forget helper. It sends a cloned history, and any codex error is swallowed.
    /// </summary>
    private async Task LoadDesktopImagesAsync(string id, JObject history, bool returnToPrevious)
    {
        try { await codex.CallAsync(returnToPrevious ? "returnAfterImages" : "readChatImages", new JObject { ["threadId"] = id, ["history"] = history.DeepClone() }).ConfigureAwait(false); } catch { }
    }
    /// <summary>
    /// The owner token is checked first. Otherwise the caller must be loopback and present
    /// relaySecret, which only this process and its RelayService know. It must also send a
    /// base64url JSON permission.
    /// </summary>
    private JObject Authorize(NativeRequest request)
    {
        if (SecureEqual(Header(request, "X-Codex-Hud-Token"), (string)Settings["remoteToken"])) { return new JObject { ["owner"] = true }; }
        if (!request.Loopback || !SecureEqual(Header(request, "X-Codex-Hud-Relay-Secret"), relaySecret)) { throw new HudException("unauthorized", 401); }
        try
        {
            // Converts base64url to base64 and pads to a multiple of four. Example: a 10-character
            // value becomes (13/4)*4 = 12 characters with two "=". Values over 65536 characters
            // are refused.
            string value = Header(request, "X-Codex-Hud-Permission"); if (value.Length > 65536) { throw new Exception(); } value = value.Replace('-', '+').Replace('_', '/'); value = value.PadRight((value.Length + 3) / 4 * 4, '=');
            var raw = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(value)));
            // Requires a string userId and at most 20 project entries. Any parse or validation
            // error becomes 403.
            if (raw["userId"] == null || raw["userId"].Type != JTokenType.String || (raw["projects"] as JArray)?.Count > 20) { throw new Exception(); }
            return raw;
        }
        catch { throw new HudException("权限无效", 403); }
    }
    /// <summary>
    /// Replaces the attachment id array with the resolved rows and marks them referenced. An absent
    /// field is a no-op; a non-array value or non-string entries give 400.
    /// </summary>
    private void ResolveAttachments(JObject body, string thread)
    {
        if (body["attachments"] == null) { return; }
        var ids = body["attachments"] as JArray;
        if (ids == null || ids.Any(t => t.Type != JTokenType.String)) { throw new HudException("附件 ID 参数无效", 400); }
        var rows = attachments.Resolve(ids, thread);
        attachments.MarkReferenced(rows);
        body["attachments"] = new JArray(rows);
    }
    /// <summary>
    /// Checks only the fields that are present. Each must have the right type, a length of at most
    /// 12000 for message and 200 for the others, and an allowed value for sendMode and
    /// collaborationMode.
    /// </summary>
    private static void ValidateMessageOptions(JObject body)
    {
        if (body["message"] != null && (body["message"].Type != JTokenType.String || ((string)body["message"]).Length > 12000)) { throw new HudException("消息参数无效", 400); }
        foreach (var field in new[] { "model", "effort", "baseThreadId", "queuedSubmissionId" }) { if (body[field] != null && (body[field].Type != JTokenType.String || ((string)body[field]).Length > 200)) { throw new HudException("模型或会话参数无效", 400); } }
        if (body["sendMode"] != null && !new[] { "start", "queue", "steer" }.Contains((string)body["sendMode"])) { throw new HudException("发送方式无效", 400); }
        if (body["collaborationMode"] != null && !new[] { "default", "plan" }.Contains((string)body["collaborationMode"])) { throw new HudException("计划模式参数无效", 400); }
        if (body["skillNames"] != null)
        {
            var names = body["skillNames"] as JArray;
            // At most 8 skill names, each a non-empty string of at most 200 characters.
            if (names == null || names.Count > 8 || names.Any(t => t.Type != JTokenType.String || string.IsNullOrEmpty((string)t) || ((string)t).Length > 200)) { throw new HudException("技能参数无效", 400); }
        }
    }
    /// <summary>
    /// Looks up the catalog project with the same normalized cwd and copies its id and name onto
    /// the context. Without cwd or a match, the context is unchanged.
    /// </summary>
    private void FillProject(JObject context)
    {
        if (context == null || string.IsNullOrEmpty((string)context["cwd"])) { return; }
        var project = projectCatalog.OfType<JObject>().FirstOrDefault(p => NormalizePath((string)p["cwd"]) == NormalizePath((string)context["cwd"]));
        if (project != null) { context["projectId"] = project["id"]; context["projectName"] = project["name"]; }
    }
    /// <summary>
    /// The owner reads everything. "chatgpt" threads need chatRead. Other threads need a project
    /// entry with read true whose id and normalized cwd both equal the thread's.
    /// </summary>
    private static bool CanRead(JObject permission, JObject context)
    {
        if ((bool?)permission["owner"] == true) { return true; }
        if (context == null) { return false; }
        if ((string)context["source"] == "chatgpt") { return (bool?)permission["chatRead"] == true; }
        return (permission["projects"] as JArray ?? new JArray()).OfType<JObject>().Any(p => (bool?)p["read"] == true && (string)p["id"] == (string)context["projectId"] && !string.IsNullOrEmpty((string)p["cwd"]) && NormalizePath((string)p["cwd"]) == NormalizePath((string)context["cwd"]));
    }
    /// <summary>
    /// Loads the thread, fills in project data and applies CanRead. It returns 404 for an unknown
    /// thread, 403 when reading is not allowed, and otherwise the thread object.
    /// </summary>
    private async Task<JObject> EnsureReadAsync(JObject permission, string id)
    {
        ValidateId(id);
        var target = (await codex.CallAsync("readConversation", new JObject { ["threadId"] = id }).ConfigureAwait(false))["thread"] as JObject;
        if (target == null) { throw new HudException("会话不存在", 404); }
        FillProject(target);
        if (!CanRead(permission, target)) { throw new HudException("forbidden", 403); }
        return target;
    }
    /// <summary>
    /// Resolves the path to a full path, trims trailing separators and lowercases it, so "C:\Repo\"
    /// and "c:\repo" compare equal. Empty or null becomes "".
    /// </summary>
    private static string NormalizePath(string path) { return string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant(); }
    private static void ValidateId(string id) { if (string.IsNullOrEmpty(id) || id.Length > 200) { throw new HudException("threadId 无效", 400); } }
    private static void RequireOwner(bool owner) { if (!owner) { throw new HudException("forbidden", 403); } }
    private static void RequireMethod(NativeRequest request, string method) { if (request.Method != method) { throw new HudException("请求方法不支持", 405); } }
    /// <summary>
    /// A missing header yields "", which SecureEqual never treats as a match.
    /// </summary>
    private static string Header(NativeRequest request, string key) { string value; return request.Headers.TryGetValue(key, out value) ? value : ""; }
    /// <summary>
    /// Empty strings never match and different lengths return early. Otherwise every character is
    /// XOR-compared without stopping at the first difference.
    /// </summary>
    private static bool SecureEqual(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length != b.Length) { return false; }
        int diff = 0; for (int i = 0; i < a.Length; i++) { diff |= a[i] ^ b[i]; }
        return diff == 0;
    }
    /// <summary>
    /// Returns one chunk of a text-like file that must lie inside the thread's cwd. Each check runs
    /// before any file is opened.
    /// </summary>
    private static JObject ReadProjectFile(NativeRequest request, JObject context)
    {
        string root = (string)context["cwd"];
        string requested = request.Query("path");
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(requested)) { throw new HudException("当前会话没有项目目录", 400); }
        // Removes a leading slash before a drive letter, turning "/C:/repo/a.md" into
        // "C:/repo/a.md".
        requested = Regex.Replace(requested, "^/([a-z]:[\\\\/])", "$1", RegexOptions.IgnoreCase);
        // Drops a trailing ":<digits>" line suffix, turning "src/app.ts:42" into "src/app.ts".
        requested = Regex.Replace(requested, ":\\d+$", "");
        string fullPath = Path.GetFullPath(requested);
        // Appends a separator to the root, so a sibling such as "c:\repo2" is not accepted for
        // root "c:\repo".
        string rootPath = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) { throw new HudException("只支持项目目录中的文档和源码", 403); }
        string[] unsafeParts = new[] { "node_modules", "config", "secrets", "credentials" };
        // Rejects any relative segment that starts with a dot or is one of the listed folder
        // names. It also rejects file names like config.json, token or password.txt.
        if (fullPath.Substring(rootPath.Length).Split('\\', '/').Any(s => s.StartsWith(".") || unsafeParts.Contains(s.ToLowerInvariant())) || Regex.IsMatch(Path.GetFileName(fullPath), "^(config|secret|credentials?|auth|token|password|passwd)(\\.|$)", RegexOptions.IgnoreCase)) { throw new HudException("文件不允许下载", 403); }
        if (!new[] { ".md", ".markdown", ".txt", ".text", ".vue", ".js", ".mjs", ".cjs", ".jsx", ".ts", ".tsx", ".json", ".json5", ".css", ".scss", ".sass", ".less", ".html", ".htm", ".xml", ".svg", ".yml", ".yaml", ".toml", ".ini", ".conf", ".diff", ".patch" }.Contains(Path.GetExtension(fullPath).ToLowerInvariant())) { throw new HudException("文件格式不允许下载", 403); }
        if (!File.Exists(fullPath)) { throw new HudException("文件不存在或已被移走", 404); }
        // Walks from the file up to the path root and refuses the download if any item on the way
        // is a reparse point.
        for (string item = fullPath; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        {
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) { throw new HudException("不允许下载链接文件", 403); }
            if (item == Path.GetPathRoot(item)) { break; }
        }
        using (FileStream file = File.OpenRead(fullPath))
        {
            // Files over 20 MiB are refused before reading.
            if (file.Length > 20 * 1024 * 1024) { throw new HudException("文件过大", 413); }
            long offset;
            if (!long.TryParse(request.Query("offset") ?? "0", out offset) || offset < 0 || offset > file.Length) { throw new HudException("读取位置无效", 400); }
            file.Position = offset;
            // Reads at most one ChunkSize. Example: with a 100-byte file and offset 60, the buffer
            // is min(ChunkSize, 40) bytes.
            var buffer = new byte[(int)Math.Min(AttachmentStore.ChunkSize, file.Length - offset)];
            int count = file.Read(buffer, 0, buffer.Length);
            // The client continues at nextOffset until done is true.
            bool done = offset + count >= file.Length;
            return new JObject { ["name"] = Path.GetFileName(fullPath), ["mime"] = "application/octet-stream", ["size"] = file.Length, ["offset"] = offset, ["data"] = Convert.ToBase64String(buffer, 0, count), ["nextOffset"] = offset + count, ["done"] = done };
        }
    }
    /// <summary>
    /// Single-flight gate for FlushSignalsAsync, playing the same role for signals that
    /// notificationGate plays for notifications.
    /// </summary>
    private readonly SemaphoreSlim signalGate = new SemaphoreSlim(1, 1);
    private readonly MobileConfirm mobile = new MobileConfirm();
    /// <summary>
    /// Both secrets are random per process. relaySecret is handed to RelayService and checked by
    /// Authorize; mobileToken is written to the mobile-confirm config.
    /// </summary>
    private readonly string relaySecret = RandomHex(32);
    private readonly string mobileToken = RandomHex(32);
    /// <summary>
    /// Ordered (thread id, state) pairs waiting for the relay, guarded by signalsLock. The head
    /// entry is the one being sent.
    /// </summary>
    private readonly List<KeyValuePair<string, JObject>> signals = new List<KeyValuePair<string, JObject>>();
    private readonly object signalsLock = new object();
    /// <summary>
    /// Placeholders reported until StartAsync or StartRelayAsync replaces them.
    /// </summary>
    private JObject remote = new JObject { ["enabled"] = false };
    private JObject relayInfo = new JObject { ["enabled"] = false, ["status"] = "stopped" };
    private JArray projectCatalog = new JArray();

    public NativeRuntime(string directory = null) : this(directory, null) { }
    public NativeRuntime(string directory, ICodexService service)
    {
        store = new SettingsStore(directory);
        // An injected service is used as-is. Otherwise a CodexService is built from the saved
        // thread modes and the attachments folder.
        codex = service ?? new CodexService(Settings["remoteThreadModes"] as JObject, Path.Combine(store.DirectoryPath, "attachments"));
        attachments = new AttachmentStore(Path.Combine(store.DirectoryPath, "attachments"));
        // The preview lambda checks PreviewEncoder on each call, so setting the property after
        // construction still takes effect.
        images = new DesktopImageCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Codex", "web", "Codex", "Default", "Cache", "Cache_Data"), bytes => PreviewEncoder != null ? PreviewEncoder(bytes) : CreatePreview(bytes));
        codex.SetDesktopContext(store.DesktopContext);
        // Notifications and thread-mode persistence are wired only for the concrete CodexService.
        if (codex is CodexService native)
        {
            native.Notification += QueueNotification;
            native.ThreadModeChanged += (id, mode) =>
            {
                // Creates the map if the setting is missing or not an object, then saves at once.
                if (!(Settings["remoteThreadModes"] is JObject)) { Settings["remoteThreadModes"] = new JObject(); }
                Settings["remoteThreadModes"][id] = mode; store.Save();
            };
        }
        // Each state change republishes the state and a fresh environment report, and signals the
        // relay for the state's thread.
        codex.StateChanged += state =>
        {
            Message?.Invoke("codex-state", state);
            Message?.Invoke("hud-environment", EnvironmentReport());
            string thread = (string)state["threadId"];
            if (relay != null && !string.IsNullOrEmpty(thread)) { SignalAsync(thread); }
        };
        codex.QueueChanged += id => { if (relay != null) { SignalAsync(id); } };
        mobile.Changed += id => { if (relay != null) { SignalAsync(id); } };
    }
    /// <summary>
    /// Returns early when an older HUD process is detected for the default directory. A codex start
    /// failure is recorded as an OFFLINE state instead of thrown.
    /// </summary>
    public async Task StartAsync()
    {
        if (store.IsDefaultDirectory && IsLegacyElectronHudRunning()) { startupFailure = new JObject { ["connected"] = false, ["status"] = "ERROR", ["statusDetail"] = "检测到旧版 Electron HUD 正在运行，请关闭旧 HUD 后再启动原生客户端。" }; Message?.Invoke("codex-state", State); return; }
        // The owner token is generated once and persisted. Later runs reuse it unless a relay
        // owner change rotates it.
        if (string.IsNullOrEmpty((string)Settings["remoteToken"]))
        {
            Settings["remoteToken"] = RandomHex(32);
            store.Save();
        }
        // Remote access is on unless remoteEnabled is explicitly false. The default port is 32145.
        if ((bool?)Settings["remoteEnabled"] != false)
        {
            http = new NativeHttpServer(HandleHttpAsync);
            http.Start((int?)Settings["remotePort"] ?? 32145);
            // Lists one URL per non-loopback IPv4 address on interfaces that are up.
            var urls = new JArray(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a.Address)).Select(a => "http://" + a.Address + ":" + http.Port));
            remote = new JObject { ["enabled"] = true, ["port"] = http.Port, ["token"] = Settings["remoteToken"], ["urls"] = urls };
            Message?.Invoke("hud-remote-info", remote);
            var mobileConfig = new JObject { ["url"] = "http://127.0.0.1:" + http.Port, ["token"] = mobileToken };
            // The default directory uses the shared mobile config location. Other directories get
            // their own file.
            if (store.IsDefaultDirectory) { SettingsStore.WriteMobileConfig(mobileConfig); }
            else { File.WriteAllText(Path.Combine(store.DirectoryPath, "mobile-confirm.json"), mobileConfig.ToString(), new UTF8Encoding(false)); }
            // The relay starts before the codex service. A codex start failure leaves the HTTP
            // server and relay running.
            await StartRelayAsync().ConfigureAwait(false);
        }
        try
        {
            startupFailure = null;
            await codex.StartAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            startupFailure = new JObject { ["connected"] = false, ["status"] = "OFFLINE", ["error"] = error.Message };
            Message?.Invoke("codex-state", startupFailure);
        }
    }
    /// <summary>
    /// Disposes any existing relay first. Disabled relay or no HTTP server reports "stopped".
    /// </summary>
    private async Task StartRelayAsync()
    {
        if (relay != null) { relay.Dispose(); relay = null; }
        if ((bool?)Settings["relayEnabled"] == false || http == null) { relayInfo = new JObject { ["enabled"] = false, ["status"] = "stopped" }; Message?.Invoke("hud-relay-info", relayInfo); return; }
        var credentials = store.Credentials;
        // Device credentials are created once and persisted.
        if (credentials == null || !credentials.HasValues) { credentials = new JObject { ["deviceId"] = RandomHex(16), ["deviceToken"] = RandomHex(32), ["phoneToken"] = RandomHex(32) }; store.SaveCredentials(credentials); }
        var config = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "server.json")));
        string url = (string)config["serverUrl"];
        // The pair code is deviceId and phoneToken joined by a dot.
        relayInfo = new JObject { ["enabled"] = true, ["url"] = url, ["status"] = "connecting", ["pairCode"] = (string)credentials["deviceId"] + "." + (string)credentials["phoneToken"] };
        relay = new RelayService(credentials, url, http.Port, (string)Settings["remoteToken"], relaySecret);
        // Captured so handlers attached to a replaced relay ignore its late events.
        var currentRelay = relay;
        // Going online starts a notification drain for anything queued while offline.
        relay.StatusChanged += row => { if (relay != currentRelay) { return; } relayInfo.Merge(row); Message?.Invoke("hud-relay-info", relayInfo); if ((string)row["status"] == "online") { FlushNotificationsAsync(); } };
        relay.OwnerChanged += owner => {
            if (relay != currentRelay) { return; }
            relayInfo["ownerUserId"] = owner;
            if (!string.IsNullOrEmpty(owner))
            {
                relayInfo["pairCode"] = null; relayInfo["claimCode"] = null;
                // ownedKey is the SHA-256 hex of "url:deviceId:owner". When it differs from the
                // saved value, the owner token is rotated and pushed to the relay and listeners,
                // so a token issued before the change stops working.
                string ownedKey; using (var digest = SHA256.Create()) { ownedKey = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(url + ":" + (string)credentials["deviceId"] + ":" + owner))).Replace("-", "").ToLowerInvariant(); }
                if ((string)Settings["relayOwnedKey"] != ownedKey)
                {
                    Settings["relayOwnedKey"] = ownedKey; Settings["remoteToken"] = RandomHex(32); store.Save(); remote["token"] = Settings["remoteToken"]; relay.SetLocalToken((string)Settings["remoteToken"]); Message?.Invoke("hud-remote-info", remote);
                }
            }
            Message?.Invoke("hud-relay-info", relayInfo);
        };
        await relay.StartAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// Builds the thread's signal state. A pending mobile action yields NEED ACTION with its
    /// requestId. Otherwise the current codex thread gets NotificationState, and any other thread
    /// gets an empty object. The state is appended only if it differs from the thread's last queued
    /// state.
    /// </summary>
    private async Task SignalAsync(string id)
    {
        var pendingAction = mobile.ForThread(id);
        var state = pendingAction == null ? ((string)State["threadId"] == id ? NotificationState(State) : new JObject()) : new JObject { ["status"] = "NEED ACTION", ["requestId"] = pendingAction["requestId"] };
        lock (signalsLock)
        {
            var previous = signals.LastOrDefault(row => row.Key == id);
            if (previous.Value == null || !JToken.DeepEquals(previous.Value, state))
            {
                signals.Add(new KeyValuePair<string, JObject>(id, state));
                if (signals.Count > 256) { CompactSignals(); }
            }
        }
        await FlushSignalsAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// Keeps the head entry, which may be in flight, and for each thread its last entry, its last
    /// terminal entry and the nearest active entry before that. If more than 256 remain, index 1 is
    /// removed so the head is preserved.
    /// </summary>
    private void CompactSignals()
    {
        var retained = new HashSet<JObject>();
        retained.Add(signals[0].Value);
        foreach (var group in signals.GroupBy(row => row.Key))
        {
            var rows = group.ToArray();
            retained.Add(rows.Last().Value);
            int lastTerminal = Array.FindLastIndex(rows, row => new[] { "DONE", "ERROR", "STOPPED" }.Contains((string)row.Value["status"]));
            if (lastTerminal >= 0)
            {
                retained.Add(rows[lastTerminal].Value);
                for (int i = lastTerminal - 1; i >= 0; i--) { if (new[] { "WORKING", "RESPONDING", "THINKING", "RUNNING", "EDITING", "NEED ACTION" }.Contains((string)rows[i].Value["status"])) { retained.Add(rows[i].Value); break; } }
            }
        }
        signals.RemoveAll(row => !retained.Contains(row.Value));
        if (signals.Count > 256) { signals.RemoveAt(1); }
    }
    /// <summary>
    /// Sends the head entry and removes it only if it is still the same object afterwards, since
    /// compaction may have changed the list meanwhile. Failures wait three seconds and retry. The
    /// finally block restarts the drain when entries remain.
    /// </summary>
    private async Task FlushSignalsAsync()
    {
        if (!await signalGate.WaitAsync(0).ConfigureAwait(false)) { return; }
        try
        {
        while (!disposed)
        {
            KeyValuePair<string, JObject> signal; lock (signalsLock) { if (signals.Count == 0) { break; } signal = signals[0]; }
            try
            {
                await relay.SignalAsync(signal.Key, signal.Value).ConfigureAwait(false);
                lock (signalsLock) { if (signals.Count > 0 && signals[0].Value == signal.Value) { signals.RemoveAt(0); } }
            }
            catch { await Task.Delay(3000).ConfigureAwait(false); }
        }
        }
        finally { signalGate.Release(); lock (signalsLock) { if (!disposed && signals.Count > 0) { FlushSignalsAsync(); } } }
    }
    /// <summary>
    /// Maps codex status to a relay status. READY, IDLE and DONE are resolved by outcome:
    /// "canceled" gives STOPPED, "failed" gives ERROR, "complete" gives DONE, and anything else
    /// gives an empty object. Busy statuses such as THINKING collapse to WORKING. Terminal statuses
    /// without an active turn use notificationTurnId.
    /// </summary>
    private static JObject NotificationState(JObject state)
    {
        string raw = (string)state["status"];
        string outcome = (string)state["notificationOutcome"];
        if (new[] { "READY", "IDLE", "DONE" }.Contains(raw))
        {
            if (new[] { "interrupted", "cancelled", "canceled", "declined" }.Contains(outcome)) { raw = "STOPPED"; }
            else if (new[] { "failed", "error" }.Contains(outcome)) { raw = "ERROR"; }
            else if (new[] { "completed", "complete" }.Contains(outcome)) { raw = "DONE"; }
            else { return new JObject(); }
        }
        if (!new[] { "WORKING", "RESPONDING", "THINKING", "RUNNING", "EDITING", "COMMAND", "TOOL", "PLANNING", "NEED ACTION", "DONE", "ERROR", "STOPPED", "READY", "IDLE" }.Contains(raw)) { return new JObject(); }
        if (new[] { "RESPONDING", "THINKING", "RUNNING", "EDITING", "COMMAND", "TOOL", "PLANNING" }.Contains(raw)) { raw = "WORKING"; }
        var turn = state["activeTurnId"];
        if ((turn == null || turn.Type == JTokenType.Null) && new[] { "DONE", "ERROR", "STOPPED" }.Contains(raw)) { turn = state["notificationTurnId"]; }
        return new JObject { ["status"] = raw, ["turnId"] = turn, ["requestId"] = state["needAction"]?["requestId"] ?? state["needAction"]?["id"] };
    }
    /// <summary>
    /// Accepts only a pipe path of at most 2048 characters with no NUL and a named-pipe or absolute
    /// slash prefix, plus a threadId of letters, digits and hyphens. Anything else is ignored
    /// without error.
    /// </summary>
    public void SetDesktopContext(JObject context)
    {
        if (context == null) { return; }
        string pipe = (string)(context["pipePath"] ?? context["appToolsPipePath"]); string thread = (string)context["threadId"];
        if (string.IsNullOrEmpty(pipe) || pipe.Length > 2048 || pipe.Contains("\0") || !(pipe.StartsWith("\\\\.\\pipe\\") || pipe.StartsWith("/")) || !Regex.IsMatch(thread ?? "", "^[a-zA-Z0-9-]{1,200}$")) { return; }
        store.SaveDesktopContext(new JObject { ["pipePath"] = pipe, ["threadId"] = thread });
        codex.SetDesktopContext(store.DesktopContext);
    }
    /// <summary>
    /// Host-side commands. Unknown names give 400.
    /// </summary>
    public async Task<JToken> CallAsync(string method, JToken arguments)
    {
        switch (method)
        {
            case "getState": return State;
            case "getSettings": return Settings;
            // Persists whatever the host has already changed in the live Settings object.
            case "saveSettings": store.Save(); return Settings;
            case "getEnvironment": return EnvironmentReport();
            case "checkEnvironment": await codex.CallAsync("refresh", null).ConfigureAwait(false); return EnvironmentReport();
            case "refresh": return await codex.CallAsync("refresh", null).ConfigureAwait(false);
            case "getRemoteInfo": return remote;
            case "getRelayInfo": return relayInfo;
            case "copyRemoteToken": return Settings["remoteToken"];
            case "copyRelayPairCode": if (relayInfo["pairCode"] == null || relayInfo["pairCode"].Type != JTokenType.String) { throw new HudException("配对码尚未生成", 400); } return relayInfo["pairCode"];
            // Stores the claim code and expiry from the relay in relayInfo and republishes it.
            case "claimRelayCode": { if (relay == null) { throw new HudException("中转服务未连接", 503); } var code=await relay.RequestAsync("claim_code",new JObject()).ConfigureAwait(false); relayInfo["claimCode"]=code["code"]; relayInfo["claimExpiresAt"]=code["expiresAt"]; Message?.Invoke("hud-relay-info",relayInfo); return code; }
            // Refused once claimExpiresAt is at or before now. A missing expiry makes the
            // comparison false, so the stored code is returned.
            case "copyClaimCode": if ((long?)relayInfo["claimExpiresAt"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { throw new HudException("认领码已过期，请重新生成", 400); } return relayInfo["claimCode"];
            // enabled defaults to true. The relay is restarted so the change applies at once.
            case "configureRelay": { var values = arguments as JObject ?? new JObject(); Settings["relayEnabled"] = (bool?)values["enabled"] ?? true; store.Save(); await StartRelayAsync().ConfigureAwait(false); return relayInfo; }
            // A new phoneToken changes the pair code. Restarting the relay publishes it.
            case "resetRelayPairCode": { var values = store.Credentials; values["phoneToken"] = RandomHex(32); store.SaveCredentials(values); await StartRelayAsync().ConfigureAwait(false); return relayInfo; }
            case "openRelayUrl": return relayInfo["url"];
            case "openSetupGuide": return "https://developers.openai.com/codex/app/";
            case "copyRepair":
                if ((string)arguments == "login") { return "codex login"; }
                string hud = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // Single quotes in the executable path are doubled, as PowerShell single-quoted
                // strings require.
                return "powershell -NoProfile -Command \"Start-Process -FilePath '" + hud.Replace("'", "''") + "' -WindowStyle Hidden\"";
            default: throw new HudException("不支持的 HUD 操作：" + method, 400);
        }
    }
    /// <summary>
    /// needsRepair is true when any check is error or warning. blocking is true only for errors.
    /// </summary>
    private JObject EnvironmentReport()
    {
        var checks = new JArray();
        AddCheck(checks, "Codex 运行环境", !string.IsNullOrEmpty((string)State["codexPath"]), false, "打开 Codex 桌面应用或安装 Codex CLI，然后重新检查。");
        AddCheck(checks, "Codex 本机连接", (bool?)State["connected"] == true, false, "保持 Codex 可用，然后重新检查。");
        string account=(string)State["accountStatus"];
        // The account check is pending while the status is neither authenticated nor
        // unauthenticated. It offers the "login" action only when explicitly unauthenticated.
        AddCheck(checks,"账号状态",account=="authenticated",true,account=="unauthenticated"?"Codex 已明确返回未登录，请完成登录。":"账号状态暂未确认，请稍后重新检查。",account!="authenticated"&&account!="unauthenticated",account=="unauthenticated"?"login":null);
        AddCheck(checks, "桌面聊天工具", (bool?)State["appToolsInstalled"] == true, true, "打开或更新 Codex，确认 codex-app-tools 已启用。");
        AddCheck(checks, "桌面聊天授权", !string.IsNullOrEmpty((string)(store.DesktopContext?["pipePath"] ?? store.DesktopContext?["appToolsPipePath"])), true, "在 Codex 会话里让助手运行连接 HUD 命令。", false, "connect");
        AddCheck(checks, "桌面聊天连接", (bool?)State["desktopConnected"] == true, true, "保持桌面应用运行并重新检查。");
        // Passes when the web service is running or remote access was deliberately turned off.
        AddCheck(checks, "手机网页服务", (bool?)remote["enabled"] == true || (bool?)Settings["remoteEnabled"] == false, false, "检查监听端口，然后重启 HUD。");
        return new JObject { ["checks"] = checks, ["needsRepair"] = checks.Any(x => (string)x["level"] == "error" || (string)x["level"] == "warning"), ["blocking"] = checks.Any(x => (string)x["level"] == "error") };
    }
    /// <summary>
    /// The level is chosen in the order ok, pending, warning, error, so a pending check is never
    /// reported as a failure.
    /// </summary>
    private static void AddCheck(JArray rows, string name, bool ok, bool warning, string help, bool pending = false, string action = null)
    {
        rows.Add(new JObject { ["name"] = name, ["ok"] = ok, ["pending"] = pending, ["level"] = ok ? "ok" : pending ? "pending" : warning ? "warning" : "error", ["help"] = help, ["action"] = action });
    }
    /// <summary>
    /// Returns twice as many hex characters as bytes requested. RandomHex(32) gives 64 characters.
    /// </summary>
    internal static string RandomHex(int length)
    {
        byte[] bytes = new byte[length];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Reports true for a windowed electron process at the expected or a matching client path, or a
    /// windowed "Codex HUD" process. Errors reading any process are skipped.
    /// </summary>
    private static bool IsLegacyElectronHudRunning()
    {
        try
        {
            string expected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "client", "node_modules", "electron", "dist", "electron.exe"));
            foreach (Process process in Process.GetProcessesByName("electron"))
            {
                try
                {
                    if (process.MainWindowHandle == IntPtr.Zero) { continue; }
                    string path = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) { continue; }
                    if (string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase) || path.EndsWith("\\client\\node_modules\\electron\\dist\\electron.exe", StringComparison.OrdinalIgnoreCase)) { return true; }
                }
                catch { }
                finally { process.Dispose(); }
            }
        }
        catch { }
        foreach (Process process in Process.GetProcessesByName("Codex HUD"))
        {
            try { if (process.MainWindowHandle != IntPtr.Zero) { return true; } }
            catch { }
            finally { process.Dispose(); }
        }
        return false;
    }
    /// <summary>
    /// Tries longest sides of 1024, 768 and 512 at JPEG quality 82 and returns the first result of
    /// at most 512 KiB. The scale is capped at 1, so small images are never enlarged. Example:
    /// 4000×3000 at 1024 gives scale 0.256 and 1024×768. If even 512 is too big, 413 is thrown.
    /// </summary>
    private static byte[] CreatePreview(byte[] bytes)
    {
        using (var input = new MemoryStream(bytes))
        using (var image = Image.FromStream(input))
        {
            foreach (int max in new[] { 1024, 768, 512 })
            {
                double scale = Math.Min(1, max / (double)Math.Max(image.Width, image.Height));
                using (var preview = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (var graphics = Graphics.FromImage(preview))
                using (var output = new MemoryStream())
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, 0, 0, preview.Width, preview.Height);
                    var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                    using (var parameters = new System.Drawing.Imaging.EncoderParameters(1))
                    {
                        parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
                        preview.Save(output, codec, parameters);
                    }
                    if (output.Length <= 512 * 1024) { return output.ToArray(); }
                }
            }
            throw new HudException("图片压缩后仍超过预览限制", 413);
        }
    }
    /// <summary>
    /// Sets disposed first so running flush loops stop and their finally blocks do not start new
    /// drains, then disposes relay, server, mobile confirm and codex.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        relay?.Dispose();
        http?.Dispose();
        mobile.Dispose();
        codex.Dispose();
    }
}
}
