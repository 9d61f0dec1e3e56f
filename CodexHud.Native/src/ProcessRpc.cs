/*
 * Runs a child process and exchanges newline-delimited JSON-RPC 2.0 messages with it over
 * redirected stdin and stdout. StartAsync launches the process and starts background loops that
 * parse stdout and drain stderr. RequestAsync sends a numbered request and waits until the read
 * loop completes the matching entry in the pending table. Notify and Respond write without
 * waiting. Incoming messages that carry a method are raised through Notification, and exits or
 * read failures of the current process are raised through Disconnected. The gate lock guards the
 * process and lifetime fields, and writeLock stops concurrent writers from interleaving bytes on
 * stdin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    internal sealed class ProcessRpc : IDisposable
    {
        private readonly object gate = new object();
        /// <summary>
        /// Maps request ids to the task each caller awaits. Entries are added by RequestAsync and
        /// removed in its finally block, whatever the outcome.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<long, TaskCompletionSource<JObject>>();
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private Process process;
        private long nextId;
        /// <summary>
        /// Cancelled by Close so the read loops stop and do not report a deliberate shutdown as a
        /// disconnect.
        /// </summary>
        private CancellationTokenSource lifetime;

        public event Action<JObject> Notification;
        public event Action<Exception> Disconnected;
        public bool IsConnected => process != null && !process.HasExited;

        public void Close()
        {
            lock (gate)
            {
                lifetime?.Cancel();
                FailPending(new HudException("连接已关闭", 503));
                try { process?.Kill(); } catch { }
                process?.Dispose();
                process = null;
                lifetime?.Dispose();
                lifetime = null;
            }
        }

        public async Task StartAsync(string executable, string arguments, CancellationToken cancellationToken, IDictionary<string, string> environment = null)
        {
            lock (gate)
            {
                // A live process makes the call a no-op. Otherwise any exited process is cleaned
                // up first, and Close re-enters gate, which Monitor allows on the same thread.
                if (IsConnected) return;
                Close();
                lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Files ending in .cmd or .bat run through ComSpec, or cmd.exe when it is unset.
                // For x.cmd with arguments a b, the arguments become /d /s /c plus the quoted line
                // "x.cmd" a b, and quotes are stripped from the path so the outer quoting stays
                // balanced.
                bool command = executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                    || executable.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
                string commandLine = command
                    ? "\"" + executable.Replace("\"", "") + "\" " + arguments
                    : arguments;
                process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = command ? (Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe") : executable,
                        Arguments = command ? "/d /s /c \"" + commandLine + "\"" : arguments,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    },
                    EnableRaisingEvents = true
                };
                if (environment != null)
                {
                    // Entries override inherited variables of the same name, and a null value is
                    // written as an empty string.
                    foreach (var entry in environment) process.StartInfo.EnvironmentVariables[entry.Key] = entry.Value ?? string.Empty;
                }
                process.Exited += OnExited;
                try { if (!process.Start()) throw new InvalidOperationException("无法启动 Codex app-server"); }
                catch { Close(); throw; }
                // Both loops run unawaited and end when their stream closes or lifetime is
                // cancelled.
                ReadLoopAsync(process, process.StandardOutput, lifetime.Token);
                ReadErrorsAsync(process.StandardError, lifetime.Token);
            }
            await Task.CompletedTask.ConfigureAwait(false);
        }

        public async Task<JObject> RequestAsync(string method, JToken parameters, int timeoutMs, CancellationToken cancellationToken)
        {
            Process current;
            lock (gate) current = process;
            if (current == null || current.HasExited) throw new HudException("Codex app-server 未连接", 503);
            // The waiter is registered before the request is written, so a reply that arrives at
            // once still finds it.
            long id = Interlocked.Increment(ref nextId);
            var source = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = source;
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
            if (parameters != null) request["params"] = parameters;
            try
            {
                await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
                    await current.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
                    await current.StandardInput.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                finally { writeLock.Release(); }
                // The deadline is linked to the caller's token, so caller cancellation also ends
                // the wait with the TimeoutException. The write before it is not bounded by
                // timeoutMs.
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    deadline.CancelAfter(timeoutMs);
                    using (deadline.Token.Register(() => source.TrySetException(new TimeoutException(method + " timeout"))))
                    {
                        return await source.Task.ConfigureAwait(false);
                    }
                }
            }
            finally { pending.TryRemove(id, out _); }
        }

        public void Notify(string method, JToken parameters)
        {
            Process current;
            lock (gate) current = process;
            if (current == null || current.HasExited) return;
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method };
            if (parameters != null) message["params"] = parameters;
            bool acquired = false;
            // Notifications are best-effort: with no live process the call returns silently and
            // write errors are swallowed, whereas Respond throws in both cases.
            try { writeLock.Wait(); acquired = true; WriteMessage(current, message); }
            catch { }
            finally { if (acquired) writeLock.Release(); }
        }

        public void Respond(long id, JToken result)
        {
            Process current;
            lock (gate) current = process;
            if (current == null || current.HasExited) throw new HudException("Codex app-server 未连接", 503);
            // Answers a request the peer sent, which arrives through Notification. A null result
            // is sent as an empty object.
            var message = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result ?? new JObject() };
            bool acquired = false;
            try { writeLock.Wait(); acquired = true; WriteMessage(current, message); }
            finally { if (acquired) writeLock.Release(); }
        }

        private static void WriteMessage(Process current, JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\n");
            current.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            current.StandardInput.BaseStream.Flush();
        }

        private async Task ReadLoopAsync(Process connection, StreamReader reader, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    string line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) break;
                    JObject message;
                    try { message = JObject.Parse(line); }
                    catch { continue; }
                    // The id is read through its string form, so 7 and "7" both match entry 7. Any
                    // other id counts as absent.
                    long? id = message["id"] == null || !long.TryParse(message["id"].ToString(), out long parsed) ? (long?)null : parsed;
                    // Only method-less messages with a known id complete a waiter, so a reply to a
                    // timed-out request is dropped. A message with a method goes to Notification
                    // even when it also has an id.
                    if (message["method"] == null && id.HasValue && pending.TryGetValue(id.Value, out var source))
                    {
                        // A result that is not an object completes the waiter with an empty
                        // JObject.
                        if (message["error"] != null) source.TrySetException(new HudException((string)message["error"]["message"] ?? "RPC error", RpcStatus(message["error"])));
                        else source.TrySetResult(message["result"] as JObject ?? new JObject());
                    }
                    else if (message["method"] != null) Notification?.Invoke(message);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Requiring the connection to still be current and uncancelled keeps a replaced or
                // deliberately closed process from raising Disconnected.
                lock (gate) if (process == connection && !token.IsCancellationRequested) Disconnected?.Invoke(ex);
            }
            finally
            {
                // When the stream ends unexpectedly, all waiters fail at once with 503 instead of
                // each waiting out its timeout.
                lock (gate) if (process == connection && !token.IsCancellationRequested) FailPending(new HudException("Codex app-server 连接已断开", 503));
            }
        }

        private async Task ReadErrorsAsync(StreamReader reader, CancellationToken token)
        {
            // Stderr is read and discarded so the child cannot block on a full error pipe.
            try { while (!token.IsCancellationRequested && await reader.ReadLineAsync().ConfigureAwait(false) != null) { } }
            catch { }
        }

        private void OnExited(object sender, EventArgs args)
        {
            lock (gate)
            {
                // Close nulls process under this same lock, so the exit caused by its Kill does
                // not raise Disconnected.
                if (process == sender) Disconnected?.Invoke(new HudException("Codex app-server 已退出", 503));
            }
        }

        private void FailPending(Exception error)
        {
            foreach (var item in pending) item.Value.TrySetException(error);
        }

        private static int RpcStatus(JToken error)
        {
            // The status is taken from error.data.statusCode, then error.data.status, then
            // error.code, and is kept only when it lies in 400–599. For example, data.statusCode
            // 404 gives 404, while code -32601 with no data gives 400.
            int? status = (int?)(error?["data"] as JObject)?["statusCode"] ?? (int?)(error?["data"] as JObject)?["status"] ?? (int?)error?["code"];
            return status >= 400 && status < 600 ? status.Value : 400;
        }

        public void Dispose() => Close();
    }
}
