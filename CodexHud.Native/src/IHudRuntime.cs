using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    /// <summary>
    /// Runtime surface seen by the host; Message pairs a channel name such as "codex-state" with
    /// its payload.
    /// </summary>
    public interface IHudRuntime : IDisposable
    {
        JObject State { get; }
        JObject Settings { get; }
        JObject RemoteInfo { get; }
        JObject RelayInfo { get; }
        event Action<string, JToken> Message;
        Task StartAsync();
        void SetDesktopContext(JObject context);
        Task<JToken> CallAsync(string method, JToken arguments);
    }
}
