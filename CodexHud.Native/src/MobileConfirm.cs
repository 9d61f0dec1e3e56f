/*
 * Keeps at most one open multiple-choice question per thread and hands the asker a task that
 * completes when that thread picks one of the offered options. Begin checks the request, builds
 * the action JSON that ForThread exposes and arms a one-shot timer and a cancellation callback.
 * Answer, the timer, the cancellation callback and Dispose all end an entry through Finish. Finish
 * acts only when it removes the id from the map, so whichever path gets there first settles the
 * task and any later call does nothing. Changed fires with the thread id whenever a question is
 * added or removed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native {
  public sealed class MobileConfirm : IDisposable {
    /// <summary>
    /// Per-question state: the action shown to clients, the task handed back to the asker, and the
    /// timer and token registration that Finish releases.
    /// </summary>
    sealed class Pending {
      public JObject Action;
      public TaskCompletionSource<JToken> Completion;
      public Timer Timer;
      public CancellationTokenRegistration Cancellation;
    }

    /// <summary>
    /// Keyed by the generated "mobile-" id; the thread is looked up by scanning the values.
    /// </summary>
    readonly ConcurrentDictionary<string, Pending> pending = new ConcurrentDictionary<string, Pending>();
    /// <summary>
    /// Can be raised from a timer or cancellation callback thread, not just the caller of Begin or
    /// Answer.
    /// </summary>
    public event Action<string> Changed;

    public JObject ForThread(string thread) {
      // Scans every entry and returns the first action whose threadId matches, or null when there
      // is none.
      return pending.Values.FirstOrDefault(p => (string)p.Action["threadId"] == thread)?.Action;
    }

    public Task<JToken> Begin(JObject body, CancellationToken cancellation = default(CancellationToken)) {
      string thread = (string)body["threadId"];
      string question = (string)body["question"];
      JArray options = body["options"] as JArray;
      // The default is 600000 ms (10 minutes), and any value must lie between 60000 and 1800000 ms
      // (1 to 30 minutes).
      int timeout = (int?)body["timeoutMs"] ?? 600000;
      // The options must be 2 to 6 distinct, non-blank strings of at most 200 characters each, and
      // the question may have up to 2000 characters.
      if (string.IsNullOrEmpty(thread) || thread.Length > 200 || string.IsNullOrWhiteSpace(question) || question.Length > 2000 || options == null || options.Count < 2 || options.Count > 6
        || options.Any(x => x.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)x) || ((string)x).Length > 200)
        || options.Distinct(JToken.EqualityComparer).Count() != options.Count || timeout < 60000 || timeout > 1800000)
        throw new HudException("手机确认参数无效", 400);
      // The lock keeps the per-thread check, the count cap and the insert atomic across concurrent
      // Begin calls.
      lock (pending) {
        if (ForThread(thread) != null) throw new HudException("当前会话已有待回答的问题", 409);
        if (pending.Count >= 20) throw new HudException("待确认请求过多", 429);
        string id = "mobile-" + Guid.NewGuid().ToString();
        string header = (string)body["header"] ?? "确认";
        var entry = new Pending {
          Completion = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously),
          Action = new JObject {
            ["id"] = id, ["requestId"] = id, ["threadId"] = thread, ["type"] = "input", ["source"] = "mobile-confirm",
            ["detail"] = question.Trim(), ["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + timeout,
            ["questions"] = new JArray(new JObject {
              ["id"] = "choice", ["header"] = header.Substring(0, Math.Min(40, header.Length)), ["question"] = question.Trim(),
              ["options"] = new JArray(options.Select(x => new JObject { ["label"] = x.DeepClone() }))
            })
          }
        };
        pending[id] = entry;
        // A period of -1 makes the timer fire only once.
        entry.Timer = new Timer(_ => Finish(id, null, new HudException("确认已过期，请重新发起问题", 408)), null, timeout, -1);
        // If the token is already cancelled, Register runs Finish at once, so the returned task is
        // already faulted with status 409.
        entry.Cancellation = cancellation.Register(() => Finish(id, null, new HudException("提问连接已关闭", 409)));
        Changed?.Invoke(thread);
        return entry.Completion.Task;
      }
    }

    /// <summary>
    /// Answer succeeds only when the id is still pending for this thread and the answer is exactly
    /// {"choice": label} for one of the offered labels. With options ["Yes","No"], {"choice":"No"}
    /// completes the task, while {"choice":"No","x":1} or {"choice":"Maybe"} gives a 400.
    /// </summary>
    public JToken Answer(string thread, string id, JObject answer) {
      Pending entry;
      if (!pending.TryGetValue(id, out entry) || (string)entry.Action["threadId"] != thread) throw new HudException("问题已过期或不属于当前会话", 409);
      if (answer == null || answer.Count != 1 || answer["choice"]?.Type != JTokenType.String
        || !((JArray)entry.Action["questions"][0]["options"]).Any(x => (string)x["label"] == (string)answer["choice"]))
        throw new HudException("请选择问题提供的选项", 400);
      Finish(id, new JObject { ["requestId"] = id, ["answer"] = answer.DeepClone() }, null);
      return new JObject { ["ok"] = true };
    }

    void Finish(string id, JToken result, Exception error) {
      Pending entry;
      if (!pending.TryRemove(id, out entry)) return;
      // The timer and the registration are released before the task completes, so neither can fire
      // again for this entry.
      entry.Timer?.Dispose();
      entry.Cancellation.Dispose();
      Changed?.Invoke((string)entry.Action["threadId"]);
      if (error != null) { entry.Completion.TrySetException(error); return; }
      entry.Completion.TrySetResult(result);
    }

    public void Dispose() {
      // Every pending asker gets a 503 fault, and each Finish removes its own entry.
      foreach (string id in pending.Keys) Finish(id, null, new HudException("HUD 已停止，确认已取消", 503));
    }
  }
}
