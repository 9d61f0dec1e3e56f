using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    public sealed class RelayService : IDisposable
    {
        /// <summary>
        /// Realtime message types that wake the poll loop; a "request-ready" event wakes it only
        /// when its deviceId is empty or names this device.
        /// </summary>
        private static readonly HashSet<string> RealtimeEvents = new HashSet<string>(StringComparer.Ordinal) { "request-ready", "response-ready", "thread-updated", "device-updated", "session-revoked" };
        /// <summary>
        /// A response's status code and its parsed body; an empty body becomes an empty object and
        /// non-JSON text is wrapped as {"text": ...}.
        /// </summary>
        private sealed class HttpResult { public int Status; public JToken Body; }
        /// <summary>
        /// Maps an exact absolute path to its allowed methods; ValidateCommand upper-cases the
        /// method before looking it up, and lookups are ordinal, so path case must match exactly.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> AllowedCommands = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["/api/desktop-refresh"] = Set("POST"), ["/api/file"] = Set("GET"), ["/api/account-projects"] = Set("GET"), ["/api/chat-images"] = Set("GET"),
            ["/api/state"] = Set("GET"), ["/api/threads"] = Set("GET", "POST"), ["/api/thread"] = Set("GET"), ["/api/send"] = Set("POST"),
            ["/api/interrupt"] = Set("POST"), ["/api/options"] = Set("GET"), ["/api/attachments"] = Set("POST"), ["/api/action"] = Set("POST"), ["/api/queue/cancel"] = Set("POST")
        };
        /// <summary>
        /// A 1 MiB cap applied to outgoing JSON bodies, HTTP response bodies, command bodies and
        /// each realtime message.
        /// </summary>
        private const int MaximumBodyBytes = 1024 * 1024;
        /// <summary>
        /// The poll wait used while realtime is down, and also the starting and reset value of the
        /// relay backoff.
        /// </summary>
        private const int PollDelayMilliseconds = 3000;
        private readonly Uri relayUri;
        private readonly string deviceId;
        private readonly string deviceToken;
        private readonly string phoneToken;
        private readonly int localPort;
        private readonly string relaySecret;
        private readonly HttpClient relayHttp;
        private readonly HttpClient localHttp;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Max count 1, so any number of wakes before the next wait collapse into a single early
        /// return.
        /// </summary>
        private readonly SemaphoreSlim pollWake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Guards started/disposed, currentSocket and catalogPending, which the relay loop, the
        /// realtime loop and callers all touch.
        /// </summary>
        private readonly object gate = new object();
        private string localToken;
        private string ownerUserId;
        private bool started;
        private bool disposed;
        /// <summary>
        /// Written by the realtime loop and Dispose, read by the relay loop to choose how long to
        /// wait between polls.
        /// </summary>
        private volatile bool realtimeReady;
        private Task relayLoop;
        private Task realtimeLoop;
        private ClientWebSocket currentSocket;
        /// <summary>
        /// The one command result still awaiting delivery; while it is non-null the relay loop
        /// delivers it instead of polling for new work.
        /// </summary>
        private JObject pendingResult;
        /// <summary>
        /// Doubles after each failure and is capped at 15 s, e.g. 3000 → 6000 → 12000 → 15000, then
        /// resets to 3000 after a success.
        /// </summary>
        private int backoffMilliseconds = PollDelayMilliseconds;
        /// <summary>
        /// Unix milliseconds at which the last catalog sync started; the poll loop starts another
        /// once 60000 ms have passed.
        /// </summary>
        private long catalogAt;
        /// <summary>
        /// The sync currently in flight, shared so overlapping callers await the same task instead
        /// of starting a second one.
        /// </summary>
        private Task catalogPending;

        /// <summary>
        /// Raised with {status, error}; the statuses used are connecting, online, offline and
        /// stopped, and handler exceptions are swallowed.
        /// </summary>
        public event Action<JObject> StatusChanged;
        /// <summary>
        /// Raised with the normalized owner id, or null when the device is unbound.
        /// </summary>
        public event Action<string> OwnerChanged;

        /// <summary>
        /// Device ids must be 32 hex characters and both tokens 64; all three are stored
        /// lower-cased, and any bad value throws HudException 400. A null relaySecret becomes "",
        /// which registers with accountProtocol 0 and makes every permission-bearing command fail
        /// with 403.
        /// </summary>
        public RelayService(JObject credentials, string url, int localPort, string localToken, string relaySecret)
        {
            if (credentials == null) throw new HudException("设备凭据无效", 400);
            deviceId = ValidateHex(credentials["deviceId"], 32, "deviceId");
            deviceToken = ValidateHex(credentials["deviceToken"], 64, "deviceToken");
            phoneToken = ValidateHex(credentials["phoneToken"], 64, "phoneToken");
            relayUri = ValidateRelayUrl(url);
            if (localPort < 1 || localPort > 65535) throw new HudException("localPort 无效", 400);
            this.localPort = localPort;
            SetLocalToken(localToken);
            this.relaySecret = relaySecret ?? "";
            relayHttp = CreateHttpClient(false);
            localHttp = CreateHttpClient(true);
        }

        /// <summary>
        /// Idempotent: a second call returns at once without starting another loop, and a call
        /// after Dispose throws. The returned task is already complete; the work runs on the
        /// background relay loop.
        /// </summary>
        public Task StartAsync()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(RelayService));
                if (started) return Task.CompletedTask;
                started = true;
                PublishStatus("connecting");
                relayLoop = Task.Run(() => RunRelayAsync(lifetime.Token));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rejects empty tokens, tokens over 4096 characters and tokens containing CR, LF or NUL,
        /// since the value is sent as an HTTP header. Later LocalRequestAsync calls read the new
        /// value.
        /// </summary>
        public void SetLocalToken(string token)
        {
            if (string.IsNullOrEmpty(token) || token.Length > 4096 || token.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new HudException("localToken 无效", 400);
            localToken = token;
        }

        /// <summary>
        /// The action must be a lowercase letter followed by up to 100 of [a-z0-9_-]; "poll" is
        /// sent as GET and every other action as POST. A non-2xx reply surfaces as HudException
        /// carrying the relay's status.
        /// </summary>
        public Task<JToken> RequestAsync(string action, JObject body = null)
        {
            if (disposed) throw new ObjectDisposedException(nameof(RelayService));
            if (!Regex.IsMatch(action ?? "", "^[a-z][a-z0-9_-]{0,100}$")) throw new HudException("中转操作无效", 400);
            return RequestRelayAsync(action, action == "poll" ? HttpMethod.Get : HttpMethod.Post, body, lifetime.Token);
        }

        /// <summary>
        /// Quietly does nothing before StartAsync, after Dispose, or when threadId fails
        /// Identifier, which allows letters, digits and hyphens but not underscores.
        /// </summary>
        public Task SignalAsync(string threadId, JObject notificationState)
        {
            if (!started || disposed || !Identifier(threadId)) return Task.CompletedTask;
            return RequestAsync("realtime-signal", new JObject { ["threadId"] = threadId, ["notificationState"] = NormalizeNotificationState(notificationState) });
        }

        /// <summary>
        /// A batch outside 1..20 events is skipped without error, but a single invalid event throws
        /// and nothing in the batch is sent.
        /// </summary>
        public async Task SignalNotificationsAsync(JArray events)
        {
            if (!started || disposed || events == null || events.Count < 1 || events.Count > 20) return;
            var normalized = new JArray();
            foreach (var token in events)
            {
                var value = NormalizeNotificationEvent(token as JObject);
                if (value == null) throw new HudException("通知事件无效", 400);
                normalized.Add(value);
            }
            await RequestAsync("notification-event", new JObject { ["events"] = normalized }).ConfigureAwait(false);
        }

        /// <summary>
        /// The outer loop re-registers after any failure; the inner loop alternates between
        /// delivering results and polling until the token is cancelled.
        /// </summary>
        private async Task RunRelayAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // accountProtocol is 1 only when a relay secret is configured; the machine
                    // name is sent as the device label.
                    var account = await RequestRelayAsync("register", HttpMethod.Post, new JObject
                    {
                        ["deviceId"] = deviceId, ["deviceToken"] = deviceToken, ["phoneToken"] = phoneToken,
                        ["accountProtocol"] = string.IsNullOrEmpty(relaySecret) ? 0 : 1, ["label"] = Environment.MachineName
                    }, token).ConfigureAwait(false);
                    // force raises OwnerChanged even when the value is unchanged, so every
                    // registration reports the current owner, including null for an unbound
                    // device.
                    SetOwner(account?["ownerUserId"], true);
                    // Only bound devices sync their catalog; TrySyncCatalogAsync swallows sync
                    // failures, so registration still succeeds when a sync fails.
                    if (ownerUserId != null) await TrySyncCatalogAsync(token).ConfigureAwait(false);
                    PublishStatus("online");
                    // The realtime loop starts once, after the first successful registration, and
                    // keeps running through later re-registrations under the same token.
                    if (realtimeLoop == null) realtimeLoop = Task.Run(() => RunRealtimeAsync(token));
                    backoffMilliseconds = PollDelayMilliseconds;
                    while (!token.IsCancellationRequested)
                    {
                        // A result left from an earlier pass is delivered first, so no new command
                        // is taken while one is still unreported.
                        if (pendingResult != null)
                        {
                            await DeliverResultAsync(token).ConfigureAwait(false);
                            continue;
                        }
                        var result = await RequestRelayAsync("poll", HttpMethod.Get, null, token).ConfigureAwait(false);
                        // Only a present, non-null owner updates the binding here; a poll that
                        // omits the owner never clears it, which only registration can do.
                        if (result?["ownerUserId"] != null && result["ownerUserId"].Type != JTokenType.Null) SetOwner(result["ownerUserId"]);
                        if (ownerUserId != null && NowMilliseconds() - catalogAt >= 60000) await TrySyncCatalogAsync(token).ConfigureAwait(false);
                        var incoming = result?["command"];
                        if (incoming == null || incoming.Type == JTokenType.Null)
                        {
                            // Waits 15 s with realtime connected and 3 s without; WakePoll ends
                            // the wait early, and a timeout and a wake both lead to the next poll.
                            await pollWake.WaitAsync(realtimeReady ? 15000 : PollDelayMilliseconds, token).ConfigureAwait(false);
                            continue;
                        }
                        // The result is held in the field so the check at the top of the loop
                        // keeps retrying it until DeliverResultAsync clears it.
                        pendingResult = await ExecuteCommandAsync(incoming, token).ConfigureAwait(false);
                        await DeliverResultAsync(token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception error)
                {
                    // Cancellation during shutdown ends the loop quietly; any other failure is
                    // reported, backed off, and then followed by a fresh registration.
                    if (token.IsCancellationRequested) break;
                    PublishStatus("offline", error);
                    try { await Task.Delay(backoffMilliseconds, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    backoffMilliseconds = Math.Min(15000, backoffMilliseconds * 2);
                }
            }
        }

        /// <summary>
        /// Retries the pending result until the relay accepts it. A 4xx other than 408 or 429 is
        /// treated as final and drops the result; any other failure reports offline, waits out the
        /// backoff, and retries the same result.
        /// </summary>
        private async Task DeliverResultAsync(CancellationToken token)
        {
            while (pendingResult != null && !token.IsCancellationRequested)
            {
                try { await RequestRelayAsync("result", HttpMethod.Post, pendingResult, token).ConfigureAwait(false); pendingResult = null; backoffMilliseconds = PollDelayMilliseconds; PublishStatus("online"); await Task.Yield(); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (HudException error) when (error.StatusCode >= 400 && error.StatusCode < 500 && error.StatusCode != 408 && error.StatusCode != 429) { pendingResult = null; PublishStatus("online"); break; }
                catch (Exception error) { if (token.IsCancellationRequested) return; PublishStatus("offline", error); await Task.Delay(backoffMilliseconds, token).ConfigureAwait(false); backoffMilliseconds = Math.Min(15000, backoffMilliseconds * 2); }
            }
        }

        /// <summary>
        /// Turns every failure into a {id, status, body} result; only lifetime cancellation
        /// escapes. A missing id or one longer than 200 characters gives a 400 result without
        /// running anything.
        /// </summary>
        private async Task<JObject> ExecuteCommandAsync(JToken value, CancellationToken token)
        {
            var command = value as JObject;
            var id = StringToken(command?["id"]);
            if (string.IsNullOrEmpty(id) || id.Length > 200) return Result(id ?? "", 400, new JObject { ["error"] = "命令 id 无效" });
            try
            {
                var parsed = ValidateCommand(command);
                // Authorization is required when "permission" is present, not null, and not false;
                // any non-boolean value, such as {} or "x", counts as required.
                bool authorizationRequired = command["permission"] != null && command["permission"].Type != JTokenType.Null && (command["permission"].Type != JTokenType.Boolean || command["permission"].Value<bool>());
                // A bound device must get a permission requirement with every command; only an
                // unbound device may run commands with the plain local token.
                if (ownerUserId != null && !authorizationRequired) throw new HudException("已绑定设备未返回有效权限", 403);
                JObject permission = null;
                if (authorizationRequired)
                {
                    // Each command id is authorized separately; the returned permission is reduced
                    // to known fields before it is forwarded.
                    var authorization = await RequestRelayAsync("authorize", HttpMethod.Post, new JObject { ["id"] = id }, token).ConfigureAwait(false);
                    permission = NormalizePermission(authorization?["permission"] as JObject);
                    if (permission == null) throw new HudException("中转服务未返回有效权限", 403);
                }
                var response = await LocalRequestAsync(parsed, permission, token).ConfigureAwait(false);
                // The local server's status code passes through unchanged; only /api/state
                // responses are redacted.
                return Result(id, response.Status, RedactState(response.Body, (string)parsed["path"]));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                // A HudException keeps its own status and message. For any other error, a POST
                // maps to 504 with a "result unconfirmed" message because the local side may
                // already have acted, while a GET maps to 502 with the exception's message.
                var status = (error as HudException)?.StatusCode;
                var unknown = status == null && string.Equals(StringToken(command["method"]), "POST", StringComparison.OrdinalIgnoreCase);
                return Result(id, status ?? (unknown ? 504 : 502), new JObject { ["error"] = unknown ? "执行结果未确认，请查看会话历史后再操作" : error.Message });
            }
        }

        /// <summary>
        /// The path has already passed ValidateCommand and includes its query. Shared-permission
        /// commands carry the relay secret and an encoded permission; all others carry the local
        /// token. The call times out after 45 s.
        /// </summary>
        private async Task<HttpResult> LocalRequestAsync(JObject command, JObject permission, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(new HttpMethod((string)command["method"]), "http://127.0.0.1:" + localPort + (string)command["path"]))
            {
                if (permission != null)
                {
                    if (string.IsNullOrEmpty(relaySecret)) throw new HudException("共享权限通道未配置中转密钥", 403);
                    request.Headers.Add("X-Codex-Hud-Relay-Secret", relaySecret);
                    // The permission is serialized as compact JSON, encoded as UTF-8, then as
                    // base64url without padding.
                    request.Headers.Add("X-Codex-Hud-Permission", Base64Url(Encoding.UTF8.GetBytes(permission.ToString(Formatting.None))));
                }
                else
                {
                    request.Headers.Add("X-Codex-Hud-Token", localToken);
                }
                if (request.Method == HttpMethod.Post)
                {
                    // Only POST sends a body; a missing or non-object body is sent as {}.
                    request.Content = JsonContent(command["body"] as JObject ?? new JObject());
                }
                return await SendHttpAsync(localHttp, request, 45000, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The action is the only query parameter, which works because ValidateRelayUrl rejects
        /// relay URLs that already carry a query. The device header is "id.token", and each call
        /// times out after 15 s.
        /// </summary>
        private async Task<JToken> RequestRelayAsync(string action, HttpMethod method, JObject body, CancellationToken token)
        {
            var uri = new UriBuilder(relayUri) { Query = "action=" + Uri.EscapeDataString(action) }.Uri;
            using (var request = new HttpRequestMessage(method, uri))
            {
                request.Headers.Add("X-Hud-Device", deviceId + "." + deviceToken);
                request.Headers.Add("Accept", "application/json");
                if (method == HttpMethod.Post)
                {
                    request.Content = JsonContent(body ?? new JObject());
                }
                var response = await SendHttpAsync(relayHttp, request, 15000, token).ConfigureAwait(false);
                // Non-2xx becomes HudException with the relay's "error" string, or a generic
                // message, plus the relay's status, so callers such as DeliverResultAsync can
                // branch on StatusCode.
                if (response.Status < 200 || response.Status >= 300) throw new HudException(StringToken(response.Body?["error"]) ?? "中转服务返回 " + response.Status, response.Status);
                return response.Body;
            }
        }

        /// <summary>
        /// catalogAt is stamped when a sync starts, not when it succeeds, so a failed sync is
        /// retried only after another 60 s. Errors other than lifetime cancellation are swallowed.
        /// </summary>
        private async Task TrySyncCatalogAsync(CancellationToken token)
        {
            Task pending;
            lock (gate)
            {
                if (catalogPending == null || catalogPending.IsCompleted)
                {
                    catalogAt = NowMilliseconds();
                    catalogPending = SyncCatalogAsync(token);
                }
                pending = catalogPending;
            }
            try { await pending.ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch { }
        }

        /// <summary>
        /// Reads the project list from the local server with the local token, requires a "projects"
        /// array in the reply, and posts a deep copy of it to the relay.
        /// </summary>
        private async Task SyncCatalogAsync(CancellationToken token)
        {
            var response = await LocalRequestAsync(new JObject { ["method"] = "GET", ["path"] = "/api/account-projects" }, null, token).ConfigureAwait(false);
            if (response.Status < 200 || response.Status >= 300 || !(response.Body?["projects"] is JArray projects)) throw new HudException("项目目录同步失败", 502);
            await RequestRelayAsync("catalog", HttpMethod.Post, new JObject { ["projects"] = projects.DeepClone() }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// The reconnect delay starts at 1 s and doubles after each failure up to 15 s (1000 → 2000
        /// → 4000 → 8000 → 15000). A connection that ends without error resets it to 1 s, but the
        /// loop still waits that long before reconnecting.
        /// </summary>
        private async Task RunRealtimeAsync(CancellationToken token)
        {
            int delay = 1000;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var ticket = await RequestRelayAsync("realtime-ticket", HttpMethod.Post, new JObject(), token).ConfigureAwait(false);
                    var endpoint = StringToken(ticket?["url"]);
                    var value = StringToken(ticket?["ticket"]);
                    // When realtime is disabled or the ticket is incomplete, the device falls back
                    // to polling and checks again in 15 s; continue skips the extra delay below.
                    if (!BooleanToken(ticket?["enabled"]) || string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(value))
                    {
                        realtimeReady = false;
                        WakePoll();
                        await Task.Delay(15000, token).ConfigureAwait(false);
                        continue;
                    }
                    await ConnectRealtimeAsync(ValidateRealtimeUrl(endpoint), value, token).ConfigureAwait(false);
                    delay = 1000;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch { delay = Math.Min(15000, delay * 2); }
                finally { realtimeReady = false; WakePoll(); }
                try { await Task.Delay(delay, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Connects within 8 s, sends the ticket in an authenticate message, and allows 8 s for
        /// "ready". After ready, each receive may take up to 90 s while a heartbeat sends pings.
        /// Returns when the socket closes and throws if it never authenticated.
        /// </summary>
        private async Task ConnectRealtimeAsync(Uri endpoint, string ticket, CancellationToken token)
        {
            using (var socket = new ClientWebSocket())
            using (var connectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var sendLock = new SemaphoreSlim(1, 1))
            {
                // Published so Dispose can abort a socket that is blocked in a receive.
                lock (gate) currentSocket = socket;
                Task heartbeat = null;
                bool authenticated = false;
                try
                {
                    using (var connectionTimeout = CancellationTokenSource.CreateLinkedTokenSource(connectionCancellation.Token))
                    {
                        connectionTimeout.CancelAfter(8000);
                        await socket.ConnectAsync(endpoint, connectionTimeout.Token).ConfigureAwait(false);
                    }
                    // Sends go through sendLock because the heartbeat sends from another task, and
                    // ClientWebSocket allows only one send at a time.
                    await SendSocketAsync(socket, sendLock, new JObject { ["type"] = "authenticate", ["ticket"] = ticket }, connectionCancellation.Token).ConfigureAwait(false);
                    while (socket.State == WebSocketState.Open && !connectionCancellation.IsCancellationRequested)
                    {
                        string message;
                        using (var receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(connectionCancellation.Token))
                        {
                            // Each receive gets its own timer, so any message, including a pong,
                            // restarts the 90 s limit; a timeout throws and the realtime loop
                            // backs off.
                            receiveTimeout.CancelAfter(authenticated ? 90000 : 8000);
                            message = await ReceiveSocketAsync(socket, receiveTimeout.Token).ConfigureAwait(false);
                        }
                        // A close frame ends the loop normally.
                        if (message == null) break;
                        JObject payload;
                        // Messages that are not valid JSON are skipped without dropping the
                        // connection.
                        try { payload = JObject.Parse(message); } catch (JsonException) { continue; }
                        var type = StringToken(payload["type"]);
                        if (type == "ready")
                        {
                            // Only the first ready counts. heartbeatMs is clamped to 5000–60000,
                            // e.g. 2000 → 5000, and defaults to 15000 when missing or not numeric.
                            if (!authenticated)
                            {
                                authenticated = true;
                                realtimeReady = true;
                                PublishStatus("online");
                                WakePoll();
                                int interval = NumericInteger(payload["heartbeatMs"], 15000);
                                interval = Math.Max(5000, Math.Min(60000, interval));
                                heartbeat = HeartbeatAsync(socket, sendLock, interval, connectionCancellation);
                            }
                            continue;
                        }
                        // Anything before ready, and every pong, is ignored.
                        if (!authenticated || type == "pong")
                        {
                            continue;
                        }
                        if (RealtimeEvents.Contains(type ?? ""))
                        {
                            var source = StringToken(payload["deviceId"]);
                            // A request-ready event aimed at another device does not wake this
                            // device's poll.
                            if (type != "request-ready" || string.IsNullOrEmpty(source) || source == deviceId)
                                WakePoll();
                        }
                    }
                    // A connection that closes before ready counts as a failure, so the realtime
                    // loop backs off.
                    if (!authenticated && !token.IsCancellationRequested) throw new IOException("实时连接认证失败");
                }
                finally
                {
                    // Cancelling stops the heartbeat and Abort unblocks any pending I/O; the
                    // heartbeat is awaited so it cannot touch the socket or sendLock after they
                    // are disposed. currentSocket is cleared only if it still points at this
                    // socket.
                    connectionCancellation.Cancel();
                    socket.Abort();
                    if (heartbeat != null) try { await heartbeat.ConfigureAwait(false); } catch { }
                    lock (gate) if (ReferenceEquals(currentSocket, socket)) currentSocket = null;
                }
            }
        }

        /// <summary>
        /// Any failure, including cancellation, cancels the whole connection and aborts the socket,
        /// which ends the receive loop in ConnectRealtimeAsync.
        /// </summary>
        private static async Task HeartbeatAsync(ClientWebSocket socket, SemaphoreSlim sendLock, int interval, CancellationTokenSource connection)
        {
            try
            {
                while (!connection.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    await Task.Delay(interval, connection.Token).ConfigureAwait(false);
                    await SendSocketAsync(socket, sendLock, new JObject { ["type"] = "ping" }, connection.Token).ConfigureAwait(false);
                }
            }
            catch { connection.Cancel(); socket.Abort(); }
        }

        /// <summary>
        /// The message is serialized before taking the lock, so the lock is held only for the send
        /// itself.
        /// </summary>
        private static async Task SendSocketAsync(ClientWebSocket socket, SemaphoreSlim sendLock, JObject message, CancellationToken token)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await sendLock.WaitAsync(token).ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false); }
            finally { sendLock.Release(); }
        }

        /// <summary>
        /// Joins fragments until EndOfMessage. Returns null on a close frame and throws IOException
        /// for binary frames or once the total would exceed 1 MiB.
        /// </summary>
        private static async Task<string> ReceiveSocketAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            using (var content = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    if (result.MessageType != WebSocketMessageType.Text || content.Length + result.Count > MaximumBodyBytes) throw new IOException("实时消息格式无效或内容过大");
                    content.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(content.ToArray());
            }
        }

        /// <summary>
        /// Accepts string or numeric tokens, so 42 becomes "42"; any other type, or an empty
        /// string, means no owner. Without force, the event fires only when the value changes.
        /// </summary>
        private void SetOwner(JToken value, bool force = false)
        {
            var normalized = value != null && (value.Type == JTokenType.String || value.Type == JTokenType.Integer || value.Type == JTokenType.Float) ? value.ToString() : null;
            if (string.IsNullOrEmpty(normalized)) normalized = null;
            if (!force && normalized == ownerUserId) return;
            ownerUserId = normalized;
            try { OwnerChanged?.Invoke(normalized); } catch { }
        }

        /// <summary>
        /// Handler exceptions are swallowed so a failing subscriber cannot stop either loop.
        /// </summary>
        private void PublishStatus(string status, Exception error = null)
        {
            try { StatusChanged?.Invoke(new JObject { ["status"] = status, ["error"] = error == null ? null : error.Message }); } catch { }
        }

        /// <summary>
        /// Releases only when the count is 0. The catches cover a release racing another release,
        /// and wakes that arrive after Dispose has freed the semaphore.
        /// </summary>
        private void WakePoll()
        {
            try { if (pollWake.CurrentCount == 0) pollWake.Release(); }
            catch (SemaphoreFullException) { } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Redirects and cookies are off, and only relay traffic may use a proxy. The client
        /// Timeout is infinite because each call sets its own CancelAfter.
        /// </summary>
        private static HttpClient CreateHttpClient(bool loopback)
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = !loopback, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Returns any status code for the caller to judge, but rejects 3xx. A Content-Length over
        /// the cap fails with 413 before any read, and the streamed body is capped as well. A
        /// timeout becomes IOException, while lifetime cancellation still propagates as
        /// OperationCanceledException.
        /// </summary>
        private static async Task<HttpResult> SendHttpAsync(HttpClient client, HttpRequestMessage request, int timeout, CancellationToken token)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeoutSource.CancelAfter(timeout);
                try
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token).ConfigureAwait(false))
                    {
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) throw new IOException("服务返回重定向，已拒绝跟随");
                        if (response.Content.Headers.ContentLength > MaximumBodyBytes) throw new HudException("响应内容过大", 413);
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var bytes = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, timeoutSource.Token).ConfigureAwait(false)) > 0)
                            {
                                if (bytes.Length + read > MaximumBodyBytes) throw new HudException("响应内容过大", 413);
                                bytes.Write(buffer, 0, read);
                            }
                            var text = Encoding.UTF8.GetString(bytes.ToArray());
                            JToken body;
                            if (string.IsNullOrEmpty(text)) body = new JObject();
                            else
                            {
                                // A non-JSON reply is kept as text instead of failing, so error
                                // pages can still be reported.
                                try { body = JToken.Parse(text); } catch (JsonException) { body = new JObject { ["text"] = text }; }
                            }
                            return new HttpResult { Status = (int)response.StatusCode, Body = body };
                        }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new IOException("请求超时"); }
            }
        }

        /// <summary>
        /// Rejects serialized bodies over 1 MiB of UTF-8 with HudException 413.
        /// </summary>
        private static StringContent JsonContent(JToken body)
        {
            var text = body.ToString(Formatting.None);
            if (Encoding.UTF8.GetByteCount(text) > MaximumBodyBytes) throw new HudException("请求内容过大", 413);
            return new StringContent(text, Encoding.UTF8, "application/json");
        }

        private static Uri ValidateRelayUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new HudException("中转地址无效", 400);
            // Both the bracketed and bare forms of the IPv6 loopback host are accepted.
            bool loopback = uri.Host == "localhost" || uri.Host == "127.0.0.1" || uri.Host == "[::1]" || uri.Host == "::1";
            if (!(uri.Scheme == "https" || (loopback && uri.Scheme == "http"))) throw new HudException("中转地址必须使用 HTTPS", 400);
            if (!uri.AbsolutePath.EndsWith("/relay.php", StringComparison.OrdinalIgnoreCase))
            {
                var builder = new UriBuilder(uri);
                builder.Path = uri.AbsolutePath.TrimEnd('/') + "/relay.php";
                return builder.Uri;
            }
            return uri;
        }

        private static Uri ValidateRealtimeUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !(uri.Scheme == "ws" || uri.Scheme == "wss") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/ws") throw new HudException("实时服务地址无效", 400);
            bool loopback = uri.Host == "localhost" || uri.Host == "127.0.0.1" || uri.Host == "[::1]" || uri.Host == "::1";
            if (uri.Scheme == "ws" && !loopback) throw new HudException("公网实时服务必须使用 WSS", 400);
            return uri;
        }

        /// <summary>
        /// The path must start with a single "/" and contain no backslash or NUL. It is resolved
        /// against a fixed base so it cannot change the host, and the allowlist is checked on the
        /// resolved AbsolutePath. Returns a fresh command holding the upper-cased method, the
        /// resolved path and query, and a copy of the body.
        /// </summary>
        private static JObject ValidateCommand(JObject command)
        {
            string method = StringToken(command?["method"])?.ToUpperInvariant();
            string path = StringToken(command?["path"]);
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || path.IndexOf('\\') >= 0 || path.IndexOf('\0') >= 0) throw new HudException("命令路径或方法不支持", 400);
            Uri uri;
            if (!Uri.TryCreate(new Uri("http://hud.local"), path, out uri) || uri.Host != "hud.local" || !string.IsNullOrEmpty(uri.Fragment)) throw new HudException("命令路径或方法不支持", 400);
            if (!AllowedCommands.TryGetValue(uri.AbsolutePath, out var methods) || !methods.Contains(method ?? "")) throw new HudException("命令路径或方法不支持", 400);
            // Paths missing from the switch allow no query at all, so "/api/state?x=1" is
            // rejected.
            var allowedQuery = Set();
            switch (uri.AbsolutePath)
            {
                case "/api/chat-images": allowedQuery = Set("threadId", "imageId", "offset"); break;
                case "/api/file": allowedQuery = Set("path", "offset", "threadId"); break;
                case "/api/threads": allowedQuery = Set("cursor"); break;
                case "/api/thread": allowedQuery = Set("id", "cursor", "revision"); break;
                case "/api/options": allowedQuery = Set("threadId"); break;
            }
            var seenQuery = Set();
            foreach (var part in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                // "+" is read as a space before unescaping, as in form encoding. A repeated key
                // such as "/api/thread?id=a&id=b" fails the seenQuery check.
                string key = Uri.UnescapeDataString((separator < 0 ? part : part.Substring(0, separator)).Replace('+', ' '));
                string item = Uri.UnescapeDataString((separator < 0 ? "" : part.Substring(separator + 1)).Replace('+', ' '));
                if (!allowedQuery.Contains(key) || !seenQuery.Add(key) || item.Length > 2048) throw new HudException("命令查询参数不支持", 400);
            }
            // An oversized command body is rejected before anything reaches the local server.
            if (command["body"] != null && Encoding.UTF8.GetByteCount(command["body"].ToString(Formatting.None)) > MaximumBodyBytes) throw new HudException("命令内容过大", 400);
            return new JObject { ["method"] = method, ["path"] = uri.PathAndQuery, ["body"] = command["body"]?.DeepClone() };
        }

        /// <summary>
        /// Copies only known fields. Strings are truncated to their limits, non-boolean flags
        /// become false, and projects without a string id are skipped, with at most 20 kept. A null
        /// input returns null, which the caller turns into 403.
        /// </summary>
        private static JObject NormalizePermission(JObject value)
        {
            if (value == null) return null;
            var projects = new JArray();
            foreach (var item in value["projects"] as JArray ?? new JArray())
            {
                if (!(item is JObject project) || StringToken(project["id"]) == null) continue;
                projects.Add(new JObject { ["id"] = Limited(project["id"], 200), ["name"] = Limited(project["name"], 100) ?? "", ["cwd"] = Limited(project["cwd"], 512), ["read"] = BooleanToken(project["read"]), ["send"] = BooleanToken(project["send"]) });
                if (projects.Count >= 20) break;
            }
            return new JObject { ["userId"] = Limited(value["userId"], 200), ["owner"] = BooleanToken(value["owner"]), ["chatRead"] = BooleanToken(value["chatRead"]), ["chatSend"] = BooleanToken(value["chatSend"]), ["fileDownload"] = BooleanToken(value["fileDownload"]), ["projects"] = projects, ["grantVersion"] = Limited(value["grantVersion"], 200), ["commandId"] = Limited(value["commandId"], 200), ["sessionId"] = Limited(value["sessionId"], 200) };
        }

        /// <summary>
        /// For any path starting with /api/state, query included, remote.token is removed from a
        /// copy; every other response is returned unchanged.
        /// </summary>
        private static JToken RedactState(JToken value, string path)
        {
            if (!path.StartsWith("/api/state", StringComparison.Ordinal) || !(value is JObject body) || !(body["remote"] is JObject)) return value;
            var clone = (JObject)body.DeepClone();
            ((JObject)clone["remote"]).Remove("token");
            return clone;
        }

        /// <summary>
        /// status is kept only when it exactly matches one of the listed values. turnId and
        /// requestId are kept when they pass Identifier or are exactly "", so an explicit clear
        /// still reaches the relay; any other value is dropped.
        /// </summary>
        private static JObject NormalizeNotificationState(JObject value)
        {
            var result = new JObject();
            var status = StringToken(value?["status"]);
            if (Set("WORKING", "RESPONDING", "THINKING", "RUNNING", "EDITING", "READY", "IDLE", "DONE", "STOPPED", "ERROR", "FAILED", "NEED ACTION").Contains(status ?? "")) result["status"] = status;
            foreach (var key in new[] { "turnId", "requestId" })
            {
                var current = StringToken(value?[key]);
                if (Identifier(current)) result[key] = current;
                else if (current == "") result[key] = "";
            }
            return result;
        }

        /// <summary>
        /// Returns null for an invalid event, which makes SignalNotificationsAsync reject the whole
        /// batch. Type and eventId are required; the other fields are checked per type below.
        /// </summary>
        private static JObject NormalizeNotificationEvent(JObject value)
        {
            var type = StringToken(value?["type"]);
            var id = StringToken(value?["eventId"]);
            if (!Set("quota_snapshot", "connection_state", "new_reply", "queue_started", "queue_failed", "queue_cancelled").Contains(type ?? "") || !Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,200}$")) return null;
            var result = new JObject { ["type"] = type, ["eventId"] = id };
            // When present, accountKey must be 64 hex characters, so even a JSON null rejects the
            // event; a valid key is stored lower-cased.
            if (value["accountKey"] != null)
            {
                var accountKey = StringToken(value["accountKey"]);
                if (!Regex.IsMatch(accountKey ?? "", "^[a-fA-F0-9]{64}$")) return null;
                result["accountKey"] = accountKey.ToLowerInvariant();
            }
            // These ids are optional: a value that does not match is dropped silently rather than
            // rejecting the event.
            foreach (var key in new[] { "threadId", "turnId", "queueId", "clientUserMessageId" })
            {
                var current = StringToken(value[key]);
                if (Regex.IsMatch(current ?? "", "^[A-Za-z0-9_-]{1,200}$")) result[key] = current;
            }
            if (type == "connection_state") { if ((value["connected"]?.Type ?? JTokenType.Null) != JTokenType.Boolean) return null; result["connected"] = value["connected"].Value<bool>(); }
            if (type == "quota_snapshot")
            {
                var quota = new JObject();
                foreach (var key in new[] { "primary", "secondary" })
                {
                    // A window is kept only with usedPercent in 0..100 and resetsAt and
                    // windowMinutes both positive; bad windows are skipped, but at least one must
                    // survive.
                    if (!(value["quota"]?[key] is JObject window) || !TryNumber(window["usedPercent"], out var used) || used < 0 || used > 100 || !TryNumber(window["resetsAt"], out var reset) || reset <= 0 || !TryNumber(window["windowMinutes"], out var minutes) || minutes <= 0) continue;
                    quota[key] = new JObject { ["usedPercent"] = used, ["resetsAt"] = reset, ["windowMinutes"] = minutes };
                }
                if (!quota.HasValues) return null;
                result["quota"] = quota;
            }
            // Reply and queue events need a threadId, and queue events also need a queueId or a
            // clientUserMessageId.
            if (Set("new_reply", "queue_started", "queue_failed", "queue_cancelled").Contains(type) && result["threadId"] == null) return null;
            if (Set("queue_started", "queue_failed", "queue_cancelled").Contains(type) && result["queueId"] == null && result["clientUserMessageId"] == null) return null;
            return result;
        }

        /// <summary>
        /// Accepts numbers and numeric strings, parsed with the invariant culture, e.g. "12.5" →
        /// 12.5; NaN and infinities fail.
        /// </summary>
        private static bool TryNumber(JToken token, out double value)
        {
            value = 0;
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float || token.Type == JTokenType.String) && double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Truncates toward zero, e.g. 15000.9 → 15000; values outside the int range, or
        /// non-numbers, return the fallback.
        /// </summary>
        private static int NumericInteger(JToken token, int fallback)
        {
            return !TryNumber(token, out var value) || value < int.MinValue || value > int.MaxValue ? fallback : (int)value;
        }

        private static HashSet<string> Set(params string[] values) { return new HashSet<string>(values, StringComparer.Ordinal); }
        private static bool BooleanToken(JToken value) { return value != null && value.Type == JTokenType.Boolean && value.Value<bool>(); }
        private static string StringToken(JToken value) { return value != null && value.Type == JTokenType.String ? value.Value<string>() : null; }
        /// <summary>
        /// Letters, digits and hyphens only, from 1 to 200 characters; unlike the event id pattern,
        /// underscores are not allowed.
        /// </summary>
        private static bool Identifier(string value) { return Regex.IsMatch(value ?? "", "^[a-zA-Z0-9-]{1,200}$"); }
        /// <summary>
        /// Truncates by UTF-16 length; non-string tokens give null.
        /// </summary>
        private static string Limited(JToken value, int limit) { string text = StringToken(value); return text == null ? null : text.Substring(0, Math.Min(text.Length, limit)); }
        private static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static long NowMilliseconds() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        private static JObject Result(string id, int status, JToken body) { return new JObject { ["id"] = id, ["status"] = status, ["body"] = body }; }
        /// <summary>
        /// Requires exactly length hex characters and returns them lower-cased; anything else
        /// throws HudException 400 naming the field.
        /// </summary>
        private static string ValidateHex(JToken token, int length, string name)
        {
            var value = StringToken(token);
            if (!Regex.IsMatch(value ?? "", "^[0-9a-fA-F]{" + length + "}$")) throw new HudException(name + " 无效", 400);
            return value.ToLowerInvariant();
        }

        /// <summary>
        /// Idempotent. Under the lock it marks the service disposed, cancels both loops, aborts any
        /// live socket and wakes a waiting poll. It returns without blocking; the HTTP clients,
        /// semaphore and token source are disposed only after both loops finish, so in-flight
        /// requests never use a disposed client.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                realtimeReady = false;
                lifetime.Cancel();
                currentSocket?.Abort();
                WakePoll();
            }
            PublishStatus("stopped");
            Task.WhenAll(relayLoop ?? Task.CompletedTask, realtimeLoop ?? Task.CompletedTask).ContinueWith(_ =>
            {
                relayHttp.Dispose();
                localHttp.Dispose();
                pollWake.Dispose();
                lifetime.Dispose();
            }, TaskScheduler.Default);
        }
    }
}
